using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using SmartLibrary.Common.Statics;
using SmartLibrary.Extensions;
using SmartLibrary.Models;

namespace SmartLibrary.Access
{
    /// <summary>
    /// Sends RequestModels over HttpClient. A 2xx answer gives a successful ResponseModel whose
    /// Result is the body; any other answer, or a server that cannot be reached, gives a failed
    /// one whose Error carries the status and the body's message. Nothing is thrown.
    /// </summary>
    public static class SmartHttp
    {
        private static readonly HttpClient client = new(new HttpClientHandler { UseCookies = false });
        private static readonly HttpClient passSSLClient = new(new HttpClientHandler { UseCookies = false, ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });

        public static ResponseModel ReturnResponseModel(this RequestModel request) => request.ReturnResponseModelAsync().GetAwaiter().GetResult();

        public static async Task<ResponseModel> ReturnResponseModelAsync(this RequestModel request)
        {
            var response = new ResponseModel();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(request.Type.ToString()), request.Url);
                if (request.Body is not null)
                    message.Content = new StringContent(request.Body.ToJson(), Encoding.UTF8, "application/json");
                foreach (var header in request.Headers ?? new())
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (request.Cookies.IsValid())
                    message.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", request.Cookies.Select(x => $"{x.Key}={x.Value}")));
                string token = request.AuthToken ?? HttpStatics.GetToken(request.TokenKey);
                if (token.IsValid())
                    message.Headers.TryAddWithoutValidation("Authorization", token);

                using var result = await (request.PassSSLPolicyErrors ? passSSLClient : client).SendAsync(message);
                string body = await result.Content.ReadAsStringAsync();
                if (request.GetResponseHeaders || request.GetResponseCookies)
                {
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var header in result.Headers.Concat(result.Content.Headers))
                        headers[header.Key] = string.Join(", ", header.Value);
                    response.SetHeaders(headers);
                }
                return result.IsSuccessStatusCode ? response.Success(body) : response.Failed(ReadError((int)result.StatusCode, result.ReasonPhrase, body));
            }
            catch (Exception exc)
            {
                return response.Failed(new ErrorModel { Code = 503, Title = "Bağlantı hatası!", Message = "Sunucuya ulaşılamadı!", SystemMessage = exc.Message, Exception = exc });
            }
        }

        public static RequestModel Post(string url, object body) => new() { Url = url, Type = RequestType.POST, Body = body };

        public static ResponseModel Request(RequestModel request) => request.ReturnResponseModel();

        /// <summary>
        /// Appends each public property of the object to the URL as an encoded query value.
        /// </summary>
        public static string SetUrlQuery(string url, object query)
        {
            if (query is null) return url;
            var values = query.GetType().GetProperties()
                .Select(p => $"{HttpUtility.UrlEncode(p.Name)}={HttpUtility.UrlEncode(p.GetValue(query)?.ToJson())}");
            return url + (url.Contains('?') ? "&" : "?") + string.Join("&", values);
        }

        /// <summary>
        /// The error a failed answer carries: Message and SystemMessage from a JSON body where it
        /// has them, else the reason phrase and the body's text.
        /// </summary>
        private static ErrorModel ReadError(int code, string reason, string body)
        {
            var error = new ErrorModel { Code = code, Title = reason, Message = reason, SystemMessage = body };
            try
            {
                if (JToken.Parse(body) is JObject json)
                {
                    error.Message = json.GetValue("message", StringComparison.OrdinalIgnoreCase)?.ToString() ?? reason;
                    error.SystemMessage = json.GetValue("systemMessage", StringComparison.OrdinalIgnoreCase)?.ToString() ?? body;
                }
            }
            catch (Newtonsoft.Json.JsonException) { }
            return error;
        }
    }
}
