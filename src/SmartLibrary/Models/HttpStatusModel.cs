using Microsoft.AspNetCore.WebUtilities;

namespace SmartLibrary.Models
{
    /// <summary>
    /// Result of a filter step; code 100 lets the request go on. Definition is the code's reason phrase.
    /// </summary>
    public class HttpStatusModel
    {
        public HttpStatusModel() { }

        public HttpStatusModel(int code)
        {
            Code = code;
            Definition = ReasonPhrases.GetReasonPhrase(code);
        }

        public HttpStatusModel(int code, string message, string description) : this(code)
        {
            Message = message;
            Description = description;
        }

        public int Code { get; set; }
        public string Definition { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }
        public object Values { get; set; }
        public string RequestID { get; set; }
        public string RequestIP { get; set; }
    }
}
