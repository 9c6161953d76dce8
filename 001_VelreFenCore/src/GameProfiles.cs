namespace VelreFen.Core;

public sealed record GameProfile(
    string Id,
    string Name,
    string Publisher,
    string Region,
    string Accent,
    string BasePing,
    string OptimizedPing,
    string PacketLoss,
    string ExecutablePath);

/// <summary>
/// Telemetry is null when the tunnel is not active, as Inactive builds it; Detail carries the
/// reason.
/// </summary>
public sealed record ExistingTunnelStatus(
    bool IsActive,
    WireSockTelemetry? Telemetry,
    string Detail)
{
    public static ExistingTunnelStatus Inactive(string detail) => new(false, null, detail);
}
