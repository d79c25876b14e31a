/*
 * Deletes a header by key from the response, the request, or both; removing a key that is not
 * there changes nothing.
 */
namespace SmartLibrary.NetCore
{
    public static class HeaderRemoveExtensions
    {
        public static void RemoveHeader(this HttpResponse response, string key) => response.Headers.Remove(key);
        public static void RemoveResponseHeader(this HttpContext context, string key) => RemoveHeader(context.Response, key);

        public static void RemoveHeader(this HttpRequest request, string key) => request.Headers.Remove(key);
        public static void RemoveRequestHeader(this HttpContext context, string key) => RemoveHeader(context.Request, key);

        /// <summary>
        /// Clears the key from both collections, the response first and then the request.
        /// </summary>
        public static void RemoveResReqHeader(this HttpContext context, string key)
        {
            RemoveResponseHeader(context, key);
            RemoveRequestHeader(context, key);
        }
    }
}
