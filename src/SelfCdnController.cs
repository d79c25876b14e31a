/*
 * Receives self-hosted CDN requests to add or delete files and text documents. Both uploads are
 * delegated to the injected IUploadEngine, and file uploads also pass the application id and the
 * request host. Both removals turn the given URL into a physical path under "selfcdn" through the
 * hosting environment, delete the file only if it exists, and report in a ResponseModel whether a
 * file was removed.
 */
using SmartLibrary.Access;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using SmartLibrary.Stream;
using SmartLibrary.NetCore.Services;
using SmartLibrary.NetCore.Helpers;
using SmartLibrary.Statics;
using Microsoft.AspNetCore.Mvc;

namespace SmartLibrary.NetCore
{
    public class SelfCdnController : SmartController
    {
        /// <summary>
        /// The upload engine performs the actual storing for both Upload and UploadText.
        /// </summary>
        private readonly IUploadEngine uploadEngine;
        /// <summary>
        /// The hosting environment maps CDN URLs back to physical file paths for the two remove
        /// actions.
        /// </summary>
        private readonly IWebHostEnvironment env;
        private readonly IKnStream knStream;

        public SelfCdnController(IWebHostEnvironment env, IUploadEngine uploadEngine, IKnStream knStream, ISmartHttpContext http) : base(http)
        {
            this.uploadEngine = uploadEngine;
            this.env = env;
            this.knStream = knStream;
        }

        #region Dosyalar

        [HttpPost]
        public async Task<ResponseModel> Upload(FileUploadModel model)
        {
            log.Trace("Dosya yükleme başvurusu yapıldı", null, 0, model);
            // The host is taken from the current request and passed along with Publics.AppID for
            // each upload.
            return await uploadEngine.UploadFile(model, Publics.AppID, httpContext.GetHost());
        }

        [HttpDelete]
        public async Task<ResponseModel> Remove(string val)
        {
            var response = new ResponseModel();
            log.Trace("Dosya kaldırma başvurusu yapıldı", null, 0, val);
            string filePath = await env.GetPhysicalPathFromUrl(val, "selfcdn");
            // When the path does not exist, nothing is deleted and the response reports false
            // instead of throwing.
            bool removed = System.IO.File.Exists(filePath);
            if (removed) System.IO.File.Delete(filePath);
            return response.Success(removed);
        }

        #endregion

        #region Metinler

        [HttpPost]
        public async Task<ResponseModel> UploadText([FromBody] TextUploadModel model)
        {
            log.Trace("Metin yükleme başvurusu yapıldı", null, 0, model);
            // The text model is bound from the request body and passed to the engine without extra
            // context.
            return await uploadEngine.UploadText(model);
        }

        [HttpDelete]
        public async Task<ResponseModel> RemoveText(string fileUrl)
        {
            var response = new ResponseModel();
            log.Trace("Metin kaldırma başvurusu yapıldı", null, 0, fileUrl);
            // Same path mapping and existence check as Remove, applied to a text file URL.
            string filePath = await env.GetPhysicalPathFromUrl(fileUrl, "selfcdn");
            bool removed = System.IO.File.Exists(filePath);
            if (removed) System.IO.File.Delete(filePath);
            return response.Success(removed);
        }

        #endregion

    }

}
