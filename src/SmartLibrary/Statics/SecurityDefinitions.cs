namespace SmartLibrary.Statics
{
    public static class SecurityDefinitions
    {
        /// <summary>
        /// Outside code can set these, but only this assembly can read them.
        /// </summary>
        public static string ClientSideSecurityReportUri { internal get; set; }

        public static string ServerSideSecurityReportUri { internal get; set; }

        public static string[] AllowedHttpMethods { get; set; } = new[]
        {
            "GET", "POST", "PUT", "DELETE", "HEAD", "OPTIONS"
        };

        /// <summary>
        /// Each entry is a regular expression. The lazy quantifiers keep every match to the
        /// shortest span that still fits.
        /// </summary>
        public static List<string> XssKeyPatterns { get; set; } = new List<string>
        {
            @"<script.*?>.*?</script>",     // <script> etiketleri
            @"<.*?javascript:.*?>",         // javascript: ile başlayan linkler
            @"<.*?on.*?=.*?>",              // HTML olay özniteliklerini kapsayan etiketler
            @"<.*?data.*?=.*?>",            // data: ile başlayan öznitelikler
            @"<.*?vbscript:.*?>",           // vbscript: ile başlayan linkler
        };
    }
}
