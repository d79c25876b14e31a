using Microsoft.AspNetCore.TestHost;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class SmokeTests
{
    [Fact]
    public async Task CspReportAnswers200()
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig()));
        var client = app.GetTestClient();
        var content = new StringContent("{\"csp-report\":{\"document-uri\":\"http://a/\",\"blocked-uri\":\"http://evil/x.js\"}}");
        content.Headers.ContentType = new("application/csp-report");
        var res = await client.PostAsync("/cspReport/addLog", content);
        Assert.Equal(200, (int)res.StatusCode);
        var trace = new HttpRequestMessage(new HttpMethod("TRACE"), "/cspReport/addLog");
        Assert.Equal(405, (int)(await client.SendAsync(trace)).StatusCode);
    }
}
