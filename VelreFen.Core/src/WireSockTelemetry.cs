namespace VelreFen.Core;

/// <summary>
/// The tunnel state as the WireSock SDK reports it (<c>wgb_get_tunnel_state</c>).
/// TimeSinceLastHandshake is in seconds, and 0 or less when the SDK has no handshake time.
/// </summary>
public sealed record WireSockTelemetry(
    bool Active,
    long TimeSinceLastHandshake,
    ulong TxBytes,
    ulong RxBytes,
    float EstimatedLoss,
    int EstimatedRtt)
{
    public bool HandshakeUnknown => TimeSinceLastHandshake <= 0;

    // WireGuard drops a session 180 s after its handshake (Reject-After-Time), so an older one
    // does not show a live peer.
    private const long RejectAfterSeconds = 180;

    // Bytes back from the peer prove a handshake even when no handshake time is reported.
    public bool HasReachedPeer => Active && (RxBytes > 0 || TimeSinceLastHandshake is > 0 and <= RejectAfterSeconds);
}

/// <summary>The outcome of one internet check through the tunnel.</summary>
public sealed record TunnelProbeResult(bool Success, bool TimedOut, string OutputPreview);
