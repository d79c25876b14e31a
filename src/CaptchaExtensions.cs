/*
 * Checks a user-entered captcha code against the captcha model kept in session under the reference
 * key, and returns false when no model is stored there.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Captcha;
using SmartLibrary.Models;

namespace SmartLibrary.NetCore;

public static class CaptchaExtensions
{
    public static bool VerifyCaptcha(this HttpContext context, string referenceKey, string code)
    {
        var capModel = context.GetSessionModel<CaptchaModel>(referenceKey);
        if (capModel != null)
        {
            // The entered code is written onto the loaded model, so IsValid receives the code and
            // the stored data together.
            capModel.Code = code;
            return SmartLibrary.Captcha.CaptchaExtensions.IsValid(capModel);
        }
        else return false;
    }
}
