/*
 * Turns a slash-separated path into MVC route values, choosing which keys to fill by how many
 * segments the path has.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using SmartLibrary.Extensions;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using System;
using System.Web;

namespace SmartLibrary.NetCore
{
    /// <summary>
    /// ASP.NET Core proje tipine özel geliştirilmiş Helper sınıflarını barındırır...
    /// </summary>
    public static class WebHelper
    {
        public static RouteValueDictionary SetRouteValueDictionary(string pathSerie)
        {
            RouteValueDictionary response = new RouteValueDictionary();

            // Empty segments are dropped, so leading, trailing or doubled slashes do not shift
            // positions. A null pathSerie throws at this call.
            string[] parts = pathSerie.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Three segments map to area, controller and action, e.g. "admin/users/edit". Two map
            // to controller and action, and one to action alone. Zero or more than three segments
            // give an empty dictionary.
            if (parts.Length == 3)
            {
                response.Add("area", parts[0]);
                response.Add("controller", parts[1]);
                response.Add("action", parts[2]);
            }
            else if (parts.Length == 2)
            {
                response.Add("controller", parts[0]);
                response.Add("action", parts[1]);
            }
            else if (parts.Length == 1)
            {
                response.Add("action", parts[0]);
            }

            return response;
        }
    }
}
