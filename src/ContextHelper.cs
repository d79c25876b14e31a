/*
 * Extension helpers that read request facts from an ASP.NET Core HttpContext: the URL, the host,
 * the client IP, single headers, and simple tests that class a request as browser, API or tool by
 * its Accept, X-Requested-With and User-Agent headers. RenderSAuthParams builds the authorization
 * settings for the matched endpoint. It reads SAuthorize attributes from the controller class and
 * the action method and layers them over the configured default level. SetAntiXSS checks query
 * values, route values and a buffered copy of the body against SecurityDefinitions.XssKeyPatterns.
 * It returns code 100 when nothing matched, and posts a CSP-style report when a match or an error
 * occurs and a report URI is configured.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using SmartLibrary.Access;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Models;
using SmartLibrary.Statics;

namespace SmartLibrary.NetCore
{
    public static partial class ContextHelper
    {
        public static string GetRequestUrl(this HttpRequest request)
        {
            var requestUrl = GetHost(request);
            requestUrl += request.Path;
            if (request.QueryString.HasValue)
                requestUrl += request.QueryString.Value;
            return requestUrl;
        }

        public static string GetRequestUrl(this HttpContext httpContext) => GetRequestUrl(httpContext.Request);

        public static string GetIP(this HttpContext httpContext) => httpContext.Connection.RemoteIpAddress.ToString();

        public static string GetDomain(this HttpRequest request) => request.Host.Value;

        public static string GetDomain(this HttpContext httpContext) => GetDomain(httpContext.Request);

        public static string GetHost(this HttpRequest request) => request.Scheme + "://" + request.Host.Value;

        public static string GetHost(this HttpContext httpContext) => GetHost(httpContext.Request);

        public static string GetAgent(this HttpRequest request) => request.Headers["User-Agent"].ToString();

        public static string GetAgent(this HttpContext httpContext) => GetAgent(httpContext.Request);

        public static string GetReferer(this HttpRequest request) => request.Headers.Referer.ToString();

        public static string GetReferer(this HttpContext httpContext) => GetReferer(httpContext.Request);

        /// <summary>
        /// Only the Accept header decides the result. A case-insensitive "text/html" anywhere in
        /// it, as in "text/html,application/xhtml+xml", marks a browser, and a request with no
        /// Accept header returns false.
        /// </summary>
        public static bool IsBrowserRequest(this HttpRequest request)
        {
            if (request.Headers is not null && request.Headers.ContainsKey("Accept"))
                return request.Headers.Accept.ToString().Contains("text/html", StringComparison.CurrentCultureIgnoreCase);
            return false;
        }

        public static bool IsBrowserRequest(this HttpContext httpContext) => IsBrowserRequest(httpContext.Request);

        /// <summary>
        /// Either signal is enough: X-Requested-With equal to exactly "XMLHttpRequest", or an
        /// Accept header that contains "application/json" after lower-casing. A request with
        /// neither header returns false, so it can count as neither an API request nor a browser
        /// request.
        /// </summary>
        public static bool IsAPIRequest(this HttpRequest request)
        {
            var isXmlHttpReq = false;
            var isJsonRes = false;
            if (request.Headers is not null)
            {
                if (request.Headers.ContainsKey("X-Requested-With"))
                    isXmlHttpReq = request.Headers.XRequestedWith == "XMLHttpRequest";
                if(request.Headers.ContainsKey("Accept"))
                    isJsonRes = request.Headers.Accept.ToString().ToLower().Contains("application/json");
            }
            return isXmlHttpReq || isJsonRes;
        }

        public static bool IsAPIRequest(this HttpContext httpContext) => IsAPIRequest(httpContext.Request);

        /// <summary>
        /// Only the substring "postman" in the lower-cased User-Agent is recognised; a missing
        /// User-Agent gives false.
        /// </summary>
        public static bool IsToolRequest(this HttpRequest request)
        {
            if (request.Headers is not null && request.Headers.ContainsKey("User-Agent"))
            {
                string agent = request.Headers.UserAgent.ToString().ToLower();
                return agent.Contains("postman");
            }
            else
                return false;
        }

        public static bool IsToolRequest(this HttpContext httpContext) => IsToolRequest(httpContext.Request);

        /// <summary>
        /// Layers settings in a fixed order: first the configured FilterLevel, then the smart class
        /// attribute, then the non-smart class attribute, then the action attribute. A later layer
        /// replaces a field only when its value passes IsValid, and replaces Level only when it is
        /// not None, so fields it leaves unset keep the earlier value. Example: smart Roles "Admin"
        /// with Throttle "10", and action Roles "Editor", give Roles "Editor" and Throttle "10".
        /// </summary>
        public static SAuthParams RenderSAuthParams(this HttpContext context)
        {
            var attr = GetSAuthorizeAttrCont(context);
            // When no attribute is found, the result keeps HasAttribute false and carries only the
            // configured level.
            var auth = new SAuthParams
            {
                Level = AuthContainer.Configuration.FilterLevel
            };
            if (attr.SmartAttr is not null)
            {
                auth.HasAttribute = true;
                auth.IsSmart = true;
                if (attr.SmartAttr.Types.IsValid())
                    auth.Types = attr.SmartAttr.Types;
                if (attr.SmartAttr.Roles.IsValid())
                    auth.Roles = attr.SmartAttr.Roles;
                if (attr.SmartAttr.Groups.IsValid())
                    auth.Groups = attr.SmartAttr.Groups;
                if (attr.SmartAttr.AuthRefs.IsValid())
                    auth.AuthRefs = attr.SmartAttr.AuthRefs;
                if (attr.SmartAttr.AllowIPs.IsValid())
                    auth.AllowIPs = attr.SmartAttr.AllowIPs;
                if (attr.SmartAttr.Throttle.IsValid())
                    auth.Throttle = attr.SmartAttr.Throttle;
                if (attr.SmartAttr.Level != AuthFilterLevel.None)
                    auth.Level = attr.SmartAttr.Level;
            }
            if (attr.ControllerAttr is not null)
            {
                auth.HasAttribute = true;
                // IsSmart ends true only when the smart class attribute is the only one present,
                // because a controller or action attribute resets it to false.
                auth.IsSmart = false;
                if (attr.ControllerAttr.Types.IsValid())
                    auth.Types = attr.ControllerAttr.Types;
                if (attr.ControllerAttr.Roles.IsValid())
                    auth.Roles = attr.ControllerAttr.Roles;
                if (attr.ControllerAttr.Groups.IsValid())
                    auth.Groups = attr.ControllerAttr.Groups;
                if (attr.ControllerAttr.AuthRefs.IsValid())
                    auth.AuthRefs = attr.ControllerAttr.AuthRefs;
                if (attr.ControllerAttr.AllowIPs.IsValid())
                    auth.AllowIPs = attr.ControllerAttr.AllowIPs;
                if (attr.ControllerAttr.Throttle.IsValid())
                    auth.Throttle = attr.ControllerAttr.Throttle;
                if (attr.ControllerAttr.Level != AuthFilterLevel.None)
                    auth.Level = attr.ControllerAttr.Level;
            }
            if (attr.ActionAttr is not null)
            {
                auth.HasAttribute = true;
                auth.IsSmart = false;
                if (attr.ActionAttr.Types.IsValid())
                    auth.Types = attr.ActionAttr.Types;
                if (attr.ActionAttr.Roles.IsValid())
                    auth.Roles = attr.ActionAttr.Roles;
                if (attr.ActionAttr.Groups.IsValid())
                    auth.Groups = attr.ActionAttr.Groups;
                if (attr.ActionAttr.AuthRefs.IsValid())
                    auth.AuthRefs = attr.ActionAttr.AuthRefs;
                if (attr.ActionAttr.AllowIPs.IsValid())
                    auth.AllowIPs = attr.ActionAttr.AllowIPs;
                if (attr.ActionAttr.Throttle.IsValid())
                    auth.Throttle = attr.ActionAttr.Throttle;
                if (attr.ActionAttr.Level != AuthFilterLevel.None)
                    auth.Level = attr.ActionAttr.Level;
            }
            return auth;
        }

        /// <summary>
        /// Only MVC controller endpoints carry a ControllerActionDescriptor. When there is no
        /// endpoint yet, as before routing runs, or when the endpoint is not a controller action,
        /// all three slots stay null. Passing true for inherit also collects attributes declared on
        /// base classes.
        /// </summary>
        private static SAuthorizeAttrCont GetSAuthorizeAttrCont(this HttpContext context)
        {
            var cont = new SAuthorizeAttrCont
            {
                SmartAttr = null,
                ControllerAttr = null,
                ActionAttr = null
            };
            var endpoint = context.GetEndpoint();
            if (endpoint is not null)
            {
                if (endpoint.Metadata.GetMetadata<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>() is Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor act)
                {
                    var cAttrs = act.ControllerTypeInfo.GetCustomAttributes<SAuthorizeAttribute>(true);
                    // AllowMultiple permits several attributes on one class. Only the first smart
                    // one and the first non-smart one are used, and any others are ignored.
                    cont.SmartAttr = cAttrs?.FirstOrDefault(x => x.IsSmart is true);
                    cont.ControllerAttr = cAttrs?.FirstOrDefault(x => x.IsSmart is false);
                    var aAttrs = act.MethodInfo.GetCustomAttributes<SAuthorizeAttribute>(true);
                    // The action slot takes the first attribute on the method, whatever its
                    // IsSmart value.
                    cont.ActionAttr = aAttrs?.FirstOrDefault();
                }

            }
            return cont;
        }

        public static HttpStatusModel SetAntiXSS(this HttpContext context)
        {
            // Code 100 marks "nothing found"; the check after the try block relies on it to decide
            // whether to report.
            var response = new HttpStatusModel
            {
                Code = 100
            };
            try
            {

                if (context.Request.Query.IsValid())
                {
                    // Every value of a repeated query key is tested. Scanning goes on after a hit,
                    // and each later hit overwrites Message and Values, so the result keeps only
                    // the last match found.
                    foreach (var q in context.Request.Query)
                    {
                        foreach (var qval in q.Value)
                        {
                            if (qval!.ToString().ContainsXSSKeywords())
                            {
                                response.Code = 400;
                                response.Message = "Olası XSS saldırısı tespit edildi!";
                                response.Values = new { Key = q.Key, Value = qval!.ToString() };
                            }
                        }
                    }
                }
                if (context.Request.RouteValues.IsValid())
                {
                    foreach (var rq in context.Request.RouteValues)
                    {
                        // Route values are objects, so their ToString text is what gets tested.
                        if (rq.Value!.ToString()!.ContainsXSSKeywords())
                        {
                            response.Code = 400;
                            response.Message = "Olası XSS saldırısı tespit edildi!";
                            response.Values = new { Key = rq.Key, Value = rq.Value!.ToString() };
                        }
                    }
                }
                // The Content-Type test is a case-sensitive Contains on the raw header, so
                // "application/json; charset=utf-8" qualifies. Types outside this list, such as
                // binary streams, are never read.
                if (context.Request.ContentType is not null && ((context.Request.ContentType.Contains("application/json") ||
                    context.Request.ContentType.Contains("application/x-www-form-urlencoded") ||
                    context.Request.ContentType.Contains("multipart/form-data") ||
                    context.Request.ContentType.Contains("text/html") ||
                    context.Request.ContentType.Contains("text/plain") ||
                    context.Request.ContentType.Contains("application/javascript")) ||
                    context.Request.ContentType.Contains("application/xml")))
                {
                    // Buffering lets the body be read here and then rewound. Without resetting
                    // Position to 0, later readers such as model binding would start at the end of
                    // the stream.
                    context.Request.EnableBuffering();
                    string body = new StreamReader(context.Request.Body,
                                             System.Text.Encoding.UTF8)
                                             .ReadToEndAsync()
                                             .Result;
                    context.Request.Body.Position = 0;
                    if (body.ContainsXSSKeywords())
                    {
                        response.Code = 400;
                        response.Message = "Olası XSS saldırısı tespit edildi!";
                        response.Values = new { Body = body };
                    }
                }
            }
            catch (Exception ex)
            {
                response.Code = 500;
                response.Message = "XSS kontrolü sırasında bir hata oluştu!";
                response.Values = ex;
            }
            // Both the 400 and the 500 outcome lead to a report when the URI is set.
            if (response.Code is not 100)
            {
                if (SecurityDefinitions.ServerSideSecurityReportUri.IsValid())
                {
                    var cspRequest = new CspReportRequest
                    {
                        CspReport = new CspReport
                        {
                            BlockedUri = GetHost(context),
                            DocumentUri = GetRequestUrl(context),
                            Referrer = GetReferer(context),
                            StatusCode = response.Code,
                            SourceFile = ConvertExtensions.ToJson(response.Values)
                        }
                    };
                    SmartHttp.Request(SmartHttp.Post(SecurityDefinitions.ServerSideSecurityReportUri, cspRequest));
                }
            }
            return response;
        }

        /// <summary>
        /// Each value is Base64-decoded first if it looks like Base64, then URL-decoded, so
        /// "%3Cscript%3E" is tested as "&lt;script&gt;". Patterns run with IgnoreCase and
        /// Singleline, so "." also matches newlines. The first match returns true, and an empty
        /// pattern list gives false. The decoding is repeated for every pattern but always produces
        /// the same text.
        /// </summary>
        private static bool ContainsXSSKeywords(this string value)
        {
            foreach (var pattern in SecurityDefinitions.XssKeyPatterns)
            {
                string decodeValue = IsBase64String(value) ? value.Base64Decode() : value;
                decodeValue = System.Net.WebUtility.UrlDecode(decodeValue);
                if (Regex.IsMatch(decodeValue, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Trims the value, then requires a length that is a multiple of four and only letters,
        /// digits, '+' and '/', followed by at most three '='. "SGk=" passes, and so does a plain
        /// word such as "test", which is then Base64-decoded before matching.
        /// </summary>
        private static bool IsBase64String(string value)
        {
            value = value.Trim();
            return value.Length % 4 == 0 && IsBase64Regex().IsMatch(value);
        }

        [GeneratedRegex("^[a-zA-Z0-9\\+/]*={0,3}$")]
        private static partial Regex IsBase64Regex();
    }
}
