using Newtonsoft.Json;
using SmartLibrary.Extensions;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Models;
using System;
using System.Collections.Generic;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// Credential modeli üzerinden token işlemlerini gerçekleştirir
    /// </summary>
    public static class TokenRender
    {
        /// <summary>
        /// Varsayılan token şema ve şifreleme bilgileri alınarak credential nesnesi http header valuesine uygun key value çiftine çevrilir
        /// </summary>
        public static KeyValuePair<string, string> ToTokenPair(this Credential model)
        {
            // Uses the schema, engine and key from AuthContainer, so
            // CredentialRender.RenderFromToken can read the result back.
            return ToTokenPair(model, AuthContainer.Schema, AuthContainer.Configuration.TokenCryptoEngine, AuthContainer.Configuration.TokenCryptoKey);
        }

        /// <summary>
        /// Parametrelerle gönderilen token bilgileri alınarak credential nesnesi http header valuesine uygun key value çiftine çevrilir
        /// </summary>
        /// <param name="authorizationSchema">Token şema bilgisi gönderilir</param>
        /// <param name="tokenCryptographyEngineType">Token şifreleme motoru</param>
        /// <param name="cryptographKey">Token şifreleme anahtarı</param>
        public static KeyValuePair<string, string> ToTokenPair(this Credential model, string authorizationSchema, CryptoEngine tokenCryptographyEngineType, string cryptographKey)
        {
            // Throws rather than return an empty token for a missing or invalid credential.
            if (model == null || !model.IsValid) throw new Exception("İşlenecek kimlik bulunamadı ya da geçersiz!");

            // The credential goes to JSON first and is then encrypted; RenderFromToken reverses
            // these steps in the opposite order.
            string tokenValue = model.ToJson();
            switch (tokenCryptographyEngineType)
            {
                case CryptoEngine.Dynamic:
                    tokenValue = Dynamic.Encrypt(tokenValue, cryptographKey);
                    break;
                case CryptoEngine.TripleDES:
                    tokenValue = TripleDES.Encrypt(tokenValue, cryptographKey);
                    break;
                case CryptoEngine.SHA256:
                    tokenValue = SHA256.Encrypt(tokenValue, cryptographKey);
                    break;
                default:
                    throw new Exception("Token şifreleme motoru geçersiz!");
            }

            // Key is the schema and value the encrypted token, matching the "schema token" form
            // that RenderFromToken expects.
            return new KeyValuePair<string, string>(authorizationSchema, tokenValue);
        }

        /// <summary>
        /// Varsayılan token şema ve şifreleme bilgileri alınarak credential nesnesi http header valuesine uygun key value çiftine çevrilip, stringe çevrilir
        /// </summary>
        public static string ToTokenString(this Credential model) => model.ToTokenPair().PairToString();
    }
}
