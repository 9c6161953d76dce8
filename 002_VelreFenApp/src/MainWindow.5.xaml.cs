using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using VelreFen.Core;
using VelreFen.Core.Services;

namespace VelreFen.App;

public partial class MainWindow
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private void OnWebUiNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (!args.IsSuccess)
        {
            _webUiReady.TrySetException(
                new InvalidOperationException($"Web UI navigation failed: {args.WebErrorStatus}"));
        }
    }

    private void OnWebUiProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs args)
    {
        // Failures during close or shutdown are expected and ignored.
        if (_allowWindowClose || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Read before TrySetException below. If the UI never became ready, the startup awaiter
        // gets the exception instead, so no retry dialog is shown here.
        var wasReady = _webUiReady.Task.IsCompletedSuccessfully;
        var exception = new InvalidOperationException($"Web UI process failed: {args.ProcessFailedKind}");
        DiagnosticsLog.Error("Web UI process failed.", exception);
        // Only an exited browser process forces a recreate; every other failure kind leaves this
        // false.
        _webUiNeedsRecreate =
            args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
        _webUiReady.TrySetException(exception);
        if (!wasReady)
        {
            return;
        }
        ShowWebUiStartupError(exception, async () =>
        {
            await InitializeWebUiAsync();
            await WaitForWebUiReadyAsync();
            PublishWebState();
        });
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Cancel before disposing so pending awaiters complete.
        _webUiReady.TrySetCanceled();
        ClientWebView.Dispose();
    }

#pragma warning disable CA1416
    private sealed record RouteProbeResult(
        string Host,
        int Samples,
        int Replies,
        double AverageMs,
        double MinimumMs,
        double MaximumMs,
        double JitterMs,
        double LossPercent,
        string Method,
        bool IsEstimate = false)
    {
        public static RouteProbeResult FromReplies(string host, int samples, IReadOnlyList<long> replies, string method)
        {
            // Average, Min and Max throw on an empty list.
            if (replies.Count == 0)
            {
                return Unavailable(host, samples);
            }

            var average = replies.Average();
            // Mean absolute change between consecutive replies, e.g. 20, 30, 25 ms gives (10 + 5)
            // / 2 = 7.5 ms.
            var jitter = replies.Count <= 1
                ? 0d
                : replies.Zip(replies.Skip(1), (left, right) => Math.Abs(right - left)).Average();
            // The double cast keeps the fraction: 4 samples with 3 replies gives 25%.
            var loss = ((double)(samples - replies.Count) / samples) * 100d;

            return new RouteProbeResult(host, samples, replies.Count, average, replies.Min(), replies.Max(), jitter, loss, method);
        }

        public static RouteProbeResult FromEstimate(string host, int estimatedPingMs, string method) =>
            new(host, 1, 1, estimatedPingMs, estimatedPingMs, estimatedPingMs, 0d, -1d, method, IsEstimate: true);

        public static RouteProbeResult Unavailable(string host, int samples) =>
            new(host, samples, 0, 0d, 0d, 0d, 0d, 100d, "در دسترس نیست");
    }
}
