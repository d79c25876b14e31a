/*
 * Reads session strings by key and converts them with ToValue or ToModel, and the HttpContext
 * overloads forward to the ISession methods. GetString returns null for a missing key, and that
 * null is what the conversions and IsValid receive.
 */
using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    public static class SessionReadExtensions
    {
        public static V GetValue<V>(this ISession session, string key) where V : IConvertible => session.GetString(key).ToValue<V>();
        public static V GetSessionValue<V>(this HttpContext context, string key) where V : IConvertible => GetValue<V>(context.Session, key);

        public static T GetModel<T>(this ISession session, string key) where T : class => session.GetString(key).ToModel<T>();
        public static T GetSessionModel<T>(this HttpContext context, string key) where T : class => GetModel<T>(context.Session, key);

        public static bool Exist(this ISession session, string key) => session.GetString(key).IsValid();
        public static bool ExistSession(this HttpContext context, string key) => context.Session.Exist(key);
    }
}
