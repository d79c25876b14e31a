using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using SmartLibrary.NetCore;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SmartLibrary.NetCore.Tests;

/// <summary>
/// Hosts the library on a test server the way example/ does: a StartupConfig, SmartStartup,
/// ConfigureServices, Build, ConfigureApplication. The caller's address is 127.0.0.1, or the
/// X-Test-IP header of the request.
/// </summary>
public static class TestHost
{
    /// <summary>
    /// A config for plain HTTP tests.
    /// </summary>
    public static StartupConfig Config(AuthConfig auth = null) => new() { UseHttpsRedirection = false, AuthConfig = auth };

    public static async Task<WebApplication> StartAsync(StartupConfig config, Action<WebApplicationBuilder> build = null)
    {
        // Process-wide state a former host may have left behind.
        AuthContainer.Configuration = new AuthConfig();
        AuthContainer.SystemProcesses = null;
        AuthContainer.Schema = "sAuth";

        string root = Directory.CreateTempSubdirectory("smartlib-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "wwwroot"));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(TestHost).Assembly.GetName().Name,
            ContentRootPath = root,
            WebRootPath = Path.Combine(root, "wwwroot"),
            EnvironmentName = "Production"
        });
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IStartupFilter, RemoteIpFilter>();
        build?.Invoke(builder);

        var startup = new SmartStartup(config, builder.Configuration);
        startup.ConfigureServices(ref builder);
        var app = builder.Build();
        startup.ConfigureApplication(ref app);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// The cookies a response sets, as a Cookie request header; deleted ones are left out.
    /// </summary>
    public static string Cookies(HttpResponseMessage response, string previous = null)
    {
        var jar = new Dictionary<string, string>();
        foreach (var pair in (previous ?? "").Split("; ", StringSplitOptions.RemoveEmptyEntries))
            jar[pair.Split('=')[0]] = pair;
        if (response.Headers.TryGetValues("Set-Cookie", out var values))
            foreach (var cookie in values)
            {
                string pair = cookie.Split(';')[0];
                string name = pair.Split('=')[0];
                if (pair.EndsWith('=') || cookie.Contains("expires=Thu, 01 Jan 1970")) jar.Remove(name);
                else jar[name] = pair;
            }
        return string.Join("; ", jar.Values);
    }

    private class RemoteIpFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextStep) =>
            {
                string ip = context.Request.Headers["X-Test-IP"];
                context.Connection.RemoteIpAddress = ip is null ? IPAddress.Loopback : IPAddress.Parse(ip);
                return nextStep(context);
            });
            next(app);
        };
    }
}
