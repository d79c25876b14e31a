/*
 * Writes uploaded content to files under the web root and reports where it went. UploadFile checks
 * the app id and that some content source is set, then builds the path from the model. It buffers
 * one source in memory to check its type against the extension, then saves from that same source
 * and returns the size, path, URL and a generated file code. UploadText writes a string to a .txt
 * file. Both turn any exception into a failed response with code 500 instead of throwing.
 */
using Microsoft.AspNetCore.Hosting;
using SmartLibrary.Models;
using SmartLibrary.Extensions;
using SmartLibrary.NetCore.Helpers;
using System.Web;
using SmartLibrary.Statics;
using SmartLibrary.Crypto;

namespace SmartLibrary.NetCore.Services
{
    public class UploadEngine : IUploadEngine
    {
        private readonly IWebHostEnvironment webHostEnvironment;
        public UploadEngine(IWebHostEnvironment env)
        {
            webHostEnvironment = env;
        }

        /// <summary>
        /// (Generic) Dosya Yükleme Motoru
        /// </summary>
        /// <remarks>
        /// + Yüklenecek olan verilerin yapısı uygulamaya göre farklılık arz edeceği için tiplere göre mix bir yapı kurgulanmıştır.
        /// </remarks>
        public async Task<ResponseModel> UploadFile(FileUploadModel model, int appId, string host)
        {
            var response = new ResponseModel();

            try
            {
                // The caller's app id must match the model's; a mismatch fails with 401 before any
                // content is read.
                if (model.AppID != appId)
                    return response.Failed(new ErrorModel { Code = 401, Title = "Yetkisiz Erişim!", Message = "Uygulama kimliği geçersiz!" });

                // At least one of the four content sources must be present, otherwise the call
                // fails with 400.
                if (model.FormFile.IsNull() && model.FormFiles.IsNullOrEmpty() && model.ByteArray.IsNullOrEmpty() && model.Base64Data.IsNullOrEmpty())
                    return response.Failed(new ErrorModel { Code = 400, Title = "İçerik Yok!", Message = "Yüklenecek dosya içeriği bulunamadı!" });

                string appKey = model.AppID.SetToLabel();     // 0001

                var (folderPath, fileName, fileExt) = model.SetFilePath(appKey);
                folderPath = folderPath.NoneTRChar();
                fileName = fileName.NoneTRChar();

                string filePath = webHostEnvironment.SetWwwRootFilePath(folderPath, fileName + "." + fileExt);

                #region  // Content Detected Analysis .......

                // The buffer exists only for the type check and is disposed afterwards. Sources
                // are tried in the order FormFile, ByteArray, Base64Data, and a request carrying
                // only FormFiles is refused here with 400.
                using (var memoryStream = new MemoryStream())
                {
                    if (model.FormFile != null)
                        await model.FormFile.CopyToAsync(memoryStream);
                    else if (model.ByteArray.IsValid())
                        await memoryStream.WriteAsync(model.ByteArray.AsMemory(0, model.ByteArray.Length));
                    else if (model.Base64Data.IsValid())
                        await memoryStream.WriteAsync(Convert.FromBase64String(model.Base64Data));
                    else if (model.FormFiles.IsValid())
                        return response.Failed(new ErrorModel { Code = 400, Title = "Geçersiz İstek!", Message = "Çoklu dosya yükleme işlemi desteklenmiyor!" });

                    byte[] fileBytes = memoryStream.ToArray();
                    // The check sees both the bytes and the extension returned by SetFilePath, so
                    // content that is not allowed is refused before anything is written to disk.
                    if (!CDNConfigs.IsAllowedFile(fileBytes, fileExt))
                        return response.Failed(new ErrorModel { Code = 400, Title = "Hatalı İstek!", Message = "Dosya türü desteklenmiyor!" });
                }

                #endregion

                // Uses the same source order as the check above, so the source that was validated
                // is the one saved.
                if (model.FormFile != null)
                    await KnStreamHelper.SaveIFormFile(model.FormFile, filePath);
                else if (model.ByteArray.IsValid())
                    await KnStreamHelper.SaveByteArrayFile(model.ByteArray, filePath);
                else if (model.Base64Data.IsValid())
                    await KnStreamHelper.SaveBase64File(model.Base64Data, filePath);
                else if (model.FormFiles.IsValid())
                { }

                string fileUri = webHostEnvironment.GetUrlFromPhysicalPath(filePath, host);

                DateTime uploadTime = DateTime.Now;

                string randomCode = Generate.RandomCode(8, 1);

                // Layout: the app key, then 18 digits (two-digit year, month, day, hour, minute,
                // second and six fractional-second digits), then the random code, joined by
                // hyphens.
                string fileCode = $"{appKey}-{uploadTime:yyMMddHHmmssffffff}-{randomCode}";

                // FileLength is read back from disk, so it reflects what was written. If no file
                // exists at filePath, FileInfo.Length throws and the catch below returns 500.
                return response.Success(new
                {
                    FileCount = 1,
                    FileLength = new FileInfo(filePath).Length,
                    model.AppID,
                    UploadTime = uploadTime,
                    FilePath = filePath,
                    FileUri = fileUri,
                    FileCode = fileCode
                });
            }
            catch (Exception exc)
            {
                // Invalid Base64, IO errors and any other exception end up here and are returned
                // with the exception attached rather than rethrown.
                return response.Failed(new ErrorModel { Code = 500, Title = "Hay Aksi!", Message = "Dosya yükleme işleminde beklenmedik bir hata oluştu!", Exception = exc });
            }

        }

