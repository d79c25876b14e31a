using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using SkiaSharp;
using SmartLibrary.Common.Statics;
using SmartLibrary.NetCore;

namespace SmartLibrary.Captcha
{
    /// <summary>
    /// The captcha as the API returns it (the image) and as the session keeps it (salted hash and
    /// expiry, unset on the returned model, so neither serializer writes them there).
    /// </summary>
    public class CaptchaModel
    {
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Code { get; set; }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public byte[] ImageContent { get; set; }

        /// <summary>
        /// Salt and SHA-256 of salt + code, as "salt:hash" in hex.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Hash { get; set; }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? Expire { get; set; }
    }

    public interface ISmartCaptcha
    {
        CaptchaModel Generate(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor);
        Task<CaptchaModel> GenerateAsync(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor);
        Task<bool> VerifyAsync(string key, string code);
    }

    /// <summary>
    /// Keeps the captcha of the current request's session under a key; the code itself is never stored.
    /// </summary>
    public class SmartCaptcha : ISmartCaptcha
    {
        private readonly IHttpContextAccessor http;

        public SmartCaptcha(IHttpContextAccessor http) => this.http = http;

        public CaptchaModel Generate(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor)
        {
            string code = SmartLibrary.Crypto.Generate.RandomCode(CaptchaStatics.CodeLenght, CaptchaStatics.CodeType);
            string salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            http.HttpContext.SetSession(key, new CaptchaModel
            {
                Hash = salt + ":" + CaptchaExtensions.Hash(salt, code),
                Expire = DateTime.UtcNow.AddSeconds(seconds)
            });
            return new CaptchaModel { ImageContent = withImage ? Draw(code, width, height, backColor, foreColor) : null };
        }

        public async Task<CaptchaModel> GenerateAsync(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor)
        {
            await http.HttpContext.Session.LoadAsync();
            return Generate(key, seconds, withImage, width, height, backColor, foreColor);
        }

        public async Task<bool> VerifyAsync(string key, string code)
        {
            await http.HttpContext.Session.LoadAsync();
            return http.HttpContext.VerifyCaptcha(key, code);
        }

        /// <summary>
        /// A PNG with the code centred in DejaVu Sans Bold over a few faint lines; "0" or an unreadable
        /// colour takes the default (white back, dark blue fore).
        /// </summary>
        private static byte[] Draw(string code, int width, int height, string backColor, string foreColor)
        {
            SKColor back = backColor != "0" && SKColor.TryParse(backColor, out var b) ? b : SKColors.White;
            SKColor fore = foreColor != "0" && SKColor.TryParse(foreColor, out var f) ? f : new SKColor(0x1F, 0x2A, 0x60);
            using var surface = SKSurface.Create(new SKImageInfo(width, height));
            var canvas = surface.Canvas;
            canvas.Clear(back);

            using var line = new SKPaint { Color = fore.WithAlpha(0x50), StrokeWidth = 1, IsAntialias = true };
            for (int i = 0; i < 5; i++)
                canvas.DrawLine(RandomNumberGenerator.GetInt32(width), RandomNumberGenerator.GetInt32(height),
                    RandomNumberGenerator.GetInt32(width), RandomNumberGenerator.GetInt32(height), line);

            using var typeface = SKTypeface.FromFamilyName("DejaVu Sans", SKFontStyle.Bold);
            using var font = new SKFont(typeface, height * 0.6f);
            float textWidth = font.MeasureText(code);
            if (textWidth > width * 0.9f)
                font.Size *= width * 0.9f / textWidth;
            font.GetFontMetrics(out var metrics);
            using var text = new SKPaint { Color = fore, IsAntialias = true };
            canvas.DrawText(code, width / 2f, (height - metrics.Ascent - metrics.Descent) / 2f, SKTextAlign.Center, font, text);

            using var image = surface.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }
    }

    public static class CaptchaExtensions
    {
        /// <summary>
        /// True when the code set on the stored model hashes to its hash (letters in any case) before its expiry.
        /// </summary>
        public static bool IsValid(CaptchaModel model)
        {
            if (model.Code is null || model.Hash is null || model.Expire is null || model.Expire <= DateTime.UtcNow)
                return false;
            string[] parts = model.Hash.Split(':');
            return parts.Length == 2 && parts[1] == Hash(parts[0], model.Code.ToUpperInvariant());
        }

        internal static string Hash(string salt, string code) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + code)));
    }
}
