/*
 * Writes an uploaded form file, a byte array or base64 text to a path, creating or overwriting the
 * file. The base64 method decodes first, then hands the bytes to the byte-array writer.
 */
using Microsoft.AspNetCore.Http;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// Dosya okuma, düzenleme, kopyalama yapmaya yarayan Stream yöntemleridir
    /// </summary>
    public static class KnStreamHelper
    {
        public static async Task SaveIFormFile(IFormFile formFile, string filePath)
        {
            using FileStream fileStream = File.Create(filePath);
            await formFile.CopyToAsync(fileStream);
            fileStream.Close();
        }

        public static async Task SaveByteArrayFile(byte[] bytes, string filePath)
        {
            using FileStream fileStream = new(filePath, FileMode.Create);
            await fileStream.WriteAsync(bytes);
        }

        public static async Task SaveBase64File(string base64, string filePath)
        {
            // Malformed base64 throws here, before any file is created.
            byte[] data = Convert.FromBase64String(base64);
            await SaveByteArrayFile(data, filePath);
        }
    }
}
