/*
 * Parses a comma-separated address list once into CIDR networks and inclusive byte ranges, then
 * answers Contains by checking the networks first and the ranges second. A single address is
 * stored as a range whose two ends are equal. IPv4-mapped IPv6 addresses are reduced to IPv4 both
 * when parsing and when testing, so either form matches the same entries.
 */
using System.Net;
using SmartLibrary.Extensions;

namespace SmartLibrary.Models
{
    /// <summary>
    /// A set of addresses written as a comma-separated list of single addresses, "a-b" ranges and
    /// CIDR blocks, e.g. "10.0.0.1, 192.168.1.10-192.168.1.20, 172.16.0.0/12".
    /// </summary>
    public class IPRange
    {
        private readonly List<(byte[] first, byte[] last)> ranges = new();
        private readonly List<IPNetwork> networks = new();

        /// <summary>
        /// Null gives an empty set that contains nothing; a malformed part makes IPAddress.Parse or
        /// IPNetwork.Parse throw out of the constructor. Parts are tested for '/' before '-'.
        /// </summary>
        public IPRange(string range)
        {
            foreach (var part in (range ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (part.Contains('/'))
                    networks.Add(IPNetwork.Parse(part));
                else if (part.Contains('-'))
                {
                    // Splits only at the first '-', so the text on each side must parse as a whole
                    // address.
                    var bounds = part.Split('-', 2, StringSplitOptions.TrimEntries);
                    ranges.Add((Bytes(IPAddress.Parse(bounds[0])), Bytes(IPAddress.Parse(bounds[1]))));
                }
                else
                {
                    var single = Bytes(IPAddress.Parse(part));
                    ranges.Add((single, single));
                }
            }
        }

        public bool Contains(string ip)
        {
            if (ip.IsNullOrEmpty() || !IPAddress.TryParse(ip, out var address)) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (networks.Any(x => x.Contains(address))) return true;
            var bytes = address.GetAddressBytes();
            return ranges.Any(x => x.first.Length == bytes.Length && Compare(x.first, bytes) <= 0 && Compare(bytes, x.last) <= 0);
        }

        private static byte[] Bytes(IPAddress address) => (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).GetAddressBytes();

        /// <summary>
        /// Assumes b is at least as long as a, which the length check in Contains guarantees.
        /// </summary>
        private static int Compare(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return 0;
        }
    }
}
