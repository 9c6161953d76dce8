using System.Globalization;
using System.Text;

namespace VelreFen.Core;

public sealed record ServerLocation(
    int Id,
    string Name,
    string CountryName,
    string CountryFlag,
    string Region,
    string Endpoint,
    int PingMs,
    int LoadPercent,
    string HealthLabel,
    bool IsEnabled,
    string PublicId = "",
    string FromCountryFlag = "FREE",
    string TestState = "untested",
    int MeasuredPingMs = 0,
    double MeasuredLossPercent = -1,
    int MeasuredJitterMs = 0,
    DateTimeOffset? TestedAt = null,
    string Protocol = TunnelProtocol.WireGuard)
{
    /// <summary>
    /// Routable only when enabled and at least one of PublicId or Endpoint is non-blank.
    /// </summary>
    public bool HasRouteConfig => IsEnabled && (!string.IsNullOrWhiteSpace(PublicId) || !string.IsNullOrWhiteSpace(Endpoint));

    public string DisplayName => Name;

    public string EndpointLabel => !HasRouteConfig ? "به‌زودی" : string.IsNullOrWhiteSpace(Endpoint) ? "مسیر انتخاب‌شده" : "مسیر آماده";

    /// <summary>
    /// Measured ping overrides the backend value only when it is positive; 0 means not measured.
    /// </summary>
    public int EffectivePingMs => MeasuredPingMs > 0 ? MeasuredPingMs : PingMs;

    /// <summary>
    /// A failed test hides the ping even if an older measurement is stored.
    /// </summary>
    public string PingLabel => TestState == "failed" ? "--" : EffectivePingMs > 0 ? $"{EffectivePingMs} ms" : "--";

    public string BackendPingLabel => PingMs > 0 ? $"{PingMs} ms" : "--";

    public string LoadLabel => LoadPercent > 0 ? $"{LoadPercent}%" : "--";

    /// <summary>
    /// Loss uses -1 for not measured, so a measured 0% still shows as "0%"; formatting is
    /// culture-invariant to keep a dot decimal separator.
    /// </summary>
    public string LossLabel => MeasuredLossPercent >= 0
        ? MeasuredLossPercent.ToString("0.#", CultureInfo.InvariantCulture) + "%"
        : "--";

    public string JitterLabel => MeasuredJitterMs > 0 ? $"{MeasuredJitterMs} ms" : "--";

    public string StatusLabel => HasRouteConfig ? "آماده" : "به‌زودی";

    public string TestStateLabel => TestState switch
    {
        "queued" => "در صف تست",
        "testing" => "در حال تست",
        "tested" => "تست‌شده",
        "estimated" => "برآورد سرور",
        "failed" => "بدون پاسخ",
        _ => HasRouteConfig ? "آماده تست" : "به‌زودی"
    };

    public string RouteQualityLabel
    {
        get
        {
            if (TestState == "testing")
            {
                return "در حال اندازه‌گیری";
            }

            if (TestState == "failed")
            {
                return "بدون پاسخ";
            }

            if (TestState == "estimated")
            {
                return "برآورد سرور";
            }

            if (TestState == "tested")
            {
                // Loss of 25% or more marks the route unstable regardless of ping; an untested
                // loss of -1 never reaches here because TestState must be "tested".
                if (MeasuredLossPercent >= 25)
                {
                    return "ناپایدار";
                }

                // Example: 75 ms with 80% load fails the first tier (load over 70) and is graded
                // good; 150 ms is average whatever the load.
                return EffectivePingMs <= 80 && EffectiveLoadPercent <= 70
                    ? "عالی"
                    : EffectivePingMs <= 140 && EffectiveLoadPercent <= 85
                        ? "خوب"
                        : "متوسط";
            }

            // Outside the known test states, backend data is preferred over the static health
            // label.
            return PingMs > 0 || LoadPercent > 0 ? "داده اولیه" : HealthLabel;
        }
    }

    public string TestDetailLabel
    {
        get
        {
            return TestState switch
            {
                "queued" => "به‌زودی اندازه‌گیری می‌شود",
                "testing" => "در حال اندازه‌گیری پینگ و پایداری",
                "estimated" => "ICMP پاسخ نداد؛ از داده سرور استفاده شد",
                "tested" => "افت " + LossLabel + " • نوسان " + JitterLabel,
                "failed" => "پاسخ محلی دریافت نشد؛ احتمال محدودیت شبکه",
                _ => PingMs > 0 || LoadPercent > 0
                    ? "برای سنجش دقیق، مسیرها را بررسی کنید"
                    : "برای تست آماده است"
            };
        }
    }

    public string CompactMetricsLabel => "پینگ " + PingLabel + " • لود " + LoadLabel;

    public string ProtocolLabel => TunnelProtocol.DisplayName(Protocol);

    /// <summary>
    /// Unknown load counts as 50% for quality grading, which passes both the 70 and 85 thresholds;
    /// only a real load above 70 can lower the grade.
    /// </summary>
    private int EffectiveLoadPercent => LoadPercent > 0 ? LoadPercent : 50;

    public override string ToString() => DisplayName;
}

