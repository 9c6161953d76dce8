/*
 * Defines the inputs for a tunnel launch, converts WireGuard-style INI text to a profile record
 * and back, and searches the disk for the SDK library. Parse reads [Interface] and [Peer]
 * key/value lines into two case-insensitive dictionaries, then fills each field, either requiring
 * it or falling back to a default. ToConfigText writes a profile back out and adds the allowed
 * application paths as a special comment line. The locator lazily lists candidate paths, starting
 * with folders beside the executable and then Program Files folders. The search method returns the
 * first existing file, and the diagnostics method reports every candidate in that same order.
 */
namespace VelreFen.Core;

/// <summary>
/// Only the first five values are required; Protocol defaults to "wireguard" and the other optional
/// values default to null.
/// </summary>
public sealed record TunnelRequest(
    GameProfile Game,
    ServerLocation Server,
    IReadOnlyCollection<TunnelApp> AllowedApps,
    bool NetworkLockEnabled,
    string ConfigPath,
    WireGuardProfile? WireGuardProfile = null,
    string Protocol = "wireguard",
    string? ConfigId = null,
    DestinationRoutes? Destinations = null);

/// <summary>
/// Values are kept as strings exactly as they appear in config text, except keepalive, which is an
/// unsigned number where zero means it is not written out.
/// </summary>
public sealed record WireGuardProfile(
    string InterfaceAddress,
    string PrivateKey,
    string ListenPort,
    string Dns,
    string PeerPublicKey,
    string PresharedKey,
    string PeerEndpoint,
    string AllowedIps,
    uint PersistentKeepalive)
{
    /// <summary>
    /// A null, empty or whitespace endpoint falls back to the fixed endpoint; any other value is
    /// used unchanged, without any format check.
    /// </summary>
    public static WireGuardProfile DefaultFree(string? endpoint = null)
    {
        return new WireGuardProfile(
            InterfaceAddress: "10.13.13.2/32",
            PrivateKey: "PRIVATE_KEY_PLACEHOLDER",
            ListenPort: "51820",
            Dns: "1.1.1.1",
            PeerPublicKey: "MRtZd/l+djK0BLtC00oCfDcvdbvxqDD+auALpdF6KAI=",
            PresharedKey: "PRESHARED_KEY_PLACEHOLDER",
            PeerEndpoint: string.IsNullOrWhiteSpace(endpoint) ? "203.0.113.10:51820" : endpoint,
            AllowedIps: "0.0.0.0/0,::/0",
            PersistentKeepalive: StaticWireGuardConfig.PersistentKeepalive);
    }

    public static WireGuardProfile Parse(string config)
    {
        if (string.IsNullOrWhiteSpace(config))
        {
            throw new InvalidOperationException("The location config response did not include a WireGuard config.");
        }

        var interfaceSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var peerSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;

        // Normalizing CRLF and lone CR to LF lets text from any platform split into the same
        // lines.
        foreach (var rawLine in config.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var sectionName = line[1..^1].Trim();
                // A header other than Interface or Peer sets current to null, so that section's
                // keys are skipped until the next known header.
                current = sectionName.Equals("Interface", StringComparison.OrdinalIgnoreCase)
                    ? interfaceSection
                    : sectionName.Equals("Peer", StringComparison.OrdinalIgnoreCase)
                        ? peerSection
                        : null;
                continue;
            }

            var separatorIndex = line.IndexOf('=');
            // An index of -1 (no '=') or 0 (empty key) is skipped, and so is any key that appears
            // before the first section header.
            if (separatorIndex <= 0 || current is null)
            {
                continue;
            }

            // Only the first '=' splits the line, so base64 padding survives: "PublicKey = abc="
            // gives key PublicKey and value "abc=".
            var key = line[..separatorIndex].Trim();
            var value = StripInlineComment(line[(separatorIndex + 1)..].Trim());
            // A repeated key overwrites the earlier one, so the last occurrence wins.
            current[key] = value;
        }

        // Required fields throw when missing or blank, while the others take defaults; for
        // example, a missing PersistentKeepalive becomes "25" and then 25.
        var profile = new WireGuardProfile(
            InterfaceAddress: Required(interfaceSection, "Address", "Interface"),
            PrivateKey: Required(interfaceSection, "PrivateKey", "Interface"),
            ListenPort: Optional(interfaceSection, "ListenPort", "51820"),
            Dns: Optional(interfaceSection, "DNS", "1.1.1.1"),
            PeerPublicKey: Required(peerSection, "PublicKey", "Peer"),
            PresharedKey: Optional(peerSection, "PresharedKey", string.Empty),
            PeerEndpoint: Required(peerSection, "Endpoint", "Peer"),
            AllowedIps: Optional(peerSection, "AllowedIPs", "0.0.0.0/0,::/0"),
            PersistentKeepalive: ParseKeepalive(Optional(peerSection, "PersistentKeepalive", "25")));

        // The log line includes the endpoint, address, DNS, allowed IPs and keepalive, but none of
        // the three key fields.
        DiagnosticsLog.Info(
            $"Parsed WireGuard config. endpoint={profile.PeerEndpoint}; address={profile.InterfaceAddress}; " +
            $"dns={profile.Dns}; allowedIps={profile.AllowedIps}; keepalive={profile.PersistentKeepalive}");
        return profile;
    }

    /// <summary>
    /// Only apps with IsAllowed contribute their Path, and the optional extra path is added after
    /// them. Blank paths are dropped, and duplicates are removed ignoring case while the first
    /// spelling is kept, so "C:\A.exe" and "c:\a.exe" give one entry.
    /// </summary>
    public string ToConfigText(IEnumerable<TunnelApp> allowedApps, string? internalHealthCheckAppPath = null)
    {
        var appPaths = allowedApps
            .Where(app => app.IsAllowed)
            .Select(app => app.Path)
            .Concat(string.IsNullOrWhiteSpace(internalHealthCheckAppPath)
                ? []
                : [internalHealthCheckAppPath])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var builder = new System.Text.StringBuilder();
        builder.AppendLine("[Interface]");
        builder.AppendLine($"Address = {InterfaceAddress}");
        builder.AppendLine($"PrivateKey = {PrivateKey}");
        if (!string.IsNullOrWhiteSpace(ListenPort))
        {
            builder.AppendLine($"ListenPort = {ListenPort}");
        }

        if (!string.IsNullOrWhiteSpace(Dns))
        {
            builder.AppendLine($"DNS = {Dns}");
        }

        builder.AppendLine();
        builder.AppendLine("[Peer]");
        builder.AppendLine($"PublicKey = {PeerPublicKey}");
        if (!string.IsNullOrWhiteSpace(PresharedKey))
        {
            builder.AppendLine($"PresharedKey = {PresharedKey}");
        }

        builder.AppendLine($"Endpoint = {PeerEndpoint}");
        builder.AppendLine($"AllowedIPs = {AllowedIps}");
        // A value of zero leaves out the PersistentKeepalive line entirely rather than writing 0.
        if (PersistentKeepalive > 0)
        {
            builder.AppendLine($"PersistentKeepalive = {PersistentKeepalive}");
        }

        // The app list is written as a line starting with '#', so Parse here skips it as a
        // comment, and a parse after this output does not restore the list.
        if (appPaths.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine("# WireSock app routing rule");
            builder.Append("#@ws:AllowedApps = ");
            builder.AppendLine(string.Join(", ", appPaths));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Because it delegates to Optional with an empty fallback, a missing key and a blank value
    /// raise the same error, which names the section and the key.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> values, string key, string section)
    {
        var value = Optional(values, key, string.Empty);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"WireGuard config is missing [{section}] {key}.");
        }

        return value;
    }

    /// <summary>
    /// A blank value counts as missing, so a line such as "DNS =" yields the fallback.
    /// </summary>
    private static string Optional(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Non-numeric, negative or oversized values fall back to the shared keepalive constant instead
    /// of failing the whole parse.
    /// </summary>
    private static uint ParseKeepalive(string value)
    {
        return uint.TryParse(value, out var parsed) ? parsed : StaticWireGuardConfig.PersistentKeepalive;
    }

    private static string StripInlineComment(string value)
    {
        var commentIndex = value.IndexOf(" #", StringComparison.Ordinal);
        if (commentIndex >= 0)
        {
            return value[..commentIndex].Trim();
        }

        commentIndex = value.IndexOf(" ;", StringComparison.Ordinal);
        return commentIndex < 0 ? value : value[..commentIndex].Trim();
    }
}

