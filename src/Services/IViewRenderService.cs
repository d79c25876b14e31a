using System.Threading.Tasks;

namespace SmartLibrary.NetCore.Services
{
    /// <summary>
    /// Sadece View render işlemi için kullanılır, View gönderilmez!
    /// </summary>
    public interface IViewRenderService
    {
        /// <summary>
        /// Servis üzerinden cshtml bilgisini dönüştürür ve gerekli olan js pluginlerini script tagı içine yerleştirir
        /// </summary>
        Task<string> RenderToStringAsync(string viewName, object model);

        /// <summary>
        /// Servis üzerinden cshtml bilgisini dönüştürür ve isteğe bağlı olarak forScript parametresi set edildiğinde script tagı içine gömülü olan tüm plugin çağırmalarını alır
        /// </summary>
        Task<string> RenderToStringAsync(string viewName, object model, bool forScript);
    }
}
