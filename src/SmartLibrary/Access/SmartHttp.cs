using SmartLibrary.Models;

namespace SmartLibrary.Access
{
    /// <summary>
    /// Sends RequestModels over HttpClient and answers with a ResponseModel.
    /// </summary>
    public static class SmartHttp
    {
        public static ResponseModel ReturnResponseModel(this RequestModel request) => throw new NotImplementedException();

        public static Task<ResponseModel> ReturnResponseModelAsync(this RequestModel request) => throw new NotImplementedException();

        public static RequestModel Post(string url, object body) => throw new NotImplementedException();

        public static ResponseModel Request(RequestModel request) => throw new NotImplementedException();

        public static string SetUrlQuery(string url, object query) => throw new NotImplementedException();
    }
}