/// <summary>
/// Candidates follow a fixed order: for each bundled root, its sdk subfolder and then the root
/// itself; then, for each Program Files folder, four install directories, each checked in sdk,
/// service and the root.
/// </summary>
public static class WireSockLocator
{
    private const string SdkLibraryName = "wgbooster.dll";

    /// <summary>
    /// Because candidates are generated lazily, the search stops at the first existing file and
    /// returns null if none exists.
    /// </summary>
    public static string? FindBundledSdkLibrary()
    {
        return GetSdkLibraryCandidates().FirstOrDefault(File.Exists);
    }

    public static string BuildDiagnostics()
    {
        var lines = new List<string>
        {
            $"AppBaseDirectory={AppContext.BaseDirectory}",
            $"ProcessPath={Environment.ProcessPath ?? "<empty>"}",
            "SDK library candidates:"
        };

        foreach (var candidate in GetSdkLibraryCandidates())
        {
            // Every candidate is listed, including those after the first hit, so the report shows
            // everything the search could consider.
            lines.Add($" - {(File.Exists(candidate) ? "found" : "missing")}: {candidate}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static IEnumerable<string> GetSdkLibraryCandidates()
    {
        foreach (var root in GetBundledRoots())
        {
            yield return Path.Combine(root, "sdk", SdkLibraryName);
            yield return Path.Combine(root, SdkLibraryName);
        }

        foreach (var root in GetOfficialSdkRoots())
        {
            yield return Path.Combine(root, "sdk", SdkLibraryName);
            yield return Path.Combine(root, "service", SdkLibraryName);
            yield return Path.Combine(root, SdkLibraryName);
        }
    }

    private static IEnumerable<string> GetBundledRoots()
    {
        var paths = new[]
        {
            Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
            Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty)
        };

        // The base directory and process directory are often the same, so duplicates are dropped
        // ignoring case, the base directory's trailing separator trimmed above. A null directory
        // from an empty process path is filtered out.
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each bundled root is a fixed subfolder under the app or process directory.
            yield return Path.Combine(path!, "WireSock");
        }
    }

    private static IEnumerable<string> GetOfficialSdkRoots()
    {
        foreach (var programFiles in GetProgramFilesRoots())
        {
            yield return Path.Combine(programFiles, "WireSock Secure Connect");
            yield return Path.Combine(programFiles, "WireSock Secure Connect SDK");
            yield return Path.Combine(programFiles, "NT KERNEL", "WireSock Secure Connect");
            yield return Path.Combine(programFiles, "NT KERNEL", "WireSock Secure Connect SDK");
        }
    }

    private static IEnumerable<string> GetProgramFilesRoots()
    {
        // On 64-bit Windows, ProgramFiles and ProgramW6432 often hold the same folder, and nothing
        // here removes that duplicate, so some candidates repeat; unset variables are skipped.
        string[] variables = ["ProgramFiles", "ProgramFiles(x86)", "ProgramW6432"];
        foreach (var variable in variables)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return value;
            }
        }
    }
}
