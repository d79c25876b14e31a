/*
 * Checks a captcha answer against the CaptchaModel stored in session under a reference key. It
 * writes the submitted code onto that model and lets IsValid judge it, returning false when no
 * such model exists.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Captcha;

namespace SmartLibrary.NetCore
{
    public static class CatchaExtensions
    {
        public static bool VerifyCaptcha(this HttpContext context, string referenceKey, string code)
        {
            var sessionModel = context.GetSessionModel<CaptchaModel>(referenceKey);
            if (sessionModel != null)
            {
                sessionModel.Code = code;
                return sessionModel.IsValid();
            }
            return false;
        }
    }
}
