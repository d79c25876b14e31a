/*
 * Writes response cookies whose values are serialised with ToJson. Each overload forwards to the
 * SetCookie that takes CookieOptions, and the others first build those options through GetOptions.
 * A null value deletes the cookie instead of writing it.
 */
using SmartLibrary.Extensions;
using SmartLibrary.Models;

namespace SmartLibrary.NetCore
{
    public static class CookieCreateExtensions
    {
        public static void SetCookie(this HttpContext context, string key, object val) => SetCookie(context.Response, key, val);

        public static void SetCookie(this HttpResponse response, string key, object val) => SetCookie(response, key, val, GetOptions());

        public static void SetCookie(this HttpContext context, string key, object val, DateTime expiryTime) => SetCookie(context.Response, key, val, expiryTime);

        public static void SetCookie(this HttpResponse response, string key, object val, DateTime expiryTime) => SetCookie(response, key, val, GetOptions(expiryTime: expiryTime));

        public static void SetCookie(this HttpContext context, string key, object val, TimeUnit time, int multiple) => SetCookie(context.Response, key, val, time, multiple);

        public static void SetCookie(this HttpResponse response, string key, object val, TimeUnit time, int multiple) => SetCookie(response, key, val, GetOptions(time: time, multiple: multiple));

        public static void SetCookie(this HttpContext context, string key, object val, CookieOptions options) => SetCookie(context.Response, key, val, options);

        public static void SetCookie(this HttpResponse response, string key, object val, CookieOptions options)
        {
            if (val is null)
                response.RemoveCookie(key);
            else
                response.Cookies.Append(key, val.ToJson(), options);
        }

        /// <summary>
        /// The defaults are Secure, HttpOnly and IsEssential, with an expiry
        /// SessionDefinitions.CookieTimeoutMinute minutes after local now. A time unit takes
        /// precedence over expiryTime: its numeric enum value is read as seconds and multiplied, so
        /// a unit valued 60 with multiple 5 expires after 300 seconds. Passing multiple 0 makes the
        /// cookie expire at once.
        /// </summary>
        private static CookieOptions GetOptions(CookieOptions? options = null, TimeUnit? time = null, int multiple = 0, DateTime? expiryTime = null)
        {
            options ??= new CookieOptions()
            {
                Secure = true,
                HttpOnly = true,
                IsEssential = true,
                Expires = DateTime.Now.AddMinutes(SessionDefinitions.CookieTimeoutMinute)
            };
            if (time is not null)
                options.Expires = DateTime.Now.AddSeconds(((int)time) * multiple);
            else if(expiryTime is not null)
                options.Expires = expiryTime;
            return options;
        }
    }
}
