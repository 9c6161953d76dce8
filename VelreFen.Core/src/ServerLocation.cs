/*
 * Holds one server location's backend figures (ping, load, health) together with local probe
 * results, and derives display strings from them. Most labels branch on the TestState string, with
 * HasRouteConfig deciding whether a location counts as usable at all. MeasuredPingMs overrides
 * PingMs whenever it is positive, and PingOffsetMs is added only after that choice.
 */
using System.Globalization;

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
    // Tunnel protocol for this location; "wireguard" by default.
    string Protocol = "wireguard",
    // Ping adjustment added to the measured result (may be negative).
    int PingOffsetMs = 0,
    // Per-protocol transports; null/empty falls back to the single Protocol above.
    IReadOnlyList<RouteTransport>? Transports = null)
{
    /// <summary>
    /// Never empty: when Transports is null or has no items, a single RouteTransport is built from
    /// Protocol, with null for its other two arguments.
    /// </summary>
    public IReadOnlyList<RouteTransport> AvailableTransports =>
        (Transports is { Count: > 0 }) ? Transports : [new RouteTransport(Protocol, null, null)];
    /// <summary>
    /// Requires IsEnabled plus at least one non-blank PublicId or Endpoint; when false, the
    /// endpoint, status and test-state labels all show the same not-ready text.
    /// </summary>
    public bool HasRouteConfig => IsEnabled && (!string.IsNullOrWhiteSpace(PublicId) || !string.IsNullOrWhiteSpace(Endpoint));
    public string DisplayName => Name;
    public string EndpointLabel => !HasRouteConfig ? "به‌زودی" : !string.IsNullOrWhiteSpace(Endpoint) ? "مسیر آماده" : "مسیر انتخاب‌شده";

    // Local measurement wins over the backend-stored ping.
    public int MeasuredRoutePingMs => MeasuredPingMs > 0 ? MeasuredPingMs : PingMs;

    // Displayed ping = measured + offset.
    public int EffectivePingMs => MeasuredRoutePingMs <= 0 ? 0 : MeasuredRoutePingMs + PingOffsetMs;

    /// <summary>
    /// A failed test hides the ping even if a backend value exists. Example: MeasuredPingMs 0,
    /// PingMs 90, PingPffsetMs -10 gives "80 ms".
    /// </summary>
    public string PingLabel => TestState == "failed" || EffectivePingMs <= 0 ? "--" : $"{EffectivePingMs} ms";

    // Backend ping + offset.
    public string BackendPingLabel => PingMs > 0 ? $"{PingMs + PingOffsetMs} ms" : "--";

    public string LoadLabel => LoadPercent > 0 ? $"{LoadPercent}%" : "--";
    /// <summary>
    /// The default of -1 means no measurement. Invariant culture keeps '.' as the separator, so
    /// 12.34 becomes "12.3%".
    /// </summary>
    public string LossLabel => MeasuredLossPercent < 0 ? "--" : MeasuredLossPercent.ToString("0.#", CultureInfo.InvariantCulture) + "%";
    public string JitterLabel => MeasuredJitterMs > 0 ? $"{MeasuredJitterMs} ms" : "--";
    public string StatusLabel => !HasRouteConfig ? "به‌زودی" : "آماده";
    /// <summary>
    /// States not listed here, such as the default "untested", fall through to the route-config
    /// check.
    /// </summary>
    public string TestStateLabel => TestState switch
    {
        "queued" => "در صف تست",
        "testing" => "در حال تست",
        "tested" => "تست‌شده",
        "estimated" => "برآورد سرور",
        "failed" => "بدون پاسخ",
        _ when !HasRouteConfig => "به‌زودی",
        _ => "آماده تست"
    };

    /// <summary>
    /// Arms are tried in order, so loss of 25% or more overrides any ping. Example: tested with
    /// ping 70 and load 0 means an effective load of 50, which lands in the first tier; ping 120
    /// with load 80 lands in the second.
    /// </summary>
    public string RouteQualityLabel => TestState switch
    {
        "testing" => "در حال اندازه‌گیری",
        "failed" => "بدون پاسخ",
        // Backend figure with no local probe: show it as an estimate, not a verified measurement.
        "estimated" => "برآورد سرور",
        "tested" when MeasuredLossPercent >= 25 => "ناپایدار",
        "tested" when EffectivePingMs <= 80 && EffectiveLoadPercent <= 70 => "عالی",
        "tested" when EffectivePingMs <= 140 && EffectiveLoadPercent <= 85 => "خوب",
        "tested" => "متوسط",
        _ when PingMs > 0 || LoadPercent > 0 => "داده اولیه",
        _ => HealthLabel
    };

    public string TestDetailLabel => TestState switch
    {
        "queued" => "به‌زودی اندازه‌گیری می‌شود",
        "testing" => "در حال اندازه‌گیری پینگ و پایداری",
        "estimated" => "ICMP پاسخ نداد؛ از داده سرور استفاده شد",
        "tested" => $"پکت لاس (افت) {LossLabel} • نوسان {JitterLabel}",
        "failed" => "پاسخ محلی دریافت نشد؛ احتمال محدودیت شبکه",
        _ when PingMs > 0 || LoadPercent > 0 => "برای سنجش دقیق، مسیرها را بررسی کنید",
        _ => "برای تست آماده است"
    };

    public string CompactMetricsLabel => $"پینگ {PingLabel} • لود {LoadLabel}";
    public string ProtocolLabel => TunnelProtocol.DisplayName(Protocol);
    /// <summary>
    /// A missing load counts as 50, which passes both load limits in RouteQualityLabel.
    /// </summary>
    private int EffectiveLoadPercent => LoadPercent <= 0 ? 50 : LoadPercent;
    public override string ToString() => DisplayName;
}
