namespace SmartLibrary.NetCore
{
    /// <summary>
    /// Credential için eklenen IHttpContextAccessor frameworkünün desteği sayesinde istemcinin güvenlik token bilgisine Context üzerinden ulaşma imkanı sunar.
    /// </summary>
    public interface ISmartHttpContext
    {
        /// <summary>
        /// The current request's HttpContext, reached through IHttpContextAccessor.
        /// </summary>
        Microsoft.AspNetCore.Http.HttpContext Context { get; }

        /// <summary>
        /// İstemciden gelen credential nesnesi Middleware tarafından decrypt edilip Provider'a atanmaktadır.
        /// İstemcinin ip bilgisine de buradan erişilebilir - Credential.IPAddress
        /// </summary>
        ISmartCredential Credential { get; }
    }
}
