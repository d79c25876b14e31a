/*
 * Turns a failed HttpStatusModel into a response: a login redirect, an access-denied redirect or
 * an error-page redirect. Each method first answers non-browser requests with the status code and
 * the message as the body. Browser requests get plain text when the matching path is not
 * configured. Otherwise the method redirects to a URL that carries the status details plus host
 * and referer. When LoginPath is an absolute URL, the login redirect also carries application and
 * token settings, each encrypted with the dynamic key.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Http.Extensions;
using SmartLibrary.Models;
using SmartLibrary.Extensions;
using System.Dynamic;
using System.Text;
using SmartLibrary.Crypto;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.Statics;


namespace SmartLibrary.NetCore.Midlewares
{
    /// <summary>
    /// SAuthorizeMiddleware uzantı metotları
    /// </summary>
    public static class SAuthorizeMiddlewareExtensions
    {
        /// <summary>
        /// Giriş sayfasını render eder
        /// <para>HTTP 403 ve 401 durumu için kullanılır</para>
        /// </summary>
        /// <param name="context">HTTP bağlamı</param>
        /// <param name="httpStatus">HTTP mesajları</param>
        /// <returns>Asenkron sonuç</returns>
        public static async Task RenderLoginPage(this HttpContext context, HttpStatusModel httpStatus)
        {
            if (!context.IsBrowserRequest())
            {
                // Non-browser callers get the status code with the message written as the body
                // under a JSON content type.
                context.Response.StatusCode = httpStatus.Code;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(httpStatus.Message, Encoding.UTF8);
                return;
            }

            if (AuthContainer.Configuration.LoginPath.IsNullOrEmpty())
            {
                // Without a login path a browser also gets the status code, but with the message
                // as plain text.
                context.Response.StatusCode = httpStatus.Code;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(httpStatus.Message, Encoding.UTF8);
                return;
            }

            #region Standard Values

            // The trailing slash is removed from host so it can be joined to a relative path with
            // a single "/" below.
            string host = context.GetHost().TrimEnd('/');
            string referer = context.GetReferer().TrimEnd('/');
            string returnUrl = context.GetRequestUrl();
            string url;

            #endregion

            #region Cryption Values

            // Only an absolute login URL receives the encrypted settings. A relative LoginPath is
            // joined to the request host and gets only the common parameters.
            if (AuthContainer.Configuration.LoginPath.UrlIsValid())
            {
                string enKey = SmartLibrary.Crypto.Statics.Cryptography.Keys.DynamicKey;

                #region URL Oluştur

                var aid = Dynamic.Encrypt(Publics.AppID.ToString(), enKey);
                // The value encrypted is the local time 24 hours ahead, in yyyy-MM-dd HH:mm:ss
                // form.
                var clp = Dynamic.Encrypt(DateTime.Now.AddHours(24).ToString("yyyy-MM-dd HH:mm:ss"), enKey);
                // The engine's integer value, a space and the token key are encrypted together as
                // one string.
                var tci = Dynamic.Encrypt($"{(int)AuthContainer.Configuration.TokenCryptoEngine} {AuthContainer.Configuration.TokenCryptoKey}", enKey);
                var ces = Dynamic.Encrypt(AuthContainer.Configuration.CTExpirySeconds.ToString(), enKey);
                var res = Dynamic.Encrypt(AuthContainer.Configuration.RTExpirySeconds.ToString(), enKey);
                var aml = Dynamic.Encrypt(AuthContainer.Configuration.AllowMultiLogin.ToString(), enKey);
                var rft = Dynamic.Encrypt(AuthContainer.Configuration.RefreshToken.ToString(), enKey);

                url = $"{AuthContainer.Configuration.LoginPath.TrimEnd('/')}?aid={aid}&clp={clp}&tci={tci}&ces={ces}&res={res}&aml={aml}&rft={rft}";

                #endregion
            }
            else
            {
                url = host + "/" + AuthContainer.Configuration.LoginPath.TrimStart('/').TrimEnd('/');
            }

            #endregion

            // The separator is "&" when the URL already has a query, as in the absolute case, and
            // "?" otherwise. Message, returnUrl and referer are URL-encoded.
            url += $"{(url.Contains('?') ? "&" : "?")}message={HttpUtility.UrlEncode(httpStatus.Message)}&returnUrl={HttpUtility.UrlEncode(returnUrl)}&host={host}&referer={HttpUtility.UrlEncode(referer)}";

            // The original status code is not sent. The browser receives the redirect status set
            // by Response.Redirect, which is 302 by default.
            context.Response.Redirect(url);
        }


        /// <summary>
        /// Erişim reddedildi sayfasını render eder
        /// <para>HTTP 403 ve 401 dışındaki diğer durumlar için kullanılır</para>
        /// </summary>
        /// <param name="context">HTTP bağlamı</param>
        /// <param name="httpStatus">HTTP mesajları</param>
        /// <returns>Asenkron sonuç</returns>
        public static async Task RenderAccessDenied(this HttpContext context, HttpStatusModel httpStatus)
        {
            if (!context.IsBrowserRequest())
            {
                context.Response.StatusCode = httpStatus.Code;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(httpStatus.Message, Encoding.UTF8);
                return;
            }

            if (AuthContainer.Configuration.DeniedPath.IsNullOrEmpty())
            {
                context.Response.StatusCode = httpStatus.Code;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(httpStatus.Message, Encoding.UTF8);
                return;
            }

            #region Standard Values

            int code = httpStatus.Code;
            string message = HttpUtility.UrlEncode(httpStatus.Message);
            // A null Values becomes an empty query value instead of failing on ToString.
            string values = httpStatus.Values != null ? HttpUtility.UrlEncode(httpStatus.Values.ToString()) : "";
            string host = context.GetHost().TrimEnd('/');
            string referer = context.GetReferer().TrimEnd('/');

            #endregion

            #region URL Oluştur

            string baseUrl = AuthContainer.Configuration.DeniedPath.UrlIsValid() ? AuthContainer.Configuration.DeniedPath.TrimEnd('/') : host + "/" + AuthContainer.Configuration.DeniedPath.TrimStart('/').TrimEnd('/');
            string deniedPageUrl = $"{baseUrl}?code={code}&message={message}&values={values}&host={host}&referer={HttpUtility.UrlEncode(referer)}";

            #endregion

            // httpStatus.Code reaches the denied page only through the code query parameter, since
            // Response.Redirect sets its own status.
            context.Response.Redirect(deniedPageUrl);
        }


        /// <summary>
        /// Hata sayfasını render eder
        /// </summary>
        /// <param name="context">HTTP bağlamı</param>
        /// <param name="httpStatus">HTTP mesajları</param>
        /// <returns>Asenkron sonuç</returns>
        public static async Task RenderErrorResult(this HttpContext context, HttpStatusModel httpStatus)
        {
            if (!context.IsBrowserRequest())
            {
                context.Response.StatusCode = httpStatus.Code;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(httpStatus.Message, Encoding.UTF8);
                return;
            }

            if (AuthContainer.Configuration.ErrorPath.IsNullOrEmpty())
            {
                context.Response.StatusCode = httpStatus.Code;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(httpStatus.Message, Encoding.UTF8);
                return;
            }

            #region Standard Values

            int code = httpStatus.Code;
            string message = HttpUtility.UrlEncode(httpStatus.Message);
            // This follows the same null handling as the access-denied page, so both pages receive
            // an identical query shape.
            string values = httpStatus.Values != null ? HttpUtility.UrlEncode(httpStatus.Values.ToString()) : "";
            string host = context.GetHost().TrimEnd('/');
            string referer = context.GetReferer().TrimEnd('/');

            #endregion

            #region URL Oluştur

            // An absolute ErrorPath is used as is, and a relative one is joined to the host. For
            // example, /err/ gives host/err.
            string baseUrl = AuthContainer.Configuration.ErrorPath.UrlIsValid() ? AuthContainer.Configuration.ErrorPath.TrimEnd('/') : host + "/" + AuthContainer.Configuration.ErrorPath.TrimStart('/').TrimEnd('/');
            string errorPageUrl = $"{baseUrl}?code={code}&message={message}&values={values}&host={host}&referer={HttpUtility.UrlEncode(referer)}";

            #endregion

            // As with the other redirects, the status code travels only in the query string.
            context.Response.Redirect(errorPageUrl);
        }
    }


}
