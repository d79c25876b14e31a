/*
 * Stores, reads, slides and removes the user's credential token through the shared token
 * container, and decides for each request whether a usable credential exists. CredentialPreCheck
 * is the entry point. A valid stored credential only has its expiry slid. Otherwise the refresh
 * token or the access token is sent to the remote identity service, and the Authorization header
 * of its response becomes the new credential. That credential is also cached in HttpContext.Items
 * under "Credential". GetCredential checks that cache first, so later calls in the same request
 * see the refreshed credential. AuthContainer.Configuration supplies the expiry seconds, the
 * sliding switches and whether refresh is allowed.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Access;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Models;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http.Features;
using SmartLibrary.NetCore.Helpers;
using SmartLibrary.Extensions;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.Statics;
using System.Diagnostics.Contracts;

namespace SmartLibrary.NetCore;

public static class CredentialExtensions
{
    /// <summary>
    /// A default expiry of now plus CTExpirySeconds is set only when the model has none. The model
    /// is then rendered to a token string and stored through the string overload, which applies its
    /// own storage expiry.
    /// </summary>
    public static void SetCredential(this HttpContext context, Credential model)
    {
        if (model.ExpiryTime.IsDefault()) model.ExpiryTime = DateTime.Now.AddSeconds(AuthContainer.Configuration.CTExpirySeconds);
        var tokenAsString = TokenRender.ToTokenString(model);
        context.SetCredential(tokenAsString);
    }

    public static void SetCredential(this HttpContext context, string token, DateTime? expiryTime = null)
    {
        // Without a given expiry the storage expiry is renewed from now, independent of the
        // expiry inside the token.
        context.SetTokenDataToContainer(token, expiryTime ?? DateTime.Now.AddSeconds(AuthContainer.Configuration.CTExpirySeconds), AuthTokenType.Credential);
    }

    /// <summary>
    /// A null model is loaded from the request, and a missing or invalid credential throws. With
    /// CTSlidingExpiration on, the expiry moves to now plus CTExpirySeconds. The token is stored
    /// again when either sliding switch is on, so with only refresh-token sliding on, the old inner
    /// expiry is kept but the storage expiry is renewed.
    /// </summary>
    public static Credential SlidingCredentialExpiration(this HttpContext context, Credential model)
    {
        if (model is null) model = context.GetCredential();
        if (model is null || !model.IsValid) throw new Exception("İşlenecek kimlik bulunamadı ya da geçersiz!");
        if (AuthContainer.Configuration.CTSlidingExpiration) model.ExpiryTime = DateTime.Now.AddSeconds(AuthContainer.Configuration.CTExpirySeconds);
        if (AuthContainer.Configuration.CTSlidingExpiration || AuthContainer.Configuration.RTSlidingExpiration) context.SetCredential(model);
        return model;
    }

    /// <summary>
    /// A credential refreshed earlier in this request is found in Items first; otherwise the stored
    /// token is rendered into a model. Any failure, including a rendering failure, is rethrown
    /// wrapped.
    /// </summary>
    public static Credential GetCredential(this HttpContext context)
    {
        try
        {
            if (context.Items.ContainsKey("Credential")) return context.Items["Credential"] as Credential;
            var token = context.GetTokenDataFromContainer(AuthTokenType.Credential);
            return CredentialRender.RenderFromToken(token);
        }
        catch (Exception ex)
        {
            throw new Exception("Kimlik bilgisi modeli getilirken beklenmedik bir hata oluştu! İç hataları inceleyiniz.", ex);
        }
    }

    /// <summary>
    /// When a service path is configured, a logout call is sent with the escaped refresh token, or
    /// an empty segment if there is none. Failures of that call are swallowed, so the local
    /// credential is removed regardless. The refresh token itself stays stored.
    /// </summary>
    public static void RemoveCredential(this HttpContext context)
    {
        if (AuthContainer.Configuration.IMCAccessPath.IsValid())
        {
            try
            {
                string refreshToken = context.GetRefreshToken();
                string url = AuthContainer.Configuration.IMCAccessPath + "/logout/" + Uri.EscapeDataString(refreshToken ?? "");
                SmartHttp.ReturnResponseModel(new RequestModel() { Url = url, Type = RequestType.GET, });
            }
            catch { }
        }
        context.RemoveTokenDataFromContainer(AuthTokenType.Credential);
    }

    /// <summary>
    /// Returns status 100 together with the credential when authorization may continue; otherwise
    /// it returns an error status and a null credential.
    /// </summary>
    internal static async Task<(HttpStatusModel status, Credential model)> CredentialPreCheck(this HttpContext context)
    {
        Credential credential = context.GetCredential();
        string refreshToken = context.GetRefreshToken();
        string accessToken = context.GetAccessToken();
        if (credential != null && credential.IsValid)
        {
            // A credential that is still valid needs no remote call; the credential and the
            // refresh token only have their expiries slid.
            credential = context.SlidingCredentialExpiration(credential);
            if (refreshToken.IsValid()) context.SlidingRefreshTokenExpiration(refreshToken);
        }
        else
        {
            // Without a valid credential, a refresh needs a configured service path and at least
            // one of the two tokens; otherwise 401 is returned.
            if (AuthContainer.Configuration.IMCAccessPath.IsNullOrEmpty()) return (new HttpStatusModel(401, "Devam etmek için giriş yapınız!", "Kimlik yenileme bağlantısı bulunamadı!"), null);
            if (refreshToken.IsNullOrEmpty() && accessToken.IsNullOrEmpty()) return (new HttpStatusModel(401, "Devam etmek için giriş yapınız!", "Kimlik yenileme anahtarı bulunamadı!"), null);

            if (refreshToken.IsValid())
            {
                // A refresh token may only be used when RefreshToken is enabled in configuration.
                // A request that carries only an access token skips this check.
                if (!AuthContainer.Configuration.RefreshToken) return (new HttpStatusModel(401, "Devam etmek için giriş yapınız!", "Kimlik bilgisinin kullanım süresi dolmuş!"), null);
            }

            //IMC Sunucu Sorgusu
            var enKey = Cryptography.Keys.DynamicKey;
            // The refresh token is preferred over the access token in the URL. The app id and the
            // crypto settings ("engine number" then a space and the key) are encrypted with the
            // dynamic key. Response headers are requested so that the new token can be read from
            // them.
            var imcResponse = await SmartHttp.ReturnResponseModelAsync(new RequestModel()
            {
                Type = RequestType.POST,
                Url = AuthContainer.Configuration.IMCAccessPath + "/refreshToken/" + Uri.EscapeDataString(refreshToken ?? accessToken),
                Body = new RefreshTokenRequest
                {
                    ApplicationCode = Dynamic.Encrypt(Publics.AppID.ToString(), enKey),
                    CTExpirySeconds = AuthContainer.Configuration.CTExpirySeconds,
                    RefreshToken = AuthContainer.Configuration.RefreshToken,
                    AllowMultiLogin = AuthContainer.Configuration.AllowMultiLogin,
                    TokenCryptoInfo = Dynamic.Encrypt($"{(int)AuthContainer.Configuration.TokenCryptoEngine} {AuthContainer.Configuration.TokenCryptoKey}", enKey),
                },
                GetResponseHeaders = true
            });


            if (imcResponse.IsSuccessful) //Kimlik Bilgileri Yenilendi.
            {
                // The new token is rendered and stored. It is also cached in Items, so
                // GetCredential returns it for the rest of this request before any stored value.
                var tokenAsString = imcResponse.Headers()["Authorization"];
                credential = CredentialRender.RenderFromToken(tokenAsString);
                context.SetCredential(credential);
                context.Items["Credential"] = credential;
                if (refreshToken.IsValid())
                {
                    context.SlidingRefreshTokenExpiration(refreshToken);
                }
            }
            else //Kimlik Bilgileri Yenilenemedi.
            {
                // Stored tokens are cleared only when a refresh token was used. RemoveCredential
                // runs first, while the refresh token is still stored, so its logout call can read
                // it. The service's error code and messages are passed through unchanged.
                if (refreshToken.IsValid())
                {
                    context.RemoveCredential();
                    context.RemoveRefreshToken();
                }
                return (new HttpStatusModel(imcResponse.Error.Code, imcResponse.Error.Message, imcResponse.Error.SystemMessage), null);
            }
        }
        // Code 100 signals that the later authorization checks may proceed with the returned
        // credential.
        return (new HttpStatusModel(100, "Yetkilendirme verileri geçerli", "Yetki kontrol işlemlerine devam edilebilir."), credential);
    }
}
