using SmartLibrary.Common;
using System.Security.Cryptography.X509Certificates;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// Undefined on the attribute means use the configured level; any other value overrides it.
    /// </summary>
    public enum AuthorizeFilterLevel
    {
        /// <summary>
        /// Yapılandırmaya dahil edilmemiş olanlar için geçici bir liste...
        /// </summary>
        Undefined,

        Enterprise,
        Professional,
        Standard,
        AllowAll
    }
}
