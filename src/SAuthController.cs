/*
 * Completes a sign-in hand-off from three query values: a refresh token rt, an encrypted expiry vt
 * and a return url. The url must point back to this application, and vt must decrypt to an expiry
 * that ExpiryIsValid accepts. It then posts a refresh-token request to the configured IMC access
 * path and reads the Authorization header from the reply. That header loads Credential, its model
 * is put into httpContext.Items, rt is stored as the refresh token, and the client is redirected.
 * Any failure along the way is logged and surfaces as a new exception that wraps the original.
 */
using SmartLibrary.Access;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Statics;

using Microsoft.AspNetCore.Mvc;

namespace SmartLibrary.NetCore
{
    [SAuthorize(Level = AuthFilterLevel.Anonymous)]
    public class SAuthController : SmartController
    {

        public SAuthController(ISmartHttpContext http) : base(http, "sAuth")
        {
        }

        [HttpGet]
        public async Task<IActionResult> Process(string rt, string vt, string url)
        {
            try
            {
                // The redirect target must pass IsAppUrl before any other work is done.
                if (!IsAppUrl(url))
                    throw new Exception(log.Critical("[url] değeri boş ya da gerçersiz olamaz!", null, 0, new { rt, vt, url }));
                var enKey = Cryptography.Keys.DynamicKey;
                // If vt cannot be decrypted or parsed, GetTryValue yields mDT.Default, and that
                // value then goes through the same expiry check.
                var redirectionExpiryTime = Dynamic.Decrypt(vt, enKey).GetTryValue(mDT.Default);
                if (redirectionExpiryTime.ExpiryIsValid(true))
                {
                    // rt is URI-escaped because it becomes a path segment, and a null rt becomes
                    // an empty segment; ApplicationCode and TokenCryptoInfo are encrypted with the
                    // same dynamic key used to read vt.
                    var imcResponse = await new RequestModel
                    {
                        Type = RequestType.POST,
                        Url = AuthContainer.Configuration.IMCAccessPath + "/refreshToken/" + Uri.EscapeDataString(rt ?? ""),
                        Body = new RefreshTokenRequest
                        {
                            ApplicationCode = Dynamic.Encrypt(Publics.AppID.ToString(), enKey),
                            CTExpirySeconds = AuthContainer.Configuration.CTExpirySeconds,
                            RefreshToken = AuthContainer.Configuration.RefreshToken,
                            AllowMultiLogin = AuthContainer.Configuration.AllowMultiLogin,
                            TokenCryptoInfo = Dynamic.Encrypt($"{(int)AuthContainer.Configuration.TokenCryptoEngine} {AuthContainer.Configuration.TokenCryptoKey}", enKey)
                        },
                        GetResponseHeaders = true
                    }.ReturnResponseModelAsync();

                    // GetResponseHeaders was set on the request so that the Authorization header
                    // below is available.
                    if (imcResponse.IsSuccessful)
                    {
                        string tokenAsString = imcResponse.Headers()["Authorization"];

                        // Credential must be filled from the token before its Model is copied into
                        // the request items.
                        Credential.SetFromTokenString(tokenAsString);
                        httpContext.Items["Credential"] = Credential.Model;

                        // The refresh token is stored before the redirect, so the response that
                        // redirects also carries it.
                        httpContext.SetRefreshToken(rt);
                        return Redirect(url);
                    }
                    else throw new Exception(log.Critical("[rt] değeri boş ya da gerçersiz olamaz!", null, 0, new { rt, vt, url })) ;
                }
                // This is reached only when the decrypted expiry is rejected.
                throw new Exception(log.Critical("[vt] değeri boş ya da gerçersiz olamaz!", null, 0, new { rt, vt, url }));
            }
            catch (Exception exc)
            {
                log.TryCatch("Yetki bilgilerini işleme", null, 0, new { rt, vt, url }, exc: exc);
                // Every failure above, including the url and rt cases, ends here and is rethrown
                // with the original exception as its inner exception.
                throw new Exception("[vt] değeri boş ya da gerçersiz olamaz!", exc);
            }
        }

        /// <summary>
        /// A local app path is accepted as it is. An absolute URL must use http or https and have a
        /// host equal to the request host, compared without regard to case; ports are not compared.
        /// </summary>
        private bool IsAppUrl(string url)
        {
            if (Url.IsLocalUrl(url)) return true;
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.Host, Request.Host.Host, StringComparison.OrdinalIgnoreCase);
        }

    }

}
