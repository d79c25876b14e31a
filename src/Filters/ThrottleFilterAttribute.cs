/*
 * Stops an MVC action before it runs when the caller is blocked or throttled. A blocked IP gets
 * 403 at once. Otherwise ThrottleFilter.Execute checks Params against the client IP and the
 * process series of the request. Code 100 lets the action run; any other code is logged and
 * becomes an error-page redirect for browser requests or a bare status result.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using SmartLibrary.Models;
using System;
using SmartLibrary.Statics;
using Microsoft.AspNetCore.Mvc;
using SmartLibrary.Extensions;
using SmartLibrary.NetCore.Helpers;
using SmartLibrary.Logger;


namespace SmartLibrary.NetCore.Filters
{
    /// <summary>
    /// İstek sıklığını sınırlayan aksiyon filtresi
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class ThrottleFilterAttribute : ActionFilterAttribute
    {
        #region Parameters

        /// <summary>
        /// Shared by every use of the attribute. It is null when no log definition is configured,
        /// so every log call below is null-conditional.
        /// </summary>
        private static readonly SLogger log = AuthContainer.Configuration.LogDefinition.IsValid() ? new(AuthContainer.Configuration.LogDefinition) : null;

        /// <summary>
        /// Takip edilecek parametreler
        /// </summary>
        public string Params { get; set; }

        #endregion


        #region Prosecurity

        /// <summary>
        /// Action methot öncesi kontroller
        /// </summary>
        /// <param name="http">HTTP bağlamı</param>
        public override void OnActionExecuting(ActionExecutingContext http)
        {
            // Created only under the same condition as log. Its one use is inside the log?.Error
            // arguments, which are not evaluated when log is null.
            DurationState sw = AuthContainer.Configuration.LogDefinition.IsValid() ? new(true) : null;
            string ip = http.HttpContext.GetIP();
            if (IP.IsBlocked(ip))
            {
                http.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }

            string proSeries = http.HttpContext.GetProcessSeries(Publics.AppID, Publics.AppLayer);
            HttpStatusModel throttleStatus = ThrottleFilter.Execute(Params, ip, proSeries, log);
            // 100 is the pass value from the throttle check.
            if (throttleStatus.Code == 100) return;

            log?.Error("Bu işlem filtreye takıldı, geçişine izin verilmedi!", ip, sw.AllMilliseconds(true), new { proSeries, throttleStatus.Code, throttleStatus.Definition, throttleStatus.Message, throttleStatus.Description });
            if (http.HttpContext.IsBrowserRequest() && AuthContainer.Configuration.ErrorPath.IsValid())
            {
                string host = http.HttpContext.GetHost();
                http.Result = new RedirectResult($"{(AuthContainer.Configuration.ErrorPath.UrlIsValid() ? AuthContainer.Configuration.ErrorPath.TrimEnd('/') : host.TrimEnd('/') + "/" + AuthContainer.Configuration.ErrorPath.TrimStart('/').TrimEnd('/'))}?code={throttleStatus.Code}&message={System.Web.HttpUtility.UrlEncode(throttleStatus.Message)}&values={System.Web.HttpUtility.UrlEncode(throttleStatus.Values.ToString())}");
            }
            else
            {
                http.Result = new StatusCodeResult(throttleStatus.Code);
            }
        }
        #endregion
    }
}
