/*
 * Builds a pipe-separated key for the executing action in the form
 * appId|LAYER|AREA|CONTROLLER|ACTION|HTTPMETHOD. Each text part goes through GetTryValue(".."), is
 * upper-cased and is passed through NoneTRChar.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    public static class AuthProcessExtensions
    {
        public static string GetProcessSeries(this ActionExecutingContext http, int appId = 0, string layer = "Web")
        {
            return $"{appId}|{layer.GetTryValue("..").ToUpper().NoneTRChar()}|{http.RouteData.Values["area"].GetTryValue("..").ToUpper().NoneTRChar()}|{http.RouteData.Values["controller"].GetTryValue("..").ToUpper().NoneTRChar()}|{http.RouteData.Values["action"].GetTryValue("..").ToUpper().NoneTRChar()}|{http.HttpContext.Request.Method.GetTryValue("..").ToUpper().NoneTRChar()}";
        }
    }
}
