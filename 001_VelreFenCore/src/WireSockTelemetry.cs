namespace VelreFen.Core;

/// <summary>
/// The tunnel state as the WireSock SDK reports it. TimeSinceLastHandshake is 0 or less when the
/// SDK has no handshake time.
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

    // Bytes back from the peer prove a handshake even when no handshake time is reported.
    public bool HasReachedPeer => Active && (RxBytes > 0 || !HandshakeUnknown);
}

/// <summary>The outcome of one internet check through the tunnel.</summary>
public sealed record TunnelProbeResult(bool Success, bool TimedOut, string OutputPreview);
