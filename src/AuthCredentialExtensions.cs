/*
 * Stores, reads, refreshes and clears a request's credential token in whichever containers the
 * auth configuration enables: session, cookie and header. Writing turns the Credential into a
 * "schema token" string via CredentialHelper and puts that same string into each enabled
 * container. Reading checks session first, then cookie, then the request Authorization header, and
 * decodes the first non-empty value back into a Credential. RefreshCredential joins the two: it
 * loads the current credential when none is passed, pushes its expiry forward and writes it back.
 * Every member reads the shared static AuthContainer.Configuration.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Helpers;
using System;

namespace SmartLibrary.NetCore
{
    public static class AuthCredentialExtensions
    {
        /// <summary>
        /// Overload that always builds the token from the model.
        /// </summary>
        public static void SetCredential(this HttpContext context, Credential model)
            => SetCredential(context, model, null);

        /// <summary>
        /// A valid authTokenData is written unchanged, so a caller can reuse an already encrypted
        /// token string instead of encrypting the model again.
        /// </summary>
        public static void SetCredential(this HttpContext context, Credential model, string authTokenData = null)
        {
            // The GetAuthTokenString fallback fills a default ExpiryTime on the model before
            // serializing, so the model is changed even when cookies are not enabled.
            var authenticationData = authTokenData.IsValid() ? authTokenData : model.GetAuthTokenString();

            if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Session))
                context.SetSession(SessionDefinitions.Credential, authenticationData);

            if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Cookie))
            {
                // Cookies need an expiry, so a default DateTime becomes now plus
                // TokenExpirySeconds (3600 gives one hour). Without authTokenData the expiry was
                // already filled while building the token, so this matters mainly when a ready
                // token string was passed in.
                if (model.ExpiryTime.IsDefault())
                    model.ExpiryTime = DateTime.Now.AddSeconds(AuthContainer.Configuration.TokenExpirySeconds);

                context.SetCookie(SessionDefinitions.Credential, authenticationData, model.ExpiryTime);
            }

            // Header mode only sets the outgoing response header, while reading uses the incoming
            // request's Authorization header, so the client has to send the value back.
            if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Header))
                context.SetResponseHeader("Authorization", authenticationData);
        }

        /// <summary>
        /// A null model is loaded from the current request; if that also yields null, an exception
        /// is thrown rather than writing an empty credential.
        /// </summary>
        public static Credential RefreshCredential(this HttpContext context, Credential model, bool onlyExpireTime = false)
        {
            model ??= context.GetCredential();

            if (model == null)
                throw new Exception("Kaydedilecek kimlik bilgisi bulunamadı!");

            // With onlyExpireTime, or with no IMCAccessPath configured, the expiry slides to now
            // plus TokenExpirySeconds; otherwise the model's expiry stays as it is.
            if (onlyExpireTime || AuthContainer.Configuration.IMCAccessPath.IsNullOrEmpty())
            {
                model.ExpiryTime = DateTime.Now.AddSeconds(AuthContainer.Configuration.TokenExpirySeconds);
            }
            else
            {
            }

            // Writes through the model overload, so the token is encrypted again with the new
            // expiry.
            context.SetCredential(model);

            return model;
        }

        /// <summary>
        /// CredentialHelper returns null for missing or undecodable tokens, so null means no usable
        /// credential. Exceptions raised while reading the containers are wrapped, with the
        /// original kept as the inner exception.
        /// </summary>
        public static Credential GetCredential(this HttpContext context)
        {
            try
            {
                var authenticationData = context.GetCredentialData();
                return CredentialHelper.TokenValueToCredentialModel(authenticationData);
            }
            catch (Exception ex)
            {
                throw new Exception("Kimlik bilgisi modeli getilirken beklenmedik bir hata oluştu! İç hataları inceleyiniz.", ex);
            }
        }

        /// <summary>
        /// Clears the credential key from each enabled container. Header mode also clears the
        /// session and cookie entries and both header collections under
        /// SessionDefinitions.Credential.
        /// </summary>
        public static void RemoveCredential(this HttpContext context)
        {
            if (AuthContainer.Configuration.IMCAccessPath.IsValid())
            {

            }

            if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Session))
            {
                context.RemoveSession(SessionDefinitions.Credential);
            }

            if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Cookie))
            {
                context.RemoveCookie(SessionDefinitions.Credential);
            }

            if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Header))
            {
                context.RemoveSession(SessionDefinitions.Credential);

                context.RemoveCookie(SessionDefinitions.Credential);

                context.RemoveResponseHeader(SessionDefinitions.Credential);

                context.RemoveRequestHeader(SessionDefinitions.Credential);
            }
        }

        /// <summary>
        /// A container is consulted only when the earlier ones gave null or empty, so a session
        /// value wins over a cookie. Returns an empty string when no container is enabled.
        /// </summary>
        private static string GetCredentialData(this HttpContext context)
        {
            string authenticationData = string.Empty;

            if (AuthContainer.Configuration.Containers.Contains(ContextContainer.Session))
                authenticationData = context.GetSessionValue<string>(SessionDefinitions.Credential);

            if (authenticationData.IsNullOrEmpty() && AuthContainer.Configuration.Containers.Contains(ContextContainer.Cookie))
                authenticationData = context.GetCookieValue<string>(SessionDefinitions.Credential);

            if (authenticationData.IsNullOrEmpty() && AuthContainer.Configuration.Containers.Contains(ContextContainer.Header))
                authenticationData = context.Request.Headers["Authorization"];

            return authenticationData;
        }
    }
}
