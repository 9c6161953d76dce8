using System.ComponentModel;
using System.Diagnostics;

namespace VelreFen.Core;

/// <summary>
/// The App's tunnel controller: WireSock for WireGuard and AmneziaWG routes, a sing-box engine for
/// a route whose protocol normalizes to "singbox". A connect on one engine first takes down the
/// other, so at most one route is up.
/// </summary>
public sealed class RouteTunnelController : ITunnelController
{
    public const string SingBoxProtocol = "singbox";
    private readonly WireSockTunnelController _wireSock = new();
    private SingBoxEngine? _singBox;

    public async Task<ConnectionStatus> ConnectAsync(TunnelRequest request, CancellationToken cancellationToken = default)
    {
        if (TunnelProtocol.Normalize(request.Protocol) != SingBoxProtocol)
        {
            await StopSingBoxAsync();
            return await _wireSock.ConnectAsync(request, cancellationToken);
        }

        DiagnosticsLog.Section("sing-box connect requested");
        // The same rule WireSock applies: with no apps the destinations alone must say what to route.
        if (request.AllowedApps.Count == 0 && request.Destinations?.IsEmpty != false)
        {
            throw new InvalidOperationException("Select at least one app before connecting.");
        }

        if (string.IsNullOrWhiteSpace(request.ConfigPath) || !File.Exists(request.ConfigPath))
        {
            throw new FileNotFoundException("sing-box profile was not written. Try writing the profile again.", request.ConfigPath);
        }

        await _wireSock.DisconnectAsync(cancellationToken);
        await StopSingBoxAsync();
        if (request.Destinations is { IsEmpty: false })
        {
            // Destination mode leaves everything else on the user's network, so the engine's own
            // direct traffic and DNS must not fall into its tun.
            SingBoxConfig.BindDestinationUplink(request.ConfigPath, WindowsUplink.Find());
        }

        _singBox = await SingBoxEngine.StartAsync(request.ConfigPath, request.Destinations, cancellationToken);
        DiagnosticsLog.Info("CONNECT_RESULT=SINGBOX_STARTED. app_state=Connected.");
        return ConnectionStatus.Connected;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await StopSingBoxAsync();
        }
        finally
        {
            await _wireSock.DisconnectAsync(cancellationToken);
        }
    }

    public Task<ExistingTunnelStatus> ProbeExistingAsync(CancellationToken cancellationToken = default) =>
        ProbeExistingAsync(null, cancellationToken);

    /// <summary>
    /// A sing-box engine left by an earlier run is a live connection only when the saved
    /// connection ran a sing-box profile: one that a WireSock route left for its destinations lost
    /// WireSock's routing with that run, so it is reported inactive for StopExistingAsync.
    /// </summary>
    public async Task<ExistingTunnelStatus> ProbeExistingAsync(string? savedConfigPath, CancellationToken cancellationToken = default)
    {
        var wireSock = await _wireSock.ProbeExistingAsync(cancellationToken);
        if (wireSock.IsActive || !string.Equals(Path.GetFileName(savedConfigPath), SingBoxConfig.FileName, StringComparison.OrdinalIgnoreCase))
        {
            return wireSock;
        }

        var orphans = FindOrphanSingBoxProcesses();
        var count = orphans.Length;
        foreach (var process in orphans) process.Dispose();
        return count > 0
            ? new ExistingTunnelStatus(true, null, "A sing-box engine from an earlier run is still running.")
            : wireSock;
    }

    public async Task StopExistingAsync(CancellationToken cancellationToken = default)
    {
        await _wireSock.StopExistingAsync(cancellationToken);
        foreach (var process in FindOrphanSingBoxProcesses())
        {
            using (process)
            {
                try
                {
                    // Its DNS policy worker watches the engine and removes the rules once it exits.
                    process.Kill(entireProcessTree: true);
                    DiagnosticsLog.Info($"Stopped sing-box left by an earlier run. pid={process.Id}");
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    DiagnosticsLog.Warn("Existing sing-box stop failed: " + ex.Message);
                }
            }
        }
    }

    private async Task StopSingBoxAsync()
    {
        var engine = Interlocked.Exchange(ref _singBox, null);
        if (engine is not null)
        {
            DiagnosticsLog.Info("Stopping sing-box engine.");
            await engine.DisposeAsync();
        }
    }

    /// <summary>
    /// Processes of the bundled sing-box executable that this run did not start: engines a closed
    /// or crashed run left behind. Empty when sing-box is not bundled.
    /// </summary>
    private static Process[] FindOrphanSingBoxProcesses()
    {
        var executable = SingBoxLocator.FindBundledExecutable();
        if (executable is null)
        {
            return [];
        }

        var matches = new List<Process>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            string? path;
            try
            {
                path = process.MainModule?.FileName;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                path = null;
            }

            if (string.Equals(path, executable, StringComparison.OrdinalIgnoreCase) && !SingBoxEngine.IsStartedByThisRun(process.Id))
            {
                matches.Add(process);
            }
            else
            {
                process.Dispose();
            }
        }

        return [.. matches];
    }
}
