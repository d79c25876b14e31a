/*
 * Tests the app against a local IMC server. ImcFixture starts it once per class on a free loopback
 * port, with a users file that maps refresh tokens to users. Each test starts an app that shares
 * IMC's DynamicKey. The tests cover renewal from a refresh token, logout at IMC on removal, the
 * sAuth/process and sAuthMng/save hand-offs with their vt time stamps and redirect rules, and the
 * failed models SmartHttp returns.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.TestHost;
using SmartLibrary.Access;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Helpers;
using SmartLibrary.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

/// <summary>
/// The IMC stand-in of stubs/Imc on a free loopback port, with its own users file.
/// </summary>
public sealed class ImcFixture : IAsyncLifetime
{
    public const string Key = "imc-test-key";
    private WebApplication imc;

    public string Url { get; private set; }

    public async Task InitializeAsync()
    {
        string users = Path.Combine(Directory.CreateTempSubdirectory("imc-").FullName, "users.json");
        // Only the logout test uses knrt-gone, because after that test IMC refuses it for the rest
        // of the shared fixture.
        File.WriteAllText(users, """{ "knrt-ayse": { "ID": 1, "UserName": "ayse", "SystemRoleIDs": [3] }, "knrt-gone": { "ID": 2, "UserName": "gone" }, "knrt/deniz+4=": { "ID": 4, "UserName": "deniz" } }""");
        // Port 0 lets the OS pick the port, so Url can be read from imc.Urls only after StartAsync
        // has bound it.
        imc = ImcStandIn.Create(["--urls=http://127.0.0.1:0", $"--DynamicKey={Key}", $"--UsersFile={users}"]);
        await imc.StartAsync();
        Url = imc.Urls.First();
    }

    public async Task DisposeAsync() => await imc.DisposeAsync();
}

public class ImcTests(ImcFixture imc) : IClassFixture<ImcFixture>
{
    private async Task<WebApplication> StartApp()
    {
        // This static key must equal IMC's so that vt values encrypted with ImcFixture.Key decrypt
        // in the app; the credential token itself uses TripleDES under app-key.
        Cryptography.Keys.DynamicKey = ImcFixture.Key;
        return await TestHost.StartAsync(TestHost.Config(new AuthConfig { IMCAccessPath = imc.Url, TokenCryptoEngine = CryptoEngine.TripleDES, TokenCryptoKey = "app-key" }));
    }

    [Fact]
    public async Task RefreshTokenRenewsTheCredentialOrClearsBoth()
    {
        await using var app = await StartApp();
        // Only a refresh token is sent, so the Standard-level who action must get a credential
        // from IMC before it answers.
        var visitor = new Visitor(app.GetTestClient()) { Cookies = $"{SessionDefinitions.RefreshToken}=knrt-ayse" };

        Assert.Equal("1|ayse|3||False|", await visitor.GetStringAsync("/credTest/who"));
        Assert.Contains(SessionDefinitions.Credential + "=", visitor.Cookies);

        // A token with the characters of Base64 reaches IMC whole.
        visitor.Cookies = $"{SessionDefinitions.RefreshToken}=knrt/deniz+4=";
        Assert.Equal("4|deniz|||False|", await visitor.GetStringAsync("/credTest/who"));

        // An unreadable credential plus a token IMC doesn't know gives 401, and the response
        // deletes both cookies, leaving the visitor with none.
        visitor.Cookies = $"{SessionDefinitions.Credential}=expired; {SessionDefinitions.RefreshToken}=knrt-unknown";
        var response = await visitor.SendAsync(HttpMethod.Get, "/credTest/who");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("", visitor.Cookies);
    }

    [Fact]
    public async Task RemovingTheCredentialLogsOutAtImc()
    {
        await using var app = await StartApp();
        var visitor = new Visitor(app.GetTestClient()) { Cookies = $"{SessionDefinitions.RefreshToken}=knrt-gone" };

        Assert.Equal("2|gone|||False|", await visitor.GetStringAsync("/credTest/who"));
        Assert.Equal("none", await visitor.GetStringAsync("/credTest/remove"));
        // After removal only the refresh token cookie is left, yet the next who is refused, so IMC
        // no longer renews from that token.
        Assert.Equal($"{SessionDefinitions.RefreshToken}=knrt-gone", visitor.Cookies);
        Assert.Equal(HttpStatusCode.Unauthorized, (await visitor.SendAsync(HttpMethod.Get, "/credTest/who")).StatusCode);
    }

    [Theory]
    [InlineData("knrt-ayse", 60, "/", "/")]
    [InlineData("knrt-ayse", 60, "http://localhost/home", "http://localhost/home")]
    [InlineData("knrt-ayse", -60, "/", null)]
    [InlineData("knrt-ayse", 60, "http://evil.test/", null)]
    [InlineData("knrt-unknown", 60, "/", null)]
    public async Task SAuthProcessStoresBothTokensAndRedirectsOnlyToTheApp(string rt, int vtSeconds, string url, string location)
    {
        await using var app = await StartApp();
        var visitor = new Visitor(app.GetTestClient());
        // vt is an expiry moment in local time encrypted with IMC's key; -60 seconds makes it
        // already past.
        string vt = Dynamic.Encrypt(DateTime.Now.AddSeconds(vtSeconds).ToString("yyyy-MM-dd HH:mm:ss"), ImcFixture.Key);

        var response = await visitor.SendAsync(HttpMethod.Get, $"/sAuth/process?rt={rt}&vt={vt}&url={Uri.EscapeDataString(url)}");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Every failure (expired vt, unknown token, or a URL on another host) redirects to the
        // error page and sets no cookie.
        if (location is null)
        {
            Assert.StartsWith("http://localhost/error/index?", response.Headers.Location.OriginalString);
            Assert.Equal("", visitor.Cookies);
            return;
        }
        Assert.Equal(location, response.Headers.Location.OriginalString);
        Assert.Contains($"{SessionDefinitions.RefreshToken}=knrt-ayse", visitor.Cookies);
        Assert.Equal("1|ayse|3||False|", await visitor.GetStringAsync("/credTest/get"));
    }

    [Theory]
    [InlineData(60, "/home", "/home")]
    [InlineData(60, "http://evil.test/", "/")]
    [InlineData(-60, "/home", null)]
    [InlineData(60, "/home", null, "SLA")] // vt under a key other than the app's DynamicKey
    public async Task SAuthMngSaveStoresBothWithTheGivenLifetimes(int vtSeconds, string urlToRedirect, string location, string vtKey = ImcFixture.Key)
    {
        await using var app = await StartApp();
        // Replaces the static process list with one rule allowing POST to SAuthMng/Save in this
        // app, so the action passes the process check.
        AuthContainer.SystemProcesses = [new ProcessModel { ApplicationID = Publics.AppID, ProLayer = Publics.AppLayer, ProController = "SAuthMng", ProAction = "Save", ProMethode = "POST", AllowType = "allow" }];
        var visitor = new Visitor(app.GetTestClient());
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["rt"] = "knrt-ayse", ["res"] = "600", ["ces"] = "300", ["urlToRedirect"] = urlToRedirect,
            ["ct"] = new Credential { ID = 5, UserName = "zeynep", ExpiryTime = DateTime.Now.AddHours(1) }.ToTokenString(),
            ["vt"] = Dynamic.Encrypt(DateTime.Now.AddSeconds(vtSeconds).ToString("yyyy-MM-dd HH:mm:ss"), vtKey),
        });

        var response = await visitor.SendAsync(HttpMethod.Post, "/sAuthMng/save", form);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Unlike sAuth/process, an off-host urlToRedirect falls back to /, and only a bad vt leads
        // to the error page.
        if (location is null)
        {
            Assert.StartsWith("http://localhost/error/index?", response.Headers.Location.OriginalString);
            return;
        }
        Assert.Equal(location, response.Headers.Location.OriginalString);
        var cookies = response.Headers.GetValues("Set-Cookie").ToList();
        foreach (var (name, seconds) in new[] { (SessionDefinitions.RefreshToken, 600), (SessionDefinitions.Credential, 300) })
        {
            var expires = DateTimeOffset.Parse(Regex.Match(cookies.Single(x => x.StartsWith(name + "=")), "expires=([^;]+)").Groups[1].Value);
            // res and ces set the lifetimes of the refresh token and credential cookies to 600 and
            // 300 seconds; the range allows 5 seconds spent in the test and 1 second for rounding
            // in the expires date.
            Assert.InRange((expires - DateTimeOffset.UtcNow).TotalSeconds, seconds - 5, seconds + 1);
        }
        Assert.Equal("5|zeynep|||False|", await visitor.GetStringAsync("/credTest/get"));
    }

    [Fact]
    public async Task SmartHttpGivesFailedModelsInsteadOfExceptions()
    {
        // The request to port 1 fails, and the failure comes back in the model instead of being
        // thrown.
        var unreachable = await new RequestModel { Url = "http://127.0.0.1:1/x" }.ReturnResponseModelAsync();
        Assert.False(unreachable.IsSuccessful);
        Assert.NotNull(unreachable.Error);

        var refused = SmartHttp.Request(SmartHttp.Post(imc.Url + "/refreshToken/knrt-unknown", new RefreshTokenRequest()));
        Assert.False(refused.IsSuccessful);
        // IMC refuses the unknown token with 401, and its code and message are carried into Error.
        Assert.Equal((401, "Devam etmek için giriş yapınız!"), (refused.Error.Code, refused.Error.Message));
    }
}
