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
    /// Property names become the JSON keys as written. A ServerId that is null or not an integer is
    /// sent as null. A missing OccurredAt takes the time of this call, in UTC round-trip format.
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
    /// Only a forced update blocks use. An available or noticed update still allows it.
    /// </summary>
    public bool IsAllowed => !ForceUpdate;
}
