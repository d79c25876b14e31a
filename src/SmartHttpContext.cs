/*
 * Bundles the current request's HttpContext with the credential service passed in, so consumers
 * can reach both through one object.
 */
using Microsoft.AspNetCore.Http;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// SmartHttpContext
    /// </summary>
    public class SmartHttpContext : ISmartHttpContext
    {
        public SmartHttpContext(IHttpContextAccessor http, ISmartCredential smartCredential)
        {
            // Read once at construction; both properties stay settable afterwards.
            Context = http.HttpContext;
            Credential = smartCredential;
        }

        /// <summary>
        /// 上下文
        /// </summary>
        public HttpContext Context { get; set; }
        /// <summary>
        /// 验证组件
        /// </summary>
        public ISmartCredential Credential { get; set; }
    }
}
