/*
 * Per-request authorization settings the middleware reads to decide whether and how to filter a
 * request.
 */
using SmartLibrary.Models;

namespace SmartLibrary.NetCore.Models;

public class SAuthParams
{
    public bool HasAttribute { get; set; }
    public bool IsSmart { get; set; }
    /// <summary>
    /// Defaults to ThrottleOnly, so when filtering runs with no level set, only throttling applies.
    /// </summary>
    public AuthFilterLevel Level { get; set; } = AuthFilterLevel.ThrottleOnly;
    public string? Types { get; set; }
    public string? Roles { get; set; }
    public string? Groups { get; set; }
    public string? AuthRefs { get; set; }
    public string? AllowIPs { get; set; }
    public string? Throttle { get; set; }
}
