/*
 * Models Content-Security-Policy settings and renders them as a header value. CspOptions holds one
 * options object per directive plus free-form custom rules. Its ToString lists the custom rules
 * first, then asks each non-null directive option for its own text, and joins the non-blank pieces
 * with "; ". Most directives share CspSrcOptionsBase, whose GetParts builds the source list that
 * ToString prefixes with the directive name. The script and style variants append inline and nonce
 * tokens, while sandbox and plugin-types build their own token lists.
 */
using System.Collections.Generic;
using System.Linq;
using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// A plain route record. Defaults, Constraints and DataTokens are typed object so they can hold
    /// anonymous objects, as StartupConfig's default route list does for Defaults.
    /// </summary>
    public class EndpointSchema
    {
        public int Order { get; set; }

        public string Name { get; set; }

        public string Pattern { get; set; }

        public object Defaults { get; set; }

        public object Constraints { get; set; }

        public object DataTokens { get; set; }
    }


    public class CspOptions
    {
        /// <summary>
        /// With setDefaults false every directive property stays null, so ToString emits only the
        /// custom rules until options are assigned.
        /// </summary>
        public CspOptions(bool setDefaults = true)
        {
            // Created in both cases because ToString enumerates it and calls ContainsKey on it
            // unconditionally.
            CustomCspSrcRules = new Dictionary<string, List<string>>();
            if (setDefaults)
            {
                BaseUri = new CspBaseUriOptions();
                ChildSrc = new CspChildSrcOptions();
                ConnectSrc = new CspConnectSrcOptions();
                DefaultSrc = new CspDefaultSrcOptions();
                FontSrc = new CspFontSrcOptions();
                FormAction = new CspFormActionOptions();
                FrameAncestors = new CspFrameAncestorsOptions();
                // With defaults, frame-src is the only directive that renders as 'none'. The other
                // source directives start as 'self', while plugin-types and sandbox render nothing
                // until they are given types or flags.
                FrameSrc = new CspFrameSrcOptions { AllowNone = true };
                ImgSrc = new CspImgSrcOptions();
                ManifestSrc = new CspManifestSrcOptions();
                MediaSrc = new CspMediaSrcOptions();
                ObjectSrc = new CspObjectSrcOptions();
                PluginTypes = new CspPluginTypesOptions();
                Sandbox = new CspSandboxOptions();
                ScriptSrc = new CspScriptSrcOptions();
                StyleSrc = new CspStyleSrcOptions();
                WorkerSrc = new CspWorkerSrcOptions();
            }
        }

        /// <summary>
        /// Keys are directive names and values are their sources, joined by spaces. A key equal to
        /// a built-in directive name replaces that directive's output.
        /// </summary>
        public Dictionary<string, List<string>> CustomCspSrcRules { get; set; }

        public CspBaseUriOptions BaseUri { get; set; }

        public CspChildSrcOptions ChildSrc { get; set; }

        public CspConnectSrcOptions ConnectSrc { get; set; }

        public CspDefaultSrcOptions DefaultSrc { get; set; }

        public CspFontSrcOptions FontSrc { get; set; }

        public CspFormActionOptions FormAction { get; set; }

        public CspFrameAncestorsOptions FrameAncestors { get; set; }

        public CspFrameSrcOptions FrameSrc { get; set; }

        public CspImgSrcOptions ImgSrc { get; set; }

        public CspManifestSrcOptions ManifestSrc { get; set; }

        public CspMediaSrcOptions MediaSrc { get; set; }

        public CspObjectSrcOptions ObjectSrc { get; set; }

        public CspPluginTypesOptions PluginTypes { get; set; }

        public CspSandboxOptions Sandbox { get; set; }

        public CspScriptSrcOptions ScriptSrc { get; set; }

        public CspStyleSrcOptions StyleSrc { get; set; }

        public CspWorkerSrcOptions WorkerSrc { get; set; }

        #region Methods

        /// <summary>
        /// With only defaults the result reads "base-uri 'self'; child-src 'self'; … frame-src
        /// 'none'; … worker-src 'self'". Plugin-types and sandbox are absent because their strings
        /// are empty.
        /// </summary>
        public virtual string ToString()
        {
            string separator = "; ";
            List<string> parts = new List<string>();
            // Custom rules come first, in the dictionary's enumeration order. An empty source list
            // renders as the bare key followed by a space.
            foreach (var item in CustomCspSrcRules)
                parts.Add(item.Key + " " + string.Join(" ", item.Value));

            // Each built-in directive is added only when no custom rule uses its name and its
            // property is non-null. The order of the checks below fixes the output order.
            if (!CustomCspSrcRules.ContainsKey("base-uri") && this.BaseUri != null)
                parts.Add(BaseUri.ToString());

            if (!CustomCspSrcRules.ContainsKey("child-src") && this.ChildSrc != null)
                parts.Add(ChildSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("connect-src") && this.ConnectSrc != null)
                parts.Add(ConnectSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("default-src") && this.DefaultSrc != null)
                parts.Add(DefaultSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("font-src") && this.FontSrc != null)
                parts.Add(FontSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("form-action") && this.FormAction != null)
                parts.Add(FormAction.ToString());

            if (!CustomCspSrcRules.ContainsKey("frame-ancestors") && this.FrameAncestors != null)
                parts.Add(FrameAncestors.ToString());

            if (!CustomCspSrcRules.ContainsKey("frame-src") && this.FrameSrc != null)
                parts.Add(FrameSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("img-src") && this.ImgSrc != null)
                parts.Add(ImgSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("manifest-src") && this.ManifestSrc != null)
                parts.Add(ManifestSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("media-src") && this.MediaSrc != null)
                parts.Add(MediaSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("object-src") && this.ObjectSrc != null)
                parts.Add(ObjectSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("plugin-types") && this.PluginTypes != null)
                parts.Add(PluginTypes.ToString());

            if (!CustomCspSrcRules.ContainsKey("sandbox") && this.Sandbox != null)
                parts.Add(Sandbox.ToString());

            if (!CustomCspSrcRules.ContainsKey("script-src") && this.ScriptSrc != null)
                parts.Add(ScriptSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("style-src") && this.StyleSrc != null)
                parts.Add(StyleSrc.ToString());

            if (!CustomCspSrcRules.ContainsKey("worker-src") && this.WorkerSrc != null)
                parts.Add(WorkerSrc.ToString());


            var response = "";
            foreach (var part in parts)
            {
                // Each part is checked with IsValid after trimming. The separator is appended
                // after every kept part, including the last one.
                if (part.Trim().IsValid())
                    response += part + separator;
            }

            // Strips the trailing "; " left after the last part. When no part was kept, the empty
            // string is returned unchanged.
            if (response.IsValid())
                response = response.TrimEnd(' ', ';');

            return response;
        }

        #endregion        
    }



    public class CspBaseUriOptions : CspSrcOptionsBase
    {
        public CspBaseUriOptions() : base("base-uri") { }
    }

    public class CspChildSrcOptions : CspSrcOptionsBase
    {
        public CspChildSrcOptions() : base("child-src") { }
    }

    public class CspConnectSrcOptions : CspSrcOptionsBase
    {
        public CspConnectSrcOptions() : base("connect-src") { }
    }

    public class CspDefaultSrcOptions : CspSrcOptionsBase
    {
        public CspDefaultSrcOptions() : base("default-src") { }
    }

    public class CspFontSrcOptions : CspSrcOptionsBase
    {
        public CspFontSrcOptions() : base("font-src") { }
    }

    public class CspFormActionOptions : CspSrcOptionsBase
    {
        public CspFormActionOptions() : base("form-action") { }
    }

    public class CspFrameAncestorsOptions : CspSrcOptionsBase
    {
        public CspFrameAncestorsOptions() : base("frame-ancestors") { }
    }

    public class CspFrameSrcOptions : CspSrcOptionsBase
    {
        public CspFrameSrcOptions() : base("frame-src") { }
    }

    public class CspImgSrcOptions : CspSrcOptionsBase
    {
        public CspImgSrcOptions() : base("img-src") { }
    }

    public class CspManifestSrcOptions : CspSrcOptionsBase
    {
        public CspManifestSrcOptions() : base("manifest-src") { }
    }

    public class CspMediaSrcOptions : CspSrcOptionsBase
    {
        public CspMediaSrcOptions() : base("media-src") { }
    }

    public class CspObjectSrcOptions : CspSrcOptionsBase
    {
        public CspObjectSrcOptions() : base("object-src") { }
    }

    /// <summary>
    /// Stands apart from CspSrcOptionsBase: it has no 'self' or 'none' tokens, only the listed
    /// media types, and its text is empty when the list is.
    /// </summary>
    public class CspPluginTypesOptions
    {
        protected readonly string directive = "plugin-types";

        public CspPluginTypesOptions()
        {
            AllowedMediaTypes = new List<string>();
        }

        #region Methods

        public virtual string ToString()
        {
            // Example: text/plain and application/pdf give "plugin-types text/plain
            // application/pdf".
            if (AllowedMediaTypes.IsValid())
                return directive + " " + string.Join(" ", AllowedMediaTypes);
            return string.Empty;
        }

        public ICollection<string> AllowedMediaTypes { get; set; }

        #endregion
    }

    public class CspPrefetchSrcOptions : CspSrcOptionsBase
    {
        public CspPrefetchSrcOptions() : base("prefetch-src") { }
    }

    /// <summary>
    /// Each true flag adds one allow- token. With every flag false, ToString returns an empty
    /// string and CspOptions leaves the sandbox directive out entirely.
    /// </summary>
    public class CspSandboxOptions
    {
        private readonly string directive = "sandbox";

        #region GetContext

        public bool AllowForms { get; set; }

        public bool AllowModals { get; set; }

        public bool AllowOrientationLock { get; set; }

        public bool AllowPointerLock { get; set; }

        public bool AllowPopups { get; set; }

        public bool AllowPopupsToEscapeSandbox { get; set; }

        public bool AllowPresentation { get; set; }

        public bool AllowSameOrigin { get; set; }

        public bool AllowScripts { get; set; }

        public bool AllowTopNavigation { get; set; }

        #endregion

        #region Methods

        protected ICollection<string> GetParts()
        {
            // Tokens come out in this fixed order, not the order the properties are declared. For
            // example, AllowScripts plus AllowForms gives "allow-forms allow-scripts".
            ICollection<string> parts = new List<string>();
            if (AllowForms)
            {
                parts.Add("allow-forms");
            }

            if (AllowSameOrigin)
            {
                parts.Add("allow-same-origin");
            }

            if (AllowScripts)
            {
                parts.Add("allow-scripts");
            }

            if (AllowPopups)
            {
                parts.Add("allow-popups");
            }

            if (AllowModals)
            {
                parts.Add("allow-modals");
            }

            if (AllowOrientationLock)
            {
                parts.Add("allow-orientation-lock");
            }

            if (AllowPointerLock)
            {
                parts.Add("allow-pointer-lock");
            }

            if (AllowPresentation)
            {
                parts.Add("allow-presentation");
            }

            if (AllowPopupsToEscapeSandbox)
            {
                parts.Add("allow-popups-to-escape-sandbox");
            }

            if (AllowTopNavigation)
            {
                parts.Add("allow-top-navigation");
            }

            return parts;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Example: with only AllowSameOrigin and AllowScripts set, the output is "sandbox
        /// allow-same-origin allow-scripts".
        /// </summary>
        public virtual string ToString()
        {
            ICollection<string> parts = GetParts();
            if (parts.IsValid())
                return directive + " " + string.Join(" ", parts);
            return string.Empty;
        }

        #endregion
    }

    public class CspStyleSrcOptions : CspSrcOptionsBase
    {
        public CspStyleSrcOptions() : base("style-src") { }

        #region GetContext

        public bool AllowUnsafeInline { get; set; }

        public bool AddNonce { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Appends to the fresh list from the base class. When AllowNone is set, the result is
        /// 'none' followed by these tokens. The nonce token is emitted as this literal text, and no
        /// value is generated here.
        /// </summary>
        public override ICollection<string> GetParts()
        {
            ICollection<string> parts = base.GetParts();
            if (AllowUnsafeInline)
                parts.Add("'unsafe-inline'");
            if (AddNonce)
                parts.Add("'nonce-_StyleNonceValue_'");
            return parts;
        }

        #endregion
    }

    public class CspWorkerSrcOptions : CspSrcOptionsBase
    {
        public CspWorkerSrcOptions() : base("worker-src") { }
    }

    /// <summary>
    /// A source-list directive: 'self' by default, 'none' alone with AllowNone, plus further
    /// sources. ToString gives "directive parts", or an empty string when no part is left.
    /// </summary>
    public class CspSrcOptionsBase
    {
        /// <summary>
        /// Set once by each subclass constructor and used as the prefix in ToString.
        /// </summary>
        protected readonly string directive;

        public CspSrcOptionsBase(string directive)
        {
            this.directive = directive;
        }

        public bool AllowSelf { get; set; } = true;

        public bool AllowNone { get; set; }

        public List<string> AllowedSources { get; set; } = new List<string>();

        /// <summary>
        /// Returns a new list on every call, which is why overrides can append to base.GetParts
        /// without altering the options themselves.
        /// </summary>
        public virtual ICollection<string> GetParts()
        {
            if (AllowNone)
                return new List<string> { "'none'" };
            List<string> parts = new List<string>();
            if (AllowSelf)
                parts.Add("'self'");
            // Sources are appended verbatim, duplicates included. For example, AllowSelf with
            // AllowedSources [a, b] gives "'self' a b".
            parts.AddRange(AllowedSources);
            return parts;
        }

        public override string ToString()
        {
            ICollection<string> parts = GetParts();
            return parts.IsValid() ? directive + " " + string.Join(" ", parts) : string.Empty;
        }
    }

    public class CspScriptSrcOptions : CspSrcOptionsBase
    {
        public CspScriptSrcOptions() : base("script-src") { }

        public bool AllowUnsafeInline { get; set; }

        public bool AddNonce { get; set; }

        /// <summary>
        /// 'unsafe-inline' and the nonce token come after the base sources.
        /// </summary>
        public override ICollection<string> GetParts()
        {
            ICollection<string> parts = base.GetParts();
            // When AllowNone is set, base.GetParts returns only 'none', and these tokens still
            // follow it.
            if (AllowUnsafeInline)
                parts.Add("'unsafe-inline'");
            // The nonce token is written as this literal text.
            if (AddNonce)
                parts.Add("'nonce-_ScriptNonceValue_'");
            return parts;
        }
    }
}
