namespace SmartLibrary.Models
{
    /// <summary>
    /// An HTTP call for SmartHttp: Body goes as JSON, AuthToken as the Authorization header,
    /// TokenKey names a token stored with HttpStatics.AddToken.
    /// </summary>
    public class RequestModel
    {
        public string Url { get; set; }
        public RequestType Type { get; set; } = RequestType.GET;
        public object Body { get; set; }
        public string TokenKey { get; set; }
        public string AuthToken { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public Dictionary<string, string> Cookies { get; set; }
        public bool GetResponseCookies { get; set; }
        public bool GetResponseHeaders { get; set; }
        public bool PassSSLPolicyErrors { get; set; }
    }

    /// <summary>
    /// What an app sends the IMC server to renew a credential from a refresh token.
    /// </summary>
    public class RefreshTokenRequest
    {
        public string ApplicationCode { get; set; }
        public int CTExpirySeconds { get; set; }
        public bool RefreshToken { get; set; }
        public bool AllowMultiLogin { get; set; }
        public string TokenCryptoInfo { get; set; }
    }
}
