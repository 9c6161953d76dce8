/*
 * Measures latency for each route that has a route configuration, one route at a time, and keeps
 * the window's shared test fields up to date so RefreshUi can show progress. RunRouteTestAsync
 * rejects overlapping runs and creates the cancellation source that CancelRouteTestClick signals.
 * On cancellation it returns unfinished rows to their state from before the run.
 * ProbeAvailableServersAsync first queues every route, then probes each one and records its result
 * and telemetry. At the end it sorts routes by ping, picks the best one, and may select it.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow
{
    private async void TestRouteClick(object sender, RoutedEventArgs e)
    {
        // A manual run never auto-selects the best route; it only updates the suggestion and the
        // summary.
        await RunRouteTestAsync("Manual route-set probe", autoSelectBestServer: false, isAutomatic: false);
    }

    private async Task RunRouteTestAsync(string source, bool autoSelectBestServer, bool isAutomatic)
    {
        // This check and the set just below happen with no await between them, so a second call
        // returns at once instead of starting an overlapping run.
        if (_isTestingRoute)
        {
            return;
        }

        _isTestingRoute = true;
        _isAutoRouteTestRunning = isAutomatic;
        _routeTestFinishedAt = null;
        _routeTestSummary = string.Empty;
        _routeTestCancellation = new CancellationTokenSource();
        // This snapshot holds each row's TestState and HealthLabel from before the run, which the
        // cancel path restores. GetLatestServer maps each snapshot item to the row currently in
        // the list.
        var serversBeforeTest = _servers.ToList();
        RefreshUi();
        // Yielding at Render priority lets the window draw the busy state before probing starts.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            await ProbeAvailableServersAsync(source, _routeTestCancellation.Token, autoSelectBestServer);
        }
        catch (OperationCanceledException)
        {
            // Routes still queued or being measured get back the state they had before the run.
            foreach (var server in serversBeforeTest)
            {
                // Only rows still queued or being tested are restored; rows that were already
                // measured keep their new results.
                if (GetLatestServer(server) is { TestState: "queued" or "testing" } latest)
                {
                    MarkServerTestState(latest, server.TestState, server.HealthLabel);
                }
            }

            _lastAction = "تست مسیرها متوقف شد";
            _routeTestSummary = "بررسی مسیرها متوقف شد";
            _routeTestFinishedAt = DateTimeOffset.Now;
            DiagnosticsLog.Warn($"{source} was canceled.");
        }
        finally
        {
            // The finally block runs on success, on cancellation and on any other exception, so
            // the busy flags are cleared and the source is disposed. A finish time already set by
            // the probe or cancel path is kept.
            _routeTestCancellation.Dispose();
            _routeTestCancellation = null;
            _isTestingRoute = false;
            _isAutoRouteTestRunning = false;
            _routeTestCurrentServer = string.Empty;
            _routeTestFinishedAt = _routeTestFinishedAt ?? DateTimeOffset.Now;
            RefreshUi();
        }
    }

    private void CancelRouteTestClick(object sender, RoutedEventArgs e)
    {
        if (!_isTestingRoute)
        {
            return;
        }

        // This only signals the token. The loop sees it at its next ThrowIfCancellationRequested
        // or inside the measurement, and RunRouteTestAsync does the cleanup.
        _routeTestCancellation?.Cancel();
        _lastAction = "در حال توقف تست مسیرها";
        RefreshUi();
    }

    private async Task ProbeAvailableServersAsync(string source, CancellationToken cancellationToken, bool autoSelectBestServer)
    {
        // ToList fixes the set of routes to probe, so changes to _servers during the awaits below
        // do not alter the loop. Its count is the total used for the completed/total progress.
        var servers = _servers.Where(server => server.HasRouteConfig).ToList();
        _routeTestTotalCount = servers.Count;
        _routeTestCompletedCount = 0;
        // With no routes this returns normally, and the caller's finally block still clears the
        // busy flags.
        if (servers.Count == 0)
        {
            _lastAction = "مسیری برای تست وجود ندارد";
            _routeTestSummary = "هیچ مسیر فعالی برای بررسی وجود ندارد";
            _routeTestFinishedAt = DateTimeOffset.Now;
            DiagnosticsLog.Warn($"{source}: no enabled routes are available for probing.");
            RefreshUi();
            return;
        }

        DiagnosticsLog.Info($"{source}: starting route probes. count={servers.Count}");
        _lastAction = "در حال تست " + FaNumber(servers.Count) + " مسیر";
        // Every route is marked as queued up front, so the whole pending list is visible before
        // the first measurement.
        MarkServersForTesting(servers);
        RefreshUi();
        await Dispatcher.Yield(DispatcherPriority.Render);

        foreach (var queuedServer in servers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The row may have been replaced during earlier awaits; the queued instance is used
            // when no current one is found.
            var server = GetLatestServer(queuedServer) ?? queuedServer;
            _routeTestCurrentServer = server.DisplayName;
            MarkServerTestState(server, "testing", "در حال اندازه‌گیری");
            RefreshUi();

            try
            {
                // A route with no endpoint is recorded as unavailable without touching the
                // network. The continue still runs the finally block, so the completed count
                // advances.
                if (string.IsNullOrWhiteSpace(server.Endpoint))
                {
                    DiagnosticsLog.Warn($"{source}: skipping {server.DisplayName}; endpoint is not present in server list.");
                    UpdateServerProbe(server, RouteProbeResult.Unavailable(server.DisplayName, RouteProbeIcmpSamples));
                    continue;
                }

                var result = await MeasureRouteLatencyAsync(server, cancellationToken);
                UpdateServerProbe(server, result);
                // Latency is sent only when at least one reply arrived, rounded to an integer: an
                // average of 23.6 ms is sent as 24, and 0 replies sends null. Loss is sent only
                // when it is non-negative.
                await SendTelemetryBestEffortAsync(
                    "route_tested",
                    server.PublicId,
                    result.Replies > 0 ? (int?)Math.Round(result.AverageMs) : null,
                    result.LossPercent >= 0 ? result.LossPercent : null,
                    new Dictionary<string, object?>
                    {
                        ["load_percent"] = server.LoadPercent,
                        ["jitter_ms"] = result.JitterMs,
                        ["samples"] = result.Samples,
                        ["replies"] = result.Replies
                    });
                DiagnosticsLog.Info(
                    $"{source}: route probe completed. route={server.DisplayName}; publicId={server.PublicId}; " +
                    $"load={server.LoadPercent}%; replies={result.Replies}/{result.Samples}; avg={result.AverageMs:0.##}ms; " +
                    $"jitter={result.JitterMs:0.##}ms; loss={result.LossPercent:0.##}%");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so RunRouteTestAsync handles it, instead of it being
                // recorded as a failed probe.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error marks this route unavailable, and the loop continues with the
                // next route.
                UpdateServerProbe(server, RouteProbeResult.Unavailable(GetEndpointHost(server.Endpoint), RouteProbeIcmpSamples));
                DiagnosticsLog.Error($"{source}: route probe failed for {server.DisplayName}.", ex);
            }
            finally
            {
                _routeTestCompletedCount++;
                RefreshUi();
            }
        }

        SortServersByBestPing();

        var bestServer = GetBestServerByPing();
        // Auto-selection needs all four conditions, so an automatic test does not replace the
        // route of an active or recovered connection.
        if (autoSelectBestServer && bestServer is not null && _connectionStatus == ConnectionStatus.Disconnected && !_connectionRecoveredFromPreviousRun)
        {
            SelectServer(bestServer);
        }

        _lastAction = bestServer is null
            ? "تست مسیرها تمام شد"
            : "تست مسیرها تمام شد؛ بهترین پیشنهاد: " + bestServer.DisplayName;
        // This counts failed rows across all of _servers, not only the routes probed in this run.
        var failedProbeCount = _servers.Count(server => server.TestState == "failed");
        _routeTestSummary = bestServer is null
            ? "بررسی مسیرها تمام شد"
            : "بهترین مسیر پیشنهادی: " + bestServer.DisplayName;
        if (failedProbeCount > 0)
        {
            _routeTestSummary += "؛ " + FaNumber(failedProbeCount) + " مسیر بدون پاسخ";
        }

        _routeTestFinishedAt = DateTimeOffset.Now;
        DiagnosticsLog.Info(source + ": finished route probes. best=" + (bestServer?.DisplayName ?? "<none>"));
    }
}
