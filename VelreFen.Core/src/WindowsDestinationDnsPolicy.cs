/*
 * Keeps Windows NRPT rules in place that send the selected domain names to the tunnel's DNS
 * address, for as long as the engine process runs. StartAsync launches a hidden PowerShell worker
 * with an embedded script, sends it a one-line JSON request on standard input, and returns only
 * after the worker prints READY. The worker holds a machine-wide mutex, tags its rules with a
 * fixed comment, and waits until its input closes or the engine exits, then removes those rules.
 * DisposeAsync closes the input to start that cleanup and waits a bounded time.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace VelreFen.Core;

/// <summary>
/// Holds the Windows DNS policy for the exact lifetime of the sing-box process that owns the virtual
/// adapter.
/// </summary>
internal sealed class WindowsDestinationDnsPolicy(Process worker) : IAsyncDisposable
{
    /// <summary>
    /// After reading the request, the script starts reading a second line; its completion,
    /// including end of stream, is the stop signal. Rules with the owner comment are removed first,
    /// so rules left by a worker that died do not trip the conflict check. Any namespace already
    /// held by another rule aborts before READY. An abandoned mutex counts as acquired, and cleanup
    /// runs only when the mutex was held.
    /// </summary>
    private const string PolicyScript = """
$ErrorActionPreference = 'Stop'
$owner = 'Callero destination split DNS'
$lock = [Threading.Mutex]::new($false, 'Global\CalleroDestinationDnsPolicy')
$inputReader = [IO.StreamReader]::new([Console]::OpenStandardInput(), [Text.Encoding]::UTF8)
$held = $false
$engine = $null
function Remove-CalleroDnsRules {
    Get-DnsClientNrptRule | Where-Object Comment -eq $owner | ForEach-Object {
        Remove-DnsClientNrptRule -Name $_.Name -Force -ErrorAction Stop
    }
}
try {
    $request = $inputReader.ReadLine() | ConvertFrom-Json
    try { $held = $lock.WaitOne(8000) }
    catch [Threading.AbandonedMutexException] { $held = $true }
    if (!$held) { throw 'Another Callero DNS policy is still active.' }
    $engine = [Diagnostics.Process]::GetProcessById($request.EngineId)
    $stop = $inputReader.ReadLineAsync()

    Remove-CalleroDnsRules
    if ($stop.IsCompleted -or $engine.HasExited) { return }

    $namespaces = [string[]]$request.Namespaces
    $existing = Get-DnsClientNrptRule | ForEach-Object Namespace
    foreach ($name in $namespaces) {
        if ($existing -contains $name) {
            throw "Windows already has a DNS policy for $name."
        }
    }
    Add-DnsClientNrptRule -Namespace $namespaces -NameServers $request.DnsAddress -Comment $owner
    Clear-DnsClientCache
    [Console]::Out.WriteLine('READY')
    while (!$stop.IsCompleted -and !$engine.WaitForExit(250)) {}
} finally {
    try {
        if ($held) { Remove-CalleroDnsRules; Clear-DnsClientCache }
    } finally {
        if ($null -ne $engine) { $engine.Dispose() }
        if ($held) { $lock.ReleaseMutex() }
        $lock.Dispose()
    }
}
""";

    /// <summary>
    /// Exact domains and suffixes become one namespace list, with case-insensitive duplicates
    /// dropped: "a.com" and "A.com" yield one entry.
    /// </summary>
    internal static string[] Namespaces(DestinationRoutes destinations) =>
        destinations.Domains.Concat(destinations.DomainSuffixes).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static async Task<WindowsDestinationDnsPolicy> StartAsync(
        Process engine,
        DestinationRoutes destinations,
        CancellationToken cancellationToken)
    {
        var request = JsonSerializer.Serialize(new
        {
            EngineId = engine.Id,
            Namespaces = Namespaces(destinations),
            DnsAddress = SingBoxConfig.DestinationDnsAddress
        });
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // multi-line script needs no quoting.
        foreach (var argument in new[]
        {
            "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(PolicyScript))
        })
        {
            startInfo.ArgumentList.Add(argument);
        }
        var worker = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Windows DNS policy could not be started.");
        var policy = new WindowsDestinationDnsPolicy(worker);
        // Standard error is drained asynchronously into the diagnostics log while standard output
        // is read for READY.
        worker.ErrorDataReceived += static (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                DiagnosticsLog.Warn($"Windows DNS policy: {args.Data}");
            }
        };
        worker.BeginErrorReadLine();
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // One 20-second budget covers writing the request and waiting for READY, including the
            // script's 8-second mutex wait.
            readTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            await worker.StandardInput.WriteLineAsync(request.AsMemory(), readTimeout.Token);
            await worker.StandardInput.FlushAsync(readTimeout.Token);
            // A null line means the worker exited before READY; that and any other text fail the
            // start.
            var status = await worker.StandardOutput.ReadLineAsync(readTimeout.Token);
            if (status != "READY")
            {
                throw new InvalidOperationException(
                    "Windows did not apply the destination DNS rules. See the diagnostics log.");
            }
            return policy;
        }
        catch
        {
            // Disposing closes the worker's input, so a worker that already added rules removes
            // them before exiting.
            await policy.DisposeAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Closing input completes the script's pending read, which ends its wait loop and runs
            // its cleanup.
            worker.StandardInput.Close();
            // If the wait times out, a warning is logged and the handle is disposed without
            // killing the worker.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await worker.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            DiagnosticsLog.Warn("Timed out waiting for Windows destination DNS policy cleanup.");
        }
        finally
        {
            worker.Dispose();
        }
    }
}
