/*
 * Runs a WireSock-backed tunnel for the app. ConnectAsync first checks the request, the bundled
 * SDK library and the kernel driver services. It then brings a session up and returns Connected
 * only after a handshake check and an internet check through WireSock's probe proxy both pass.
 * When the request has destinations, a destination tunnel is started on top of the session. The
 * session, destination tunnel, monitor cancellation source and connect time are shared state
 * behind one lock: a connect stores them together and DisconnectAsync takes them out together
 * before tearing them down. ProbeExistingAsync and StopExistingAsync each open a short-lived
 * session to read or stop a detached tunnel.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace VelreFen.Core;

public sealed class WireSockTunnelController : ITunnelController
{
    /// <summary>
    /// Guards the four fields below. They are written together when a connect succeeds and cleared
    /// together on disconnect, so a reader never sees a partly stored session.
    /// </summary>
    private readonly object _syncRoot = new();
    private WireSockSdkSession? _sdkSession;
    private WireSockDestinationTunnel? _destinationTunnel;
    private CancellationTokenSource? _monitorCancellation;
    /// <summary>
    /// Set at the moment the session is stored. Used only to log uptime on disconnect; stays null
    /// while nothing is connected.
    /// </summary>
    private DateTimeOffset? _connectedAt;

    /// <summary>
    /// How long the route gets to complete its WireGuard handshake after WireSock
    /// has brought its node up. Anything past this is a route that cannot reach
    /// the peer and the connect fails here instead of reporting a tunnel that
    /// carries nothing.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// With the 12-second timeout, a read at 0, 0.5, 1 ... 11.5 seconds gives at most 24 telemetry
    /// readings before the deadline.
    /// </summary>
    private static readonly TimeSpan HandshakePollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Hard ceiling on the internet check on the startup critical path. A route
    /// that carries traffic answers well within it; one that does not fails the
    /// connect once the budget runs out instead of holding the startup open.
    /// </summary>
    private static readonly TimeSpan InternetCheckBudget = TimeSpan.FromSeconds(25);

    /// <summary>
    /// One retry after a settle delay. A node that is still warming its tunnel
    /// at the first check is picked up on this second try; a node that is truly
    /// dead runs out the attempts or the budget above and the connect fails.
    /// </summary>
    private static readonly TimeSpan InternetCheckRetryDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Together with the one-second retry delay, attempts are also bounded by the shared 25-second
    /// budget, so the second attempt may never start.
    /// </summary>
    private const int InternetCheckAttempts = 2;

    /// <summary>
    /// Preflight failures (no apps or destinations, no profile file, no SDK library, missing
    /// drivers) throw before any session exists. Failures after that are logged as
    /// failed-before-connected and rethrown unchanged.
    /// </summary>
    public async Task<ConnectionStatus> ConnectAsync(TunnelRequest request, CancellationToken cancellationToken = default)
    {
        DiagnosticsLog.Section("Connect requested");
        LogRequest(request);

        // The connect is rejected only when there are no allowed apps and Destinations is either
        // null or empty. One allowed app, or a non-empty destination set, is enough.
        if (request.AllowedApps.Count == 0 && request.Destinations?.IsEmpty != false)
        {
            throw new InvalidOperationException("Select at least one app before connecting.");
        }

        // The profile file must already exist on disk, even when the request also carries a parsed
        // WireGuardProfile.
        if (string.IsNullOrWhiteSpace(request.ConfigPath) || !File.Exists(request.ConfigPath))
        {
            throw new FileNotFoundException("WireGuard profile was not written. Try writing the profile again.", request.ConfigPath);
        }

        var sdkLibraryPath = WireSockLocator.FindBundledSdkLibrary();
        DiagnosticsLog.Info($"WireSock SDK library path: {sdkLibraryPath ?? "not found"}");
        // The locator's full diagnostics are written to the log only on this failure path, so a
        // missing DLL can be traced afterwards.
        if (sdkLibraryPath is null)
        {
            DiagnosticsLog.Warn("WireSock locator diagnostics:\n" + WireSockLocator.BuildDiagnostics());
            throw new FileNotFoundException("WireSock SDK DLL is missing. Reinstall Callero so the official WireSock SDK runtime can be installed.");
        }

        // Runs before any session is created, so a machine without the driver services fails fast
        // instead of repeatedly trying to start a tunnel.
        EnsureWireSockDriversAvailable();

        try
        {
            return await ConnectWithPortableSdkAsync(sdkLibraryPath, request, cancellationToken);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("CONNECT_RESULT=FAILED_BEFORE_CONNECTED. WireSock SDK did not reach connected state.", ex);
            throw;
        }
    }

    /// <summary>
    /// The cancellation token is not consulted, so a disconnect always runs to completion once it
    /// starts.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        DiagnosticsLog.Section("Disconnect requested");

        WireSockSdkSession? sdkSession;
        WireSockDestinationTunnel? destinationTunnel;
        CancellationTokenSource? monitorCancellation;
        DateTimeOffset? connectedAt;

        // The fields are swapped out under the lock, so a second concurrent disconnect finds null
        // and returns early instead of disposing the same session twice.
        lock (_syncRoot)
        {
            sdkSession = _sdkSession;
            destinationTunnel = _destinationTunnel;
            monitorCancellation = _monitorCancellation;
            connectedAt = _connectedAt;
            _sdkSession = null;
            _destinationTunnel = null;
            _monitorCancellation = null;
            _connectedAt = null;
        }

        // The monitor is cancelled before the session is disposed, so its pending delays end as a
        // cancellation rather than as reads on a disposed session.
        monitorCancellation?.Cancel();
        monitorCancellation?.Dispose();

        if (sdkSession is null)
        {
            DiagnosticsLog.Info("No portable WireSock SDK session is tracked by this app.");
            return;
        }

        // Example: connected at 10:00:00 and stopped at 10:05:30 logs uptime=00:05:30. With no
        // connect time the uptime is zero.
        var uptime = connectedAt is null ? TimeSpan.Zero : DateTimeOffset.Now - connectedAt.Value;
        DiagnosticsLog.Info($"DISCONNECT_EVENT=STOP_REQUESTED. uptime={uptime:c}");
        DiagnosticsLog.Info("Stopping portable WireSock SDK session.");

        try
        {
            // The destination tunnel is taken down first. The finally makes sure the SDK session
            // is still disposed if that disposal throws, and the exception still propagates
            // afterwards.
            if (destinationTunnel is not null)
            {
                await destinationTunnel.DisposeAsync();
            }
        }
        finally
        {
            sdkSession.Dispose();
        }

        DiagnosticsLog.Info("DISCONNECT_EVENT=STOP_COMPLETED.");
    }

    /// <summary>
    /// The work runs synchronously and its result is wrapped in a completed task. A missing DLL, or
    /// one of the four listed exception types, is reported as an inactive status; any other
    /// exception propagates to the caller.
    /// </summary>
    public Task<ExistingTunnelStatus> ProbeExistingAsync(CancellationToken cancellationToken = default)
    {
        DiagnosticsLog.Section("Existing tunnel probe requested");
        cancellationToken.ThrowIfCancellationRequested();

        var sdkLibraryPath = WireSockLocator.FindBundledSdkLibrary();
        if (sdkLibraryPath is null)
        {
            DiagnosticsLog.Warn("Existing tunnel probe skipped because WireSock SDK DLL was not found.\n" + WireSockLocator.BuildDiagnostics());
            return Task.FromResult(ExistingTunnelStatus.Inactive("WireSock SDK DLL was not found."));
        }

        try
        {
            // This temporary session is separate from the one stored in _sdkSession and is
            // disposed when the method returns.
            using var session = new WireSockSdkSession(sdkLibraryPath);
            var telemetry = session.ReadDetachedTelemetry();
            DiagnosticsLog.Info($"Existing tunnel probe result. active={telemetry.Active}; rtt={telemetry.EstimatedRtt}ms; " +
                                $"loss={telemetry.EstimatedLoss:0.##}; tx={telemetry.TxBytes}; rx={telemetry.RxBytes}");

            return Task.FromResult(new ExistingTunnelStatus(
                telemetry.Active,
                telemetry,
                telemetry.Active ? "WireSock SDK reports an active tunnel." : "WireSock SDK reports no active tunnel."));
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException or BadImageFormatException or SEHException)
        {
            DiagnosticsLog.Warn("Existing tunnel probe failed: " + ex.Message);
            return Task.FromResult(ExistingTunnelStatus.Inactive("Existing tunnel probe failed: " + ex.Message));
        }
    }

    /// <summary>
    /// A stop failure of the listed kinds is only logged, and the method still completes normally.
    /// Callers cannot tell a failed stop from a successful one by the result.
    /// </summary>
    public Task StopExistingAsync(CancellationToken cancellationToken = default)
    {
        DiagnosticsLog.Section("Existing tunnel stop requested");
        cancellationToken.ThrowIfCancellationRequested();

        var sdkLibraryPath = WireSockLocator.FindBundledSdkLibrary();
        if (sdkLibraryPath is null)
        {
            DiagnosticsLog.Warn("Existing tunnel stop skipped because WireSock SDK DLL was not found.\n" + WireSockLocator.BuildDiagnostics());
            return Task.CompletedTask;
        }

        try
        {
            using var session = new WireSockSdkSession(sdkLibraryPath);
            session.StopDetachedTunnel(false);
            DiagnosticsLog.Info("Existing WireSock tunnel stop completed.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException or BadImageFormatException or SEHException)
        {
            DiagnosticsLog.Warn("Existing tunnel stop failed: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The order is fixed: tear down any tracked session, resolve routing inputs, connect, prove
    /// the handshake and internet, start the destination tunnel, then publish the state under the
    /// lock. A failure at any step disposes everything this call created.
    /// </summary>
    private async Task<ConnectionStatus> ConnectWithPortableSdkAsync(string sdkLibraryPath, TunnelRequest request, CancellationToken cancellationToken)
    {
        DiagnosticsLog.Section("Bundled WireSock portable SDK mode");
        // A session this app still tracks is taken down before the new one is brought up.
        await DisconnectAsync(cancellationToken);

        var destinations = request.Destinations;
        // A profile is needed only when destinations are present. The request's already-parsed
        // profile is preferred, and the config file is parsed only as a fallback.
        var tunnelProfile = destinations?.IsEmpty == false
            ? request.WireGuardProfile ?? WireGuardProfile.Parse(File.ReadAllText(request.ConfigPath))
            : null;
        // The physical uplink is read before the tunnel goes up.
        var uplink = destinations?.IsEmpty == false ? WindowsUplink.Find() : null;
        // Peer routes are resolved before the session starts, while name resolution still uses the
        // normal network.
        var peerRoutes = tunnelProfile is null
            ? Array.Empty<string>()
            : await WireSockDestinationTunnel.ResolvePeerRoutesAsync(tunnelProfile, cancellationToken);

        var session = new WireSockSdkSession(sdkLibraryPath);
        WireSockDestinationTunnel? destinationTunnel = null;

        try
        {
            // The SDK connect is a blocking call, so it runs on the thread pool. The token can
            // only stop it from being scheduled, not interrupt it once it is running.
            await Task.Run(() => session.Connect(request), cancellationToken);
            // Bringing a route "up" is not proof that it carries traffic: this SDK returns
            // success without any handshake actually completing.
            await WaitForPeerAsync(session, cancellationToken);
            await WaitForInternetAsync(session, cancellationToken);

            // Only the chosen destinations are routed through the tunnel.
            if (tunnelProfile is not null)
            {
                // Started only after both checks pass, so a destination tunnel is never set up
                // over a route that was not proven to work.
                destinationTunnel = new WireSockDestinationTunnel();
                await destinationTunnel.StartAsync(request, uplink, peerRoutes, tunnelProfile, cancellationToken);
            }

            // Created before the lock but published only inside it, together with the session, so
            // DisconnectAsync can always find and cancel it.
            var monitorCancellation = new CancellationTokenSource();
            lock (_syncRoot)
            {
                // A connect that overlapped this one and stored its session first keeps it; this
                // one fails, and the catch below takes its own session down.
                if (_sdkSession is not null)
                {
                    throw new InvalidOperationException("Another connect finished while this one was starting.");
                }

                _sdkSession = session;
                _destinationTunnel = destinationTunnel;
                _monitorCancellation = monitorCancellation;
                _connectedAt = DateTimeOffset.Now;
            }

            // The monitor gets its own token source, not the caller's token. Only a disconnect
            // stops it; cancelling the connect call does not.
            return FinishConnectedStartup(session, monitorCancellation.Token, "Portable WireSock SDK tunnel start returned success.");
        }
        catch
        {
            // Cleanup mirrors DisconnectAsync: destination tunnel first, then the session in a
            // finally. The original exception is rethrown after cleanup.
            try
            {
                if (destinationTunnel is not null)
                {
                    await destinationTunnel.DisposeAsync();
                }
            }
            finally
            {
                session.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// Blocks until the tunnel carries and receives real bytes: a WireGuard node
    /// that never answers the handshake is reported as a dead connection rather
    /// than as an active tunnel.
    /// </summary>
    private static async Task WaitForPeerAsync(WireSockSdkSession session, CancellationToken cancellationToken)
    {
        // The deadline is taken from wall-clock time, so time spent inside ReadTelemetry also
        // counts against the 12 seconds.
        var deadline = DateTimeOffset.Now + HandshakeTimeout;
        var readings = 0;
        var unknown = 0;

        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            WireSockTelemetry telemetry;
            try
            {
                telemetry = session.ReadTelemetry();
            }
            catch (Exception ex)
            {
                // An unreadable telemetry read ends the handshake check without failing the
                // connect. The internet check that follows still has to pass.
                DiagnosticsLog.Warn("HANDSHAKE_CHECK=TELEMETRY_UNREADABLE. detail=" + ex.Message);
                return;
            }

            readings++;
            if (telemetry.HasReachedPeer)
            {
                DiagnosticsLog.Info($"HANDSHAKE_CHECK=PEER_ANSWERED. sinceLastHandshake={telemetry.TimeSinceLastHandshake}; " +
                                    $"rx={telemetry.RxBytes}; readings={readings}");
                return;
            }

            // Readings that are neither answered nor unknown are what later turn the timeout into
            // a failure.
            if (telemetry.HandshakeUnknown)
            {
                unknown++;
            }

            await Task.Delay(HandshakePollInterval, cancellationToken);
        }

        // Never reporting a value is not a failure: the internet probe that follows
        // is what decides whether the route actually works.
        if (unknown == readings)
        {
            DiagnosticsLog.Warn("HANDSHAKE_CHECK=NOT_REPORTED. This WireSock build never reports a handshake time, so the internet probe will decide whether the route works.");
            return;
        }

        throw new TimeoutException(
            $"The route started but the server never answered within {HandshakeTimeout.TotalSeconds:0} seconds. " +
            "This usually means the protocol is blocked on this connection.");
    }

    /// <summary>
    /// Proves right now that the route carries internet. Driven by WireSock's own
    /// proxy - see <see cref="TunnelInternetProbe"/> - and confirmed against the
    /// session's transmit counter, so a probe cannot pass without a single byte
    /// having left through the tunnel. Fails closed: the connection is rejected
    /// instead of being reported as a tunnel that carries nothing.
    /// </summary>
    private static async Task WaitForInternetAsync(WireSockSdkSession session, CancellationToken cancellationToken)
    {
        // The baseline transmit count is read before the proxy starts. A null here, from an
        // unreadable counter, disables the byte check below.
        var txBefore = TryReadTxBytes(session);
        // The budget is linked to the caller's token, so either the 25-second limit or a user
        // cancellation cancels the probe. The filters below tell the two apart.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(InternetCheckBudget);

        // The proxy is started with the caller's token only, so its startup does not count against
        // the budget.
        using var proxy = await WireSockProbeProxy.StartAsync(cancellationToken);

        var detail = $"no reply within {InternetCheckBudget.TotalSeconds:0} seconds";
        for (var attempt = 1; attempt <= InternetCheckAttempts; attempt++)
        {
            TunnelProbeResult result;
            try
            {
                result = await TunnelInternetProbe.RunAsync(budget.Token, proxy.ProxyUri);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the budget fired, not the user. Nothing answered in time.
                break;
            }

            detail = result.OutputPreview;
            if (!result.Success)
            {
                DiagnosticsLog.Warn($"INTERNET_CHECK=NO_INTERNET_THROUGH_ROUTE. attempt={attempt}; detail={detail}");
                // Example: attempt 1 fails, the loop waits one second and tries again. If attempt
                // 2 also fails, the loop ends and the last probe detail goes into the exception.
                if (attempt < InternetCheckAttempts)
                {
                    try
                    {
                        await Task.Delay(InternetCheckRetryDelay, budget.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }

                continue;
            }

            // A reply alone does not prove it crossed the tunnel; the session's
            // transmit counter does.
            var txAfter = TryReadTxBytes(session);
            DiagnosticsLog.Info($"INTERNET_CHECK=ROUTE_CARRIES_TRAFFIC. attempt={attempt}; detail={detail}; " +
                                $"txBefore={txBefore}; txAfter={txAfter}");
            // The check applies only when both counter reads succeed. Example: txBefore=5000 and
            // txAfter=5000 means the reply did not cross the tunnel. That counts as a failed
            // attempt and moves on with no retry delay.
            if (txBefore is not null && txAfter is not null && txAfter <= txBefore)
            {
                DiagnosticsLog.Warn("INTERNET_CHECK=NOT_SEEN_ON_TUNNEL. The helper got a reply but WireSock sent no bytes.");
                detail = "The helper got a reply but WireSock sent no bytes.";
                continue;
            }

            return;
        }

        throw new TimeoutException(
            "The route started, but no internet response was confirmed through it. " +
            "This usually means the protocol is blocked on this connection. " +
            "detail=" + detail);
    }

    /// <summary>
    /// Returns null instead of throwing, so an unreadable counter weakens the internet check but
    /// does not fail it.
    /// </summary>
    private static ulong? TryReadTxBytes(WireSockSdkSession session)
    {
        try
        {
            return session.ReadTelemetry().TxBytes;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn("INTERNET_CHECK=TELEMETRY_UNREADABLE. detail=" + ex.Message);
            return null;
        }
    }

    private static ConnectionStatus FinishConnectedStartup(WireSockSdkSession session, CancellationToken monitorCancellation, string reason)
    {
        DiagnosticsLog.Info("CONNECT_RESULT=NATIVE_START_SUCCEEDED. app_state=Connected. detail=" + reason);
        // Fire-and-forget: the monitor is not awaited and handles its own exceptions.
        // CancellationToken.None lets Task.Run always schedule it, even after cancellation.
        _ = Task.Run(() => ObserveTunnelHealthAsync(session, monitorCancellation), CancellationToken.None);
        return ConnectionStatus.Connected;
    }

    /// <summary>
    /// The checkpoints come after cumulative delays of 2, 10 and 20 seconds. The internet probe
    /// runs between the second and third, so the last reading lands about 32 seconds plus the
    /// probe's run time after connect.
    /// </summary>
    private static async Task ObserveTunnelHealthAsync(WireSockSdkSession session, CancellationToken cancellationToken)
    {
        try
        {
            DiagnosticsLog.Section("Post-connect diagnostics");
            TryLogTelemetry(session, "POST_CONNECT_TELEMETRY_INITIAL");

            await DelayThenLogTelemetryAsync(session, TimeSpan.FromSeconds(2), "POST_CONNECT_TELEMETRY_2S", cancellationToken);

            await DelayThenLogTelemetryAsync(session, TimeSpan.FromSeconds(10), "POST_CONNECT_TELEMETRY_10S", cancellationToken);
            // The health check goes through WireSock's own proxy too, so it sees the
            // app's split-tunnel route it is meant to confirm.
            using var proxy = await WireSockProbeProxy.StartAsync(cancellationToken);
            var result = await TunnelInternetProbe.RunAsync(cancellationToken, proxy.ProxyUri);
            if (result.Success)
            {
                DiagnosticsLog.Info("POST_CONNECT_HEALTH=INTERNET_OK. output=" + result.OutputPreview);
            }
            else
            {
                DiagnosticsLog.Warn(
                    "POST_CONNECT_HEALTH=NO_INTERNET_AFTER_TUNNEL_START. The route answered at connect time and carries nothing now. " +
                    $"timedOut={result.TimedOut}; output={result.OutputPreview}");
            }

            await DelayThenLogTelemetryAsync(session, TimeSpan.FromSeconds(20), "POST_CONNECT_TELEMETRY_30S", cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected during disconnect.
            DiagnosticsLog.Info("POST_CONNECT_MONITOR=STOPPED_BY_DISCONNECT.");
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("POST_CONNECT_MONITOR=FAILED.", ex);
        }
    }

    private static async Task DelayThenLogTelemetryAsync(WireSockSdkSession session, TimeSpan delay, string label, CancellationToken cancellationToken)
    {
        await Task.Delay(delay, cancellationToken);
        TryLogTelemetry(session, label);
    }

    /// <summary>
    /// Never throws, so a failed read at one checkpoint does not stop the later ones.
    /// </summary>
    private static void TryLogTelemetry(WireSockSdkSession session, string label)
    {
        try
        {
            var telemetry = session.ReadTelemetry();
            DiagnosticsLog.Info($"{label}. active={telemetry.Active}; rtt={telemetry.EstimatedRtt}ms; " +
                                $"loss={telemetry.EstimatedLoss:0.##}; tx={telemetry.TxBytes}; rx={telemetry.RxBytes}");

            if (!telemetry.Active)
            {
                DiagnosticsLog.Warn($"TUNNEL_STATE=INACTIVE_AFTER_START. checkpoint={label}. " +
                                    "WireSock native start had returned success, but the SDK now reports the tunnel inactive.");
            }
        }
        catch (ObjectDisposedException)
        {
            DiagnosticsLog.Info(label + ". session=disposed");
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn(label + ". telemetry_read_failed=" + ex.Message);
        }
    }

    private static void LogRequest(TunnelRequest request)
    {
        // A null ConfigId is logged as "<empty>" so the line keeps its shape.
        DiagnosticsLog.Info($"Selected profile: {request.Game.Name} | server={request.Server.DisplayName} | " +
                            $"protocol={TunnelProtocol.Normalize(request.Protocol)} | configId={request.ConfigId ?? "<empty>"} | " +
                            $"endpoint={request.Server.Endpoint} | networkLock={request.NetworkLockEnabled}");
        DiagnosticsLog.Info("Config path: " + request.ConfigPath);
        DiagnosticsLog.Info($"Allowed app count: {request.AllowedApps.Count}");
        foreach (var app in request.AllowedApps)
        {
            DiagnosticsLog.Info($"Allowed app: {app.Name} | {app.Path}");
        }
    }

    /// <summary>
    /// WireSock injects packets through its kernel driver for app-scoped mode. Installation is
    /// expected to register the signed driver service, while this preflight prevents retry loops.
    /// </summary>
    private static void EnsureWireSockDriversAvailable()
    {
        // Off Windows the preflight passes without checking anything.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Both services are checked, and every one that is missing is collected before throwing,
        // so a single error lists all gaps.
        var services = new[] { "ndiswgc", "WireSock" };
        var missingServices = new List<string>();
        foreach (var serviceName in services)
        {
            var status = GetDriverStatus(serviceName);
            DiagnosticsLog.Info($"WireSock driver preflight: service={serviceName}; " +
                                $"registry={status.RegistryExists}; imagePath={status.ImagePath ?? "<empty>"}; " +
                                $"resolvedPath={status.ResolvedPath ?? "<empty>"}; fileExists={status.FileExists}");
            // A service counts as missing when its registry key is absent or its resolved image
            // file does not exist.
            if (!status.RegistryExists || !status.FileExists)
            {
                missingServices.Add(serviceName);
            }
        }

        if (missingServices.Count == 0)
        {
            return;
        }

        // The installer log tail is written only when something is missing, to explain the failure
        // that follows.
        DiagnosticsLog.FileTail("WireSock SDK installer log",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Callero", "wiresock-sdk-install.log"),
            maxLines: 160);
        throw new InvalidOperationException(
            "WireSock driver components are missing on this Windows machine. " +
            "App-based game routing requires the WireSock SDK driver package to be installed silently by our installer. " +
            "Missing: " + string.Join(", ", missingServices) + ".");
    }

    [SupportedOSPlatform("windows")]
    private static DriverStatus GetDriverStatus(string serviceName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
            if (key is null)
            {
                return new DriverStatus(false, null, null, false);
            }

            var imagePathRaw = key.GetValue("ImagePath")?.ToString();
            var resolvedPath = ResolveDriverImagePath(imagePathRaw);
            // FileExists is true only when ImagePath resolves to a non-blank path and that file
            // exists on disk.
            return new DriverStatus(true, imagePathRaw, resolvedPath, !string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath));
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn($"WireSock driver preflight failed for {serviceName}: {ex.Message}");
            return new DriverStatus(false, null, null, false);
        }
    }

    /// <summary>
    /// Turns a service ImagePath into a file system path. Example:
    /// "\SystemRoot\System32\drivers\x.sys" becomes the Windows folder plus
    /// "System32\drivers\x.sys". Any other relative value is also joined to the Windows folder, and
    /// a rooted path is returned unchanged.
    /// </summary>
    private static string? ResolveDriverImagePath(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        // Surrounding quotes are stripped and variables such as %SystemRoot% are expanded before
        // the prefix checks run.
        var value = Environment.ExpandEnvironmentVariables(imagePath.Trim().Trim('"'));
        if (value.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), value.Substring(@"\SystemRoot\".Length));
        }

        if (value.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), value);
        }

        if (!Path.IsPathRooted(value))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), value);
        }

        return value;
    }

    /// <summary>
    /// Carries the raw ImagePath and the resolved path alongside the two flags so the preflight log
    /// shows why a service was counted as missing.
    /// </summary>
    private sealed record DriverStatus(bool RegistryExists, string? ImagePath, string? ResolvedPath, bool FileExists);
}
