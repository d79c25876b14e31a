/*
 * Builds a pipe-separated identifier for the current request from the app id, the layer, and the
 * area, controller and action route values, and ends it with the HTTP method.
 */
using Microsoft.AspNetCore.Http;
using SmartLibrary.Extensions;
using System;

namespace SmartLibrary.NetCore;

public static class ActionExtensions
{
    public static string GetProcessSeries(this HttpContext httpContext, int appId = 0, string layer = "WEB")
    {
        var values = httpContext.Request.RouteValues;
        // A route value that is missing becomes "..". The area also tolerates a key that is
        // present but has a null value.
        string area = values.ContainsKey("area") ? values["area"]?.ToString() ?? ".." : "..";
        string controller = values.ContainsKey("controller") ? values["controller"].ToString() : "..";
        string action = values.ContainsKey("action") ? values["action"].ToString() : "..";
        // Only the HTTP method is upper-cased without NoneTRChar. So with appId 5 and a GET
        // request, the result starts with "5|" and ends with "|GET".
        return $"{appId}|{layer.ToUpper().NoneTRChar()}|{area.ToUpper().NoneTRChar()}|{controller.ToUpper().NoneTRChar()}|{action.ToUpper().NoneTRChar()}|{httpContext.Request.Method.ToUpper()}";
    }
}
