/*
 * Exposes anonymous HTTP GET endpoints that hand captcha work to the injected ISmartCaptcha. Model
 * returns the generated captcha model, optionally with its image, while Image returns only the PNG
 * bytes as an uncached file. Check reports whether a code matches a key, and the same key is
 * passed to both generation and verification. Model and Image log each request with the caller's
 * ip and agent, log any failure with the same parameters, and then rethrow it.
 */
using Microsoft.AspNetCore.Mvc;
using SmartLibrary.Captcha;
using SmartLibrary.Models;

namespace SmartLibrary.NetCore
{
    [SAuthorize(Level = AuthFilterLevel.Anonymous, Throttle = "")]
    public class CaptchaController : SmartController
    {
        private readonly ISmartCaptcha smartCaptcha;

        /// <summary>
        /// The "captcha" string is handed to the SmartController base together with the shared http
        /// context.
        /// </summary>
        public CaptchaController(ISmartCaptcha smartCaptcha, ISmartHttpContext http) : base(http, "captcha")
        {
            this.smartCaptcha = smartCaptcha;
        }

        [HttpGet]
        public CaptchaModel Model(string key, int seconds, bool withImage = true, int width = 200, int height = 60, string backColor = "0", string foreColor = "0")
        {
            try
            {
                log.Trace("Captcha modeli istendi", ip, 0,
                    new { key, seconds, withImage, width, height, backColor, foreColor }, ua: agent);
                return smartCaptcha.Generate(key, seconds, withImage, width, height, backColor, foreColor);
            }
            catch (Exception exc)
            {
                log.TryCatch("Capcha modeli teslim etme", ip, 0,
                    new { key, seconds, withImage, width, height, backColor, foreColor }, exc: exc);
                // A bare throw keeps the original stack trace, so callers see the ISmartCaptcha
                // failure rather than a new exception.
                throw;
            }
        }

        [HttpGet]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None, Duration = 0)]
        public async Task<IActionResult> Image(string key, int seconds, int width = 200, int height = 60, string backColor = "0", string foreColor = "0")
        {
            try
            {
                log.Trace("Captcha resmi istendi", ip, 0,
                    new { key, seconds, width, height, backColor, foreColor }, ua: agent);
                var captcha = await smartCaptcha
                    .GenerateAsync(key, seconds, true, width, height, backColor, foreColor);
                // The bytes are wrapped in a MemoryStream, which FileStreamResult disposes after
                // writing the response.
                return new FileStreamResult(new MemoryStream(captcha.ImageContent), "image/png");
            }
            catch (Exception exc)
            {
                log.TryCatch("Capcha resmi teslim etme", ip, 0,
                    new { key, seconds, width, height, backColor, foreColor }, exc: exc);
                throw;
            }
        }

        [HttpGet]
        public async Task<bool> Check(string key, string code)
        {
            // Unlike the other two actions, this one has no logging or catch, so any exception
            // from VerifyAsync propagates unchanged.
            return await smartCaptcha.VerifyAsync(key, code);
        }
    }


}
