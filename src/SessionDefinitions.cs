/*
 * Supplies per-application storage key names and timeouts. Each key is rebuilt from Publics.AppID
 * on every read, so with AppID 5 AccessToken is "at-5".
 */
using SmartLibrary.Statics;

namespace SmartLibrary.NetCore
{
	public static class SessionDefinitions
    {
        public static string Credential => $"ct-{Publics.AppID}";
        public static string RefreshToken => $"rt-{Publics.AppID}";
        public static string AccessToken => $"at-{Publics.AppID}";
        public static string VerifyToken => $"vt-{Publics.AppID}";

        public static string Processes => $"ps-{Publics.AppID}";
        public static string VerifyCode => $"vc-{Publics.AppID}";
        public static string CartCode => $"cc-{Publics.AppID}";

        public static int SessionTimeoutMinute { get; set; } = 30;
        /// <summary>
        /// 60 × 24 × 7 = 10080 minutes, which is one week.
        /// </summary>
        public static int CookieTimeoutMinute { get; set; } = 60 * 24 * 7;
    }
}
