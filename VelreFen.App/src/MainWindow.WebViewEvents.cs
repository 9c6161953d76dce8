using VelreFen.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;

namespace VelreFen.App;

public partial class MainWindow
{
    // Shared JSON options used when sending state to the Web UI.
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    // ─────────────────────────────────────────────
    // WebView navigation events
    // ─────────────────────────────────────────────

    private void ClientWebView_NavigationCompleted(
        object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (!args.IsSuccess)
        {
            _webUiReady.TrySetException(
                new InvalidOperationException($"Web UI navigation failed: {args.WebErrorStatus}"));
        }
    }

    // A renderer/GPU process crash (driver reset, device-removed) tears down
    // the WebView's entire main window, not just the process. Any message the
    // shell posts afterwards throws HRESULT 0x8007139F forever and the user is
    // left with a close button over a dead window. Reinitialize it instead.
    private void ClientWebView_ProcessFailed(
        object? sender, CoreWebView2ProcessFailedEventArgs args)
    {
        // No recovery is attempted while the window is closing or the dispatcher is shutting down.
        if (_allowWindowClose || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // This is read before the task is faulted below; afterwards it would always be false.
        var wasReady = _webUiReady.Task.IsCompletedSuccessfully;
        var failure = new InvalidOperationException($"Web UI process failed: {args.ProcessFailedKind}");
        DiagnosticsLog.Error("Web UI process failed.", failure);
        // Only an exited browser process sets this flag; other failure kinds leave it false.
        _webUiNeedsRecreate = args.ProcessFailedKind ==
            CoreWebView2ProcessFailedKind.BrowserProcessExited;
        // TrySet is used because the task may already be completed by an earlier success, failure
        // or cancellation, and a plain SetException would throw.
        _webUiReady.TrySetException(failure);

        if (wasReady)
        {
            // Only a previously-working UI is replaced with an error screen;
            // a startup failure is already handled by the bootstrap catch.
            ShowWebUiStartupError(failure, async () =>
            {
                // Recovery runs in this order: initialize, wait until the page reports ready, then
                // push the current state.
                await InitializeWebUiAsync();
                await WaitForWebUiReadyAsync();
                PublishWebState();
            });
        }
    }

    private void MainWindowClosed(object? sender, EventArgs e)
    {
        // Anything still awaiting readiness is cancelled rather than left waiting on a view that
        // is gone.
        _webUiReady.TrySetCanceled();
        ClientWebView.Dispose();
    }


    // ─────────────────────────────────────────────
    // WPF window chrome
    // ─────────────────────────────────────────────

    private sealed class WebViewRuntimeUpdateRequiredException : InvalidOperationException
    {
        public WebViewRuntimeUpdateRequiredException(Exception innerException)
            : base("The installed WebView2 Runtime does not support native titlebar regions.", innerException)
        {
        }
    }

    // ─────────────────────────────────────────────
    // TCP-route probe model
    // ─────────────────────────────────────────────

    /// <summary>
    /// Reply-time summary for one probed IP.
    /// </summary>
    private sealed record RouteProbeResult(
        string  Host,
        int     Samples,
        int     Replies,
        double  AverageMs,
        double  MinimumMs,
        double  MaximumMs,
        double  JitterMs,
        double  LossPercent,
        string  Method,
        bool    IsEstimate = false)
    {
        /// <summary>Builds a result from real reply times.</summary>
        public static RouteProbeResult FromReplies(
            string host, int samples, IReadOnlyList<long> replies, string method)
        {
            // With no replies, Average, Min and Max would throw on the empty sequence, so the
            // result is reported as unavailable with 100 percent loss.
            if (replies.Count == 0)
            {
                return Unavailable(host, samples);
            }
            double avg = replies.Average();
            // Jitter is the mean absolute change between consecutive replies in arrival order, not
            // a standard deviation: replies 20, 30, 25 give (10 + 5) / 2 = 7.5 ms. A single reply
            // has no pairs, so jitter is 0.
            double jitter = replies.Count > 1
                ? replies.Zip(replies.Skip(1), (a, b) => Math.Abs(b - a)).Average()
                : 0;
            // Loss is the share of samples with no reply: 10 samples and 7 replies give (10 - 7) /
            // 10 * 100 = 30 percent. The cast to double keeps the division from truncating to
            // zero.
            double loss = ((double)(samples - replies.Count) / samples) * 100;
            return new RouteProbeResult(
                host, samples, replies.Count,
                avg, replies.Min(), replies.Max(), jitter, loss,
                method, IsEstimate: false);
        }

        /// <summary>
        /// Builds a result from a single estimated RTT.
        /// </summary>
        public static RouteProbeResult FromEstimate(
            string host, int estimatedPingMs, string method)
            => new(
                host, Samples: 1, Replies: 1,
                AverageMs: estimatedPingMs,
                MinimumMs: estimatedPingMs,
                MaximumMs: estimatedPingMs,
                JitterMs: 0,
                LossPercent: -1, // marks "did not sample"
                Method: method,
                IsEstimate: true);

        public static RouteProbeResult Unavailable(string host, int samples)
            => new(
                host, samples, Replies: 0,
                AverageMs: 0, MinimumMs: 0, MaximumMs: 0,
                JitterMs: 0, LossPercent: 100,
                Method: "در دسترس نیست",
                IsEstimate: false);
    }
}
