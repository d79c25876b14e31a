/*
 * Exercises the self-hosted CDN endpoints through an in-process test server. Each test calls
 * StartAsync, which sets process-wide statics (Publics.AppID and CDNConfigs) before
 * TestHost.StartAsync builds and starts the app. Form builds the multipart bodies: three fixed
 * fields plus any extra parts. Json awaits a request and parses its body into a JObject that the
 * assertions read. The upload tests take result.fileUri and result.filePath from the response,
 * then fetch or delete through the same client and check the file on disk.
 */
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;
using SmartLibrary.Models;
using SmartLibrary.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class SelfCdnTests
{
    // A real 1x1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    private static Task<WebApplication> StartAsync()
    {
        // Uploads are checked against this id. Forms carrying 7 pass, and the theory's case with 8
        // gets code 401.
        Publics.AppID = 7;
        CDNConfigs.UseSelfCDN = true;
        // Only one file type is allowed here. The theory's text part is sent under the name
        // fake.png and is still refused with 400, so the check looks at more than the name's
        // extension.
        CDNConfigs.AllowedFiles = [new FileSignature { Extension = "png", HexSignatures = ["89 50 4E 47 0D 0A 1A 0A"] }];
        return TestHost.StartAsync(TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll }));
    }

    private static MultipartFormDataContent Form(int appId, params (string name, HttpContent content, string file)[] parts)
    {
        // Every form carries AppID from the parameter, plus fixed AppToken and FormCode values.
        // With no extra parts (the theory's default case), only these three fields go out, and the
        // endpoint answers 400.
        var form = new MultipartFormDataContent { { new StringContent(appId.ToString()), "AppID" }, { new StringContent("token"), "AppToken" }, { new StringContent("form"), "FormCode" } };
        foreach (var (name, content, file) in parts)
            if (file is null) form.Add(content, name); else form.Add(content, name, file);
        return form;
    }

    /// <summary>
    /// The request is awaited first and then its body. JObject.Parse throws on a body that is not
    /// JSON, so every endpoint these tests call must answer in JSON, error replies included.
    /// </summary>
    private static async Task<JObject> Json(Task<HttpResponseMessage> request) => JObject.Parse(await (await request).Content.ReadAsStringAsync());

    [Fact]
    public async Task UploadedFileIsServedAndRemoved()
    {
        await using var app = await StartAsync();
        var client = app.GetTestClient();
        // The first upload takes the plain name. Only the second response is kept, because that
        // upload collides with the first.
        await Json(client.PostAsync("/selfCdn/upload", Form(7, ("FormFile", new ByteArrayContent(Png), "kedi ağacı.png"))));
        var res = await Json(client.PostAsync("/selfCdn/upload", Form(7, ("FormFile", new ByteArrayContent(Png), "kedi ağacı.png"))));

        // Turkish letters replaced, the second upload of a name gets a free one.
        string uri = (string)res["result"]["fileUri"], path = (string)res["result"]["filePath"];
        // Traced: "kedi ağacı" has its Turkish letters replaced to give "kedi agaci". The
        // collision adds " (1)" before ".png", and the folder 0007 is app id 7 padded to four
        // digits. The spaces appear escaped as %20 in the URI.
        Assert.Equal("http://localhost/0007/kedi%20agaci%20(1).png", uri);
        // The code is the padded app id, 18 digits and 8 word characters, joined by dashes.
        Assert.Matches(@"^0007-\d{18}-\w{8}$", (string)res["result"]["fileCode"]);
        // Fetching the returned URI gives back exactly the uploaded bytes.
        Assert.Equal(Png, await client.GetByteArrayAsync(uri));

        // The full file URI is passed, escaped, as the val query value.
        var removed = await Json(client.DeleteAsync("/selfCdn/remove?val=" + Uri.EscapeDataString(uri)));
        Assert.True((bool)removed["result"]);
        // A true result is not enough on its own: the file at filePath must also be gone.
        Assert.False(File.Exists(path));
    }

    [Theory]
    [InlineData(7, "base64", 0, null)]
    [InlineData(7, "text", 400, "Dosya türü desteklenmiyor!")]
    [InlineData(8, "png", 401, "Uygulama kimliği geçersiz!")]
    [InlineData(7, "none", 400, "Yüklenecek dosya içeriği bulunamadı!")]
    public async Task UploadChecksAppIdContentAndSignature(int appId, string kind, int code, string message)
    {
        await using var app = await StartAsync();
        // "base64" sends the bytes as text fields with a name and extension. "text" sends
        // non-image bytes under a png name. "png" sends a real file. Anything else sends no
        // content.
        var form = kind switch
        {
            "base64" => Form(appId, ("Base64Data", new StringContent(Convert.ToBase64String(Png)), null), ("FileName", new StringContent("logo"), null), ("FileExtension", new StringContent("png"), null)),
            "text" => Form(appId, ("FormFile", new StringContent("not a picture"), "fake.png")),
            "png" => Form(appId, ("FormFile", new ByteArrayContent(Png), "logo.png")),
            _ => Form(appId)
        };
        var res = await Json(app.GetTestClient().PostAsync("/selfCdn/upload", form));
        // In the inline data, code 0 stands for success, and isSuccessful must agree with it.
        Assert.Equal(code == 0, (bool)res["isSuccessful"]);
        // On success the written file must exist. Otherwise the error code and message are
        // compared together as one tuple.
        if (code == 0) Assert.True(File.Exists((string)res["result"]["filePath"]));
        else Assert.Equal((code, message), ((int)res["error"]["code"], (string)res["error"]["message"]));
    }

    [Fact]
    public async Task TextIsWrittenAndRemoved()
    {
        await using var app = await StartAsync();
        var client = app.GetTestClient();
        // This endpoint takes a JSON model rather than a multipart form.
        var res = await Json(client.PostAsJsonAsync("/selfCdn/uploadText", new TextUploadModel { Reference = "notlar", Definition = "günlük", CurrentUrl = "http://cdn.test/page", Content = "{\"a\":1}" }));
        string uri = (string)res["result"]["fileUri"], path = (string)res["result"]["filePath"];
        // Traced: the host comes from CurrentUrl and its "/page" path is dropped. The app folder
        // 0007 follows, then Reference as a folder, then Definition with "ü" replaced to give
        // gunluk.txt.
        Assert.Equal("http://cdn.test/0007/notlar/gunluk.txt", uri);
        // The content is written to the file unchanged.
        Assert.Equal("{\"a\":1}", File.ReadAllText(path));

        Assert.True((bool)(await Json(client.DeleteAsync("/selfCdn/removeText?fileUrl=" + Uri.EscapeDataString(uri))))["result"]);
        Assert.False(File.Exists(path));
        // A model holding only CurrentUrl, with no reference, definition or content, is refused
        // with code 400.
        var empty = await Json(client.PostAsJsonAsync("/selfCdn/uploadText", new TextUploadModel { CurrentUrl = "http://cdn.test/" }));
        Assert.Equal(400, (int)empty["error"]["code"]);
    }
}
