/*
 * Renders a Razor view to a string outside any controller. It builds a throwaway HTTP context
 * bound to the injected service provider and locates the view by name. It then renders the view
 * with the given model into a StringWriter and returns the text, optionally flattened for
 * embedding in script.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Http;
namespace SmartLibrary.NetCore.Services
{
    /// <summary>
    /// Controller dışında View render için optimize service
    /// </summary>
    public class ViewRenderService : IViewRenderService
    {
        private readonly IRazorViewEngine razorViewEngine;
        private readonly ITempDataProvider tempDataProvider;
        private readonly IServiceProvider serviceProvider;

        public ViewRenderService(
            IRazorViewEngine razorViewEngine,
            ITempDataProvider tempDataProvider,
            IServiceProvider serviceProvider)
        {
            this.razorViewEngine = razorViewEngine;
            this.tempDataProvider = tempDataProvider;
            this.serviceProvider = serviceProvider;
        }

        public async Task<string> RenderToStringAsync(string viewName, object model)
        {
            // Plain HTML output, the same as passing forScript false.
            return await RenderToStringAsync(viewName, model, false);
        }

        public async Task<string> RenderToStringAsync(string viewName, object model, bool forScript)
        {
            // This context carries no real request; RequestServices is set so that services the
            // view injects can still be resolved.
            var httpContext = new DefaultHttpContext
            {
                RequestServices = serviceProvider
            };

            var actionContext = new ActionContext(
                httpContext,
                new RouteData(),
                new ActionDescriptor()
            );

            // isMainPage is false. A missing view throws ArgumentNullException naming viewName
            // rather than returning an empty string.
            var viewResult = razorViewEngine.FindView(actionContext, viewName, false);
            if (viewResult?.View == null)
                throw new ArgumentNullException(nameof(viewName), @$"""{viewName}"" adlı view bulunamadı!");

            var viewDictionary = new ViewDataDictionary(
                new Microsoft.AspNetCore.Mvc.ModelBinding.EmptyModelMetadataProvider(),
                new Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary())
            {
                Model = model
            };

            using var stringWriter = new StringWriter();
            var viewContext = new ViewContext(
                actionContext,
                viewResult.View,
                viewDictionary,
                new TempDataDictionary(actionContext.HttpContext, tempDataProvider),
                stringWriter,
                new HtmlHelperOptions()
            );

            await viewResult.View.RenderAsync(viewContext);
            
            // For script use, single quotes are backslash-escaped and newlines, carriage returns
            // and tabs are removed, so "it's\n" becomes "it\'s".
            return forScript ? stringWriter.ToString().Replace("'", "\\'").Replace("\n", "").Replace("\r", "").Replace("\t", "") : stringWriter.ToString();
        }
    }
}
