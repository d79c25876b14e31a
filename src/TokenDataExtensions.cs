/*
 * Stores, reads and removes the credential, refresh token and access token in the containers the
 * configuration lists: session, cookie and headers, plus the query string for reading access
 * tokens. Writes go to every configured container. Reads try session, then cookie, then header,
 * then query, and stop at the first non-empty value. Session and cookie keep tokens without the
 * "Schema " prefix, and reading a credential adds the prefix back, so a credential read from these
 * stores is in the schema-prefixed form again.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using System;
using System.Linq;

namespace SmartLibrary.NetCore;

public static class TokenDataExtensions
{
    /// <summary>
    /// Session and cookie receive the token with "Schema " removed, while the response header gets
    /// it unchanged. Only the cookie uses expiryTime. The header name is the token type's enum
    /// category.
    /// </summary>
    internal static void SetTokenDataToContainer(this HttpContext context, string token, DateTime expiryTime, AuthTokenType type)
    {
        string tokenAccessKey = GetTokenAccessKey(type);

        //Package - Session
        if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Session)) context.SetSession(tokenAccessKey, token.Replace(AuthContainer.Schema + " ", ""));
        //Package - Cookie
        if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Cookie)) context.SetCookie(tokenAccessKey, token.Replace(AuthContainer.Schema + " ", ""), expiryTime);
        //Package - Header
        if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Header))
        {
            var resKey = type.GetEnumCategory();
            context.SetResponseHeader(resKey, token);
        }
    }

    /// <summary>
    /// Returns empty when nothing is configured. A header or query value that fails its prefix
    /// check becomes null.
    /// </summary>
    internal static string GetTokenDataFromContainer(this HttpContext context, AuthTokenType type)
    {
        string result = string.Empty;
        string tokenAccessKey = GetTokenAccessKey(type);

        //Package - Session
        if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Session)) result = context.GetSessionValue<string>(tokenAccessKey);
        //Package - Cookie
        if (result.IsNullOrEmpty() && AuthContainer.Configuration.Containers.Contains(ContextContainer.Cookie)) result = context.GetCookieValue<string>(tokenAccessKey);
        // Restores the stripped schema; for example, a stored "abc" becomes Schema + " abc". A hit
        // from session or cookie is therefore never checked against the header prefix rules.
        if (type == AuthTokenType.Credential && result.IsValid()) result = AuthContainer.Schema + " " + result;
        //Package - Header
        if (result.IsNullOrEmpty() && AuthContainer.Configuration.Containers.Contains(ContextContainer.Header))
        {
            var reqKey = type.GetEnumCategory();
            switch (type)
            {
                case AuthTokenType.Credential:
                    result = context.Request.Headers[reqKey];
                    // A credential header must already start with the schema; otherwise it is
                    // discarded.
                    if (result.IsValid() && !result.StartsWith(AuthContainer.Schema)) result = null;
                    break;
                case AuthTokenType.RefreshToken:
                case AuthTokenType.AccessToken:
                    result = context.Request.Headers[reqKey];
                    // Refresh and access tokens fall back to the standard Authorization header.
                    // The prefixes "knrt-" and "knat-" tell the two kinds apart, so a value of the
                    // other kind is dropped.
                    if (result.IsNullOrEmpty()) result = context.Request.Headers.Authorization;
                    if (result.IsValid())
                        switch (type)
                        {
                            case AuthTokenType.RefreshToken: if (!result.StartsWith("knrt-")) result = null; break;
                            case AuthTokenType.AccessToken: if (!result.StartsWith("knat-")) result = null; break;
                        }
                    break;
            }

        }
        // Only access tokens may come from the query string, under knToken, and they must also
        // carry the "knat-" prefix.
        if (result.IsNullOrEmpty() && type == AuthTokenType.AccessToken && AuthContainer.Configuration.Containers.Contains(ContextContainer.Query))
        {
            result = context.Request.Query["knToken"];
            if (result.IsValid() && !result.StartsWith("knat-")) result = null;
        }
        return result;
    }

    /// <summary>
    /// Removal mirrors the write containers. In header mode the header is stripped from both the
    /// response and the request, so later reads in this request no longer find it.
    /// </summary>
    internal static void RemoveTokenDataFromContainer(this HttpContext context, AuthTokenType type)
    {
        var tokenAccessKey = GetTokenAccessKey(type);

        //Package - Session
        if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Session)) context.RemoveSession(tokenAccessKey);
        //Package - Cookie
        if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Cookie)) context.RemoveCookie(tokenAccessKey);
        //Package - Header
        if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Header))
        {
            // In header mode session and cookie entries are removed too, even when those
            // containers are not configured (the session only where the app has one).
            context.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session.Remove(tokenAccessKey);
            context.RemoveCookie(tokenAccessKey);
            var key = type.GetEnumCategory();
            context.RemoveResponseHeader(key);
            context.RemoveRequestHeader(key);
        }
    }

    /// <summary>
    /// Each type maps to its session definition name, which serves as both the session key and the
    /// cookie name; an unknown type gets an empty key.
    /// </summary>
    private static string GetTokenAccessKey(AuthTokenType type)
    {
        return type switch
        {
            AuthTokenType.Credential => SessionDefinitions.Credential,
            AuthTokenType.RefreshToken => SessionDefinitions.RefreshToken,
            AuthTokenType.AccessToken => SessionDefinitions.AccessToken,
            _ => string.Empty,
        };
    }
}
