using SmartLibrary.Models;
using System.Threading.Tasks;

namespace SmartLibrary.NetCore.Services
{
    /// <summary>
    /// Servis üzerinden FileUploadController vasıtasıyla yapılan dosya transferi işlemi için gereken methodlar
    /// </summary>
    public interface IUploadEngine
    {
        /// <summary>
        /// Byte/Stream/Path dosya gönderme yöntemi
        /// </summary>
        Task<ResponseModel> UploadFile(FileUploadModel model, int appId, string host);

        /// <summary>
        /// Plain text gönderme yöntemi
        /// </summary>
        Task<ResponseModel> UploadText(TextUploadModel model);
    }
}
