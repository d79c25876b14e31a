using Newtonsoft.Json;
using SmartLibrary.Extensions;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Models;
using System;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// Credential modeli oluşturur
    /// </summary>
    public static class CredentialRender
    {
        /// <summary>
        /// Varsayılan token şema ve şifreleme bilgileri alınarak token stringden credential nesnesi üretilir
        /// </summary>
        public static Credential RenderFromToken(string token)
        {
            // Uses the schema, engine, key and strictness from AuthContainer, which must match
            // those used by TokenRender.ToTokenPair.
            return RenderFromToken(token, AuthContainer.Schema, AuthContainer.Configuration.TokenCryptoEngine, AuthContainer.Configuration.TokenCryptoKey, AuthContainer.Configuration.ForceConvertToModel);
        }

        /// <summary>
        /// Parametrelerle gönderilen token bilgileri alınarak token stringden credential nesnesi üretilir
        /// </summary>
        /// <param name="authorizationSchema">Token şema bilgisi gönderilir</param>
        /// <param name="tokenCryptographyEngineType">Token şifreleme motoru</param>
        /// <param name="cryptographKey">Token şifreleme anahtarı</param>
        /// <param name="forceConvertToModel">Json dönüşümünde model içinde olmayan bir property gönderilirse hata verilmesini sağlar</param>
        private static Credential RenderFromToken(string token, string authorizationSchema, CryptoEngine tokenCryptographyEngineType, string cryptographKey, bool forceConvertToModel = false)
        {
            // Every exception, including the invalid-engine throw below, ends in null, so callers
            // cannot tell a bad token from a bad setting.
            try
            {
                if (token.IsNullOrEmpty()) return null;
                // The schema must be followed by a space, as in "Bearer abc".
                if (!token.StartsWith(authorizationSchema + " ")) return null;

                // Drops the schema and its space, then any further leading spaces, so "Bearer
                // abc" gives "abc".
                token = token.Substring(AuthContainer.Schema.Length + 1, token.Length - (AuthContainer.Schema.Length + 1)).TrimStart(' ');

                switch (tokenCryptographyEngineType)
                {
                    case CryptoEngine.Dynamic:
                        token = Dynamic.Decrypt(token, cryptographKey);
                        break;
                    case CryptoEngine.TripleDES:
                        token = TripleDES.Decrypt(token, cryptographKey);
                        break;
                    case CryptoEngine.SHA256:
                        token = SHA256.Decrypt(token, cryptographKey);
                        break;
                    default:
                        throw new Exception("Token çözümleme motoru geçersiz!");
                }

                if (token.IsNullOrEmpty()) return null;
                // With forceConvertToModel, a JSON property not in Credential throws, and the
                // catch turns that into null.
                return forceConvertToModel ? token.ToModel<Credential>(new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Error }) : token.ToModel<Credential>();
            }
            catch { return null; }
        }
    }
}
