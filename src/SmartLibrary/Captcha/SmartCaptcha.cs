namespace SmartLibrary.Captcha
{
    public class CaptchaModel
    {
        public string Code { get; set; }
        public byte[] ImageContent { get; set; }
    }

    public interface ISmartCaptcha
    {
        CaptchaModel Generate(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor);
        Task<CaptchaModel> GenerateAsync(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor);
        Task<bool> VerifyAsync(string key, string code);
    }

    public class SmartCaptcha : ISmartCaptcha
    {
        public CaptchaModel Generate(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor) => throw new NotImplementedException();
        public Task<CaptchaModel> GenerateAsync(string key, int seconds, bool withImage, int width, int height, string backColor, string foreColor) => throw new NotImplementedException();
        public Task<bool> VerifyAsync(string key, string code) => throw new NotImplementedException();
    }

    public static class CaptchaExtensions
    {
        public static bool IsValid(CaptchaModel model) => throw new NotImplementedException();
    }
}
