/*
 * Holds self-CDN settings whose setters are public but whose getters are internal. IsAllowedFile
 * accepts a file only if its extension is configured and its leading bytes match one of that
 * extension's hex signatures.
 */
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Statics;

namespace SmartLibrary.Statics
{
    public static class CDNConfigs
    {
        public static bool UseSelfCDN { internal get; set; } = false;
        
        public static string RootPath { internal get; set; } = null!;

        /// <summary>
        /// The list starts empty, so every file is rejected until it is configured.
        /// </summary>
        public static List<FileSignature> AllowedFiles { internal get; set; } = [];

        /// <summary>
        /// The extension is matched without regard to case. Each signature is space-separated hex,
        /// so "AB 01" becomes two bytes compared with the file's first two bytes. A file shorter
        /// than the signature can never match.
        /// </summary>
        public static bool IsAllowedFile(byte[] fileBytes, string extension)
        {
            var allowedFile = AllowedFiles.FirstOrDefault(x => x.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase));
            if (allowedFile == null) return false;
            foreach (var fileSignature in allowedFile.HexSignatures)
            {
                byte[] signatureBytes = fileSignature.Split(' ').Select(x => Convert.ToByte(x, 16)).ToArray();
                byte[] fileHeader = fileBytes.Take(signatureBytes.Length).ToArray();
                if (signatureBytes.SequenceEqual(fileHeader)) return true;
            }
            return false;
        }

    }
}
