using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Primitives;
using System.Text.Json;


namespace SmartLibrary.NetCore.TagHelpers
{
    /// <summary>
    /// IHtmlHelper arabirimi için uzantı metotları sağlar
    /// </summary>
    public static class NonceHtmlHelper
    {
        /// <summary>
        /// NonceValue değerini geri döndürür
        /// </summary>
        /// <param name="helper">HTML yazıcı</param>
        /// <returns>Nonce değeri</returns>
        public static string NonceValue(this IHtmlHelper helper)
        {
            // Returns an empty string when no nonce has been stored for the current request.
            object nonceValue = helper.ViewContext.HttpContext.Items["NonceValue"];
            return nonceValue == null ? string.Empty : nonceValue.ToString();
        }
    }


    /// <summary>
    /// Script ve Style taglarına kullanılmak için Taghelper
    /// </summary>
    [HtmlTargetElement("script", Attributes = "asp-add-nonce")]
    [HtmlTargetElement("style", Attributes = "asp-add-nonce")]
    public class NonceTagHelper : TagHelper
    {
        /// <summary>
        /// The request context comes from the accessor, because the nonce is stored per request in
        /// HttpContext.Items.
        /// </summary>
        private readonly IHttpContextAccessor http;


        /// <inheritdoc cref="NonceTagHelper.NonceTagHelper"/>
        public NonceTagHelper(IHttpContextAccessor http) => this.http = http;


        /// <summary>
        /// Context içindeki nonce değerleri için kullanılır
        /// </summary>
        /// <param name="context">Tag bağlamı</param>
        /// <param name="output">Tag hedefi</param>
        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // Applies to every script or style element carrying asp-add-nonce, whatever its value.
            // The nonce must already be in Items["NonceValue"] before the view renders.
            output.Attributes.SetAttribute("nonce", http.HttpContext.Items["NonceValue"]);
        }


        /// <summary>
        /// Add-Nonce değişkeni
        /// </summary>
        [HtmlAttributeName("asp-add-nonce")]
        public bool AddNonce { get; set; }
    }
}
