/*
 * Builds a pipe-delimited key for an executing MVC action from the app id, layer, route area,
 * controller, action and HTTP method.
 */
using Microsoft.AspNetCore.Mvc.Filters;

using SmartLibrary.Extensions;

namespace SmartLibrary.NetCore
{
    public static class ActionExecutingExtensions
    {

        public static string GetProcessSeries(this ActionExecutingContext http, int appId = 0, string layer = "WEB")
        {
            // Each segment goes through GetTryValue with ".." as the argument, then ToUpper and
            // NoneTRChar, so appId 5 on a GET gives "5|WEB|AREA|CONTROLLER|ACTION|GET".
            return $"{appId}|{layer.GetTryValue<string>("..").ToUpper().NoneTRChar()}|{http.RouteData.Values["area"].GetTryValue<string>("..").ToUpper().NoneTRChar()}|{http.RouteData.Values["controller"].GetTryValue<string>("..").ToUpper().NoneTRChar()}|{http.RouteData.Values["action"].GetTryValue<string>("..").ToUpper().NoneTRChar()}|{http.HttpContext.Request.Method.GetTryValue<string>("..").ToUpper().NoneTRChar()}";
        }
    }
}
