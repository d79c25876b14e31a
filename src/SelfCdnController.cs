using SmartLibrary.Access;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using SmartLibrary.Stream;
using SmartLibrary.NetCore.Services;
using Microsoft.AspNetCore.Mvc;

namespace SmartLibrary.NetCore
{
    public class SelfCdnController : SmartController
    {
        private readonly IUploadEngine uploadEngine;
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
            var response = new ResponseModel();
            await Task.Delay(0);
            log.Trace("Dosya yükleme başvurusu yapıldı", (string?)null, 0, model);
            return response;
        }

        [HttpDelete]
        public async Task<ResponseModel> Remove(string val)
        {
            var response = new ResponseModel();
            await Task.Delay(0);
            log.Trace("Dosya kaldırma başvurusu yapıldı", (string?)null, 0, val);
            return response;
        }

        #endregion

        #region Metinler

        [HttpPost]
        public async Task<ResponseModel> UploadText([FromBody] TextUploadModel model)
        {
            var response = new ResponseModel();
            await Task.Delay(0);
            log.Trace("Metin yükleme başvurusu yapıldı", (string?)null, 0, model);
            return response;
        }

        [HttpDelete]
        public async Task<ResponseModel> RemoveText(string fileUrl)
        {
            var response = new ResponseModel();
            await Task.Delay(0);
            log.Trace("Metin kaldırma başvurusu yapıldı", (string?)null, 0, fileUrl);
            return response;
        }

        #endregion

    }

}
