/*
 * Declares an asynchronous, cancellable contract for connecting, disconnecting, and probing or
 * stopping an already existing tunnel.
 */
namespace VelreFen.Core;

public interface ITunnelController
{
    /// <summary>
    /// The task's result is the ConnectionStatus the connect attempt ends in.
    /// </summary>
    Task<ConnectionStatus> ConnectAsync(TunnelRequest request, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<ExistingTunnelStatus> ProbeExistingAsync(CancellationToken cancellationToken = default);
    Task StopExistingAsync(CancellationToken cancellationToken = default);
}

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected
}
