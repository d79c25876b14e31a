/*
 * Tests request throttling in three forms: a process rule from the config's SystemProcesses, the
 * ThrottleFilter attribute, and SAuthorize's Throttle rule with per-address and per-range
 * overrides. It also tests parsing in ThrottlesModel and IPRange. Codes sends a number of GET
 * requests as a given address and collects their status codes, and the tests assert whole
 * sequences. In the rule syntax the tests show, "1M3" means three requests per one minute. A "|"
 * adds an override, an address or range followed by its own count in parentheses.
 */
using Microsoft.AspNetCore.TestHost;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Filters;
using SmartLibrary.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class ThrottleProbeController : SmartController
{
    public ThrottleProbeController(ISmartHttpContext http) : base(http, "auth") { }

    public string Busy() => "ok";

    /// <summary>
    /// Two requests per minute, so the third is refused.
    /// </summary>
    [ThrottleFilter(Params = "1M2")]
    public string Limited() => "ok";

    /// <summary>
    /// Two requests per second.
    /// </summary>
    [ThrottleFilter(Params = "1S2")]
    public string Steady() => "ok";

    [SAuthorize(Throttle = "1M1|10.77.0.0/16(3)|10.78.0.5(2)")]
    public string Shared() => "ok";
}

public class ThrottleTests
{
    private static async Task<int[]> Codes(HttpClient client, string url, string ip, int count, string accept = "application/json")
    {
        var codes = new int[count];
        for (int i = 0; i < count; i++)
            codes[i] = (int)(await client.SendAsync(AuthorizationTests.Req("GET", url, ip, accept))).StatusCode;
        return codes;
    }

    [Fact]
    public async Task ProcessThrottleAnswers429ThenBlocksTheAddress()
    {
        var config = TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.Enterprise });
        // The process is matched by app id, controller, action and method, under the Enterprise
        // filter level.
        config.SystemProcesses = [new() { ApplicationID = Publics.AppID, ProController = "ThrottleProbe", ProAction = "Busy", ProMethode = "GET", AllowType = "allow", ThrottleParams = "1M3" }];
        await using var app = await TestHost.StartAsync(config);
        var client = app.GetTestClient();

        // With a limit of 3, requests 1–3 pass and requests 4–7 get 429. From the 8th on, the
        // address is blocked with 403.
        Assert.Equal(new[] { 200, 200, 200, 429, 429, 429, 429, 403 }, await Codes(client, "/throttleProbe/busy", "10.66.0.1", 8));
        // A different address still passes, so the block applies to one address only.
        Assert.Equal(200, (await Codes(client, "/throttleProbe/busy", "10.66.0.9", 1))[0]);
    }

    [Fact]
    public async Task ThrottleFilterAttributeAnswers429OrRedirectsBrowsers()
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll, ErrorPath = "https://errors.test/page" }));
        var client = app.GetTestClient();

        Assert.Equal(new[] { 200, 200, 429 }, await Codes(client, "/throttleProbe/limited", "10.66.0.2", 3));
        // The same address, asking for HTML, gets a redirect to ErrorPath with code=429 instead of
        // a bare 429.
        var browser = await client.SendAsync(AuthorizationTests.Req("GET", "/throttleProbe/limited", "10.66.0.2", "text/html"));
        Assert.StartsWith("https://errors.test/page?code=429&", browser.Headers.Location.ToString());
    }

    [Fact]
    public async Task RequestsUnderTheRateKeepPassing()
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll }));
        var client = app.GetTestClient();
        // Two a second are allowed; one every 0.6 s is under that, though each comes inside the
        // second after the one before.
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(200, (await Codes(client, "/throttleProbe/steady", "10.66.0.3", 1))[0]);
            await Task.Delay(600);
        }
    }

    /// <summary>
    /// The pattern for a count n: n requests pass, 429 follows up to request 2n+1, and 403 comes
    /// after that. For n = 2 that gives 2 passes, 3 refusals and then a block.
    /// </summary>
    [Theory]
    [InlineData("10.77.1.1", new[] { 200, 200, 200, 429, 429, 429, 429, 403 })] // range override 3: blocked past 6
    [InlineData("10.78.0.5", new[] { 200, 200, 429, 429, 429, 403 })]           // address override 2
    [InlineData("10.78.0.6", new[] { 200, 429, 429, 403 })]                     // rule's own count 1
    public async Task OverridesSetTheCountAndTheBlock(string ip, int[] expected)
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig { FilterLevel = AuthFilterLevel.AllowAll }));
        Assert.Equal(expected, await Codes(app.GetTestClient(), "/throttleProbe/shared", ip, expected.Length));
    }

    [Fact]
    public void ThrottlesModelReadsTheDocumentedRules()
    {
        // Spaces around rules are trimmed, and the empty entry after the last comma is ignored.
        // Overrides attach to the rule they follow, which here is rules[1].
        var rules = new ThrottlesModel(" 1M5 ,2H10|1.2.3.4(20)|10.0.0.0/8(5),3D1,30S2,").Rules;
        Assert.Equal([(1, TimeUnit.Minute, 5), (2, TimeUnit.Hour, 10), (3, TimeUnit.Day, 1), (30, TimeUnit.Second, 2)],
            rules.Select(r => (r.Multiple, r.TimeUnit, r.MaxCount)));
        Assert.Equal(new Dictionary<string, int> { ["1.2.3.4"] = 20, ["10.0.0.0/8"] = 5 }, rules[1].PrivateIPs);
        Assert.Empty(rules[0].PrivateIPs);
    }

    /// <summary>
    /// Each case lacks one part or breaks one: no unit, an unknown unit letter, no maximum, no
    /// multiple, or an override without a count.
    /// </summary>
    [Theory]
    [InlineData("5")]
    [InlineData("1X5")]
    [InlineData("1M")]
    [InlineData("M5")]
    [InlineData("1M5|1.2.3.4")]
    public void ThrottlesModelRefusesOtherSyntax(string rule) => Assert.Throws<FormatException>(() => new ThrottlesModel(rule));

    [Theory]
    [InlineData("10.0.0.1", true)]
    [InlineData("10.0.0.2", false)]
    [InlineData("192.168.1.10", true)]
    [InlineData("192.168.1.20", true)]
    [InlineData("192.168.1.21", false)]
    [InlineData("172.31.255.255", true)]
    [InlineData("172.32.0.0", false)]
    [InlineData("::ffff:10.0.0.1", true)]
    [InlineData("2001:db8::1", true)]
    [InlineData("2001:db9::1", false)]
    [InlineData("not-an-ip", false)]
    [InlineData("", false)]
    public void IPRangeHoldsAddressesRangesAndBlocks(string ip, bool expected)
        => Assert.Equal(expected, new IPRange("10.0.0.1, 192.168.1.10-192.168.1.20,172.16.0.0/12, 2001:db8::/32").Contains(ip));
}
