/*
 * Reads request or response headers by key and converts the StringValues with ToValue or ToModel;
 * each HttpContext overload forwards to the matching request or response method. A missing key
 * yields empty StringValues rather than an exception. The Exist methods report whether that value
 * passes IsValid.
 */
using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    public static class HeaderReadExtensions
    {
        /// <summary>
        /// Response headers show only what has been set so far in the pipeline. Values written by
        /// SetHeader are JSON text, so they need converting back.
        /// </summary>
        public static V GetHeaderValue<V>(this HttpResponse response, string key) where V : IConvertible => response.Headers[key].ToValue<V>();
        public static V GetResponseHeaderValue<V>(this HttpContext context, string key) where V : IConvertible => GetHeaderValue<V>(context.Response, key);

        public static T GetHeaderModel<T>(this HttpResponse response, string key) where T : class => response.Headers[key].ToModel<T>();
        public static T GetResponseHeaderModel<T>(this HttpContext context, string key) where T : class => GetHeaderModel<T>(context.Response, key);

        public static bool ExistHeader(this HttpResponse response, string key) => response.Headers[key].IsValid();
        public static bool ExistResponseHeader(this HttpContext context, string key) => ExistHeader(context.Response, key);


        public static V GetHeaderValue<V>(this HttpRequest request, string key) where V : IConvertible => request.Headers[key].ToValue<V>();
        public static V GetRequestHeaderValue<V>(this HttpContext context, string key) where V : IConvertible => GetHeaderValue<V>(context.Request, key);

        public static T GetHeaderModel<T>(this HttpRequest request, string key) where T : class => request.Headers[key].ToModel<T>();
        public static T GetRequestHeaderModel<T>(this HttpContext context, string key) where T : class => GetHeaderModel<T>(context.Request, key);

        public static bool ExistHeader(this HttpRequest request, string key) => request.Headers[key].IsValid();
        public static bool ExistRequestHeader(this HttpContext context, string key) => ExistHeader(context.Request, key);
    }
}
