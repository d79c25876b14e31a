/*
 * Reads the access token for the current request through the shared token container lookup, and
 * wraps any failure of that lookup in a new exception that keeps the original as its inner
 * exception.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Helpers;
using System;

namespace SmartLibrary.NetCore;

public static class AccessTokenExtensions
{
    public static string GetAccessToken(this HttpContext context)
    {
        try
        {
            return context.GetTokenDataFromContainer(AuthTokenType.AccessToken);
        }
        catch (Exception ex)
        {
            throw new Exception("Kimlik yenileme anahtarı getilirken beklenmedik bir hata oluştu! İç hataları inceleyiniz.", ex);
        }
    }
}
