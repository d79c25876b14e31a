using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    public static class CookieReadExtensions
    {
        /// <summary>
        /// Returns null when the cookie is absent.
        /// </summary>
        public static string GetCookie(this HttpContext context, string key) => context.Request.Cookies[key];
        public static string GetCookie(this HttpRequest request, string key) => request.Cookies[key];

        /// <summary>
        /// Values are converted from the stored text; SetCookie stores a string as it is and other
        /// values as JSON, so a string comes back unchanged.
        /// </summary>
        public static V GetCookieValue<V>(this HttpContext context, string key) where V : IConvertible => context.Request.Cookies[key].ToValue<V>();
        public static V GetCookieValue<V>(this HttpRequest request, string key) where V : IConvertible => request.Cookies[key].ToValue<V>();

        public static T GetCookieModel<T>(this HttpContext context, string key) where T : class => context.Request.Cookies[key].ToModel<T>();
        public static T GetCookieModel<T>(this HttpRequest request, string key) where T : class => request.Cookies[key].ToModel<T>();

        /// <summary>
        /// True only when the cookie holds a valid value according to IsValid, not just when the
        /// key exists.
        /// </summary>
        public static bool ExistCookie(this HttpContext context, string key) => context.Request.Cookies[key].IsValid();
        public static bool ExistCookie(this HttpRequest request, string key) => request.Cookies[key].IsValid();
    }
}
