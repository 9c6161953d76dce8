/*
 * Tunnel state with optional telemetry; Inactive builds the telemetry-free inactive case.
 */
namespace VelreFen.Core;

public sealed record ExistingTunnelStatus(
    bool IsActive,
    WireSockTelemetry? Telemetry,
    string Detail)
{
    public static ExistingTunnelStatus Inactive(string detail) => new(false, null, detail);
}
