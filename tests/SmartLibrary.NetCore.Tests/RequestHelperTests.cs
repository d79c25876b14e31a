/*
 * Tests the request helpers through RoundTripProbeController. Write puts a string and a model into
 * a cookie, the session and a response header, and Read gets all six back on a second request that
 * returns them. Links is one action name served by two methods, chosen by Accept constraints. The
 * static route and validation helpers are checked directly.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Primitives;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class RoundTripProbeController : SmartController
{
    public RoundTripProbeController(ISmartHttpContext http) : base(http, "helpers") { }

    public string Write()
    {
        var model = new HttpStatusModel(418, "model", "json");
        httpContext.SetCookie("c-text", "bare.token");
        httpContext.SetCookie("c-model", model);
        httpContext.SetSession("s-text", "bare.token");
        httpContext.SetSession("s-model", model);
        httpContext.SetResponseHeader("X-Text", "bare.token");
        // Response headers reach the next request only because the test copies them there by hand.
        httpContext.SetResponseHeader("X-Model", model);
        return "written";
    }

    public string[] Read() =>
    [
        httpContext.GetCookieValue<string>("c-text"), httpContext.GetCookieModel<HttpStatusModel>("c-model").Message,
        httpContext.GetSessionValue<string>("s-text"), httpContext.GetSessionModel<HttpStatusModel>("s-model").Message,
        httpContext.GetRequestHeaderValue<string>("X-Text"), httpContext.GetRequestHeaderModel<HttpStatusModel>("X-Model").Message
    ];

    /// <summary>
    /// Chosen when the request accepts text/html; n binds from the query, so ModelStateErrors has
    /// something to report.
    /// </summary>
    [AcceptOnlyBrowser, ActionName("Links")]
    public string[] BrowserLinks(int n) => [SetURL(), SetURL("Read", "RoundTripProbe", new { id = 3 }), ModelStateErrors(ModelState)];

    [AcceptOnlyAPI, ActionName("Links")]
    public string ApiLinks() => "api";
}

public class RequestHelperTests
{
    [Fact]
    public async Task CookieSessionAndHeaderValuesReadBackOnTheNextRequest()
    {
        var config = TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll });
        config.UseSession = true;
        await using var app = await TestHost.StartAsync(config);
        var client = app.GetTestClient();

        var written = await client.GetAsync("/roundTripProbe/write");
        Assert.Equal("bare.token", Assert.Single(written.Headers.GetValues("X-Text")));
        var read = new HttpRequestMessage(HttpMethod.Get, "/roundTripProbe/read");
        read.Headers.Add("Cookie", TestHost.Cookies(written));
        // The session is found again through its cookie among those TestHost.Cookies returns, and
        // both headers are copied from the first response.
        read.Headers.Add("X-Text", written.Headers.GetValues("X-Text"));
        read.Headers.Add("X-Model", written.Headers.GetValues("X-Model"));
        var values = (await (await client.SendAsync(read)).Content.ReadAsStringAsync()).ToModel<string[]>();
        Assert.Equal(["bare.token", "model", "bare.token", "model", "bare.token", "model"], values);
    }

    [Fact]
    public async Task ControllerHelpersAndAcceptConstraints()
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll }));
        var client = app.GetTestClient();

        // Without a text/html Accept the API method answers, and its string is serialized as the
        // JSON string "api".
        Assert.Equal("\"api\"", await (await client.SendAsync(AuthorizationTests.Req("GET", "/roundTripProbe/links"))).Content.ReadAsStringAsync());
        var links = (await (await client.SendAsync(AuthorizationTests.Req("GET", "/roundTripProbe/links?n=x", accept: "text/html"))).Content.ReadAsStringAsync()).ToModel<string[]>();
        // SetURL() gives the site root, the routed call gives a URL ending RoundTripProbe/Read/3,
        // and n=x fails binding with that message.
        Assert.Equal(["http://localhost/", "http://localhost/RoundTripProbe/Read/3", "[n] The value 'x' is not valid."], links);
        links = (await (await client.SendAsync(AuthorizationTests.Req("GET", "/roundTripProbe/links?n=1", accept: "text/html"))).Content.ReadAsStringAsync()).ToModel<string[]>();
        // With no model errors, ModelStateErrors returns Result.AnError.
        Assert.Equal(Result.AnError, links[2]);
        // Built outside a request, the controller logs with no definition instead of throwing.
        Assert.NotNull(new CredTestController(new SmartHttpContext(new HttpContextAccessor(), null)));
    }

    [Theory]
    [InlineData("", new string[0])]
    [InlineData("/home//index/", new[] { "controller=home", "action=index" })]
    [InlineData("admin/users/list", new[] { "area=admin", "controller=users", "action=list" })]
    [InlineData("a/b/c/d", new string[0])]
    public void SetRouteValueDictionaryMapsSegments(string path, string[] expected)
        => Assert.Equal(expected, WebHelper.SetRouteValueDictionary(path).Select(x => $"{x.Key}={x.Value}"));

    [Fact]
    public void ValidationEdgeCasesTheFiltersRestOn()
    {
        // A lone space counts as empty, relative URLs are never valid, and the default UrlIsValid
        // argument also rejects ftp, which passes with false.
        Assert.False(StringValues.Empty.IsValid());
        Assert.True(new StringValues(" ").IsNullOrEmpty());
        Assert.Null(StringValues.Empty.ToValue<string>());
        Assert.False("/error/index".UrlIsValid());
        Assert.False("error/index".UrlIsValid(false));
        Assert.False("ftp://files.test/a".UrlIsValid());
        Assert.True("ftp://files.test/a".UrlIsValid(false));
        Assert.True("https://login.test/sign-in".UrlIsValid());
        // A moment one second ago and mDT.Default both fail the expiry check.
        Assert.False(DateTime.Now.AddSeconds(-1).ExpiryIsValid(false));
        Assert.False(mDT.Default.ExpiryIsValid(false));
        Assert.True(DateTime.Now.AddMinutes(1).ExpiryIsValid(true));
    }
}
