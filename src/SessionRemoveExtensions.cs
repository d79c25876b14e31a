/*
 * Removes one session entry by key from the current context's session.
 */
namespace SmartLibrary.NetCore
{
    public static class SessionRemoveExtensions
    {

        public static void RemoveSession(this HttpContext context, string key) => context.Session.Remove(key);
    }
}
