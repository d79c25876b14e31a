using Microsoft.Extensions.Primitives;

namespace SmartLibrary.Extensions
{
    /// <summary>
    /// Presence checks: a string is valid when it holds more than white space, a collection when
    /// it holds any item, a header value when it holds valid text.
    /// </summary>
    public static class ValidationExtensions
    {
        public static bool IsValid(this string value) => !string.IsNullOrWhiteSpace(value);

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool IsValid<T>(this IEnumerable<T> values) => values is not null && values.Any();

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> values) => !values.IsValid();

        public static bool IsValid(this StringValues values) => values.ToString().IsValid();

        public static bool IsNullOrEmpty(this StringValues values) => !values.IsValid();

        public static bool IsNull(this object value) => value is null;

        public static bool IsDefault(this DateTime value) => value == default;

        /// <summary>
        /// True when any of the items is a valid string.
        /// </summary>
        public static bool IsValidAny(this IEnumerable<string> values) => values is not null && values.Any(x => x.IsValid());

        /// <summary>
        /// True for an absolute URL with a host; strict also asks for the http or https scheme.
        /// A path such as "/error/index" is never a URL here.
        /// </summary>
        public static bool UrlIsValid(this string url, bool strict = true)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile || uri.Host.IsNullOrEmpty())
                return false;
            return !strict || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// True while the time is still ahead; strict leaves no moment of grace at the expiry itself.
        /// </summary>
        public static bool ExpiryIsValid(this DateTime expiryTime, bool strict) => strict ? expiryTime > DateTime.Now : expiryTime >= DateTime.Now;
    }
}
