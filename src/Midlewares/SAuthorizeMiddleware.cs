/*
 * Gates each request before the rest of the pipeline. Blocked IPs get 403 and methods outside the
 * allowed list get 405. After that, depending on the configured filter type, either the filter
 * chosen by the request's auth level runs or only throttling runs. A result with Code 100 means
 * pass; only then does the anti-XSS check run, and only if it also returns 100 is the next
 * delegate called. Any other code is logged and rendered as a login page, an access-denied page or
 * an error page.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Statics;
using System;
using System.Linq;
using System.Threading.Tasks;
using SmartLibrary.NetCore.Models;
using SmartLibrary.NetCore.Helpers;
using Microsoft.Extensions.Primitives;
using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore.Midlewares
{
    public class SAuthorizeMiddleware
    {
        /// <summary>
        /// Built once, when the type is initialized, from the configuration at that moment. When
        /// the log definition is not valid it stays null and every log?. call is skipped, so later
        /// changes to LogDefinition have no effect.
        /// </summary>
        private static readonly SLogger? log =
        AuthContainer.Configuration.LogDefinition.IsValid()
            ? new SLogger(AuthContainer.Configuration.LogDefinition, null)
            : null;

        private readonly RequestDelegate next;

        public SAuthorizeMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            #region // Initialize Essentials

            var uniqueIP = context.GetIP();

            // Blocked addresses are refused with a bare 403, before any timing, logging or body
            // rendering.
            if (IP.IsBlocked(uniqueIP))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            var duration = new DurationState(true);

            var agent = context.GetAgent();
            var fullUrl = context.GetRequestUrl();
            var requestMethod = context.Request.Method.ToUpper();

            var processSeries = context.GetProcessSeries(Publics.AppID, Publics.AppLayer);
            // Uses the current Activity id, and falls back to the context's TraceIdentifier when
            // no activity is running.
            var requestID = System.Diagnostics.Activity.Current?.Id ?? context.TraceIdentifier;

            log?.Process("Filtreleme başlatıldı", uniqueIP, values: new
            {
                ProcessSeries = processSeries,
                URI = fullUrl,
                RequestID = requestID
            }, agent: agent);

            // The method was upper-cased above, so a lowercase request method still matches an
            // upper-case entry in the allowed list.
            if (!SecurityDefinitions.AllowedHttpMethods.Contains(requestMethod))
            {
                log?.Error("Bu metoda izin verilmez!", uniqueIP, duration.AllMilliseconds(true), values: new
                {
                    ProcessSeries = processSeries,
                    URI = fullUrl,
                    RequestID = requestID
                }, agent: agent);

                await context.RenderErrorResult(new HttpStatusModel
                {
                    Code = 405,
                    Definition = "Method Not Allowed",
                    Message = "Bu metoda izin verilmez!",
                    Description = "Bu metot, izin verilen metotlar arasında değil!",
                    Values = new
                    {
                        ProcessSeries = processSeries,
                        URI = fullUrl
                    },
                    RequestID = requestID,
                    RequestIP = uniqueIP
                });

                return;
            }


            #endregion

            HttpStatusModel? result = null;
            var authParams = context.RenderSAuthParams();
            // Decides between running the level-specific filter and falling back to throttling
            // alone.
            bool shouldFilter = SAuthorizeMiddleware.ContinueFilter(authParams);

            // Filter işlemi yapılması gerekiyor mu?
            if (shouldFilter)
            {
                // Anonymous, Limited and ActionLevel are other names of these levels, so every level
                // a controller carries has an arm; only None or an undefined value set in the
                // configuration gives null, and the Code checks below assume a result is set.
                result = authParams.Level switch
                {
                    AuthFilterLevel.AllowAll => AllowAllFilter.Execute(uniqueIP, processSeries, log, authParams.Throttle),
                    AuthFilterLevel.Standard => await StandardFilter.ExecuteStandardFilter(context, uniqueIP, processSeries, log, authParams),
                    AuthFilterLevel.Professional => await ProfessionalFilter.ExecuteProfessionalFilter(context, uniqueIP, processSeries, log, authParams),
                    AuthFilterLevel.Enterprise => await EnterpriseFilter.ExecuteEnterpriseFilter(context, uniqueIP, processSeries, log),
                    AuthFilterLevel.ThrottleOnly => ThrottleFilter.Execute(authParams.Throttle, uniqueIP, processSeries, log),
                    _ => null
                };
            }
            else
            {
                // Requests that skip filtering still pass through ThrottleFilter, using the
                // Throttle value carried in the params.
                result = ThrottleFilter.Execute(authParams.Throttle, uniqueIP, processSeries, log);
            }

            #region // Antixss Model

            // The anti-XSS result replaces the filter result, so a request that passed filtering
            // can still be stopped here; it does not run for requests already refused.
            if (result.Code == 100)
                result = context.SetAntiXSS();

            #endregion

            // Sonuçları işle ve yanıt ver
            if (result.Code == 100)
            {
                log?.Success("Filteleme işlemi başarıyla sonlandı", uniqueIP, duration.AllMilliseconds(true), values: new
                {
                    ProcessSeries = processSeries,
                    URI = fullUrl,
                    RequestID = requestID
                }, agent: agent);


                // Reached only when both the filter and the anti-XSS step returned 100.
                await next(context);
            }
            else
            {
                log?.Error("Bu işlem filtreye takıldı, geçişine izin verilmedi!", uniqueIP, duration.AllMilliseconds(true), values: new
                {
                    ProcessSeries = processSeries,
                    URI = fullUrl,
                    result.Code,
                    result.Values,
                    result.Definition,
                    result.Message,
                    result.Description
                }, agent: agent);

                // A 401 goes to the login page. A 402 is rewritten to 401 before the access-denied
                // page is rendered, so that page receives 401. Every other code goes to the
                // generic error result.
                if (result.Code == 401)
                    await context.RenderLoginPage(result);
                else if (result.Code == 402)
                {
                    result.Code = 401;
                    await context.RenderAccessDenied(result);
                }
                else
                    await context.RenderErrorResult(result);
            }
        }

        /// <summary>
        /// Filtreleme devam etmeli mi kontrolü
        /// </summary>
        private static bool ContinueFilter(SAuthParams authParams)
        {
            // Example: under SmartAttributeOnly, params with HasAttribute true and IsSmart true
            // give false, so only throttling runs; under OnlyWithAttribute the same params give
            // true. Undefined values behave like Never.
            return AuthContainer.Configuration.FilterType switch
            {
                AuthFilterType.Always => true,
                AuthFilterType.OnlyWithAttribute => authParams.HasAttribute,
                AuthFilterType.SmartAttributeOnly => authParams.HasAttribute && !authParams.IsSmart,
                AuthFilterType.Never => false,
                _ => false
            };
        }
    }
}
