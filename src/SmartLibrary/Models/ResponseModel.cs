namespace SmartLibrary.Models
{
    /// <summary>
    /// Outcome of a service call: a result on success, an error otherwise.
    /// </summary>
    public class ResponseModel
    {
        private Dictionary<string, string> headers = new();

        public bool IsSuccessful { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
        public ErrorModel Error { get; set; }

        /// <summary>
        /// Response headers of the call, when the request asked for them.
        /// </summary>
        public Dictionary<string, string> Headers() => headers;

        public ResponseModel SetHeaders(Dictionary<string, string> values)
        {
            headers = values ?? new();
            return this;
        }

        public ResponseModel Success(object result = null)
        {
            IsSuccessful = true;
            Result = result;
            Error = null;
            return this;
        }

        public ResponseModel Failed(ErrorModel error)
        {
            IsSuccessful = false;
            Error = error;
            Message = error?.Message;
            return this;
        }
    }

    public class ErrorModel
    {
        public int Code { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string SystemMessage { get; set; }

        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public Exception Exception { get; set; }
    }

    public static class Result
    {
        /// <summary>
        /// The generic error text.
        /// </summary>
        public static string AnError { get; set; } = "Bir hata oluştu!";
    }
}
