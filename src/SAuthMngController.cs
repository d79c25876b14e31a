/*
 * Stores a refresh token and a credential, each with a lifetime, once an encrypted expiry time
 * checks out as valid. Save decrypts vt into a DateTime, writes both values to the HTTP context,
 * then redirects through IsAppUrl to keep the target on this application. Failures are logged and
 * rethrown wrapped.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using SmartLibrary.Models;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Extensions;
using SmartLibrary.NetCore;
using SmartLibrary.Logger;
using SmartLibrary.Common;
using SmartLibrary.Crypto.Statics;

namespace SmartLibrary.NetCore
{
    [SAuthorize(Level = AuthFilterLevel.ActionLevel)]
    public class SAuthMngController : SmartController
    {
        public SAuthMngController(ISmartHttpContext http) : base(http, "sAuthMng")
        { }

        [HttpPost]
        public IActionResult Save(string rt, int res, string ct, int ces, string vt, string urlToRedirect)
        {

            try
            {
                // If decryption or conversion fails, redirectionExpiryTime takes mDT.Default, which
                // then has to fail the expiry check.
                DateTime redirectionExpiryTime = Dynamic.Decrypt(vt, Cryptography.Keys.DynamicKey).GetTryValue<DateTime>(mDT.Default);

                if (redirectionExpiryTime.ExpiryIsValid(false))
                {
                    // Lifetimes are seconds from now: a res of 3600 gives a refresh token ending
                    // one hour ahead.
                    httpContext.SetRefreshToken(rt, DateTime.Now.AddSeconds(res));
                    httpContext.SetCredential(ct, DateTime.Now.AddSeconds(ces));
                    // Targets that fail IsAppUrl fall back to the application root.
                    return IsAppUrl(urlToRedirect) ? Redirect(urlToRedirect) : LocalRedirect("~/");
                }
                throw new Exception(log.Critical("[vt] değeri boş ya da gerçersiz olamaz!", null, 0, new { rt, res, ct, ces, vt, urlToRedirect }));
            }
            catch (Exception eh)
            {
                log.TryCatch("Yetki bilgilerini kaydetme", null, 0, new { rt, res, ct, ces, vt, urlToRedirect }, null, null, null, null, null, 0, null, eh);
                // The exception thrown inside the try block is also caught here, so it gets logged
                // twice.
                throw new Exception("[vt] değeri boş ya da gerçersiz olamaz!", eh);
            }

        }

        private bool IsAppUrl(string url)
        {
            if (Url.IsLocalUrl(url))
                return true;
            // Hosts are compared without ports, so an absolute URL on the request's host but
            // another port still passes.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase);
        }

    }
}
