/*
 * Checks what SmartStartup does with a StartupConfig. It copies config values into the static
 * holders the library reads, adds security headers with a per-response CSP nonce, serves only
 * minified CSS and JS with caching and gzip, handles exceptions by redirecting, logging or
 * answering 500, and answers ETag matches with 304. StartupProbeController supplies the actions
 * under /startupProbe/ that the tests call. These statics are process-wide, so tests that change
 * CaptchaStatics or SecurityDefinitions set them back in finally blocks. The final test formats
 * CspOptions directly, without a host.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.AspNetCore.WebUtilities;
using SmartLibrary.Common.Statics;
using SmartLibrary.Crypto.Statics;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

/// <summary>
/// Actions the startup tests call.
/// </summary>
public class StartupProbeController : Controller
{
    /// <summary>
    /// The view is expected to write this response's nonce twice as an attribute and once inside a
    /// paragraph.
    /// </summary>
    public IActionResult Nonce() => View();

    public IActionResult Text() => Content("probe");

    /// <summary>
    /// The attribute gives this one action an ETag while the global ETagger stays off.
    /// </summary>
    [ETagFilter]
    public IActionResult Tagged() => Ok(new { Name = "probe" });

    /// <summary>
    /// Throws on every call so the tests can reach each exception-handling path.
    /// </summary>
    public IActionResult Boom() => throw new InvalidOperationException("probe-boom");
}

public class StartupTests
{
    [Fact]
    public async Task ConfigValuesLandWhereTheCodeReadsThem()
    {
        // One temporary folder holds both the renewal file for the pool entry and the log files.
        string dir = Directory.CreateTempSubdirectory("sl-start-").FullName;
        File.WriteAllText(Path.Combine(dir, "pool.txt"), "from-file");
        var header = new HTMLHeader();
        var auth = new AuthConfig { FilterType = AuthFilterType.PassAllRequests, LoginPath = "/giris" };
        // The auth object is kept so the test can check later that AuthContainer holds this very
        // instance.
        var config = TestHost.Config(auth);
        config.AccessTokens = new() { ["st-svc"] = "Bearer abc" };
        config.LogConfigs = [new LogConfig { Definition = "st-exc", FolderPath = dir }];
        // "main" is expected in SQLStatics.ConnectionString. "enc" is stored encrypted and must
        // read back as plain "Server=b" from GetConnectionString.
        config.SQLConnectionInfos =
        [
            new() { ConnectionDefinition = "main", ConnectionString = "Server=a" },
            new() { ConnectionDefinition = "enc", ConnectionString = Crypto.Engines.Dynamic.Encrypt("Server=b", Cryptography.Keys.DynamicKey), IsEncrypted = true }
        ];
        // The null entry makes SmartData.Set throw: its TryCatch shows where the startup logs.
        config.SmartData = new() { ["st-pool"] = new CacheOptions { AutoRenewal = true, ExpiryTime = TimeSpan.FromMinutes(1), RenewalFilePath = Path.Combine(dir, "pool.txt") }, ["st-bad"] = null };
        // AuthContainer.SystemProcesses must end up holding exactly this one process.
        config.SystemProcesses = [new ProcessModel { ID = 7 }];
        (config.SessionTimeoutMinute, config.CookieTimeoutMinute) = (12, 34);
        (config.CaptchaCodeLenght, config.CaptchaCodeType) = (7, 2);
        config.HTMLHeaders = new() { ["blog"] = header };
        (config.ExceptionHandlerPath, config.ExceptionHandlerLog, config.AuthTokenShema) = ("/hata", "st-exc", "stAuth");
        // The finally block puts the captcha statics back to 5 and 1, because this test sets them
        // to 7 and 2 for the whole process.
        try
        {
            await using var app = await TestHost.StartAsync(config);
            // A first request shows the host serves. The assertions after it only read statics.
            Assert.Equal("probe", await app.GetTestClient().GetStringAsync("/startupProbe/text"));

            Assert.Equal("Bearer abc", HttpStatics.GetToken("st-svc"));
            Assert.Equal(dir, LogStatics.GetLogConfig("st-exc").FolderPath);
            Assert.Equal(("Server=a", "Server=b"), (SQLStatics.ConnectionString, SQLStatics.GetConnectionString("enc")));
            // The pool entry's value comes from pool.txt, even though the "st-bad" entry failed
            // while being set.
            Assert.Equal("from-file", SmartData.Get("st-pool"));
            Assert.Equal(7, Assert.Single(AuthContainer.SystemProcesses).ID);
            Assert.Equal((12, 34), (SessionDefinitions.SessionTimeoutMinute, SessionDefinitions.CookieTimeoutMinute));
            Assert.Equal((7, 2), (CaptchaStatics.CodeLenght, CaptchaStatics.CodeType));
            Assert.Same(header, HTMLHeaderContainer.Get("blog"));
            Assert.Same(auth, AuthContainer.Configuration);
            Assert.Equal(("/hata", "st-exc", "stAuth"), (ExceptionConfigs.ExceptionHandlerPath, ExceptionConfigs.ExceptionHandlerLog, AuthContainer.Schema));
            // The log file is named from the definition plus today's date as yyyyMMdd. It must
            // contain the message of the failed pool setup, so that failure was caught and logged
            // to st-exc.
            Assert.Contains("Akıllı veri havuzunu ayarlama", File.ReadAllText(Path.Combine(dir, $"st-exc-{DateTime.Now:yyyyMMdd}.log")));
        }
        finally
        {
            (CaptchaStatics.CodeLenght, CaptchaStatics.CodeType) = (5, 1);
        }
    }

    [Fact]
    public async Task SecurityHeadersCarryAFreshNonceThatTheViewWrites()
    {
        var config = TestHost.Config();
        config.SetSecurityHeaders = true;
        // The test takes the nonce from script-src and expects the same one in style-src, so one
        // nonce serves both directives in a response.
        config.CspOptions = new CspOptions { StyleSrc = new() { AddNonce = true }, ScriptSrc = new() { AddNonce = true } };
        config.CustomHeaders = new() { ["X-Custom"] = "1" };
        // This is a process-wide value, cleared again in the finally block. It also feeds the
        // Reporting-Endpoints header checked below.
        SecurityDefinitions.ClientSideSecurityReportUri = "/cspReport/addLog";
        try
        {
            await using var app = await TestHost.StartAsync(config);
            var client = app.GetTestClient();
            var nonces = new List<string>();
            // Two requests are made, and their nonces are compared at the end: each response must
            // get a fresh one.
            for (int i = 0; i < 2; i++)
            {
                var res = await client.GetAsync("/startupProbe/nonce");
                string html = await res.Content.ReadAsStringAsync();
                string csp = res.Headers.GetValues("Content-Security-Policy").Single();
                // Captures the nonce value that follows "'nonce-" in script-src.
                string nonce = Regex.Match(csp, "script-src 'self' 'nonce-([^']+)'").Groups[1].Value;
                Assert.Matches($"style-src 'self' 'nonce-{nonce}'", csp);
                Assert.EndsWith("; report-uri /cspReport/addLog", csp);
                // Both nonce attributes in the page must carry this response's nonce.
                Assert.Equal(2, Regex.Matches(html, $"nonce=\"{nonce}\"").Count);
                Assert.Contains($"<p>{nonce}</p>", html);
                nonces.Add(nonce);

                foreach (var (name, value) in new[] { ("X-XSS-Protection", "1; mode=block"), ("X-Content-Type-Options", "nosniff"), ("X-Frame-Options", "DENY"), ("Referrer-Policy", "same-origin"), ("Reporting-Endpoints", "csp-endpoint=\"/cspReport/addLog\""), ("X-Custom", "1") })
                    Assert.Equal(value, res.Headers.GetValues(name).Single());
                // Only the start of Permissions-Policy is checked.
                Assert.StartsWith("accelerometer=(self)", res.Headers.GetValues("Permissions-Policy").Single());
                Assert.Matches(@"^KN-SL v\d+\.\d+", res.Headers.GetValues("Powered-By").Single());
                // The server's own identifying headers must be absent, and the library's
                // Powered-By header must carry a version.
                Assert.False(res.Headers.Contains("Server") || res.Headers.Contains("X-Powered-By"));
            }
            Assert.NotEqual(nonces[0], nonces[1]);
        }
        finally
        {
            SecurityDefinitions.ClientSideSecurityReportUri = null;
        }
    }

    [Fact]
    public async Task StaticFilesServeOnlyMinifiedWithCacheAndGzip()
    {
        var config = TestHost.Config();
        (config.AllowOnlyMinCssAndJs, config.CachingResponse) = (true, true);
        await using var app = await TestHost.StartAsync(config);
        // The CSS files are written after the host has started, under its web root.
        string css = Directory.CreateDirectory(Path.Combine(app.Environment.WebRootPath, "css")).FullName;
        File.WriteAllText(Path.Combine(css, "site.css"), "body { margin: 0; }");
        File.WriteAllText(Path.Combine(css, "site.min.css"), "body{margin:0}");
        var client = app.GetTestClient();

        // The unminified file is refused with 404 and a text body, even though it exists.
        var refused = await client.GetAsync("/css/site.css");
        Assert.Equal(404, (int)refused.StatusCode);
        Assert.Equal("Bu dosyaya izin verilmiyor!", await refused.Content.ReadAsStringAsync());

        var request = new HttpRequestMessage(HttpMethod.Get, "/css/site.min.css");
        // Asking for gzip is what makes the response come back compressed.
        request.Headers.AcceptEncoding.ParseAdd("gzip");
        var served = await client.SendAsync(request);
        Assert.Equal(200, (int)served.StatusCode);
        Assert.Equal("gzip", served.Content.Headers.ContentEncoding.Single());
        using (var reader = new StreamReader(new GZipStream(await served.Content.ReadAsStreamAsync(), CompressionMode.Decompress)))
            Assert.Equal("body{margin:0}", reader.ReadToEnd());
        // NonValidated reads the raw Cache-Control value. 2592000 seconds is 30 days.
        Assert.Equal("public, max-age=2592000", Assert.Single(served.Headers.NonValidated["Cache-Control"]));

        // A signed-in user's page is kept by no shared cache, so the next caller gets a page of its own.
        var personal = await client.SendAsync(AuthorizationTests.Req("GET", "/startupProbe/text", cookie: AuthorizationTests.CredentialCookie()));
        Assert.Equal("max-age=86400, private", personal.Headers.CacheControl.ToString());
        var page = await client.GetAsync("/startupProbe/text");
        Assert.Equal("public, max-age=86400", page.Headers.CacheControl.ToString());
    }

    [Fact]
    public async Task ExceptionsRedirectWithTheErrorOrAnswer500AndAreLogged()
    {
        string dir = Directory.CreateTempSubdirectory("sl-exc-").FullName;
        var config = TestHost.Config();
        config.LogConfigs = [new LogConfig { Definition = "critical", FolderPath = dir }];
        await using var app = await TestHost.StartAsync(config);
        var client = app.GetTestClient();
        // Every request carries this Referer. The redirect's query shows it with the trailing
        // slash removed.
        client.DefaultRequestHeaders.Referrer = new Uri("http://localhost/home/");

        var redirect = await client.GetAsync("/startupProbe/boom?x=1");
        Assert.Equal(302, (int)redirect.StatusCode);
        // GetLeftPart drops the query, leaving only the error page's path.
        Assert.Equal("http://localhost/error/index", redirect.Headers.Location.GetLeftPart(UriPartial.Path));
        var query = QueryHelpers.ParseQuery(redirect.Headers.Location.Query);
        // The values come from the failed request: the full URL including ?x=1, the trimmed
        // referer, and the loopback address that TestHost sets as the caller.
        Assert.Equal(new[] { "500", "Bir hata oluştu!", "http://localhost/startupProbe/boom?x=1", "http://localhost/home", "127.0.0.1" },
            new[] { "Code", "Message", "Values", "Referer", "IP" }.Select(key => query[key].ToString()));
        // The generated ID is only required to be non-empty.
        Assert.NotEmpty(query["ID"].ToString());
        // The exception message goes to the "critical" log, named from the definition and today's
        // date.
        Assert.Contains("probe-boom", File.ReadAllText(Path.Combine(dir, $"critical-{DateTime.Now:yyyyMMdd}.log")));

        var passed = new HttpRequestMessage(HttpMethod.Get, "/startupProbe/boom");
        // With this header set, the handler answers 500 with an empty body instead of redirecting.
        passed.Headers.Add("PassExceptionHandler", "true");
        var silent = await client.SendAsync(passed);
        Assert.Equal((500, ""), ((int)silent.StatusCode, await silent.Content.ReadAsStringAsync()));

        // Without a handler path, the error becomes a plain 500 whose body is the error message.
        ExceptionConfigs.ExceptionHandlerPath = null;
        var plain = await client.GetAsync("/startupProbe/boom");
        Assert.Equal((500, "Bir hata oluştu!"), ((int)plain.StatusCode, await plain.Content.ReadAsStringAsync()));
    }

    [Theory]
    [InlineData("/startupProbe/tagged", false)]
    [InlineData("/startupProbe/text", true)]
    public async Task ETagAnswers304ForAMatchingIfNoneMatch(string path, bool useETagger)
    {
        var config = TestHost.Config();
        // One case tags a single action through its attribute with ETagger off; the other turns on
        // ETagger for every response.
        config.UseETagger = useETagger;
        await using var app = await TestHost.StartAsync(config);
        var client = app.GetTestClient();

        var first = await client.GetAsync(path);
        string etag = first.Headers.GetValues("ETag").Single();
        Assert.Equal(200, (int)first.StatusCode);

        var again = new HttpRequestMessage(HttpMethod.Get, path);
        // The ETag is sent back exactly as it was received.
        again.Headers.TryAddWithoutValidation("If-None-Match", etag);
        Assert.Equal(304, (int)(await client.SendAsync(again)).StatusCode);
        if (!useETagger) return;

        // An error inside the tagged part still reaches the client through the exception handler.
        ExceptionConfigs.ExceptionHandlerPath = null;
        // With ETagger on, a thrown exception still ends as a plain 500 with the message.
        var failed = await client.GetAsync("/startupProbe/boom");
        Assert.Equal((500, "Bir hata oluştu!"), ((int)failed.StatusCode, await failed.Content.ReadAsStringAsync()));
    }

    [Fact]
    public void CspCustomRulesOverrideTypedDirectives()
    {
        var options = new CspOptions
        {
            ScriptSrc = new() { AddNonce = true },
            CustomCspSrcRules = new() { ["script-src"] = ["'self'", "https://cdn.example"], ["img-src"] = ["*"] }
        };
        // The custom rules come first, in the order they were added. The custom script-src
        // replaces the typed one, so no nonce is added to it. The remaining directives follow in
        // alphabetical order, each 'self', except frame-src, which is 'none'.
        Assert.Equal("script-src 'self' https://cdn.example; img-src *; base-uri 'self'; child-src 'self'; connect-src 'self'; default-src 'self'; font-src 'self'; form-action 'self'; frame-ancestors 'self'; frame-src 'none'; manifest-src 'self'; media-src 'self'; object-src 'self'; style-src 'self'; worker-src 'self'", options.ToString());
    }
}
