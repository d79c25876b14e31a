/*
 * Produces an ETag as the MD5 of the UTF-8 key bytes followed by the content bytes, so the same
 * content under different paths gets different tags. BitConverter gives dash-separated uppercase
 * pairs; removing the dashes leaves 32 hex characters.
 */
using System;
using System.Security.Cryptography;

namespace SmartLibrary.NetCore.Helpers
{
    internal static class ETagHelper
    {
        /// <summary>
        /// Returns a new array holding a's bytes followed by b's bytes.
        /// </summary>
        private static byte[] Combine(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, c, 0, a.Length);
            Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }

        private static string GenerateETag(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(data);
                var hex = BitConverter.ToString(hash);
                return hex.Replace("-", "");
            }
        }

        internal static string GetETag(string key, byte[] contentBytes)
        {
            var keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
            var combinedBytes = Combine(keyBytes, contentBytes);

            return GenerateETag(combinedBytes);
        }
    }
}
