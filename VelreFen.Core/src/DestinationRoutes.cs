/*
 * Parses destination rules, one per line with text after '#' ignored, into deduplicated IP
 * prefixes, exact domains and domain suffixes. Each entry is tried in order as a CIDR prefix, then
 * as a bare address widened to a single-host prefix, and otherwise as a host name converted to
 * lowercase ASCII. One malformed entry aborts the whole parse. MatchDomains writes only the domain
 * lists into a JSON rule.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace VelreFen.Core;

public sealed record DestinationRoutes(
    IReadOnlyList<string> IpCidrs,
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> DomainSuffixes)
{
    public bool HasDomains => Domains.Count > 0 || DomainSuffixes.Count > 0;
    public bool IsEmpty => IpCidrs.Count == 0 && !HasDomains;

    public static DestinationRoutes Load(string path) => Parse(File.ReadLines(path));

    public static DestinationRoutes Parse(IEnumerable<string> entries)
    {
        var cidrs = new HashSet<string>(StringComparer.Ordinal);
        var exact = new HashSet<string>(StringComparer.Ordinal);
        var suffixes = new HashSet<string>(StringComparer.Ordinal);
        var idn = new IdnMapping { UseStd3AsciiRules = true };
        var lineNumber = 0;
        try
        {
            foreach (var rawEntry in entries)
            {
                lineNumber++;
                // Only text before the first '#' is kept, so "example.com # note" becomes
                // "example.com" and comment-only lines become empty.
                var entry = rawEntry.Split('#', 2)[0].Trim();
                if (entry.Length == 0) continue;
                if (IPNetwork.TryParse(entry, out var cidr))
                {
                    // The prefix's own string form is stored, so that equal prefixes collapse in
                    // the ordinal set.
                    cidrs.Add(cidr.ToString());
                    continue;
                }
                // A bare address is taken only without a '%' zone suffix, and an IPv4 one only
                // when its canonical text equals the input, so shorthand forms fall through to the
                // domain check.
                if (IPAddress.TryParse(entry, out var address) && !entry.Contains('%') &&
                    (address.AddressFamily == AddressFamily.InterNetworkV6 || address.ToString() == entry))
                {
                    cidrs.Add($"{address}/{(address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)}");
                    continue;
                }
                var suffixSyntax = entry.StartsWith("*.", StringComparison.Ordinal);
                // "*.Example.COM." gives suffix ".example.com". GetAscii throws ArgumentException
                // on bad labels, and the catch below reports that as invalid data.
                var host = idn.GetAscii((suffixSyntax ? entry[2..] : entry).TrimEnd('.')).ToLowerInvariant();
                if (Uri.CheckHostName(host) != UriHostNameType.Dns)
                    throw new FormatException("Expected a domain, an IP address, or a CIDR prefix.");
                if (suffixSyntax) suffixes.Add($".{host}");
                else exact.Add(host);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // lineNumber counts blank and comment lines too, so it is the 1-based line of the
            // failing entry.
            throw new InvalidDataException($"Invalid destination rule at position {lineNumber}.", ex);
        }
        return new DestinationRoutes([.. cidrs], [.. exact], [.. suffixes]);
    }

    internal void MatchDomains(JsonObject rule)
    {
        // Keys are set only for non-empty lists, and other keys already on the rule are left
        // alone.
        if (Domains.Count > 0) rule["domain"] = AsJsonArray(Domains);
        if (DomainSuffixes.Count > 0) rule["domain_suffix"] = AsJsonArray(DomainSuffixes);
    }

    internal static JsonArray AsJsonArray(IEnumerable<string> values) =>
        new([.. values.Select(value => JsonValue.Create(value))]);
}
