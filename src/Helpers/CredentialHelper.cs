/*
 * Converts between Credential objects and the "schema token" strings that AuthCredentialExtensions
 * stores. Encoding fills a default expiry, serializes to JSON and encrypts with the configured
 * engine and key. The result is paired with AuthContainer.Schema, joined by one space. Decoding
 * strips that prefix, decrypts with the same engine and deserializes. Decoding swallows every
 * failure and returns null, so callers see malformed or undecryptable tokens as no credential.
 */
using Newtonsoft.Json;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.NetCore;
using System.Collections.Generic;

namespace SmartLibrary.NetCore.Helpers
{
    internal static class CredentialHelper
    {
        internal static Credential TokenValueToCredentialModel(this string value)
        {
            try
            {
                if (value.IsValid())
                {
                    if (value.StartsWith(AuthContainer.Schema))
                    {
                        var migrated = true;

                        // The slice skips the schema plus one separator character, then TrimStart
                        // drops any extra spaces: the schema, three spaces and "abc" gives "abc".
                        // A value equal to the schema alone makes the slice throw, which ends in
                        // null.
                        value = value[(AuthContainer.Schema.Length + 1)..];
                        value = value.TrimStart(' ');

                        // An engine not listed here leaves the value unchanged, and it is parsed
                        // as plain JSON.
                        switch (AuthContainer.Configuration.TokenCryptoEngine)
                        {
                            case CryptoEngine.Dynamic:
                                value = Dynamic.Decrypt(value, AuthContainer.Configuration.TokenCryptoKey);
                                break;
                            case CryptoEngine.TripleDES:
                                value = TripleDES.Decrypt(value, AuthContainer.Configuration.TokenCryptoKey);
                                break;
                            case CryptoEngine.SHA256:
                                value = SHA256.Decrypt(value, AuthContainer.Configuration.TokenCryptoKey);
                                break;
                        }

                        // MissingMemberHandling.Error makes any JSON property that Credential
                        // lacks throw, which the catch turns into null.
                        if (value.IsValid())
                            return migrated ?
                                value.ToModel<Credential>(new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error }) :
                                value.ToModel<Credential>();
                    }
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// A default ExpiryTime is set on the passed object to now plus TokenExpirySeconds before
        /// serializing, so the expiry travels inside the encrypted payload.
        /// </summary>
        internal static KeyValuePair<string, string> ConvertToAuthToken(this Credential model)
        {
            if (model == null)
                throw new System.Exception("Kaydedilecek kimlik bilgisi bulunamadı!");

            if (model.ExpiryTime.IsDefault())
                model.ExpiryTime = System.DateTime.Now.AddSeconds(AuthContainer.Configuration.TokenExpirySeconds);

            var authenticationData = model.ToJson();

            switch (AuthContainer.Configuration.TokenCryptoEngine)
            {
                case CryptoEngine.Dynamic:
                    authenticationData = Dynamic.Encrypt(authenticationData, AuthContainer.Configuration.TokenCryptoKey);
                    break;
                case CryptoEngine.TripleDES:
                    authenticationData = TripleDES.Encrypt(authenticationData, AuthContainer.Configuration.TokenCryptoKey);
                    break;
                case CryptoEngine.SHA256:
                    authenticationData = SHA256.Encrypt(authenticationData, AuthContainer.Configuration.TokenCryptoKey);
                    break;
            }

            return new KeyValuePair<string, string>(AuthContainer.Schema, authenticationData);
        }

        internal static string GetAuthTokenString(this Credential model)
        {
            var authToken = ConvertToAuthToken(model);
            return GetAuthTokenString(authToken);
        }

        /// <summary>
        /// Joins with one space, which the Schema.Length + 1 slice in TokenValueToCredentialModel
        /// relies on.
        /// </summary>
        internal static string GetAuthTokenString(this KeyValuePair<string, string> pair)
            => pair.Key + " " + pair.Value;
    }
}
