/*
 * Builds the page header model for a layout from a shared template stored under a key. The
 * template is fetched from HTMLHeaderContainer, or created empty and stored when none exists, and
 * then copied by a JSON round trip. The copy is filled from the page's ViewData entries.
 */
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using SmartLibrary.Extensions;
using SmartLibrary.Models;
using SmartLibrary.Statics;

namespace SmartLibrary.Helpers
{
    public static class LayoutInitialize
    {

        public static HTMLHeader Get(ViewDataDictionary<object> ViewData, string key = "default")
        {
            var model = HTMLHeaderContainer.Get(key);
            // On the first call for a key, an empty template is stored so later calls find it.
            if (model == null)
            {
                model = new HTMLHeader();
                HTMLHeaderContainer.Set(key, model);
            }
            // Each page fills its own copy, so concurrent requests never share the stored header.
            model = model.ToJson().ToModel<HTMLHeader>();
            // A missing ViewData entry yields null, so these page fields always replace any values
            // the template held.
            model.PageTitle = ViewData["Title"]?.ToString();
            model.PageSubject = ViewData["Subject"]?.ToString();
            model.PageDescription = ViewData["Description"]?.ToString();
            model.PageKeywords = ViewData["Keywords"]?.ToString();
            model.PageFooterLabel = ViewData["FooterLabel"]?.ToString();
            model.PageContributors = ViewData["Contributors"]?.ToString();
            model.PreviewImage = ViewData["PreviewImage"]?.ToString();
            return model;
        }

    }

}
