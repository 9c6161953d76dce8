using System.Runtime.InteropServices;

namespace VelreFen.Core;

/// <summary>
/// One handle of the WireSock SDK (<c>wgbooster.dll</c>, packet-filter mode), loaded from the path
/// WireSockLocator found. Every native call is made under one lock, so the health monitor can read
/// telemetry while a disconnect disposes the session.
/// </summary>
public sealed class WireSockSdkSession : IDisposable
{
    // WIRESOCK_LOG_LEVEL 1: errors and informational lines, no per-packet debug output.
    private const int LogLevel = 1;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LogPrinter([MarshalAs(UnmanagedType.LPStr)] string message);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr GetHandle(LogPrinter printer, int logLevel, [MarshalAs(UnmanagedType.U1)] bool enableTrafficCapture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool CreateTunnelFromFile(IntPtr handle, [MarshalAs(UnmanagedType.LPWStr)] string path);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool HandleCall(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool GetTunnelState(IntPtr handle, ref TunnelStats stats);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ReleaseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential)]
    private struct TunnelStats
    {
        public long TimeSinceLastHandshake;
        public ulong TxBytes;
        public ulong RxBytes;
        public float EstimatedLoss;
        public int EstimatedRtt;
    }

    private readonly object _syncRoot = new();
    private readonly IntPtr _library;
    // Kept in a field so the collector cannot free the callback while the DLL still holds it.
    private readonly LogPrinter _logPrinter = static message => DiagnosticsLog.Info("WireSock: " + message?.TrimEnd());
    private readonly CreateTunnelFromFile _createTunnel;
    private readonly HandleCall _startTunnel, _stopTunnel, _dropTunnel, _getTunnelActive;
    private readonly GetTunnelState _getTunnelState;
    private readonly ReleaseHandle _releaseHandle;
    private IntPtr _handle;
    private bool _tunnelCreated;

    /// <summary>
    /// Throws FileNotFoundException or BadImageFormatException when the DLL cannot be loaded, and
    /// InvalidOperationException when it lacks an export or gives no handle.
    /// </summary>
    public WireSockSdkSession(string sdkPath)
    {
        if (!File.Exists(sdkPath))
        {
            throw new FileNotFoundException("WireSock SDK DLL was not found.", sdkPath);
        }

        try
        {
            _library = NativeLibrary.Load(sdkPath);
        }
        catch (DllNotFoundException ex)
        {
            // Raised when the file exists but a dependency or the driver runtime is missing.
            throw new FileNotFoundException("WireSock SDK DLL could not be loaded: " + ex.Message, sdkPath, ex);
        }

        try
        {
            _createTunnel = Export<CreateTunnelFromFile>("wgb_create_tunnel_from_file_w");
            _startTunnel = Export<HandleCall>("wgb_start_tunnel");
            _stopTunnel = Export<HandleCall>("wgb_stop_tunnel");
            _dropTunnel = Export<HandleCall>("wgb_drop_tunnel");
            _getTunnelActive = Export<HandleCall>("wgb_get_tunnel_active");
            _getTunnelState = Export<GetTunnelState>("wgb_get_tunnel_state");
            _releaseHandle = Export<ReleaseHandle>("wgb_release_handle");
            _handle = Export<GetHandle>("wgb_get_handle")(_logPrinter, LogLevel, false);
            if (_handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("WireSock SDK did not return a handle.");
            }
        }
        catch
        {
            NativeLibrary.Free(_library);
            throw;
        }
    }

    /// <summary>Creates the tunnel from request.ConfigPath and starts it.</summary>
    public void Connect(TunnelRequest request)
    {
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            if (!_createTunnel(_handle, request.ConfigPath))
            {
                throw new InvalidOperationException("WireSock could not create the tunnel from the profile: " + request.ConfigPath);
            }

            _tunnelCreated = true;
            if (!_startTunnel(_handle))
            {
                _dropTunnel(_handle);
                _tunnelCreated = false;
                throw new InvalidOperationException("WireSock could not start the tunnel.");
            }
        }
    }

    public WireSockTelemetry ReadTelemetry()
    {
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            var active = _getTunnelActive(_handle);
            var stats = default(TunnelStats);
            if (!_getTunnelState(_handle, ref stats))
            {
                // An inactive tunnel has no state to read; a running one must.
                if (active)
                {
                    throw new InvalidOperationException("WireSock SDK could not read the tunnel state.");
                }

                return new WireSockTelemetry(false, 0, 0, 0, 0, 0);
            }

            return new WireSockTelemetry(active, stats.TimeSinceLastHandshake, stats.TxBytes, stats.RxBytes, stats.EstimatedLoss, stats.EstimatedRtt);
        }
    }

    /// <summary>
    /// Reads the tunnel that the driver still carries from an earlier run through this fresh
    /// handle, which created nothing itself.
    /// </summary>
    public WireSockTelemetry ReadDetachedTelemetry() => ReadTelemetry();

    /// <summary>
    /// Stops a tunnel left by an earlier run; dropTunnel also discards its configuration. A
    /// failed stop of an active tunnel throws InvalidOperationException.
    /// </summary>
    public void StopDetachedTunnel(bool dropTunnel)
    {
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            if (_getTunnelActive(_handle) && !_stopTunnel(_handle))
            {
                throw new InvalidOperationException("WireSock SDK could not stop the existing tunnel.");
            }

            if (dropTunnel)
            {
                _dropTunnel(_handle);
            }
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_handle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                if (_tunnelCreated)
                {
                    _stopTunnel(_handle);
                    _dropTunnel(_handle);
                }

                _releaseHandle(_handle);
            }
            finally
            {
                _handle = IntPtr.Zero;
                NativeLibrary.Free(_library);
            }
        }
    }

    private T Export<T>(string name) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(_library, name, out var address))
        {
            throw new InvalidOperationException("WireSock SDK DLL has no export " + name + ".");
        }

        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
}
