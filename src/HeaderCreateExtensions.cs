/*
 * Sets a request or response header to the JSON text of a value. Any existing entry is removed
 * first, so exactly one value remains afterwards. A null value only removes the header.
 */
using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    public static class HeaderCreateExtensions
    {
        public static void SetHeader(this HttpResponse response, string key, object val)
        {
            response.RemoveHeader(key);
            if(val is not null)
                response.Headers.Append(key, val.ToJson());
        }
        public static void SetResponseHeader(this HttpContext context, string key, object val) => SetHeader(context.Response, key, val);

        public static void SetHeader(this HttpRequest request, string key, object val)
        {
            request.RemoveHeader(key);
            if (val is not null)
                request.Headers.Append(key, val.ToJson());
        }
        public static void SetRequestHeader(this HttpContext context, string key, object val) => SetHeader(context.Request, key, val);
    }
}
