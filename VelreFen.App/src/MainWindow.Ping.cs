/*
 * Measures ICMP latency to a server's route endpoint, stores the outcome on the matching entry in
 * _servers and ranks servers by the resulting effective ping. ProbeSelectedServerAsync fetches a
 * location config first when the endpoint is blank, runs the samples through
 * MeasureRouteLatencyAsync, writes the result with UpdateServerProbe and then sends telemetry.
 * Server entries are records that are swapped for `with` copies rather than changed in place, so
 * lookups go by identity through IsSameServer. In this code _servers is changed only by
 * ReplaceServer and SortServersByBestPing, and both raise _isSyncingServerSelection while they
 * rewrite the list and point the selection controls at the current instance.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow : Window
{
    private void SortServersByBestPing()
    {
        // With zero or one entry there is nothing to reorder.
        if (_servers.Count <= 1)
        {
            return;
        }

        // Captured before the list is cleared so the same server can be found again by Id or
        // PublicId after the rebuild.
        var selected = _selectedServer;
        // Ranks by ping score, then by load, then by name. A load of 0 or less sorts after any
        // known load, so of two 60 ms servers with loads 0 and 40, the 40% one comes first.
        var sorted = _servers
            .OrderBy(GetRoutePingSortScore)
            .ThenBy(server => server.LoadPercent <= 0 ? int.MaxValue : server.LoadPercent)
            .ThenBy(server => server.DisplayName, StringComparer.CurrentCulture)
            .ToList();

        // When nothing would move, this return skips clearing and refilling the list.
        if (_servers.SequenceEqual(sorted))
        {
            return;
        }

        // The finally block resets the flag even if the rebuild throws.
        _isSyncingServerSelection = true;
        try
        {
            _servers.Clear();
            foreach (var server in sorted)
            {
                _servers.Add(server);
            }

            RefreshSuggestedServers();
            // If the earlier selection is no longer in the list, the current selection is left as
            // it is.
            var matchingSelected = _servers.FirstOrDefault(server => IsSameServer(server, selected));
            if (matchingSelected is not null)
            {
                _selectedServer = matchingSelected;
                SuggestedServersList.SelectedItem = matchingSelected;
                RouteCombo.SelectedItem = matchingSelected;
            }
        }
        finally
        {
            _isSyncingServerSelection = false;
        }
    }

    private ServerLocation? GetBestServerByPing()
    {
        // Only servers with a route config qualify, and the result is null when there are none.
        var routeServers = _servers.Where(server => server.HasRouteConfig).ToList();
        if (routeServers.Count == 0)
        {
            return null;
        }

        // Prefers servers with a result: tested, estimated, or any positive measured ping. If none
        // has one, every route server is ranked the same way instead.
        var measured = routeServers
            .Where(server => server.TestState is "tested" or "estimated" || server.MeasuredPingMs > 0)
            .ToList();
        var candidates = measured.Count > 0 ? measured : routeServers;

        return candidates
            .OrderBy(GetRoutePingSortScore)
            .ThenBy(server => server.LoadPercent <= 0 ? int.MaxValue : server.LoadPercent)
            .ThenBy(server => server.DisplayName, StringComparer.CurrentCulture)
            .FirstOrDefault();
    }

    private static int GetRoutePingSortScore(ServerLocation server)
    {
        // An unknown ping gets a large placeholder that sorts after any real ping. A failed server
        // with a 40 ms effective ping scores 1,000,040 and still ranks before an unmeasured one at
        // 536,870,911. A failed server with no ping scores 537,870,911, which stays below
        // int.MaxValue.
        var ping = server.EffectivePingMs > 0 ? server.EffectivePingMs : 536_870_911;
        var failedPenalty = server.TestState == "failed" ? 1_000_000 : 0;
        return failedPenalty + ping;
    }

    private void MarkServersForTesting(IReadOnlyCollection<ServerLocation> servers)
    {
        foreach (var server in servers)
        {
            // Each server gets the "queued" state and a matching health label.
            MarkServerTestState(server, "queued", "در صف اندازه\u200Cگیری");
        }
    }

    private void MarkServerTestState(ServerLocation server, string state, string healthLabel)
    {
        // Afterwards the passed instance is no longer the one in the list; GetLatestServer finds
        // the current one by identity.
        ReplaceServer(server, server with
        {
            TestState = state,
            HealthLabel = healthLabel
        });
    }

    /// <summary>
    /// source only labels the log lines.
    /// </summary>
    private async Task ProbeSelectedServerAsync(string source)
    {
        var server = _selectedServer;
        // Without a route config nothing is pinged, and the last probe result is cleared.
        if (!server.HasRouteConfig)
        {
            _lastRouteProbe = null;
            _lastAction = $"{server.DisplayName} هنوز مسیر ندارد";
            DiagnosticsLog.Warn($"{source}: skipped because {server.DisplayName} has no route config.");
            RefreshUi();
            return;
        }

        // A blank endpoint is filled from the fetched config. The active-package check can stop
        // the probe by returning false.
        if (string.IsNullOrWhiteSpace(server.Endpoint))
        {
            try
            {
                if (!await EnsureActivePackageBeforeConnectAsync())
                {
                    return;
                }

                var config = await EnsureLocationConfigAsync(server, true, null);
                // The copy is based on the probed server, which the selection may have left while
                // the config was fetched. The endpoint falls back to the old value when the
                // profile has no peer endpoint.
                server = server with
                {
                    Endpoint = config.Profile?.PeerEndpoint ?? server.Endpoint
                };
            }
            catch (Exception ex)
            {
                // Any failure while fetching ends the probe here, before a ping or telemetry.
                _lastRouteProbe = null;
                _lastAction = $"دریافت مسیر ناموفق بود: {GetFriendlyApiError(ex, "دریافت مسیر ناموفق بود.")}";
                RefreshUi();
                return;
            }
        }

        _lastAction = $"در حال تست پینگ واقعی {server.DisplayName}";
        DiagnosticsLog.Info($"{source}: starting ICMP latency test for {server.DisplayName}");
        RefreshUi();

        try
        {
            // An exception from the measurement, such as an unparseable host or cancellation,
            // lands in the catch below. That catch records an Unavailable result, so the server is
            // shown as failed.
            var probe = await MeasureRouteLatencyAsync(server);
            // UpdateServerProbe locates the list entry by identity, so it also works when server
            // is the endpoint-filled copy.
            UpdateServerProbe(server, probe);
            // The ping value is null when nothing replied, and the loss value is null when it is
            // negative.
            await SendTelemetryBestEffortAsync(
                "connection_ping",
                server.PublicId,
                probe.Replies > 0 ? (int)Math.Round(probe.AverageMs) : null,
                probe.LossPercent >= 0 ? probe.LossPercent : null);

            if (probe.Replies > 0)
            {
                // The shown ping includes the server's offset, the same way the stored effective
                // ping does.
                _lastAction = $"پینگ واقعی اندازه\u200Cگیری شد: {FaNumber(probe.AverageMs + server.PingOffsetMs, "0")} ms ({probe.Method})";
                DiagnosticsLog.Info(
                    $"{source}: ping ok; method={probe.Method}; host={probe.Host}; replies={probe.Replies}/{probe.Samples}; " +
                    $"avg={probe.AverageMs:0.##}ms; min={probe.MinimumMs:0.##}ms; max={probe.MaximumMs:0.##}ms; " +
                    $"jitter={probe.JitterMs:0.##}ms; loss={probe.LossPercent:0.##}%");
            }
            else
            {
                _lastAction = "سرور به پینگ پاسخ نداد";
                DiagnosticsLog.Warn($"{source}: endpoint ping did not reply; host={probe.Host}; samples={probe.Samples}");
            }
        }
        catch (Exception ex)
        {
            UpdateServerProbe(server, RouteProbeResult.Unavailable(GetEndpointHost(server.Endpoint), RouteProbeIcmpSamples));
            _lastAction = "تست پینگ ناموفق بود. جزئیات در گزارش\u200Cها ذخیره شد.";
            DiagnosticsLog.Error($"{source}: ping test failed.", ex);
        }

        RefreshUi();
    }

    private async Task SendTelemetryBestEffortAsync(
        string eventType,
        string? serverId = null,
        int? pingMs = null,
        double? packetLoss = null,
        IReadOnlyDictionary<string, object?>? payload = null)
    {
        // Telemetry is sent only with a signed-in session.
        if (_authSession is null)
        {
            return;
        }

        try
        {
            // serverId falls back to the selected server's PublicId, or to null when that is
            // empty.
            await _apiClient.SendTelemetryAsync(
                new CalleroTelemetryEvent(eventType, serverId ?? (_selectedServer.PublicId.Length > 0 ? _selectedServer.PublicId : null), pingMs, packetLoss, "0.9.4", "windows", _stableDeviceId, Payload: payload),
                _authSession.AccessToken);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a telemetry error never breaks the calling
            // flow.
            DiagnosticsLog.Warn("Telemetry '" + eventType + "' failed: " + ex.Message);
        }
    }

    private static IReadOnlyDictionary<string, object?> BuildProtocolTelemetryPayload(LocationConfigResult configResult)
    {
        // The protocol is normalized before it goes into the payload.
        return new Dictionary<string, object?>
        {
            ["protocol"] = TunnelProtocol.Normalize(configResult.Protocol),
            ["config_id"] = configResult.ConfigId
        };
    }

    private void UpdateServerProbe(ServerLocation server, RouteProbeResult result)
    {
        // A ping of 0 means no measurement, and the offset is added only to a real ping. Example:
        // an average of 47.6 ms with an offset of 10 gives ping 48 and an effective ping of 58,
        // which feeds the quality label.
        var ping = result.Replies > 0 ? (int)Math.Round(result.AverageMs) : 0;
        var effectivePing = ping > 0 ? ping + server.PingOffsetMs : 0;
        var health = result.Replies > 0
            ? result.IsEstimate ? "برآورد سرور" : GetRouteQualityLabel(effectivePing, result.LossPercent, server.LoadPercent)
            : "پینگ در دسترس نیست";

        // No replies gives the "failed" state. Estimates store a loss of -1 and a jitter of 0.
        var updated = server with
        {
            HealthLabel = health,
            TestState = result.Replies > 0 ? (result.IsEstimate ? "estimated" : "tested") : "failed",
            MeasuredPingMs = ping,
            MeasuredLossPercent = result.IsEstimate ? -1 : result.LossPercent,
            MeasuredJitterMs = result.Replies > 0 && !result.IsEstimate ? (int)Math.Round(result.JitterMs) : 0,
            TestedAt = DateTimeOffset.Now
        };
        ReplaceServer(server, updated, result);
    }

    private static string GetRouteQualityLabel(int pingMs, double lossPercent, int loadPercent)
    {
        // An unknown load counts as 50%. Example: 70 ms with load 0 and no loss meets the first
        // tier, since 50 is at most 70.
        var load = loadPercent > 0 ? loadPercent : 50;

        // Loss is checked first, so 25% or more loss gives the unstable label at any ping.
        if (lossPercent >= 25)
        {
            return "ناپایدار";
        }

        if (pingMs <= 80 && load <= 70)
        {
            return "عالی";
        }

        if (pingMs <= 140 && load <= 85)
        {
            return "خوب";
        }

        return "متوسط";
    }

    private ServerLocation? GetLatestServer(ServerLocation server)
    {
        // Returns the instance currently in the list, or null when the server is gone.
        var index = FindServerIndex(server);
        return index >= 0 ? _servers[index] : null;
    }

    private void ReplaceServer(ServerLocation server, ServerLocation updated, RouteProbeResult? result = null)
    {
        // IndexOf uses record value equality, so a copy whose fields have changed won't match. The
        // identity search below covers that case.
        var index = _servers.IndexOf(server);
        if (index < 0)
        {
            index = FindServerIndex(server);
        }

        _isSyncingServerSelection = true;
        try
        {
            if (index >= 0)
            {
                _servers[index] = updated;
                RefreshSuggestedServers();
            }

            // The selection follows the update even when the server was not found in the list. In
            // that case the suggested list is cleared and the combo still gets the updated record.
            if (IsSameServer(_selectedServer, updated))
            {
                _selectedServer = updated;
                SuggestedServersList.SelectedItem = _servers.Contains(updated) ? updated : null;
                RouteCombo.SelectedItem = updated;
                // _lastRouteProbe changes only for the selected server and only when a probe
                // result was passed.
                if (result is not null)
                {
                    _lastRouteProbe = result;
                }
            }
        }
        finally
        {
            _isSyncingServerSelection = false;
        }
    }

    private int FindServerIndex(ServerLocation server)
    {
        // Returns the position of the first identity match, or -1 when there is none.
        return _servers
            .Select((value, itemIndex) => new { value, itemIndex })
            .FirstOrDefault(item => IsSameServer(item.value, server))
            ?.itemIndex ?? -1;
    }

    private static bool IsSameServer(ServerLocation left, ServerLocation right)
    {
        // Two servers match by a nonzero equal Id or by PublicId ignoring case. A blank PublicId
        // on the left side never matches by PublicId.
        return (left.Id != 0 && left.Id == right.Id)
            || (!string.IsNullOrWhiteSpace(left.PublicId)
                && string.Equals(left.PublicId, right.PublicId, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<RouteProbeResult> MeasureRouteLatencyAsync(ServerLocation server, CancellationToken cancellationToken = default)
    {
        var endpoint = await MeasureEndpointLatencyAsync(server, cancellationToken);
        // There is no second method, so an ICMP result with zero replies is returned too, after a
        // warning.
        if (endpoint.Replies > 0)
        {
            return endpoint;
        }

        DiagnosticsLog.Warn(
            $"ICMP did not reply for {server.DisplayName}; no TCP fallback is configured because VPN servers do not expose TCP health services. " +
            $"endpoint={server.Endpoint}; backendPing={server.PingMs}ms; load={server.LoadPercent}%");

        return endpoint;
    }

    private static async Task<RouteProbeResult> MeasureEndpointLatencyAsync(ServerLocation server, CancellationToken cancellationToken = default)
    {
        var host = GetEndpointHost(server.Endpoint);
        // An endpoint without a parseable host throws, and ProbeSelectedServerAsync turns that
        // into a failed probe.
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException($"Could not parse endpoint host from '{server.Endpoint}'.");
        }

        var replies = new List<long>(RouteProbeIcmpSamples);
        using var ping = new Ping();

        for (var sample = 1; sample <= RouteProbeIcmpSamples; sample++)
        {
            // Cancellation is checked before each sample and also during the pause between
            // samples.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Each sample waits up to 3000 ms.
                var reply = await ping.SendPingAsync(host, 3000);
                DiagnosticsLog.Info($"Packaged ICMP sample {sample}/{RouteProbeIcmpSamples}: host={host}; status={reply.Status}; roundTrip={reply.RoundtripTime}ms");
                if (reply.Status == IPStatus.Success)
                {
                    // A successful reply counts as at least 1 ms. A 0 ms average would round to
                    // ping 0, which UpdateServerProbe treats as no measurement.
                    replies.Add(Math.Max(1, reply.RoundtripTime));
                }
            }
            catch (PingException ex)
            {
                // A failed sample is logged and not added to replies, and the loop goes on.
                DiagnosticsLog.Warn($"Packaged ICMP sample {sample}/{RouteProbeIcmpSamples} failed for {host}: {ex.Message}");
            }

            // The 150 ms pause runs between samples, not after the last one.
            if (sample < RouteProbeIcmpSamples)
            {
                await Task.Delay(150, cancellationToken);
            }
        }

        // The full sample count is passed along with the successful round-trip times.
        return RouteProbeResult.FromReplies(host, RouteProbeIcmpSamples, replies, "ICMP سرور");
    }
}
