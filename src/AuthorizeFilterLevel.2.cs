using System.ComponentModel;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// Levels are ordered from least to most restrictive, with Undefined meaning no filter was
    /// chosen.
    /// </summary>
    public enum AuthorizeFilterLevel
    {
        [Description("Tüm istekler geçiş ver")]
        AllowAll = 0,

        [Description("Kullanıcı oturumu mevcutsa geçiş ver")]
        Standard = 1,

        [Description("Kullanıcı belirtilen role sahipse geçiş ver")]
        Professional = 2,

        [Description("Kullanıcının istek yapılan işlem için izni varsa geçiş ver")]
        Enterprise = 3,

        [Description("Bir filtreleme belirtilmemiş")]
        Undefined = 4
    }
}