        /// <summary>
        /// (Generic) Dosya Yükleme Motoru
        /// </summary>
        /// <remarks>
        /// + Yüklenecek olan verilerin yapısı uygulamaya göre farklılık arz edeceği için tiplere göre mix bir yapı kurgulanmıştır.
        /// </remarks>
        public async Task<ResponseModel> UploadText(TextUploadModel model)
        {
            // The synchronous file write runs inside Task.Run so the caller can await it.
            return await Task.Run(() =>
            {
                var response = new ResponseModel();

                try
                {
                    if (model.Content.IsNullOrEmpty())
                        return response.Failed(new ErrorModel { Code = 400, Title = "İçerik Yok!", Message = "Yüklenecek dosya içeriği bulunamadı!" });

                    // Unlike in UploadFile, the key comes from Publics.AppID, not from the model.
                    string appKey = Publics.AppID.SetToLabel();
                    // Example: with Reference "docs" the folder is the app key plus "/docs"; with
                    // no Reference it is the app key alone.
                    string folderPath = (model.Reference.IsValid() ? appKey + "/" + model.Reference : appKey).NoneTRChar();
                    // Definition names the file when it is set; otherwise the text of ReferenceId
                    // is used.
                    string fileName = (model.Definition.IsValid() ? model.Definition : model.ReferenceId.ToString()).NoneTRChar();
                    string filePath = webHostEnvironment.SetWwwRootFilePath(folderPath, fileName, "txt");
                    // File.WriteAllText replaces any file already at this path.
                    File.WriteAllText(filePath, model.Content);

                    DateTime uploadTime = DateTime.Now;
                    return response.Success(new
                    {
                        UploadTime = uploadTime,
                        FilePath = filePath,
                        FileUri = webHostEnvironment.GetUrlFromPhysicalPath(filePath, new Uri(model.CurrentUrl).GetLeftPart(UriPartial.Authority)),
                        FileCode = $"{appKey}-{uploadTime:yyMMddHHmmssffffff}-{Generate.RandomCode(8, 1)}"
                    });
                }
                catch (Exception exc)
                {
                    return response.Failed(new ErrorModel { Code = 500, Title = "Hay Aksi!", Message = "İçerik yükleme işleminde beklenmedik bir hata oluştu!", Exception = exc });
                }
            });
        }

    }
}
