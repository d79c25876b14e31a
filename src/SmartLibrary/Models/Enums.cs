using System.ComponentModel;

namespace SmartLibrary.Models
{
    /// <summary>
    /// Values are lengths in seconds; descriptions are the unit names messages print.
    /// </summary>
    public enum TimeUnit
    {
        [Description("saniye")]
        Second = 1,

        [Description("dakika")]
        Minute = 60,

        [Description("saat")]
        Hour = 3600,

        [Description("gün")]
        Day = 86400
    }

    /// <summary>
    /// Kinds of token; each Category names the request header the token travels in.
    /// </summary>
    public enum AuthTokenType
    {
        [Category("Authorization")]
        Credential,

        [Category("RefreshToken")]
        RefreshToken,

        [Category("AccessToken")]
        AccessToken
    }

    public enum RequestType
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
