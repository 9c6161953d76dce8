using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Net.Http.Json;

namespace VelreFen.Core;

/// <summary>OTP verify success payload (access token + identifier from server).</summary>
public sealed record OtpVerifyResult(string AccessToken, string Identifier, DateTimeOffset? ExpiresAt);

/// <summary>Location tunnel config response.</summary>
public sealed record LocationConfigResult(
    string RawConfig,
    WireGuardProfile Profile,
    string Protocol = "wireguard",
    string? ConfigId = null)
{
    /// <summary>
    /// The label comes from Protocol, so a response without a protocol shows the wireguard label.
    /// </summary>
    public string ProtocolLabel => TunnelProtocol.DisplayName(Protocol);
}

/// <summary>
/// AppVersion and Platform fall back to fixed defaults when the caller omits them.
/// </summary>
public sealed record CalleroTelemetryEvent(
    string EventType,
    string? ServerId = null,
    int? PingMs = null,
    double? PacketLoss = null,
    string AppVersion = "0.9.0",
    string Platform = "windows",
    string? DeviceId = null,
    DateTimeOffset? OccurredAt = null,
    IReadOnlyDictionary<string, object?>? Payload = null)
{
    /// <summary>
    /// Builds the anonymous upload body; a missing OccurredAt is stamped with the current UTC time
    /// as an ISO 8601 round-trip string.
    /// </summary>
    public object ToBody()
    {
        // ServerId that is null or not a whole number parses to nothing, so serverId is sent as
        // null rather than as a string; for example "42" becomes 42 and "de-1" becomes null.
        var serverNumeric = int.TryParse(ServerId, out var parsed) ? (int?)parsed : null;
        return new
        {
            serverId = serverNumeric,
            eventType = EventType,
            ping = PingMs,
            packetLoss = PacketLoss,
            appVersion = AppVersion,
            platform = Platform,
            deviceId = DeviceId,
            occurredAt = (OccurredAt ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("O"),
            payload = Payload
        };
    }
}

public sealed record AppUpdateCheckResult(
    bool UpdateAvailable,
    bool ForceUpdate,
    bool UpdateNotice,
    string CurrentVersion,
    int? CurrentBuildNumber,
    string Platform,
    AppUpdateInfo? Update)
{
    /// <summary>Whether the app is allowed to run (force=false → true).</summary>
    public bool IsAllowed => !ForceUpdate;
}
