/*
 * Decides whether a request may use a process by finding the ProcessModel whose ProSeries matches
 * the request. The checks run in order: throttle, allowed IP range, then the AllowType switch.
 * "allow" passes and "block" returns 405. "check" needs a credential that passes pre-check and, if
 * configured, holds the application ID. The credential must then hold the process ID or match one
 * of the process's allowed lists. Results are HttpStatusModel values where 100 means pass, and any
 * exception is returned as a 500.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Models;
using SmartLibrary.Statics;
using System.Linq;
using System.Threading.Tasks;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// Kurumsal Kullanıcı İşlemleri için filtre
    /// </summary>
    internal static class EnterpriseFilter
    {
        /// <summary>
        /// Kurumsal İşlemler için filtre
        /// </summary>
        /// <param name="context">HTTP bağlamı</param>
        internal static async Task<HttpStatusModel> ExecuteEnterpriseFilter(this HttpContext context, string ip, string proSeries, SLogger log)
        {
            try
            {
                // An empty process list counts as a configuration error. It is logged and thrown,
                // but the catch below turns it into a 500 result.
                if (AuthContainer.SystemProcesses.IsNullOrEmpty())
                {
                    log?.Critical("Sisteme tanımlı işlemler boş olamaz!", ip, 0, proSeries);
                    throw new System.ArgumentNullException("AuthContainer.SystemProcesses", "Sisteme tanımlı işlemler boş olamaz!");
                }

                // If several processes share a ProSeries, the first one is used; if none matches,
                // the result is 404.
                ProcessModel currentProcess = AuthContainer.SystemProcesses.FirstOrDefault(x => x.ProSeries == proSeries);
                if (currentProcess == null) return new(404) { Message = "Bu safya geçici olarak ya da tamamen kaldırıldı!", Description = "Erişilmek istenilen işlem sistemde tanımlı değil!", Values = context.GetRequestUrl() };

                if (currentProcess.ThrottleParams.IsValid())
                {
                    // Throttling runs only when the process defines its own parameters. A non-100
                    // result is returned unchanged.
                    HttpStatusModel throttleStatus = ThrottleFilter.Execute(currentProcess.ThrottleParams, ip, proSeries, log);
                    if (throttleStatus.Code != 100) return throttleStatus;
                }

                if (currentProcess.AllowedIPs.IsValid())
                {
                    // The IP range is parsed from AllowedIPs on every request. An IP outside it is
                    // refused before any credential is read.
                    IPRange ipRange = new(currentProcess.AllowedIPs);

                    if (!ipRange.Contains(ip))
                    {
                        return new(403) { Message = "Bu erişim yönetici tarafından geçici olarak ya da tamamen engellendi!", Description = "Bu işlem için IP adresinize izin verilmedi!", Values = context.GetRequestUrl() };
                    }
                }

                // AllowType is compared in lowercase, so "Allow" and "ALLOW" behave alike. An
                // empty or unknown value falls through to the 500 result below.
                if (currentProcess.AllowType.IsValid()) switch (currentProcess.AllowType.ToLower())
                {
                    case "allow": return new(100);
                    case "block": return new(405) { Message = "Bu erişim yönetici tarafından geçici olarak ya da tamamen engellendi!", Description = "Bu işlem sistemde bloke edilmiş!", Values = context.GetRequestUrl() };
                    case "check":
                        var (status, credential) = await context.CredentialPreCheck();
                        if (status.Code != 100) return status;

                        #region Application ID Checking
                        if (AuthContainer.Configuration.CheckApplicationID)
                        {
                            if (!credential.HasApplicationID(Publics.AppID))
                            {
                                return new HttpStatusModel(402, "Devam etmek için yetkiniz yok!", "Kimlik mevcut fakat uygulama yetkisine sahip değil!");
                            }
                        }
                        #endregion

                        // A direct grant of this process ID passes without looking at the filter
                        // lists.
                        if (credential.HasProcessID(currentProcess.ID)) return new(100);
                        // If none of the four lists is set, any credential that got this far
                        // passes. If at least one is set, the credential must match one of them,
                        // otherwise the result is 402.
                        if (new[] { currentProcess.AllowedAccountTypes, currentProcess.AllowedSystemRoles, currentProcess.AllowedUserGroups, currentProcess.AllowedReferences }.IsValidAny())
                        {
                            if (credential.HasAnyFilterAuths(currentProcess.AllowedAccountTypes, currentProcess.AllowedSystemRoles, currentProcess.AllowedUserGroups, currentProcess.AllowedReferences)) return new(100);
                            return new(402) { Message = "Devam etmek için yetkiniz yok!", Description = "Kimlik mevcut fakat filtrelenen yetkilere sahip değil!" };
                        }
                        else return new(100);
                }

                log?.Critical("İşlem için izin tipi belirtilmemiş! İşlem hata sayfasına yönlendirildi.", ip, 0, proSeries);
                return new(500) { Message = "Beklenmedik bir hata oluştu, en kısa sürede düzeltilecek.", Description = "İşlem için izin tipi belirtilmemiş!", Values = proSeries };
            }
            catch (System.Exception exc)
            {
                // Exceptions from any step, including the missing-process throw above, end here.
                // The exception message becomes the description.
                return new(500, "Kimlik kontrolü sırasında beklenmedik bir hata oluştu!", exc.Message) { Values = proSeries };
            }
        }
    }
}
