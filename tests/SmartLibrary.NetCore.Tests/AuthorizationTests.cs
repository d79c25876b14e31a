/*
 * Drives the library's authorization filters end to end through an in-memory host from TestHost,
 * calling a one-action probe controller. Req builds each request with a chosen method, Accept
 * header, client address header and optional cookie. CredentialCookie builds a valid credential
 * carrying the given system roles. The tests cover the Standard level's login handling,
 * query-string XSS refusal and its report, and Enterprise allow, block and check rules from
 * SystemProcesses. They also check that the series GetAvailables lists equals the series
 * GetProcessSeries builds for the matching request. Several tests change static settings that stay
 * set for later tests in the same process.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.TestHost;
using SmartLibrary.Crypto.Engines;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Helpers;
using SmartLibrary.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class GuardProbeController : SmartController
{
    public GuardProbeController(ISmartHttpContext http) : base(http, "auth") { }

    /// <summary>
    /// Reached at /guardProbe/open; q binds from the query, and other query values such as val bind
    /// to nothing.
    /// </summary>
    public string Open(string q) => "ok";
}

public class AuthorizationTests
{
    /// <summary>
    /// Accept defaults to JSON, which gets the JSON 401 instead of a login redirect; the data rows
    /// treat a request without X-Test-IP as coming from 127.0.0.1.
    /// </summary>
    internal static HttpRequestMessage Req(string method, string url, string ip = null, string accept = "application/json", string cookie = null)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), url);
        req.Headers.TryAddWithoutValidation("Accept", accept);
        if (ip is not null) req.Headers.Add("X-Test-IP", ip);
        if (cookie is not null) req.Headers.Add("Cookie", cookie);
        return req;
    }

    /// <summary>
    /// The credential cookie as the library writes it: the token of TokenRender without its schema.
    /// </summary>
    internal static string CredentialCookie(params int[] roles)
    {
        // ID 9 and an expiry an hour ahead satisfy IsValid; the given roles become the
        // SystemRoleIDs that the Enterprise check filter tests.
        var credential = new Credential { ID = 9, ExpiryTime = DateTime.Now.AddHours(1), SystemRoleIDs = roles.ToList() };
        // The cookie value is the token text with AuthContainer.Schema and its following space
        // removed.
        return $"{SessionDefinitions.Credential}={credential.ToTokenString().Replace(AuthContainer.Schema + " ", "")}";
    }

    [Fact]
    public async Task StandardLevelAsksForACredential()
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig { LoginPath = "/account/login" }));
        var client = app.GetTestClient();

        // An unsupported method is refused with 405 before any credential check.
        Assert.Equal(405, (int)(await client.SendAsync(Req("TRACE", "/guardProbe/open"))).StatusCode);

        var api = await client.SendAsync(Req("DELETE", "/guardProbe/open?val=1"));
        Assert.Equal(401, (int)api.StatusCode);
        Assert.Equal("application/json", api.Content.Headers.ContentType.MediaType);
        Assert.Equal("Devam etmek için giriş yapınız!", await api.Content.ReadAsStringAsync());

        var browser = await client.SendAsync(Req("GET", "/guardProbe/open?a=1&b=2", accept: "text/html"));
        Assert.Equal(302, (int)browser.StatusCode);
        string login = browser.Headers.Location.ToString();
        Assert.StartsWith("http://localhost/account/login?message=", login);
        // Only the returnUrl value is asserted, so the trailing '&' just requires another
        // parameter to follow; the whole request URL, query included, is escaped with lowercase
        // hex.
        Assert.Contains("&returnUrl=http%3a%2f%2flocalhost%2fguardProbe%2fopen%3fa%3d1%26b%3d2&", login);

        // Static settings that stay changed for later tests; with an absolute LoginPath the
        // redirect leaves the host and carries the app id.
        Cryptography.Keys.DynamicKey = "test-dynamic-key";
        AuthContainer.Configuration.LoginPath = "https://login.test/sign-in";
        var remote = new Uri((await client.SendAsync(Req("GET", "/guardProbe/open", accept: "text/html"))).Headers.Location.ToString());
        Assert.Equal("https://login.test/sign-in", remote.GetLeftPart(UriPartial.Path));
        // aid must decrypt with the same dynamic key back to Publics.AppID.
        Assert.Equal(Publics.AppID.ToString(), Dynamic.Decrypt(System.Web.HttpUtility.ParseQueryString(remote.Query)["aid"], "test-dynamic-key"));

        // The same DELETE that got 401 passes once a valid credential cookie is sent.
        var passed = await client.SendAsync(Req("DELETE", "/guardProbe/open?val=1", cookie: CredentialCookie()));
        Assert.Equal(200, (int)passed.StatusCode);
    }

    [Fact]
    public async Task XssInTheQueryIsRefusedAndReportedOrNotWhenTheReportFails()
    {
        var reports = new List<string>();
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; receiver.Urls gives the real address after
        // StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var receiver = builder.Build();
        receiver.MapPost("/report", async (HttpRequest r) => reports.Add(await new StreamReader(r.Body).ReadToEndAsync()));
        await receiver.StartAsync();
        try
        {
            await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll }));
            var client = app.GetTestClient();
            // A harmless value passes first, so the later 400s come from the script text and not
            // from the level.
            Assert.Equal(200, (int)(await client.SendAsync(Req("GET", "/guardProbe/open?q=plain"))).StatusCode);
            // The first URI reaches the receiver; the second is one whose report the test expects
            // never to arrive.
            foreach (var uri in new[] { receiver.Urls.First() + "/report", "http://127.0.0.1:9/report" })
            {
                SecurityDefinitions.ServerSideSecurityReportUri = uri;
                var res = await client.SendAsync(Req("GET", "/guardProbe/open?q=%3Cscript%3Ealert(1)%3C/script%3E"));
                Assert.Equal(400, (int)res.StatusCode);
            }
            // Exactly one report is recorded, yet both requests got 400, so a failed report does
            // not change the refusal.
            string report = Assert.Single(reports);
            Assert.Contains("\"csp-report\"", report);
            Assert.Contains("<script>alert(1)</script>", report);
        }
        finally { SecurityDefinitions.ServerSideSecurityReportUri = null; }
    }

    [Theory]
    [InlineData("GET", "10.9.1.1", 0, 200)]      // allow, address in the CIDR block
    [InlineData("GET", "192.168.5.9", 0, 200)]   // allow, address at the end of the a-b range
    [InlineData("GET", null, 0, 403)]            // 127.0.0.1 is not among AllowedIPs
    [InlineData("POST", null, 0, 405)]           // block
    [InlineData("PUT", null, 0, 401)]            // check without a credential
    [InlineData("PUT", null, 7, 200)]            // check, credential holds the process's role
    [InlineData("PUT", null, 8, 401)]            // check, credential without the role (402 shown as 401)
    [InlineData("DELETE", null, 0, 404)]         // no process for this request
    public async Task EnterpriseFollowsTheSystemProcesses(string method, string ip, int role, int status)
    {
        var config = TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.Enterprise });
        // ProSeries upper-cases each part, so the mixed-case names give the same series as the
        // request's route values.
        ProcessModel Process(string verb, string allow) => new() { ApplicationID = Publics.AppID, ProController = "GuardProbe", ProAction = "Open", ProMethode = verb, AllowType = allow };
        config.SystemProcesses =
        [
            Process("GET", "allow"), Process("POST", "block"), Process("PUT", "check")
        ];
        config.SystemProcesses[0].AllowedIPs = "10.9.0.0/16, 192.168.5.1-192.168.5.9";
        // Matches the credential from CredentialCookie(7) through HasAnyFilterAuths on the roles
        // filter.
        config.SystemProcesses[2].AllowedSystemRoles = "7";
        await using var app = await TestHost.StartAsync(config);

        var res = await app.GetTestClient().SendAsync(Req(method, "/guardProbe/open", ip, cookie: role > 0 ? CredentialCookie(role) : null));
        Assert.Equal(status, (int)res.StatusCode);
    }

    /// <summary>
    /// Short-circuits every action with its computed series as the body, so a response shows what
    /// GetProcessSeries built for that request.
    /// </summary>
    private class SeriesProbe : IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
            => context.Result = new ContentResult { Content = context.HttpContext.GetProcessSeries(Publics.AppID, Publics.AppLayer) };

        public void OnActionExecuted(ActionExecutedContext context) { }
    }

    [Fact]
    public async Task GetAvailablesGivesTheSeriesOfEachActionsRequest()
    {
        // The test expects SelfCDN's Remove action among the processes once this static switch is
        // on; FilterType Never keeps the filters from refusing the probe requests.
        CDNConfigs.UseSelfCDN = true;
        var config = TestHost.Config(new AuthConfig { FilterType = AuthFilterType.Never });
        config.UseSmartCaptcha = true;
        await using var app = await TestHost.StartAsync(config, b => b.Services.Configure<MvcOptions>(o => o.Filters.Add(new SeriesProbe())));
        var client = app.GetTestClient();

        // Lists the actions GetAvailables finds from SmartController's type, each with its series
        // and parameters.
        var processes = ActionHelper.GetAvailables(typeof(SmartController));
        var remove = Assert.Single(processes, p => p.ProSeries == $"{Publics.AppID}|WEB|..|SELFCDN|REMOVE|DELETE");
        // Parameters holds the action's parameters as JSON, so the val argument shows up by name.
        Assert.Contains("\"Name\":\"val\"", remove.Parameters);
        // Processes without a method are skipped because no request could be built for them.
        foreach (var p in processes.Where(p => p.ProMethode.IsValid()))
        {
            var req = Req(p.ProMethode, $"/{p.ProController}/{p.ProAction}");
            // POST actions get an empty JSON body to send.
            if (p.ProMethode == "POST") req.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            var res = await client.SendAsync(req);
            Assert.Equal(p.ProSeries, await res.Content.ReadAsStringAsync());
        }

        var outsideAreas = new DefaultHttpContext { Request = { Method = "GET" } };
        outsideAreas.Request.RouteValues = new() { ["area"] = null, ["controller"] = "Home", ["action"] = "Index" };
        // A null area gives "..", and with one argument the layer comes out as WEB.
        Assert.Equal("1|WEB|..|HOME|INDEX|GET", outsideAreas.GetProcessSeries(1));
    }
}
