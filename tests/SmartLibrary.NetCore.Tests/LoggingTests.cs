/*
 * Tests the file logger, which writes each entry as one JSON line to a file named after the
 * definition and the local date, in the folder set by its LogConfig. One test posts a CSP report
 * under both content types and finds it logged at Critical. The other calls SLogger directly with
 * a configured folder, no config, and a folder path that is really a file.
 */
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;
using SmartLibrary.Logger;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class LoggingTests
{
    /// <summary>
    /// Builds the name as definition-yyyyMMdd.log from local time, matching what the logger writes
    /// on the same day.
    /// </summary>
    private static string LogFile(string folder, string definition) => Path.Combine(folder, $"{definition}-{DateTime.Now:yyyyMMdd}.log");

    [Theory]
    [InlineData("application/csp-report")]
    [InlineData("application/json")]
    public async Task CspReportIsLoggedAtCriticalLevel(string contentType)
    {
        string dir = Directory.CreateTempSubdirectory("sl-csp-").FullName;
        var config = TestHost.Config(new AuthConfig());
        config.LogConfigs = [new LogConfig { Definition = "cspReport", FolderPath = dir }];
        await using var app = await TestHost.StartAsync(config);
        var content = new StringContent("{\"csp-report\":{\"document-uri\":\"http://localhost/\",\"referrer\":\"\",\"violated-directive\":\"script-src-elem\",\"blocked-uri\":\"http://evil.example/x.js\",\"status-code\":200,\"source-file\":\"http://localhost/\",\"line-number\":3}}");
        content.Headers.ContentType = new(contentType);

        var res = await app.GetTestClient().PostAsync("/cspReport/addLog", content);

        Assert.Equal(200, (int)res.StatusCode);
        var line = JObject.Parse(File.ReadLines(LogFile(dir, "cspReport")).Single());
        // The inner csp-report object becomes the line's Data and keeps keys such as blocked-uri
        // along with the numeric status-code.
        Assert.Equal(("Critical", "http://evil.example/x.js", 200), ((string)line["Level"], (string)line["Data"]["blocked-uri"], (int)line["Data"]["status-code"]));
    }

    [Fact]
    public async Task LoggerWritesWhereItsLogConfigSaysElseToTheDefaultFolder()
    {
        string dir = Directory.CreateTempSubdirectory("sl-log-").FullName;
        string fallback = SLogger.DefaultFolder;
        var config = TestHost.Config();
        // lg-set's folder doesn't exist yet; lg-broken's path names the file written on the next
        // line, which is in place before the app starts; lg-free has no config.
        config.LogConfigs = [new LogConfig { Definition = "lg-set", FolderPath = Path.Combine(dir, "set") }, new LogConfig { Definition = "lg-broken", FolderPath = Path.Combine(dir, "file.txt") }];
        File.WriteAllText(Path.Combine(dir, "file.txt"), "");
        await using var app = await TestHost.StartAsync(config);
        try
        {
            // DefaultFolder is static, so it is swapped for this test and restored in finally even
            // if an assertion fails.
            SLogger.DefaultFolder = Path.Combine(dir, "default");
            var log = new SLogger("lg-set", new LogModel { IPAddress = "10.0.0.1", UserId = 5, UserParams = "Ali", UserAgent = "ua" });

            // Each log call returns its message; here 15 is stored as Duration, the anonymous
            // object as Values, and the exception text under Exception.
            Assert.Equal("mesaj", log.Critical("mesaj", null, 15, new { a = 1 }, key: "k", exc: new InvalidOperationException("boom")));
            Assert.Equal("ikinci", new SLogger("lg-free").Info("ikinci"));
            // A folder path that names a file must not make the call throw; the message still
            // comes back.
            Assert.Equal("kayıp", new SLogger("lg-broken").Error("kayıp"));

            var line = JObject.Parse(File.ReadLines(LogFile(Path.Combine(dir, "set"), "lg-set")).Single());
            Assert.Equal(("Critical", "mesaj", "10.0.0.1", 15, 1, "k", "ua", 5, "Ali"),
                ((string)line["Level"], (string)line["Message"], (string)line["IP"], (int)line["Duration"], (int)line["Values"]["a"], (string)line["Key"], (string)line["Agent"], (int)line["UserId"], (string)line["UserParams"]));
            Assert.Contains("boom", (string)line["Exception"]);
            Assert.NotNull((DateTime?)line["Time"]);
            Assert.Contains("ikinci", File.ReadAllText(LogFile(Path.Combine(dir, "default"), "lg-free")));
        }
        finally
        {
            SLogger.DefaultFolder = fallback;
        }
    }
}
