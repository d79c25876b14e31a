/*
 * Runs as an action filter before each decorated action and decides whether the request may
 * proceed. It rejects blocked IPs with 403, then picks the filter level from the attribute or,
 * when the attribute leaves it Undefined, from the shared configuration. It runs the matching
 * filter, which returns an HttpStatusModel. Code 100 lets the action run by leaving the result
 * unset; any other code is logged and becomes a redirect to the configured denied or error page,
 * or a plain status code result.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using SmartLibrary.Common;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Models.Account;
using SmartLibrary.NetCore.Helpers;
using SmartLibrary.Statics;
using System;
using System.Net;
using System.Security.Principal;
using System.Web;

namespace SmartLibrary.NetCore
{
    public class sAuthorizeAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Created once for the attribute type from the configured log definition. When that
        /// definition is not valid the field stays null, and every logging call below is skipped
        /// through the null-conditional operator.
        /// </summary>
        private static readonly SLogger log = AuthContainer.Configuration.LogDefinition.IsValid() ? new SLogger(AuthContainer.Configuration.LogDefinition) : null;

        public AuthorizeFilterLevel PrivateLevel { get; set; } = AuthorizeFilterLevel.Undefined;
        public string Roles { get; set; }
        public string Throttle { get; set; }
        public string AllowIPs { get; set; }
        public bool IsSmart { get; set; }

        public override void OnActionExecuting(ActionExecutingContext http)
        {
            // Attributes marked IsSmart do nothing while the smart controller filter is off: no IP
            // check, no logging, and the action runs.
            if (this.IsSmart && AuthContainer.Configuration.UseSmartControllerFilter == false)
                return;

            string senderIP = http.HttpContext.GetIP();
            string senderAgent = http.HttpContext.GetAgent();
            // Blocked IPs are stopped before any logging or level filter, with a bare 403.
            if (IP.IsBlocked(senderIP))
            {
                http.Result = new StatusCodeResult((int)HttpStatusCode.Forbidden);
                return;
            }

            string userPath = http.GetProcessSeries(Publics.AppID, Publics.AppLayer);

            log?.Process("Filtreleme başlatıldı", senderIP, reference: userPath, userAgent: senderAgent);


            HttpStatusModel result = null;
            DurationState stopWatch = null;

            // The duration timer exists only when there is a logger. Its AllMilliseconds calls sit
            // inside log?. calls, whose arguments C# does not evaluate when log is null, so a null
            // stopWatch is never read.
            if (log != null)
                stopWatch = new DurationState(true);

            // Example: a PrivateLevel of Professional overrides a configured Standard, while a
            // PrivateLevel of Undefined uses the configured level.
            var levelToUse = PrivateLevel != AuthorizeFilterLevel.Undefined ? PrivateLevel : AuthContainer.Configuration.FilterLevel;

            // Çalıştırılacak filtrelemeye göre yetkilendirme gerçekleştiriliyor...
            switch (levelToUse)
            {
                case AuthorizeFilterLevel.Enterprise:
                    result = EnterpriseFilter.Execute(http.HttpContext, senderIP, userPath, log);
                    break;

                case AuthorizeFilterLevel.Professional:
                    result = ProfessionalFilter.Execute(http.HttpContext, senderIP, userPath, log, Roles, Throttle);
                    break;

                case AuthorizeFilterLevel.Standard:
                    result = StandardFilter.Execute(http.HttpContext, senderIP, userPath, log, Roles, Throttle);
                    break;

                case AuthorizeFilterLevel.AllowAll:
                    // AllowAll receives no HttpContext or Roles, only the throttle setting.
                    result = AllowAllFilter.Execute(senderIP, userPath, log, Throttle);
                    break;
            }


            // Code 100 leaves http.Result unset, so MVC goes on to execute the action.
            if (result.Code == 100)
                log?.Info("Filteleme işlemi başarıyla sonlandı", senderIP, stopWatch.AllMilliseconds(true), new { code = result.Code, message = result.Definition });
            else
            {
                log?.Error("Bu işlem filtreye takıldı, geçişine izin verilmedi!", senderIP, stopWatch.AllMilliseconds(true), new { reference = userPath, code = result.Code, message = result.Definition });

                #region Dönen cevaba göre web sayfasına yönlendirme işlemi

                // StatusCode: 401 = AccessDenied
                if (result.Code == 401)
                {
                    // Only a 401 with a valid denied path redirects; a 401 without one falls
                    // through to the plain status result at the end.
                    if (AuthContainer.Configuration.AccessDeniedPath.IsValid())
                    {
                        // AJAX requests get the 401 status code itself instead of a redirect.
                        if (http.HttpContext.IsAjaxRequest())
                        {
                            http.Result = new StatusCodeResult(result.Code);
                        }
                        else
                        {
                            // Url si tam ve tanımlı ise parametreli olarak gönderiyor...
                            if (AuthContainer.Configuration.AccessDeniedPath.UrlIsValid())
                            {
                                // These two headers are added only on the absolute-URL redirect,
                                // not on the host-relative one below.
                                http.HttpContext.SetResponseHeaderValue("appReference", $"{Publics.AppID}-{Publics.AppDomain}");
                                http.HttpContext.SetResponseHeaderValue("poweredBy", $"DORDAREL.NET");
                                // The denied message and the current request URL travel as
                                // URL-encoded query values, and TrimEnd drops a trailing slash
                                // before the query string.
                                http.Result = new RedirectResult(AuthContainer.Configuration.AccessDeniedPath.TrimEnd('/') + "?deniedMessage=" + HttpUtility.UrlEncode(result.Message) + "&returnUrl=" + HttpUtility.UrlEncode(http.HttpContext.GetRequestUrl()));
                            }
                            else
                            {
                                string host = http.HttpContext.GetHost();
                                // Example: host H/ and path /account/denied/ give
                                // H/account/denied?deniedMessage=…&returnUrl=…, with the slashes
                                // trimmed so exactly one separates host and path.
                                http.Result = new RedirectResult(host.TrimEnd('/') + "/" + AuthContainer.Configuration.AccessDeniedPath.TrimStart('/').TrimEnd('/') + "?deniedMessage=" + HttpUtility.UrlEncode(result.Message) + "&returnUrl=" + HttpUtility.UrlEncode(http.HttpContext.GetRequestUrl()));
                            }
                        }

                        // Sonlandır...
                        return;
                    }
                }
                else
                {
                    // Every code other than 100 and 401 goes to the error page when one is
                    // configured, carrying code, message and Values in the query.
                    if (AuthContainer.Configuration.ErrorPagePath.IsValid())
                    {
                        string host = http.HttpContext.GetHost();

                        http.Result = new RedirectResult(host.TrimEnd('/') + "/" + AuthContainer.Configuration.ErrorPagePath.TrimStart('/').TrimEnd('/') + $"?code={result.Code}" + "&message=" + HttpUtility.UrlEncode(result.Message) + "&values=" + HttpUtility.UrlEncode(result.Values));
                        return;
                    }
                }
                #endregion

                // Reached for a 401 without a denied path, or for another code without an error
                // page; the client gets result.Code as a bare status.
                http.Result = new StatusCodeResult(result.Code);
            }
        }
    }
}
