/*
 * Maps between folders under the web root, physical file paths and URLs. SetWwwRootFilePath builds
 * on SetWwwRootFolderPath, which walks a slash-separated path one segment at a time through
 * SetAndCheckFolder. Each directory along the way is created or required. GetUrlFromPhysicalPath
 * swaps the web-root URI prefix for a host. GetPhysicalPathFromUrl maps a CDN URL to a local path,
 * and in Development against a non-self CDN it downloads the file into a temp folder.
 */
using Microsoft.AspNetCore.Hosting;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using SmartLibrary.Stream;
using SmartLibrary.Statics;
using SmartLibrary.Extensions;
using Microsoft.Extensions.Hosting;
using SmartLibrary.Models;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// IWebHostEnvironment extensions
    /// </summary>
    public static class EnvironmentExtensions
    {
        /// <summary>
        /// Dinamik olarak www-root folder path dosya yolunu oluşturur
        /// </summary>
        /// <param name="create">Eksik klasörlerin oluşturulup oluşturulmayacağı, true ise oluşturulması default değeridir.</param>
        public static string SetWwwRootFolderPath(this IWebHostEnvironment env, string folderPaths, bool create = true)
        {
            // Segments are resolved left to right, each under the one before. For example,
            // "img/avatars" gives WebRootPath/img, then WebRootPath/img/avatars. An empty segment
            // from a doubled slash leaves the path unchanged, because Path.Combine returns the
            // base path for it.
            string[] paths = folderPaths.Split('/');
            string jointPath = SetAndCheckFolder(env.WebRootPath, paths[0], create);
            for (int i = 1; i < paths.Length; i++) jointPath = SetAndCheckFolder(jointPath, paths[i], create);
            return jointPath;
        }

        static string SetAndCheckFolder(string basePath, string newFolder, bool create = true)
        {
            string path = Path.Combine(basePath, newFolder);
            if (!Directory.Exists(path))
            {
                // With create set to false, a missing folder throws DirectoryNotFoundException
                // instead of being created.
                if (create) Directory.CreateDirectory(path);
                else throw new DirectoryNotFoundException("Klasör bulunamadı: " + path);
            }
            return path;
        }
        
        /// <summary>
        /// Dinamik olarak www-root file path dosya yolunu oluşturur
        /// </summary>
        /// <param name="env">www-root volume</param>
        /// <param name="folderPaths">opsyional folder path</param>
        /// <param name="fileName">file name</param>
        /// <param name="fileExts">opsyional file extension</param>
        public static string SetWwwRootFilePath(this IWebHostEnvironment env, string folderPaths, string fileName, string fileExts = null, bool checkName = true, bool create = true)
        {
            string uploadPath = env.SetWwwRootFolderPath(folderPaths, create);
            // The dot and extension are added only when an extension is given. A null fileName
            // with no extension yields the folder path itself.
            string filePath = fileExts.IsValid() ? Path.Combine(uploadPath, fileName + '.' + fileExts) : Path.Combine(uploadPath, fileName ?? "");
            if (checkName) filePath = filePath.CheckFileName();
            return filePath;
        }

        /// <summary>
        /// Fiziksel dosya yolundan URL oluşturur
        /// </summary>
        public static string GetUrlFromPhysicalPath(this IWebHostEnvironment env, string filePath, string host)
        {
            var rootUri = new Uri(env.WebRootPath);
            var fileUri = new Uri(filePath);
            // Both paths become file URIs so the web-root prefix can be replaced by the host as
            // text. A file outside the web root comes back as its unchanged file URI.
            var webUri = fileUri.AbsoluteUri.Replace(rootUri.AbsoluteUri, host);
            return webUri;
        }

        /// <summary>
        /// URL'den fiziksel dosya yolu oluşturur
        /// </summary>
        public static async Task<string> GetPhysicalPathFromUrl(this IWebHostEnvironment env, string cdnUrl, string cdnRootPath = null)
        {
            try
            {
                bool isOnDebug = env.IsDevelopment();
                bool isSelfCdn = "selfcdn".Equals(cdnRootPath, StringComparison.CurrentCultureIgnoreCase);
                string physicalPath = string.Empty;

                // A null cdnRootPath means the configured CDN root, and "selfcdn" in any letter
                // case means the web root. Any other value is used as given.
                if (cdnRootPath == null || isSelfCdn) cdnRootPath = isSelfCdn ? env.WebRootPath : CDNConfigs.RootPath;

                // In Development with an external CDN, the file is downloaded into a cdnTemps
                // folder. It is named with a timestamp and takes the text after the URL's last dot
                // as its extension.
                if (isOnDebug && !isSelfCdn)
                {
                    KnStream ms = new();
                    string tempFolder = ms.SelectFolder(cdnRootPath, "cdnTemps");
                    physicalPath = Path.Combine(tempFolder, $"{DateTime.Now:yyyyMMdd-HHmmssff}.{cdnUrl.Split('.').Last()}");

                    using HttpClient httpClient = new();
                    using HttpResponseMessage httpResult = await httpClient.GetAsync(cdnUrl);
                    // A non-success status throws here, before the temp file is created.
                    httpResult.EnsureSuccessStatusCode();
                    using System.IO.Stream resultStream = await httpResult.Content.ReadAsStreamAsync();
                    using FileStream fileStream = File.Create(physicalPath);
                    await resultStream.CopyToAsync(fileStream);
                }
                else
                {
                    var uri = new Uri(cdnUrl);
                    string pathExt = uri.LocalPath.TrimStart('/');
                    physicalPath = Path.Combine(cdnRootPath, pathExt);
                    physicalPath = physicalPath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                }

                return physicalPath;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
