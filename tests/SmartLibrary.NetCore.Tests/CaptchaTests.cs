/*
 * Tests the captcha endpoints on a test host. An image or a JSON model is issued under a key and
 * tied to the session cookie of that response, and /captcha/check answers "true" or "false" for a
 * key and code. The constructor and Dispose switch the static CaptchaStatics settings around each
 * test, and Start builds a host with captcha turned on. FindCode recovers the issued code through
 * Check so that tests can then try it under another key or after expiry.
 */
using Microsoft.AspNetCore.TestHost;
using SkiaSharp;
using SmartLibrary.Common.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

/// <summary>
/// One-digit codes (CodeLenght 1, digits), so a test finds the code by trying all ten.
/// </summary>
public class CaptchaTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so these static settings are in place before
    /// each test body runs.
    /// </summary>
    public CaptchaTests()
    {
        CaptchaStatics.CodeLenght = 1;
        CaptchaStatics.CodeType = 2;
    }

    /// <summary>
    /// Runs after each test and writes back length 5 and type 1, because the settings are static
    /// and every host in the process reads them.
    /// </summary>
    public void Dispose()
    {
        CaptchaStatics.CodeLenght = 5;
        CaptchaStatics.CodeType = 1;
    }

    private static async Task<(WebApplication app, HttpClient client)> Start(bool newtonsoft = false)
    {
        var config = TestHost.Config();
        config.UseSmartCaptcha = true;
        config.AddNewtonsoftJsonToBuilder = newtonsoft;
        var app = await TestHost.StartAsync(config);
        return (app, app.GetTestClient());
    }

    private static async Task<string> Check(HttpClient client, string cookie, string key, string code)
    {
        // Key and code go into the query unescaped, which works for the plain keys and single
        // digits used here.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/captcha/check?key={key}&code={code}");
        req.Headers.Add("Cookie", cookie);
        return await (await client.SendAsync(req)).Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The code of the session's captcha under key: exactly one of the ten digits answers true.
    /// </summary>
    private static async Task<string> FindCode(HttpClient client, string cookie, string key)
    {
        // Collecting every true digit, instead of stopping at the first, lets Assert.Single fail
        // both when no digit passes and when several do.
        var right = new List<string>();
        for (int d = 0; d < 10; d++)
            if (await Check(client, cookie, key, d.ToString()) == "true") right.Add(d.ToString());
        return Assert.Single(right);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ImageCodeChecksOnlyUnderItsKeyAndModelHidesIt(bool newtonsoft)
    {
        var (app, client) = await Start(newtonsoft);
        await using var _ = app;
        var res = await client.GetAsync("/captcha/image?key=a&seconds=60&width=120&height=40&backColor=00FF00&foreColor=000000");
        Assert.Equal("image/png", res.Content.Headers.ContentType?.MediaType);
        using (var bitmap = SKBitmap.Decode(await res.Content.ReadAsByteArrayAsync()))
        {
            Assert.Equal((120, 40), (bitmap.Width, bitmap.Height));
            // Back colour 00FF00 is SKColors.Lime, and more than half of the 120 × 40 = 4800
            // pixels (over 2400) must keep it, while foreColor 000000 must show up as black.
            Assert.True(bitmap.Pixels.Count(p => p == SKColors.Lime) > 120 * 40 / 2);
            Assert.Contains(bitmap.Pixels, p => p == SKColors.Black);
        }
        string cookie = TestHost.Cookies(res);
        string code = await FindCode(client, cookie, "a");
        Assert.Equal("false", await Check(client, cookie, "other", code));

        // Without width and height the model endpoint draws a 200 × 60 image, and its JSON has
        // imageContent as its only property, so the code never reaches the client under either
        // serializer.
        res = await client.GetAsync("/captcha/model?key=b&seconds=60");
        var model = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(["imageContent"], model.EnumerateObject().Select(p => p.Name));
        var png = model.GetProperty("imageContent").GetBytesFromBase64();
        using var image = SKBitmap.Decode(png);
        Assert.Equal((200, 60), (image.Width, image.Height));
    }

    [Fact]
    public async Task RightCodeAfterExpiryIsFalse()
    {
        var (app, client) = await Start();
        await using var _ = app;
        var res = await client.GetAsync("/captcha/image?key=a&seconds=2");
        string cookie = TestHost.Cookies(res);
        string code = await FindCode(client, cookie, "a");
        // The code lives 2 seconds, so waiting 2100 ms puts this check just past that lifetime.
        await Task.Delay(2100);
        Assert.Equal("false", await Check(client, cookie, "a", code));
    }
}
