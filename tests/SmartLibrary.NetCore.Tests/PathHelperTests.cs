/*
 * Tests the web-root path helpers on a running host: folders are created under wwwroot, a taken
 * file name gets a numbered free name, and a physical path maps to a CDN URL and back.
 */
using Microsoft.AspNetCore.Hosting;
using SmartLibrary.NetCore.Helpers;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class PathHelperTests
{
    [Fact]
    public async Task FoldersAreMadeNamesFreedAndUrlsMappedBothWays()
    {
        await using var app = await TestHost.StartAsync(TestHost.Config(new AuthConfig()));
        var env = app.Services.GetRequiredService<IWebHostEnvironment>();

        string path = env.SetWwwRootFilePath("belgeler/şube", "rapor", "txt");
        Assert.Equal(Path.Combine(env.WebRootPath, "belgeler", "şube", "rapor.txt"), path);
        File.WriteAllText(path, "x");
        Assert.Equal(path, env.SetWwwRootFilePath("belgeler/şube", "rapor", "txt", checkName: false));
        string free = env.SetWwwRootFilePath("belgeler/şube", "rapor", "txt");
        // rapor.txt now exists, so name checking moves on to rapor (1).txt, while checkName false
        // returned the taken path unchanged.
        Assert.EndsWith("rapor (1).txt", free);

        string url = env.GetUrlFromPhysicalPath(free, "http://cdn.test");
        // ş becomes its UTF-8 bytes %C5%9F and the space becomes %20.
        Assert.Equal("http://cdn.test/belgeler/%C5%9Fube/rapor%20(1).txt", url);
        Assert.Equal(free, await env.GetPhysicalPathFromUrl(url, "selfcdn"));
        Assert.Throws<DirectoryNotFoundException>(() => env.SetWwwRootFolderPath("yok/alt", create: false));
    }
}
