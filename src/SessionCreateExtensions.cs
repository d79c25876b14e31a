/*
 * Stores session entries as JSON strings through SetString. A null value removes the key, so
 * writing null never leaves an empty entry behind.
 */
using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    public static class SessionCreateExtensions
    {
        public static void SetSession(this HttpContext context, string key, object val) => context.Session.Set(key, val);

        public static void Set(this ISession session, string key, object val)
        {
            if (val is null)
                session.Remove(key);
            else
                session.SetString(key, val.ToJson());
        }
    }
}
