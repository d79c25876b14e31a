namespace SmartLibrary.Statics
{
    /// <summary>
    /// Identity of the running application, set by the host at start.
    /// </summary>
    public static class Publics
    {
        public static int AppID { get; set; }

        /// <summary>
        /// WEB or API; the API layer registers controllers without views.
        /// </summary>
        public static string AppLayer { get; set; } = "WEB";
        public static string AppDomain { get; set; }
        public static bool AppOnTest { get; set; }
    }

    /// <summary>
    /// Addresses blocked for the life of the process.
    /// </summary>
    public static class IP
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> blocked = new();

        public static void Block(string ip) => blocked.TryAdd(ip, DateTime.Now);

        public static bool IsBlocked(string ip) => ip is not null && blocked.ContainsKey(ip);
    }
}
