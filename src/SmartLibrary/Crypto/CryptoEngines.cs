using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace SmartLibrary.Crypto.Engines
{
    /// <summary>
    /// The engines a token can be encrypted with.
    /// </summary>
    public enum CryptoEngine
    {
        Dynamic = 0,
        TripleDES = 1,
        SHA256 = 2
    }

    /// <summary>
    /// AES-GCM under a key hashed from the given text, with a fresh nonce each call, so the same
    /// input gives a different text every time. Output is Base64url: safe in a URL query, a
    /// cookie, a header and a CSP nonce. Another key, or text that is not its output, gives null.
    /// </summary>
    public static class Dynamic
    {
        public static string Encrypt(string value, string key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(value ?? string.Empty);
            byte[] output = new byte[12 + 16 + plain.Length];
            RandomNumberGenerator.Fill(output.AsSpan(0, 12));
            using var aes = new AesGcm(EngineKeys.Hash(key, "dynamic"), 16);
            aes.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(28), output.AsSpan(12, 16));
            return Base64Url.EncodeToString(output);
        }

        public static string Decrypt(string value, string key)
        {
            byte[] input = EngineKeys.Decode(value);
            if (input is null || input.Length < 28) return null;
            byte[] plain = new byte[input.Length - 28];
            try
            {
                using var aes = new AesGcm(EngineKeys.Hash(key, "dynamic"), 16);
                aes.Decrypt(input.AsSpan(0, 12), input.AsSpan(28), input.AsSpan(12, 16), plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Triple DES (CBC) under a key and IV hashed from the given text: the same input always gives
    /// the same Base64url text. A keyed tag makes another key, or foreign text, give null.
    /// </summary>
    public static class TripleDES
    {
        public static string Encrypt(string value, string key)
        {
            using var des = System.Security.Cryptography.TripleDES.Create();
            byte[] hash = EngineKeys.Hash(key, "tripledes");
            des.Key = hash[..24];
            return EngineKeys.Seal(des.EncryptCbc(Encoding.UTF8.GetBytes(value ?? string.Empty), hash[24..32]), key);
        }

        public static string Decrypt(string value, string key)
        {
            byte[] cipher = EngineKeys.Open(value, key);
            if (cipher is null) return null;
            using var des = System.Security.Cryptography.TripleDES.Create();
            byte[] hash = EngineKeys.Hash(key, "tripledes");
            des.Key = hash[..24];
            return EngineKeys.Plain(() => des.DecryptCbc(cipher, hash[24..32]));
        }
    }

    /// <summary>
    /// AES-256 (CBC) under the SHA-256 of the given text, with an IV derived from the same key:
    /// the same input always gives the same Base64url text. A keyed tag makes another key, or
    /// foreign text, give null.
    /// </summary>
    public static class SHA256
    {
        public static string Encrypt(string value, string key)
        {
            using var aes = Aes.Create();
            aes.Key = EngineKeys.Hash(key, "sha256");
            return EngineKeys.Seal(aes.EncryptCbc(Encoding.UTF8.GetBytes(value ?? string.Empty), EngineKeys.Hash(key, "sha256-iv")[..16]), key);
        }

        public static string Decrypt(string value, string key)
        {
            byte[] cipher = EngineKeys.Open(value, key);
            if (cipher is null) return null;
            using var aes = Aes.Create();
            aes.Key = EngineKeys.Hash(key, "sha256");
            return EngineKeys.Plain(() => aes.DecryptCbc(cipher, EngineKeys.Hash(key, "sha256-iv")[..16]));
        }
    }

    internal static class EngineKeys
    {
        private const int TagLength = 16;

        internal static byte[] Hash(string key, string purpose) => System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(purpose + ":" + key));

        internal static byte[] Decode(string value)
        {
            try
            {
                return string.IsNullOrEmpty(value) ? null : Base64Url.DecodeFromChars(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Appends a tag keyed by the text key and encodes the whole as Base64url.
        /// </summary>
        internal static string Seal(byte[] cipher, string key)
            => Base64Url.EncodeToString([.. cipher, .. HMACSHA256.HashData(Hash(key, "tag"), cipher)[..TagLength]]);

        /// <summary>
        /// The cipher bytes when the tag fits the key, else null.
        /// </summary>
        internal static byte[] Open(string value, string key)
        {
            byte[] input = Decode(value);
            if (input is null || input.Length <= TagLength) return null;
            byte[] cipher = input[..^TagLength];
            byte[] tag = HMACSHA256.HashData(Hash(key, "tag"), cipher)[..TagLength];
            return CryptographicOperations.FixedTimeEquals(tag, input[^TagLength..]) ? cipher : null;
        }

        internal static string Plain(Func<byte[]> decrypt)
        {
            try
            {
                return Encoding.UTF8.GetString(decrypt());
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}

namespace SmartLibrary.Crypto.Statics
{
    public static class Cryptography
    {
        public static class Keys
        {
            /// <summary>
            /// Key of the Dynamic engine for values the application exchanges with itself and the
            /// IMC server; set it at start so every party uses the same one.
            /// </summary>
            public static string DynamicKey { get; set; } = "SmartLibrary.DynamicKey";
        }
    }
}

namespace SmartLibrary.Crypto
{
    public static class CryptoExtensions
    {
        /// <summary>
        /// Decrypts a value written with the Dynamic engine under the dynamic key.
        /// </summary>
        public static string Decrypt(this string value) => Engines.Dynamic.Decrypt(value, Statics.Cryptography.Keys.DynamicKey);
    }

    public static class Generate
    {
        private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";

        /// <summary>
        /// A random code; type 1 takes upper-case letters and digits, 2 digits, 3 upper-case letters.
        /// </summary>
        public static string RandomCode(int length, int type)
        {
            string chars = type switch { 2 => Digits, 3 => Letters, _ => Letters + Digits };
            return RandomNumberGenerator.GetString(chars, length);
        }
    }
}
