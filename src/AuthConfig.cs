namespace SmartLibrary.NetCore
{
    /// <summary>
    /// Defaults are the cookie container, the Standard filter level, the smart filter off and no
    /// access-denied path.
    /// </summary>
    public class AuthConfig
    {
        public ContextContainer[] Containers { get; set; } = new ContextContainer[] { ContextContainer.Cookie };
        public AuthorizeFilterLevel FilterLevel { get; set; } = AuthorizeFilterLevel.Standard;
        public bool UseSmartControllerFilter { get; set; } = false;
        public string LogDefinition { get; set; }
        public string AccessDeniedPath { get; set; }
        public string ErrorPagePath { get; set; } = "/error/index";
    }
}
