/*
 * Builds WireGuard-format tunnel configs, writes them to a fixed file, and defines the records and
 * helpers around them. BuildEffectiveConfig picks the config source in this order: a raw config,
 * then a profile, then the built-in template. AppendWireSockRouting then adds an app split-routing
 * directive listing the allowed apps' paths plus this process's own path. WriteEffectiveConfig is
 * the only caller that saves the result to disk and logs a redacted preview. TunnelProtocol
 * normalizes protocol strings for the labels used in records and logs.
 */
using System.Text;

namespace VelreFen.Core;

public sealed record OtpVerifyResult(string AccessToken, string Identifier, DateTimeOffset? ExpiresAt);

/// <summary>Location config plus Callero backend metadata.</summary>
public sealed record LocationConfigResult(
    string RawConfig,
    WireGuardProfile Profile,
    string Protocol = "wireguard",
    string? ConfigId = null,
    string? Variant = null,
    string? Outbound = null)
{
    /// <summary>
    /// Any protocol string other than an AmneziaWG spelling is labelled "WireGuard", including
    /// unknown ones.
    /// </summary>
    public string ProtocolLabel => TunnelProtocol.DisplayName(Protocol);
}

public sealed record CalleroTelemetryEvent(
    string EventType,
    string? ServerId = null,
    int? PingMs = null,
    double? PacketLoss = null,
    string AppVersion = "0.9.21",
    string Platform = "windows",
    string? DeviceId = null,
    DateTimeOffset? OccurredAt = null,
    IReadOnlyDictionary<string, object?>? Payload = null)
{
    /// <summary>
    /// A ServerId that is null or not an integer is sent as a null server_id. When OccurredAt is
    /// unset, the time is taken at serialization, converted to UTC and written in round-trip "O"
    /// format.
    /// </summary>
    public object ToBody() => new
    {
        server_id = int.TryParse(ServerId, out var id) ? id : (int?)null,
        event_type = EventType,
        ping_ms = PingMs,
        packet_loss = PacketLoss,
        app_version = AppVersion,
        platform = Platform,
        device_id = DeviceId,
        occurred_at = (OccurredAt ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("O"),
        payload = Payload,
    };
}

public sealed record AppUpdateCheckResult(
    bool UpdateAvailable,
    bool ForceUpdate,
    bool UpdateNotice,
    string? CurrentVersion,
    int? CurrentBuildNumber,
    string Platform,
    AppUpdateInfo? Update)
{
    /// <summary>
    /// Only ForceUpdate blocks use; an available or noticed update alone leaves the app allowed.
    /// </summary>
    public bool IsAllowed => !ForceUpdate;
}

public static class StaticWireGuardConfig
{
    /// <summary>
    /// The file name is fixed, so each write overwrites the previous profile in the same folder.
    /// </summary>
    public const string FileName = "static-client.conf";
    public const string FreeServerName = "Free";
    public const string DefaultEndpoint = "203.0.113.10:51820";
    public const string InterfaceAddress = "10.13.13.2/32";
    public const string PrivateKey = "<client-private-key>";
    public const string ListenPort = "51820";
    public const string Dns = "1.1.1.1";
    public const string PeerPublicKey = "<peer-public-key>";
    public const string PresharedKey = "<preshared-key>";
    public const string AllowedIps = "0.0.0.0/0,::/0";
    public const uint PersistentKeepalive = 25;

    /// <summary>
    /// Passing false to UTF8Encoding means no byte-order mark is written at the start of the file.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    /// <summary>
    /// Placeholders {0} to {8} are filled in BuildEffectiveConfig's argument order, from
    /// InterfaceAddress through PersistentKeepalive.
    /// </summary>
    private const string ContentTemplate =
"""
[Interface]
Address = {0}
PrivateKey = {1}
ListenPort = {2}
DNS = {3}

[Peer]
PublicKey = {4}
PresharedKey = {5}
Endpoint = {6}
AllowedIPs = {7}
PersistentKeepalive = {8}
""";

    public static string BuildEffectiveConfig(IEnumerable<TunnelApp> allowedApps, ServerLocation? server = null, string? internalHealthCheckAppPath = null, WireGuardProfile? profile = null, string? rawConfig = null)
    {
        // This check runs first, so a server without a route config fails even when a raw config
        // or profile is supplied.
        if (server is not null && !server.HasRouteConfig)
        {
            throw new InvalidOperationException("No route config is available for " + server.DisplayName + ".");
        }

        if (!string.IsNullOrWhiteSpace(rawConfig))
        {
            return AppendWireSockRouting(rawConfig, allowedApps, internalHealthCheckAppPath);
        }

        if (profile is not null)
        {
            // The profile is rendered with no apps; the app list is applied only by the appended
            // routing directive.
            return AppendWireSockRouting(profile.ToConfigText(Array.Empty<TunnelApp>()), allowedApps, internalHealthCheckAppPath);
        }

        // A null server or one with a blank endpoint falls back to DefaultEndpoint.
        var endpoint = string.IsNullOrWhiteSpace(server?.Endpoint) ? DefaultEndpoint : server.Endpoint;
        var content = new StringBuilder();
        content.AppendLine(string.Format(
            ContentTemplate.Trim(),
            InterfaceAddress,
            PrivateKey,
            ListenPort,
            Dns,
            PeerPublicKey,
            PresharedKey,
            endpoint,
            AllowedIps,
            PersistentKeepalive));

        return AppendWireSockRouting(content.ToString(), allowedApps, internalHealthCheckAppPath);
    }

    public static string BuildSafePreview(IEnumerable<TunnelApp> allowedApps, ServerLocation? server = null)
    {
        // Unlike the real config, the preview lists app names rather than paths, masks key fields
        // and omits the process's own path. It prints "none" when no app is allowed.
        var names = allowedApps.Where(static app => app.IsAllowed).Select(static app => app.Name).ToArray();

        return "[Interface]" + Environment.NewLine
            + "Address = 10.13.13.2/32" + Environment.NewLine
            + "PrivateKey = ******" + Environment.NewLine
            + "DNS = 1.1.1.1" + Environment.NewLine
            + Environment.NewLine
            + "[Peer]" + Environment.NewLine
            + "Endpoint = managed" + Environment.NewLine
            + "AllowedIPs = 0.0.0.0/0,::/0" + Environment.NewLine
            + "PersistentKeepalive = 25" + Environment.NewLine
            + "PresharedKey = ******" + Environment.NewLine
            + Environment.NewLine
            + $"#@ws:AllowedApps = {FormatAllowedApps(names)}";
    }

    public static string WriteEffectiveConfig(IEnumerable<TunnelApp> allowedApps, ServerLocation? server = null, string? directory = null, WireGuardProfile? profile = null)
        => WriteEffectiveConfig(allowedApps, server, directory, profile, null, TunnelProtocol.WireGuard);

    public static string WriteEffectiveConfig(IEnumerable<TunnelApp> allowedApps, ServerLocation server, LocationConfigResult configResult, string? directory = null)
        => WriteEffectiveConfig(allowedApps, server, directory, configResult.Profile, configResult.RawConfig, configResult.Protocol);

    private static string WriteEffectiveConfig(IEnumerable<TunnelApp> allowedApps, ServerLocation? server, string? directory, WireGuardProfile? profile, string? rawConfig, string protocol)
    {
        // With no directory given, the file goes to a Profiles folder under the user's local
        // application data.
        var folder = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Callero",
            "Profiles");

        // CreateDirectory does nothing if the folder already exists, so repeated writes are fine.
        Directory.CreateDirectory(folder);

        var configPath = Path.Combine(folder, FileName);
        // ProcessPath can be null; the health-check entry is then left out of the routing list and
        // logged as unknown.
        var internalHealthCheckAppPath = Environment.ProcessPath;
        var content = BuildEffectiveConfig(allowedApps, server, internalHealthCheckAppPath, profile, rawConfig);
        File.WriteAllText(configPath, content, Utf8NoBom);
        DiagnosticsLog.Info("Wrote " + TunnelProtocol.DisplayName(protocol) + " profile for WireSock: " + configPath);
        // The logged endpoint prefers the profile's peer, then the server's non-blank one, then the
        // default, as the written config does; a raw config's endpoint is not reflected here.
        DiagnosticsLog.Info(TunnelProtocol.DisplayName(protocol) + " endpoint: " + (server?.DisplayName ?? FreeServerName) + " | " + (profile?.PeerEndpoint ?? (string.IsNullOrWhiteSpace(server?.Endpoint) ? DefaultEndpoint : server.Endpoint)));
        DiagnosticsLog.Info("Internal health-check app routed through WireSock: " + (internalHealthCheckAppPath ?? "<unknown>"));
        // Only the redacted content is logged, never the raw text with keys.
        DiagnosticsLog.Info(TunnelProtocol.DisplayName(protocol) + " profile preview:\n" + DiagnosticsLog.RedactSensitive(content));

        return configPath;
    }

    private static string AppendWireSockRouting(string config, IEnumerable<TunnelApp> allowedApps, string? internalHealthCheckAppPath)
    {
        // Allowed app paths come first, then this process's path. Blank entries are dropped and
        // duplicates are removed ignoring case. For example, allowed "C:\A.exe" and "c:\a.exe"
        // plus process path "D:\client.exe" yield two entries.
        var paths = allowedApps.Where(static app => app.IsAllowed)
            .Select(static app => app.Path)
            .Concat(string.IsNullOrWhiteSpace(internalHealthCheckAppPath) ? Array.Empty<string>() : new[] { internalHealthCheckAppPath! })
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Trailing whitespace is trimmed before the two line breaks, so exactly one blank line
        // separates the config from the directive.
        var content = new StringBuilder(config.TrimEnd());
        // With no paths, the config comes back trimmed and without a directive. This only happens
        // when no app is allowed and the process path is unknown.
        if (paths.Length > 0)
        {
            content.AppendLine();
            content.AppendLine();
            content.AppendLine("# WireSock app split-routing rule added by Callero");
            content.Append("#@ws:AllowedApps = ");
            content.AppendLine(string.Join(", ", paths));
        }

        return content.ToString();
    }

    private static string FormatAllowedApps(IReadOnlyCollection<string> allowedApps)
        => allowedApps.Count == 0 ? "none" : string.Join(", ", allowedApps);

    /// <summary>
    /// True for this client's own executable, which a user's app list must not route.
    /// </summary>
    public static bool IsCalleroExecutable(string? path)
    {
        // Both paths pass through GetFullPath, so relative forms resolve before the
        // case-insensitive compare. A blank or unknown path on either side gives false.
        var processPath = Environment.ProcessPath;
        return !string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(processPath)
               && string.Equals(Path.GetFullPath(path), Path.GetFullPath(processPath), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// An app candidate for split routing. Only IsAllowed is mutable, and AppendWireSockRouting reads
/// it to decide whether Path is routed.
/// </summary>
public sealed class TunnelApp
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required AppKind Kind { get; init; }
    public string? DiscoverySource { get; init; }
    public string? InstallDirectory { get; init; }
    // The policy entry this app was found by, and that entry's icon; null for a manual pick.
    public string? PolicyKey { get; init; }
    public string? PolicyIconData { get; init; }
    public bool IsAllowed { get; set; }
}

public static class TunnelProtocol
{
    public const string WireGuard = "wireguard";
    public const string AmneziaWireGuard = "amnezia_wireguard";

    public static string Normalize(string? value)
    {
        // Input is trimmed, lowercased and hyphens become underscores. "Amnezia-WG" becomes
        // "amnezia_wg" and maps to AmneziaWireGuard. Null or blank becomes "" and maps to
        // WireGuard.
        var normalized = value?.Trim().ToLowerInvariant().Replace('-', '_') ?? string.Empty;
        return normalized switch
        {
            "amneziawg" or "amnezia_wg" or AmneziaWireGuard => AmneziaWireGuard,
            WireGuard or "wg" or "" => WireGuard,
            _ => normalized
        };
    }

    public static bool IsSupported(string? value)
        => Normalize(value) is WireGuard or AmneziaWireGuard;

    public static string DisplayName(string? value)
        => Normalize(value) is AmneziaWireGuard ? "AmneziaWG" : "WireGuard";
}
