/*
 * Turns on the view render service, resolves IViewRenderService from a scope, and renders probe
 * views to strings. The second argument is the model. Passing true as the third gives text with
 * single quotes escaped by backslashes and with line breaks and tabs removed, as the two expected
 * strings show. A missing view throws with a message that starts with the view's name. The layout
 * test checks that a page changes only its own header, not the one stored in HTMLHeaderContainer.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Services;
using SmartLibrary.Statics;
using Xunit;

namespace SmartLibrary.NetCore.Tests;

public class ViewTests
{
    [Fact]
    public async Task ViewRenderServiceGivesHtmlOrScriptTextAndThrowsForAMissingView()
    {
        var config = TestHost.Config();
        config.UserViewRenderService = true;
        await using var app = await TestHost.StartAsync(config);
        using var scope = app.Services.CreateScope();
        var views = scope.ServiceProvider.GetRequiredService<IViewRenderService>();

        // The apostrophe in the model is HTML-encoded by the view itself, before any script
        // escaping.
        Assert.Equal("<p class='probe'>\n\tit&#x27;s\n</p>\n", await views.RenderToStringAsync("RenderProbe", "it's"));
        Assert.Equal("<p class=\\'probe\\'>it&#x27;s</p>", await views.RenderToStringAsync("RenderProbe", "it's", true));
        var missing = await Assert.ThrowsAnyAsync<Exception>(() => views.RenderToStringAsync("NoSuchView", null));
        Assert.StartsWith("\"NoSuchView\" adlı view bulunamadı!", missing.Message);
    }

    [Fact]
    public async Task LayoutHeaderIsTheStoredOneWithTheViewData()
    {
        var header = new HTMLHeader { PageTitle = "Eski" };
        var config = TestHost.Config();
        (config.UserViewRenderService, config.HTMLHeaders) = (true, new() { ["blog"] = header });
        await using var app = await TestHost.StartAsync(config);
        using var scope = app.Services.CreateScope();

        string html = await scope.ServiceProvider.GetRequiredService<IViewRenderService>().RenderToStringAsync("HeaderProbe", null);
        // The title comes from what the page set, not from the stored "Eski".
        Assert.Equal("<title>Blog yazisi</title>", html.Trim());
        // The page filled a copy: the stored header, shared by every request, stays as it was.
        Assert.Same(header, HTMLHeaderContainer.Get("blog"));
        Assert.Equal("Eski", header.PageTitle);
    }
}
