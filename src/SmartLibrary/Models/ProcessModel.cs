using SmartLibrary.Extensions;

namespace SmartLibrary.Models
{
    /// <summary>
    /// An action of the application as the Professional and Enterprise filters see it.
    /// </summary>
    public class ProcessModel
    {
        public int ID { get; set; }
        public int ApplicationID { get; set; }
        public int ProcessGroupID { get; set; }
        public string ProLayer { get; set; }
        public string ProArea { get; set; }
        public string ProController { get; set; }
        public string ProAction { get; set; }
        public string ProMethode { get; set; }
        public string ReturnType { get; set; }
        public string Attributes { get; set; }
        public string Route { get; set; }
        public string Parameters { get; set; }
        public string ThrottleParams { get; set; }
        public string AllowedIPs { get; set; }

        /// <summary>
        /// allow, block or check.
        /// </summary>
        public string AllowType { get; set; }
        public string AllowedAccountTypes { get; set; }
        public string AllowedSystemRoles { get; set; }
        public string AllowedUserGroups { get; set; }
        public string AllowedReferences { get; set; }

        /// <summary>
        /// "{AppID}|{LAYER}|{AREA or ..}|{CONTROLLER}|{ACTION}|{METHOD}", the form GetProcessSeries
        /// builds from a request, e.g. "5|WEB|..|HOME|INDEX|GET".
        /// </summary>
        public string ProSeries => $"{ApplicationID}|{Part(ProLayer ?? "WEB")}|{Part(ProArea)}|{Part(ProController)}|{Part(ProAction)}|{Part(ProMethode)}";

        private static string Part(string value) => value.IsValid() ? value.ToUpper().NoneTRChar() : "..";
    }

    public class ProcessParameter
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public bool IsOptional { get; set; }
        public string DefaultValue { get; set; }
    }
}
