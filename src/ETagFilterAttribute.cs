/*
 * Adds ETag handling to successful GET actions. After the action runs, its result object is
 * serialized to JSON and hashed together with the request path by ETagHelper. If the client's
 * If-None-Match equals that tag, the result is replaced with 304 Not Modified. The ETag header is
 * added in both cases.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using SmartLibrary.NetCore.Helpers;
using System;
using System.Text;

namespace SmartLibrary.NetCore
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class ETagFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(ActionExecutedContext http)
        {
            // Runs before the result executes, so StatusCode is the status set so far, which is
            // 200 unless the action changed it.
            if (http.HttpContext.Request.Method == "GET" && http.HttpContext.Response.StatusCode == 200)
            {
                var jsonValue = JsonConvert.SerializeObject(http.Result);
                var contentETag = ETagHelper.GetETag(http.HttpContext.Request.Path.ToString(), Encoding.UTF8.GetBytes(jsonValue));

                if (http.HttpContext.Request.Headers.ContainsKey(HeaderNames.IfNoneMatch))
                {
                    var incomingEtagHeaders = http.HttpContext.Request.Headers[HeaderNames.IfNoneMatch].ToString();
                    // The comparison is exact and ordinal on the whole header text, so a quoted
                    // tag or a list of several tags does not match.
                    if (incomingEtagHeaders.Equals(contentETag))
                        http.Result = new StatusCodeResult(StatusCodes.Status304NotModified);
                }

                http.HttpContext.Response.Headers.Add(HeaderNames.ETag, new[] { contentETag });
            }
            base.OnActionExecuted(http);
        }
    }
}
