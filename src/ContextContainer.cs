/*
 * Names four places a context value can live: server session, cookies, request/response headers,
 * request query.
 */
using System.ComponentModel;

namespace SmartLibrary.NetCore
{
    public enum ContextContainer
    {
        [Description("Sunucu oturum yapısı")]
        Session = 0,

        [Description("Kullanıcı çerezleri")]
        Cookie = 1,

        [Description("İstek/yanıt üst bilgileri")]
        Header = 2,

        [Description("İstek sorgusu (knToken)")]
        Query = 3
    }
}
