/*
 * Authorises a request against the caller's SAuthParams only, with no process lookup. Throttling
 * runs first, then the credential pre-check, then an optional application-ID check. Last comes a
 * match on the given types, roles, groups or references. 100 means pass, and any exception becomes
 * a 500 carrying its message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Models;
using SmartLibrary.Statics;
using System.Threading.Tasks;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// Genel Kullanıcı İşlemleri için filtre
    /// </summary>
    internal static class StandardFilter
    {
        /// <summary>
        /// Genel Kullanıcı İşlemleri için filtre
        /// </summary>
        /// <param name="context">HTTP bağlamı</param>
        internal static async Task<HttpStatusModel> ExecuteStandardFilter(this HttpContext context, string ip, string proSeries, SLogger log, SAuthParams authParams)
        {
            try
            {
                // Throttling always runs here, with whatever authParams.Throttle holds.
                HttpStatusModel throttleStatus = ThrottleFilter.Execute(authParams.Throttle, ip, proSeries, log);
                if (throttleStatus.Code != 100) return throttleStatus;

                var (status, credential) = await context.CredentialPreCheck();
                if (status.Code != 100) return status;

                if (AuthContainer.Configuration.CheckApplicationID)
                {
                    if (!credential.HasApplicationID(Publics.AppID))
                    {
                        return new HttpStatusModel(402, "Devam etmek için yetkiniz yok!", "Kimlik mevcut fakat uygulama yetkisine sahip değil!");
                    }
                }

                // Nothing passes automatically when all four lists are unset. The result rests
                // entirely on HasAnyFilterAuths, so a failed match returns 402.
                if (credential.HasAnyFilterAuths(authParams.Types, authParams.Roles, authParams.Groups, authParams.AuthRefs)) return new(100);
                return new(402, "Devam etmek için yetkiniz yok!", "Kimlik mevcut fakat filtrelenen yetkilere sahip değil!");
            }
            catch (System.Exception exc)
            {
                return new(500, "Kimlik kontrolü sırasında beklenmedik bir hata oluştu!", exc.Message) { Values = proSeries };
            }
        }
    }
}
