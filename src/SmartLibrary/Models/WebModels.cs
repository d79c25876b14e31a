using Newtonsoft.Json;
using JsonPropertyName = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace SmartLibrary.Models
{
    /// <summary>
    /// A Content-Security-Policy violation report as browsers send it: {"csp-report": {...}}.
    /// </summary>
    public class CspReportRequest
    {
        [JsonProperty("csp-report"), JsonPropertyName("csp-report")]
        public CspReport CspReport { get; set; }
    }

    public class CspReport
    {
        [JsonProperty("document-uri"), JsonPropertyName("document-uri")]
        public string DocumentUri { get; set; }

        [JsonProperty("referrer"), JsonPropertyName("referrer")]
        public string Referrer { get; set; }

        [JsonProperty("blocked-uri"), JsonPropertyName("blocked-uri")]
        public string BlockedUri { get; set; }

        [JsonProperty("status-code"), JsonPropertyName("status-code")]
        public int StatusCode { get; set; }

        [JsonProperty("source-file"), JsonPropertyName("source-file")]
        public string SourceFile { get; set; }
    }

    /// <summary>
    /// What the exception handler carries to the error page as query values.
    /// </summary>
    public class ErrorRedirect
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public object Values { get; set; }
        public string Referer { get; set; }
        public string IP { get; set; }
        public string ID { get; set; }
    }

    /// <summary>
    /// An allowed upload type: its extension and the leading bytes its files start with, e.g. "89 50 4E 47".
    /// </summary>
    public class FileSignature
    {
        public string Extension { get; set; }
        public List<string> HexSignatures { get; set; } = new();
    }

    /// <summary>
    /// The head and footer texts of a page layout.
    /// </summary>
    public class HTMLHeader
    {
        public string PageTitle { get; set; }
        public string PageSubject { get; set; }
        public string PageDescription { get; set; }
        public string PageKeywords { get; set; }
        public string PageFooterLabel { get; set; }
        public string PageContributors { get; set; }
        public string PreviewImage { get; set; }
    }
}
