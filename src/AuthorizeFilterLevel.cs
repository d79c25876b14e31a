/*
 * Names the authorization levels an sAuthorize attribute can run. Undefined makes the attribute
 * fall back to the configured level, and each of the other four values selects one filter in its
 * switch.
 */
using SmartLibrary.Common;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace SmartLibrary.NetCore
{
    public enum AuthorizeFilterLevel
    {
        /// <summary>
        /// Yapılandırmaya dahil edilmemiş olanlar için geçici bir liste...
        /// </summary>
        [Description("Bir filtreleme belirtilmemiş")]
        Undefined,

        [Description("Kullanıcının istek yapılan işlem için izni varsa geçiş ver")]
        Enterprise,
        [Description("Kullanıcı belirtilen role sahipse geçiş ver")]
        Professional,
        [Description("Kullanıcı oturumu mevcutsa geçiş ver")]
        Standard,
        [Description("Tüm istekler geçiş ver")]
        AllowAll
    }
}
