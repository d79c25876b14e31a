/*
 * Tests the credential round trip through each container. CredTestController writes a fixed
 * credential with a param, an auth reference and a root object; its other actions read, trim or
 * remove it, and Describe turns each result into one pipe-separated line. Visitor carries cookies
 * and the Authorization header from response to request, and CredentialTests drives it through
 * set, get, dropLang and remove before checking HasAnyFilterAuths directly.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using SmartLibrary.Models;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

/// <summary>
/// Sets, reads and removes the credential the way an app's controller does.
/// </summary>
[SAuthorize(Level = AuthFilterLevel.Anonymous)]
public class CredTestController(ISmartHttpContext http) : SmartController(http)
{
    public IActionResult Set()
    {
        Credential.Model = new Credential { ID = 7, UserName = "ayşe", SystemRoleIDs = [3], ExpiryTime = DateTime.Now.AddMinutes(5) };
        Credential.SetParam("lang", "tr");
        Credential.AddAuthReferenceID("firm", 4);
        // The root goes in as an anonymous object and Describe reads it back as a Dictionary of
        // strings, so Unit must keep its key through storage.
        Credential.SetRoot(new { Unit = "muhasebe" });
        return Ok();
    }

    public IActionResult Get() => Content(Describe(http.Credential));

    public IActionResult DropLang()
    {
        Credential.DelParam("lang");
        return Ok();
    }

    public IActionResult Remove()
    {
        Credential.Remove();
        return Content(Describe(http.Credential));
    }

    /// <summary>
    /// The class allows anonymous callers, but Who requires Standard, so it answers only when a
    /// valid credential arrives with the request.
    /// </summary>
    [SAuthorize(Level = AuthFilterLevel.Standard)]
    public IActionResult Who() => Content(Describe(Credential));

    /// <summary>
    /// Fields in order: ID, user name, comma-joined role IDs, the lang param, whether firm
    /// reference 4 is held, and the root's Unit; a missing param or root leaves its slot empty, and
    /// an invalid credential gives none.
    /// </summary>
    private static string Describe(ISmartCredential c) => c.IsValid
        ? $"{c.ID}|{c.UserName}|{string.Join(",", c.SystemRoleIDs)}|{c.GetValue<string>("lang")}|{c.HasAuthReferenceID("firm", 4)}|{c.GetRoot<Dictionary<string, string>>()?["Unit"]}"
        : "none";
}

/// <summary>
/// A client that sends back the cookies it was given and the Authorization header of the last
/// response, as a browser or an API caller of the header container would.
/// </summary>
public class Visitor(HttpClient client)
{
    public string Cookies { get; set; } = "";
    public string Authorization { get; set; }

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        if (Cookies != "") request.Headers.Add("Cookie", Cookies);
        // TryAddWithoutValidation passes any scheme text unchanged, including malformed ones such
        // as BearerX that other tests send.
        if (Authorization is not null) request.Headers.TryAddWithoutValidation("Authorization", Authorization);
        var response = await client.SendAsync(request);
        Cookies = TestHost.Cookies(response, Cookies);
        // The header is replaced after every response and becomes null when the response has none,
        // so a caller that needs a token across such a response must save it first.
        Authorization = response.Headers.TryGetValues("Authorization", out var values) ? values.First() : null;
        return response;
    }

    public async Task<string> GetStringAsync(string url) => await (await SendAsync(HttpMethod.Get, url)).Content.ReadAsStringAsync();
}

public class CredentialTests
{
    [Theory]
    [InlineData(ContextContainer.Cookie, false)]
    [InlineData(ContextContainer.Cookie, true)]
    [InlineData(ContextContainer.Session, false)]
    [InlineData(ContextContainer.Header, false)]
    public async Task CredentialComesBackFromEachContainerUntilRemoved(ContextContainer container, bool forceConvertToModel)
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig { Containers = [container], ForceConvertToModel = forceConvertToModel }));
        var visitor = new Visitor(app.GetTestClient());

        await visitor.SendAsync(HttpMethod.Get, "/credTest/set");
        // The get response may carry no Authorization header, which would null the visitor's copy,
        // so the token from set is kept here and put back before the next call.
        string headerToken = visitor.Authorization;
        Assert.Equal("7|ayşe|3|tr|True|muhasebe", await visitor.GetStringAsync("/credTest/get"));
        visitor.Authorization = headerToken;
        await visitor.SendAsync(HttpMethod.Get, "/credTest/dropLang");
        headerToken = visitor.Authorization;
        Assert.Equal("7|ayşe|3||True|muhasebe", await visitor.GetStringAsync("/credTest/get"));
        visitor.Authorization = headerToken;
        // Remove describes the credential within the same request, so none here shows the removal
        // takes effect at once; the next get shows nothing stayed stored.
        Assert.Equal("none", await visitor.GetStringAsync("/credTest/remove"));
        Assert.Equal("none", await visitor.GetStringAsync("/credTest/get"));
    }

    [Theory]
    [InlineData(null, null, null, null, true)]
    [InlineData("9", "5, 3", null, null, true)]
    [InlineData(null, "5", "8", null, false)]
    [InlineData(null, null, null, "firm:9;dept:2,4", true)]
    [InlineData(null, null, null, "firm:4", false)]
    [InlineData(null, null, null, "dept", false)]
    public void AnyFilterAuthsNeedsOneListedIdOrNoFilter(string types, string roles, string groups, string authRefs, bool expected)
    {
        // The credential holds role 3 and dept reference 4. All-null filters pass. Roles "5, 3"
        // pass on 3 despite the space, and dept:2,4 passes on 4. firm:4 fails because there is no
        // firm entry, and a bare dept names no ID.
        var credential = new Credential { ID = 1, SystemRoleIDs = [3], AuthReferenceIDs = new() { ["dept"] = [4] } };
        Assert.Equal(expected, credential.HasAnyFilterAuths(types, roles, groups, authRefs));
    }
}
