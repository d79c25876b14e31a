/*
 * Validates the request's credential before authorization checks run. When it is missing or
 * invalid and refresh tokens are enabled, it asks the configured IMC access path for a new
 * credential using the stored refresh token. A valid credential has its expiry and the refresh
 * token's expiry slid forward. Every outcome is an HttpStatusModel: errors carry a code and
 * messages, and success carries code 100 with the credential in Values.
 */
using Microsoft.AspNetCore.Http;

using SmartLibrary.Access;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.Statics;

namespace SmartLibrary.NetCore.Helpers
{
    public static class CredentialPreCheckExtensions
    {
        private const string ImcEncryptionKey = "IMC_ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// The credential is read with lifeSpanOptions set to false, and the refresh token is read
        /// up front because both branches use it.
        /// </summary>
        internal static HttpStatusModel CredentialPreCheck(this HttpContext context)
        {
            var credential = context.GetCredential(lifeSpanOptions: false);
            var refreshToken = context.GetRefreshToken();

            if (credential == null || !credential.IsValid)
            {
                //credential geçersizse refreshToken'a bak
                if (AuthContainer.Configuration.RefreshToken)
                {
                    // A missing refresh token or a missing access path returns 401 before any
                    // network request is made.
                    if (refreshToken.IsNullOrEmpty())
                        return new HttpStatusModel(401, "Devam etmek için giriş yapınız!", "Kimlik yenileme anahtarı bulunamadı!");

                    if (AuthContainer.Configuration.IMCAccessPath.IsNullOrEmpty())
                        return new HttpStatusModel(401, "Devam etmek için giriş yapınız!", "Kimlik yenileme bağlantısı bulunamadı!");

                    //refresh token geçerli olma durumunda yeni credential almaya çalış
                    var response = SmartHttp.ReturnResponseModel(new RequestModel
                    {
                        Type = RequestType.Post,
                        Url = AuthContainer.Configuration.IMCAccessPath + "/refreshToken/" + Uri.EscapeDataString(refreshToken),
                        Body = new RefreshTokenRequest
                        {
                            ApplicationCode = Dynamic.Encrypt(Publics.AppID.ToString(), ImcEncryptionKey),
                            ExpirySeconds = AuthContainer.Configuration.TokenExpirySeconds,
                            RefreshToken = AuthContainer.Configuration.RefreshToken,
                            AllowMultiLogin = AuthContainer.Configuration.AllowMultiLogin,
                            TokenCryptoInfo = Dynamic.Encrypt($"{(int)AuthContainer.Configuration.TokenCryptoEngine} {AuthContainer.Configuration.TokenCryptoKey}", ImcEncryptionKey)
                        },
                        GetResponseHeaders = true
                    });

                    // On success the new credential comes from the response's Authorization
                    // header. It is stored on the context, and only the refresh token's expiry is
                    // extended.
                    if (response.IsSuccessful)
                    {
                        var credentialToken = response.Headers()["Authorization"];
                        credential = CredentialRender.RenderFromToken(credentialToken);
                        context.SetCredential(credential);
                        context.SlidingRefreshTokenExpiration(refreshToken);
                    }
                    else
                    {
                        // On failure both the credential and the refresh token are removed, and
                        // the remote error code and messages are passed through unchanged.
                        context.RemoveCredential();
                        context.RemoveRefreshToken();
                        return new HttpStatusModel(response.Error.Code, response.Error.Message, response.Error.SystemMessage);
                    }
                }
                else
                    return new HttpStatusModel(401, "Devam etmek için giriş yapınız!", "Kimlik bilgisinin kullanım süresi dolmuş!");
            }
            else
            {
                // The slid credential replaces the local value, so Values carries the updated one.
                credential = context.SlidingCredentialExpiration(credential);
                context.SlidingRefreshTokenExpiration(refreshToken);
            }

            // Code 100 tells the caller to continue with authorization, and Values holds the
            // credential that was valid or refreshed.
            return new HttpStatusModel(100, "Yetkilendirme verileri geçerli", "Yetki kontrol işlemlerine devam edilebilir.") { Values = credential };
        }
    }
}
