/*
 * Defines two action selectors that choose actions by the Accept header, plus the SAuthorize
 * attribute whose properties RenderSAuthParams reads through reflection.
 */
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using SmartLibrary.Models;

namespace SmartLibrary.NetCore
{
    public class AcceptOnlyAPIAttribute : Microsoft.AspNetCore.Mvc.ActionConstraints.ActionMethodSelectorAttribute
    {
        /// <summary>
        /// Accepts any request whose Accept header lacks text/html, including a request with no
        /// Accept header at all. This is therefore not the same test as IsAPIRequest.
        /// </summary>
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        => !routeContext.HttpContext.Request.IsBrowserRequest();
    }

    public class AcceptOnlyBrowserAttribute : Microsoft.AspNetCore.Mvc.ActionConstraints.ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        => routeContext.HttpContext.Request.IsBrowserRequest();
    }

    /// <summary>
    /// Can be placed on a class or a method, and more than once. IsSmart decides which class-level
    /// slot it fills, and Level None leaves the outer level in force.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class SAuthorizeAttribute : ActionFilterAttribute
    {
        public bool IsSmart { get; set; }
        public string? Types { get; set; }
        public string? Roles { get; set; }
        public string? Groups { get; set; }
        public string? AuthRefs { get; set; }
        public string? AllowIPs { get; set; }
        public string? Throttle { get; set; }
        public AuthFilterLevel Level { get; set; } = AuthFilterLevel.None;
    }
}
