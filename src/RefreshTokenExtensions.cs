/*
 * Stores, slides, reads and removes the refresh token through the shared token container. Storage
 * expiry defaults to now plus RTExpirySeconds.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using System;

namespace SmartLibrary.NetCore;

public static class RefreshTokenExtensions
{
    public static void SetRefreshToken(this HttpContext context, string refreshToken, DateTime? expiryTime = null)
    {
        // A null token is ignored without error. Without an explicit expiry, the storage expiry is
        // now plus RTExpirySeconds.
        if (refreshToken != null) context.SetTokenDataToContainer(refreshToken, expiryTime ?? DateTime.Now.AddSeconds(AuthContainer.Configuration.RTExpirySeconds), AuthTokenType.RefreshToken);
    }

    public static void SlidingRefreshTokenExpiration(this HttpContext context, string refreshToken)
    {
        // An empty or null token throws. Otherwise the token is stored again, renewing its storage
        // expiry, but only when RTSlidingExpiration is on.
        if (refreshToken.IsNullOrEmpty())
        {
            throw new Exception("Kaydedilecek yenileme anahtarı bulunamadı!");
        }
        if (AuthContainer.Configuration.RTSlidingExpiration) context.SetRefreshToken(refreshToken);
    }

    public static string GetRefreshToken(this HttpContext context)
    {
        try
        {
            return context.GetTokenDataFromContainer(AuthTokenType.RefreshToken);
        }
        catch (Exception ex)
        {
            throw new Exception("Kimlik yenileme anahtarı getilirken beklenmedik bir hata oluştu! İç hataları inceleyiniz.", ex);
        }
    }

    /// <summary>
    /// Only the refresh token entry is removed; the credential is left as it is.
    /// </summary>
    public static void RemoveRefreshToken(this HttpContext context)
    {
        context.RemoveTokenDataFromContainer(AuthTokenType.RefreshToken);
    }
}
