using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SmartLibrary.Logger;
using SmartLibrary.Models;
using SmartLibrary.NetCore.Models;
using SmartLibrary.Statics;

namespace SmartLibrary.NetCore.Helpers
{
    /// <summary>
    /// Genel işlemler için izin verme filtresi
    /// </summary>
    internal static class AllowAllFilter
    {
        /// <summary>
        /// Genel işlemler için izin verme
        /// </summary>
        internal static HttpStatusModel Execute(string ip, string proSeries, SLogger log, string throttle)
        {
            // ThrottleFilter takes the throttle parameters first. This wrapper only reorders its
            // arguments.
            return ThrottleFilter.Execute(throttle, ip, proSeries, log);
        }
    }
}
