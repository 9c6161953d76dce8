/*
 * Runs a SOCKS5 proxy on a loopback port chosen by the OS, and for each client connection makes
 * its own outgoing TCP connection and copies bytes both ways. The constructor starts the listener,
 * publishes the port in ProxyUri and launches the accept loop without awaiting it. Each accepted
 * client gets its own unawaited relay task, and all of them share one cancellation token. Dispose
 * cancels that token and stops the listener, which ends the accept loop through its catch.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VelreFen.Core;

/// <summary>
/// A SOCKS5 proxy on loopback inside this process. Its outgoing connections are made by this
/// executable, whose path the WireSock profile routes (StaticWireGuardConfig adds it), so a probe
/// sent through it crosses the tunnel exactly as a routed app's traffic does.
/// </summary>
public sealed class WireSockProbeProxy : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which can only be read after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();

    private WireSockProbeProxy()
    {
        _listener.Start();
        ProxyUri = new Uri($"socks5://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
        // Fire-and-forget: the loop runs until Dispose stops it.
        _ = AcceptLoopAsync();
    }

    public Uri ProxyUri { get; }

    public static Task<WireSockProbeProxy> StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // No asynchronous work is done here; the token is only checked before the constructor
        // runs.
        return Task.FromResult(new WireSockProbeProxy());
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _stop.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Not awaited, so the loop keeps accepting while earlier clients are relayed.
                _ = RelayAsync(client, _stop.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // The listener was stopped by Dispose.
        }
    }

    // RFC 1928, no authentication, CONNECT only.
    private static async Task RelayAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // 258 bytes holds the largest read: a domain of up to 255 bytes plus two port
                // bytes.
                var buffer = new byte[258];
                // The greeting is the version and a method count, followed by that many method
                // bytes, which are read and ignored. The reply is always "no authentication".
                await stream.ReadExactlyAsync(buffer.AsMemory(0, 2), cancellationToken);
                await stream.ReadExactlyAsync(buffer.AsMemory(0, buffer[1]), cancellationToken);
                await stream.WriteAsync(new byte[] { 5, 0 }, cancellationToken);

                await stream.ReadExactlyAsync(buffer.AsMemory(0, 4), cancellationToken);
                var command = buffer[1];
                // ATYP 1 is IPv4 (4 bytes), 4 is IPv6 (16), and 3 is a domain whose length arrives
                // in the next byte. Any other type gives 0, and the request is refused below.
                var addressLength = buffer[3] switch { 1 => 4, 4 => 16, 3 => -1, _ => 0 };
                if (addressLength == -1)
                {
                    await stream.ReadExactlyAsync(buffer.AsMemory(0, 1), cancellationToken);
                    addressLength = buffer[0];
                }

                // This must be read before the next read overwrites buffer[3].
                var isDomain = buffer[3] == 3;
                // The address and the two port bytes come in one read. For IPv4 that is 6 bytes,
                // with the port at offsets 4 and 5.
                await stream.ReadExactlyAsync(buffer.AsMemory(0, addressLength + 2), cancellationToken);
                var host = isDomain ? Encoding.ASCII.GetString(buffer, 0, addressLength) : new IPAddress(buffer.AsSpan(0, addressLength)).ToString();
                // Big-endian: bytes 0x01 0xBB give 443.
                var port = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(addressLength, 2));
                if (command != 1 || addressLength == 0)
                {
                    await Reply(stream, 7, cancellationToken);
                    return;
                }

                using var upstream = new TcpClient();
                try
                {
                    // Passing the host by name means this process resolves it as well as
                    // connecting.
                    await upstream.ConnectAsync(host, port, cancellationToken);
                }
                catch (SocketException)
                {
                    await Reply(stream, 5, cancellationToken);
                    return;
                }

                // Success is sent only after the upstream connection exists.
                await Reply(stream, 0, cancellationToken);
                var remote = upstream.GetStream();
                // Either side closing ends the relay; the usings then close the other.
                await Task.WhenAny(stream.CopyToAsync(remote, cancellationToken), remote.CopyToAsync(stream, cancellationToken));
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // A client or server that went away mid-relay needs nothing more.
            }
        }
    }

    private static Task Reply(NetworkStream stream, byte code, CancellationToken cancellationToken)
        => stream.WriteAsync(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }, cancellationToken).AsTask();
}
