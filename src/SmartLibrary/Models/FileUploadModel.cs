/*
 * Describes an upload request. The application id, application token and form code are checked by
 * data annotations. The payload can arrive as a single form file, several form files, a base64
 * string or a byte array. SetFilePath derives the target directory, file name and extension from
 * these properties.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using SmartLibrary.Attributes;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;

namespace SmartLibrary.Models
{
    public class FileUploadModel
    {

        #region Sistem Doğrulama


        /// <summary>
        /// MinValue(1) makes the default of 0 fail validation, so the caller must supply an id.
        /// </summary>
        [Display(Name = "Uygulama ID")]
        [MinValue(1, ErrorMessage = "{0} boş geçilemez!")]
        public int AppID { get; set; } = 0;

        [Display(Name = "Uygulama Anahtarı")]
        [Required(ErrorMessage = "{0} boş geçilemez!")]
        public string AppToken { get; set; } = null!;

        [Display(Name = "Form Kodu")]
        [Required(ErrorMessage = "{0} boş geçilemez!")]
        public string FormCode { get; set; } = null!;

        #endregion

        public IFormFile?    FormFile { get; set; }
        public IFormFile[]? FormFiles { get; set; }
        public string? Base64Data { get; set; }
        public byte[]? ByteArray { get; set; }

        public string? Directory { get; set; }
        public string? FileName { get; set; }
        public string? FileExtension { get; set; }
        public string? ImageCommand { get; set; }
        public string? UserInfos { get; set; }

        /// <summary>
        /// Worked example: with appKey "app1", Directory "img" and FormFile name "photo.v1.png",
        /// the result is directory "app1/img", fileName "photo.v1" and extension "png".
        /// </summary>
        public (string directory, string fileName, string fileExtension) SetFilePath(string appKey)
        {
            var directory = appKey;
            var fileName = string.Empty;
            var fileExtension = string.Empty;
            // The literal text "null" is treated the same as an absent value.
            if (Directory.IsValid() && Directory != "null")
                directory = directory + "/" + Directory;

            if (FormFile != null)
            {
                // The extension is the text after the last dot, and a name without a dot gets an
                // empty extension.
                fileExtension = FormFile.FileName.Contains('.') ? FormFile.FileName.Split('.').Last() : string.Empty;
                fileName = FormFile.FileName.Replace("." + fileExtension, "");
            }

            // An explicit FileName or FileExtension overrides whatever was taken from the form
            // file.
            if (FileName.IsValid() && FileName != "null")
                fileName = FileName;
            if (FileExtension.IsValid() && FileExtension != "null")
                fileExtension = FileExtension;

            // With no form file and no FileName the name stays empty and this throws; the
            // directory is empty only when appKey is empty.
            if (fileName.IsNullOrEmpty() || directory.IsNullOrEmpty())
            {
                throw new Exception("Dosya ismi ve klasör dizini belirtilmelidir!") ;
            }
            return (directory, fileName, fileExtension);
        }
    }

    public class TextUploadModel
    {
        /// <summary>
        /// The command defaults to "upload" when the client omits it.
        /// </summary>
        public string Command { get; set; } = "upload";
        public string? Reference { get; set; }
        public int ReferenceId { get; set; } = 0;
        public string? Definition { get; set; }
        public string? CurrentUrl { get; set; }
        public string Content { get; set; }
    }
}
