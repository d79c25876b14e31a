/*
 * Accepts Content-Security-Policy violation reports posted as JSON and writes each one to the log
 * as a critical entry, tagged with the caller's IP.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using SmartLibrary.Common.Helpers;
using SmartLibrary.Extensions;
using SmartLibrary.Models;

namespace SmartLibrary.NetCore
{
    [SAuthorize(Level = AuthFilterLevel.Limited)]
    public class CspReportController : SmartController
    {
        public CspReportController(ISmartHttpContext http) : base(http, "cspReport")
        {

        }

        public IActionResult Add([FromBody] CspReportRequest request)
        {
            log.Critical("Content-Security-Policy report!", this.ip, data: request.CspReport);

            // The response is always an empty 200, whatever the report contains.
            return Ok();
        }
    }
}
