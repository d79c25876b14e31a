using Microsoft.AspNetCore.Http;
using System.Net.Http;

namespace SmartLibrary.NetCore
{
    public static class ContextInfoExtensions
    {
        public static string GetRequestUrl(this HttpContext httpContext)
        {
            var request = httpContext.GetHost();
            request += httpContext.Request.Path;
            if (httpContext.Request.QueryString.HasValue)
                request += httpContext.Request.QueryString.Value;
            return request;
        }

        public static string GetIP(this HttpContext httpContext)
        {
            return httpContext.Connection.RemoteIpAddress.ToString();
        }
        public static string GetHost(this HttpContext httpContext)
        {
            return httpContext.Request.Scheme + "://" + httpContext.Request.Host.Value;
        }

        /// <summary>
        /// A missing header gives empty StringValues, whose ToString is an empty string, not null.
        /// </summary>
        public static string GetAgent(this HttpContext httpContext)
        {
            return httpContext.Request.Headers["User-Agent"].ToString();
        }

        /// <summary>
        /// Same as GetAgent: an absent Referer yields an empty string.
        /// </summary>
        public static string GetReferer(this HttpContext httpContext)
        {
            return httpContext.Request.Headers["Referer"].ToString();
        }

        /// <summary>
        /// Only the exact header value XMLHttpRequest counts as an Ajax request.
        /// </summary>
        public static bool IsAjaxRequest(this HttpContext httpContext)
        {
            if (httpContext.Request.Headers is not null)
                return httpContext.Request.Headers["X-Requested-With"] == "XMLHttpRequest";
            else
                return false;
        }
    }
}
