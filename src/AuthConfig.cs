/*
 * Holds authorization settings as plain properties with defaults. Nothing here reads or validates
 * them, so each value takes effect only where other code consumes it.
 */
namespace SmartLibrary.NetCore
{
    public class AuthConfig
    {
        /// <summary>
        /// Defaults to a one-element array holding Cookie; assigning another array replaces the
        /// whole list.
        /// </summary>
        public ContextContainer[] Containers { get; set; } = new ContextContainer[] { ContextContainer.Cookie };
        public AuthFilterLevel FilterLevel { get; set; } = AuthFilterLevel.Standard;
        public bool UseSmartControllerFilter { get; set; } = false;
        public string LogDefinition { get; set; }
        public string DeniedPath { get; set; }
        public string ErrorPath { get; set; } = "/error/index";
        public AuthFilterType FilterType { get; set; } = AuthFilterType.Always;
        public string LoginPath { get; set; }
        public string IMCAccessPath { get; set; }
        public SmartLibrary.Crypto.Engines.CryptoEngine TokenCryptoEngine { get; set; } = SmartLibrary.Crypto.Engines.CryptoEngine.Dynamic;
        public string TokenCryptoKey { get; set; } = "SmartLibrary.TokenKey";
        public bool ForceConvertToModel { get; set; }
        /// <summary>
        /// Expiry values are in seconds. 3600 is one hour, and the RTExpirySeconds default of
        /// 2592000 is 30 days (2592000 / 86400).
        /// </summary>
        public int CTExpirySeconds { get; set; } = 3600;
        public int RTExpirySeconds { get; set; } = 2592000;
        public bool CTSlidingExpiration { get; set; } = true;
        public bool RTSlidingExpiration { get; set; } = true;
        public bool RefreshToken { get; set; } = true;
        public bool AllowMultiLogin { get; set; } = true;
        public bool CheckApplicationID { get; set; }
    }
}
