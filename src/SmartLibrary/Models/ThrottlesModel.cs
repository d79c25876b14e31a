using System.Text.RegularExpressions;

namespace SmartLibrary.Models
{
    /// <summary>
    /// Throttle rules joined by commas. "1M5" allows five requests per one minute (units D, H, M,
    /// S); "1H10|1.2.3.4(20)|10.0.0.0/8(5)" allows ten per hour, twenty for 1.2.3.4 and five for
    /// addresses in 10.0.0.0/8.
    /// </summary>
    public partial class ThrottlesModel
    {
        public ThrottlesModel(string throttleParams)
        {
            foreach (var param in throttleParams.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = param.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var match = RuleRegex().Match(parts[0]);
                if (!match.Success)
                    throw new FormatException($"Geçersiz erişim limiti kuralı: {param}");

                var rule = new ThrottleRule
                {
                    Multiple = int.Parse(match.Groups[1].Value),
                    TimeUnit = match.Groups[2].Value switch { "D" => TimeUnit.Day, "H" => TimeUnit.Hour, "M" => TimeUnit.Minute, _ => TimeUnit.Second },
                    MaxCount = int.Parse(match.Groups[3].Value)
                };
                foreach (var privateIP in parts.Skip(1))
                {
                    var ipMatch = PrivateIPRegex().Match(privateIP);
                    if (!ipMatch.Success)
                        throw new FormatException($"Geçersiz IP limiti: {privateIP}");
                    rule.PrivateIPs[ipMatch.Groups[1].Value.Trim()] = int.Parse(ipMatch.Groups[2].Value);
                }
                Rules.Add(rule);
            }
        }

        public List<ThrottleRule> Rules { get; set; } = new();

        [GeneratedRegex(@"^(\d+)([DHMS])(\d+)$")]
        private static partial Regex RuleRegex();

        [GeneratedRegex(@"^(.+)\((\d+)\)$")]
        private static partial Regex PrivateIPRegex();
    }

    public class ThrottleRule
    {
        public int MaxCount { get; set; }

        /// <summary>
        /// Requests past MaxCount that are answered 429 before the address is blocked; 0 means MaxCount again.
        /// </summary>
        public int AttemptCount { get; set; }
        public int Multiple { get; set; }
        public TimeUnit TimeUnit { get; set; }
        public Dictionary<string, int> PrivateIPs { get; set; } = new();
    }
}