public static class StaticWireGuardConfig
{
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

    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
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
        if (server is not null && !server.HasRouteConfig)
        {
            throw new InvalidOperationException("No route config is available for " + server.DisplayName + ".");
        }

        // A raw config takes precedence over a profile, and a profile over the built-in template;
        // the server check above still applies in every case.
        if (!string.IsNullOrWhiteSpace(rawConfig))
        {
            return AppendWireSockRouting(rawConfig, allowedApps, internalHealthCheckAppPath);
        }

        if (profile is not null)
        {
            // The profile is rendered with no apps so its own routing is not emitted; routing is
            // added once below with the health-check path included.
            return AppendWireSockRouting(profile.ToConfigText(Array.Empty<TunnelApp>()), allowedApps, internalHealthCheckAppPath);
        }

        // An enabled server with only a PublicId has no endpoint and falls back to the default
        // endpoint.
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

    /// <summary>
    /// Preview for display only: keys are masked, the endpoint is hidden and apps are shown by name
    /// rather than path; it does not reflect a supplied profile or raw config.
    /// </summary>
    public static string BuildSafePreview(IEnumerable<TunnelApp> allowedApps, ServerLocation? server = null)
    {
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
        var folder = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Callero",
            "Profiles");

        Directory.CreateDirectory(folder);

        var configPath = Path.Combine(folder, FileName);
        // The client's own executable is added to the routed apps so its health checks travel
        // through the tunnel; if ProcessPath is null it is simply omitted.
        var internalHealthCheckAppPath = Environment.ProcessPath;
        var content = BuildEffectiveConfig(allowedApps, server, internalHealthCheckAppPath, profile, rawConfig);
        // Written as UTF-8 without a byte-order mark so the first line begins with "[Interface]"
        // rather than a BOM.
        File.WriteAllText(configPath, content, Utf8NoBom);
        DiagnosticsLog.Info("Wrote " + TunnelProtocol.DisplayName(protocol) + " profile for WireSock: " + configPath);
        // The logged endpoint prefers the profile's peer, then the server, then the default; a raw
        // config's endpoint is not reflected here.
        DiagnosticsLog.Info(TunnelProtocol.DisplayName(protocol) + " endpoint: " + (server?.DisplayName ?? FreeServerName) + " | " + (profile?.PeerEndpoint ?? server?.Endpoint ?? DefaultEndpoint));
        DiagnosticsLog.Info("Internal health-check app routed through WireSock: " + (internalHealthCheckAppPath ?? "<unknown>"));
        // Only the redacted form of the full config, which contains keys, is logged.
        DiagnosticsLog.Info(TunnelProtocol.DisplayName(protocol) + " profile preview:\n" + DiagnosticsLog.RedactSensitive(content));

        return configPath;
    }

    private static string AppendWireSockRouting(string config, IEnumerable<TunnelApp> allowedApps, string? internalHealthCheckAppPath)
    {
        // Allowed app paths plus the running executable's path, blanks dropped and duplicates
        // removed ignoring case, so one app differing only in letter case is listed once.
        var paths = allowedApps.Where(static app => app.IsAllowed)
            .Select(static app => app.Path)
            .Concat(string.IsNullOrWhiteSpace(internalHealthCheckAppPath) ? Array.Empty<string>() : new[] { internalHealthCheckAppPath! })
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Trailing whitespace is trimmed before the blank lines are added, so the rule is always
        // separated from the last section by exactly one empty line.
        var content = new StringBuilder(config.TrimEnd());
        // With no allowed apps and no process path, the config is returned without any routing
        // rule, not with an empty AllowedApps line.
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
}

public sealed class TunnelApp
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required AppKind Kind { get; init; }
    public string? DiscoverySource { get; init; }
    public string? InstallDirectory { get; init; }
    public bool IsAllowed { get; set; }
}

public static class TunnelProtocol
{
    public const string WireGuard = "wireguard";
    public const string AmneziaWireGuard = "amnezia_wireguard";

    public static string Normalize(string? value)
    {
        // Case, surrounding spaces and hyphens are ignored, so "Amnezia-WG" maps to
        // AmneziaWireGuard; null or blank means WireGuard, and other values pass through
        // normalized so IsSupported can reject them.
        var normalized = value?.Trim().ToLowerInvariant().Replace('-', '_') ?? string.Empty;
        return normalized switch
        {
            "amneziawg" or "amnezia_wg" or AmneziaWireGuard => AmneziaWireGuard,
            WireGuard or "wg" or "" => WireGuard,
            _ => normalized
        };
    }

    public static bool IsSupported(string? value)
    {
        var normalized = Normalize(value);
        return normalized is WireGuard or AmneziaWireGuard;
    }

    public static string DisplayName(string? value)
        => Normalize(value) is AmneziaWireGuard ? "AmneziaWG" : "WireGuard";
}
