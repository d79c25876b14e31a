/*
 * Deletes a cookie by key on the response, either directly or through the context.
 */
namespace SmartLibrary.NetCore
{
    public static class CookieRemoveExtensions
    {
        public static void RemoveCookie(this HttpContext context, string key) => RemoveCookie(context.Response, key);

        public static void RemoveCookie(this HttpResponse response, string key) => response.Cookies.Delete(key);
    }
}
