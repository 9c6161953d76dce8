/*
 * Handles messages posted by the embedded WebView2 page and answers each one with a result message
 * keyed by the page's request id. It also shows a startup error overlay and sizes the first window
 * to the selected monitor. OnWebMessageReceived checks the sender's origin, the message size and
 * its shape. Window and cancel commands run at once, while every other command is serialized
 * through _webCommandBusy and awaited after a dispatcher yield. SendWebResult drops replies
 * whenever the WebView can no longer receive them. ConfigureInitialWindowSizing must run before
 * the native window exists, because its SourceInitialized handler fits and centres the window on
 * that monitor's work area.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using VelreFen.Core;
using Forms = System.Windows.Forms;

namespace VelreFen.App;

public partial class MainWindow
{
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only messages from exactly the local page over https on port 443 are handled. Anything
        // else is ignored with no reply, since no request id has been read yet.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source) || source.Scheme != "https" ||
            source.Host != "callero.invalid" || source.Port != 443 || source.AbsolutePath != "/index.html")
        {
            return;
        }

        // Declared outside the try so the catch can answer with the id once it is known. Failures
        // before then send nothing, because SendWebResult skips a null or empty id.
        string? requestId = null;
        try
        {
            // Messages longer than 65,536 characters are dropped before parsing, and no reply is
            // sent.
            if (e.WebMessageAsJson.Length > 65_536)
            {
                return;
            }
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement root = document.RootElement;
            if (GetWebString(root, "type") != "command")
            {
                return;
            }
            requestId = GetWebString(root, "requestId");
            // Ids longer than 80 characters end the handler silently.
            if (requestId.Length > 80)
            {
                return;
            }
            string command = GetWebString(root, "command");
            // When payload is missing or is not a JSON object, a default JsonElement with
            // ValueKind Undefined is passed on as it is.
            JsonElement payload = root.TryGetProperty("payload", out JsonElement value) && value.ValueKind == JsonValueKind.Object
                ? value
                : default;

            // Clearing the cached state makes PublishWebState send a full state to a freshly
            // loaded page. This command is accepted even before startup has finished.
            if (command == "ready")
            {
                _lastWebState = null;
                MarkWebUiReady();
                PublishWebState();
                SendWebResult(requestId, true);
                return;
            }
            // Window commands skip the startup, busy and forced-update checks below.
            if (HandleWebWindowCommand(command))
            {
                SendWebResult(requestId, true);
                return;
            }
            if (command == "cancelRouteTest")
            {
                // An authorized page can already be inside its normal JavaScript trust boundary, so route this
                // as a fixed local action rather than giving child processes or native windows a new authority.
                CancelRouteTestClick(this, new RoutedEventArgs());
                SendWebResult(requestId, true);
                return;
            }
            // The catch passes InvalidOperationException messages back to the page word for word,
            // so these texts are shown to the user.
            if (!_startupInitialized)
            {
                throw new InvalidOperationException("راه‌اندازی برنامه هنوز تمام نشده است.");
            }
            // Only one command runs at a time. A second command that arrives while one is awaited,
            // or while the allowed-app list is refreshing, is rejected rather than queued.
            if (_webCommandBusy || _isRefreshingAllowedApps)
            {
                throw new InvalidOperationException("عملیات قبلی هنوز تمام نشده است.");
            }
            // A device may be blocked by an old, unauthenticated policy. Keep the update and support actions
            // available while any command that could connect, sign in, or change security stays closed.
            if (_isForceUpdateActive && command is not (
                "updateDownload"
                or "updateChangelog"
                or "openLogFolder"
                or "openLogFile"
                or "copyLogPath"))
            {
                throw new InvalidOperationException("برای ادامه، برنامه را به‌روزرسانی کنید.");
            }

            _webCommandBusy = true;
            // True only for those two commands, while disconnected and not recovered from a
            // previous run. It skips the RefreshUi before the command and stays set until the
            // command completes.
            _webQuietSelection =
                _connectionStatus == ConnectionStatus.Disconnected &&
                !_connectionRecoveredFromPreviousRun &&
                command is "setAllowedApps" or "selectServer";
            try
            {
                if (!_webQuietSelection)
                {
                    RefreshUi();
                }

                // WebView2 does not support modal UI (file dialogs, message boxes) opened while its
                // WebMessageReceived handler is on the stack, so the command runs after it returns.
                await Dispatcher.Yield();
                await ExecuteWebCommandAsync(command, payload);
            }
            finally
            {
                // The flags are reset even when the command throws, so one failure cannot leave
                // every later command rejected as busy.
                _webQuietSelection = false;
                _webCommandBusy = false;
                RefreshUi();
            }
            // Success is reported only after the command and the final RefreshUi have both
            // finished.
            SendWebResult(requestId, true);
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warn("Web UI command failed: " + exception.GetType().Name);
            // Only InvalidOperationException and ArgumentException messages reach the page; other
            // exception text becomes a generic message, and the log keeps only the type name.
            string message = exception is InvalidOperationException or ArgumentException
                ? exception.Message
                : "اجرای این درخواست انجام نشد. دوباره تلاش کنید.";
            SendWebResult(requestId, false, message);
            RefreshUi();
        }
    }

    /// <summary>
    /// Returns true only when the command was one of the three window actions and has already been
    /// carried out.
    /// </summary>
    private bool HandleWebWindowCommand(string command)
    {
        switch (command)
        {
            case "minimize":
                MinimizeClick(this, new RoutedEventArgs());
                return true;
            case "maximize":
                ToggleMaximize();
                return true;
            case "close":
                Close();
                return true;
            default:
                return false;
        }
    }

    private void SendWebResult(string? requestId, bool ok, string? error = null)
    {
        // A command that finishes after the window started closing, or after the WebView was
        // hidden, marked for recreation or lost its core, posts nothing.
        if (string.IsNullOrEmpty(requestId) || _allowWindowClose || _webUiNeedsRecreate ||
            ClientWebView.Visibility != Visibility.Visible || ClientWebView.CoreWebView2 is null)
        {
            return;
        }
        try
        {
            ClientWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "result",
                requestId,
                ok,
                error
            }, WebJson));
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        {
            // The renderer can be replaced while an async command is completing. Do not surface this stale
            // response as a second application failure; the current WebView will rehydrate from host state.
        }
    }

    /// <summary>
    /// Waits at most 20 seconds; WaitAsync throws TimeoutException if the page has not signalled
    /// ready by then.
    /// </summary>
    internal async Task WaitForWebUiReadyAsync() =>
        await _webUiReady.Task.WaitAsync(TimeSpan.FromSeconds(20));

    internal void MarkWebUiReady()
    {
        // TrySetResult succeeds only the first time, so only the first ready signal publishes from
        // here. Later "ready" messages publish through the message handler instead.
        if (_webUiReady.TrySetResult(true))
        {
            PublishWebState();
        }
    }

    /// <summary>
    /// Unlike the check in OnWebMessageReceived, the host comparison here ignores case and any path
    /// is accepted, but user info must be empty.
    /// </summary>
    private static bool IsLocalWebUiOrigin(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        string.Equals(uri.Host, "callero.invalid", StringComparison.OrdinalIgnoreCase) &&
        uri.Port == 443 && uri.UserInfo.Length == 0;

    internal void ShowWebUiStartupError(Exception exception, Func<Task> retry)
    {
        // Without a Panel parent there is nowhere to place the overlay, so the error is not shown
        // at all.
        if (ClientWebView.Parent is not Panel parent)
        {
            return;
        }
        // Removing the previous overlay first keeps at most one error panel, even when failed
        // retries call this method again.
        RemoveWebUiStartupError();
        ClientWebView.Visibility = Visibility.Collapsed;

        bool runtimeMissing = exception is WebView2RuntimeNotFoundException;
        bool runtimeUpdateRequired = exception is WebViewRuntimeUpdateRequiredException;
        // A missing runtime and an outdated runtime both add the download button; any other
        // failure shows only retry and close.
        bool officialDownloadNeeded = runtimeMissing || runtimeUpdateRequired;
        var panel = new StackPanel
        {
            MaxWidth = 470,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(28)
        };
        panel.Children.Add(new TextBlock
        {
            Text = runtimeUpdateRequired
                ? "پیش‌نیاز نمایش برنامه را به‌روز کنید"
                : runtimeMissing
                ? "برای اجرای پینگیوم یک پیش‌نیاز لازم است"
                : "نمایش برنامه آماده نشد",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 15)
        });
        var description = new TextBlock
        {
            Text = runtimeUpdateRequired
                ? "نسخه محیط اجرای مایکروسافت اج وب‌ویو روی ویندوز قدیمی است. آن را از سایت رسمی به‌روز کنید، سپس پینگیوم را ببندید و دوباره باز کنید."
                : runtimeMissing
                ? "برای نمایش رابط پینگیوم، محیط اجرای مایکروسافت اج وب‌ویو را از سایت رسمی نصب کنید و دوباره تلاش کنید."
                : "می‌توانید دوباره تلاش کنید. اگر مشکل ادامه داشت، برنامه را دوباره نصب کنید. جزئیات در گزارش‌های پینگیوم ذخیره شد.",
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(160, 173, 198)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 22)
        };
        panel.Children.Add(description);

        if (officialDownloadNeeded)
        {
            var downloadButton = new Button { Content = "باز کردن صفحه رسمی دانلود", Margin = new Thickness(0, 0, 0, 10) };
            downloadButton.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute hands the address to the shell, so it opens in the default
                    // browser.
                    Process.Start(new ProcessStartInfo(WebViewRuntimeDownloadUrl) { UseShellExecute = true });
                }
                catch (Exception launchException)
                {
                    DiagnosticsLog.Error("Opening the official WebView2 runtime page failed.", launchException);
                    description.Text = "صفحه دانلود باز نشد. مرورگر پیش‌فرض ویندوز را بررسی کنید و دوباره تلاش کنید.";
                }
            };
            panel.Children.Add(downloadButton);
        }

        var retryButton = new Button { Content = "تلاش دوباره", Margin = new Thickness(0, 0, 0, 10) };
        retryButton.Click += async (_, _) =>
        {
            // The button is not re-enabled here. A failed retry rebuilds the whole panel through a
            // recursive call, which gives a new, enabled button.
            retryButton.IsEnabled = false;
            try
            {
                await retry();
            }
            catch (Exception retryException)
            {
                DiagnosticsLog.Error("Retrying the Web UI failed.", retryException);
                ShowWebUiStartupError(retryException, retry);
            }
        };
        panel.Children.Add(retryButton);

        var closeButton = new Button { Content = "بستن" };
        closeButton.Click += (_, _) => Close();
        panel.Children.Add(closeButton);

        _webUiErrorPanel = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 15, 25)),
            FlowDirection = FlowDirection.RightToLeft,
            Child = panel
        };
        // A z-index of 1000 draws the overlay above sibling elements that have lower indices in
        // the same panel.
        Panel.SetZIndex(_webUiErrorPanel, 1000);
        parent.Children.Add(_webUiErrorPanel);
    }

    private void RemoveWebUiStartupError()
    {
        if (_webUiErrorPanel?.Parent is Panel parent)
        {
            parent.Children.Remove(_webUiErrorPanel);
        }
        _webUiErrorPanel = null;
    }

    // The fixed minimum is still the restore minimum. This only tightens it when the selected monitor is smaller.
    private void ConfigureInitialWindowSizing()
    {
        // The XAML minimums are saved once as upper bounds, so later adjustments can lower them
        // toward a small work area but never raise them past these.
        _normalMinimumWidth = MinWidth;
        _normalMinimumHeight = MinHeight;
        SourceInitialized += (_, _) =>
        {
            FitInitialWindowToWorkArea();
            // Subscribed after the first fit. Moving to a smaller monitor lowers the minimums, and
            // moving back restores them up to the saved values.
            LocationChanged += (_, _) => ApplyMinimumForWorkArea(GetWindowWorkArea());
        };
    }

    // SourceInitialized has the native HWND, so this reads the real monitor even with per-monitor-v2 DPI.
    private Rect GetWindowWorkArea()
    {
        // The system work area is the fallback whenever the monitor handle, the monitor info or
        // the DPI transform is unavailable.
        Rect workArea = SystemParameters.WorkArea;
        try
        {
            IntPtr monitor = MonitorFromWindowForSizing(new System.Windows.Interop.WindowInteropHelper(this).Handle, 2);
            // Size must be set to the struct size before the call, as the Win32 monitor-info
            // contract requires.
            var info = new SizingMonitorInfo { Size = Marshal.SizeOf<SizingMonitorInfo>() };
            System.Windows.Media.Matrix? fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice;
            if (monitor != IntPtr.Zero && GetMonitorInfoForSizing(monitor, ref info) && fromDevice is { } transform)
            {
                // Monitor info is in device pixels and TransformFromDevice converts it to WPF
                // units. For example, a 1920x1040 work area at 150% scaling becomes 1280x693.33.
                workArea = new Rect(
                    transform.Transform(new Point(info.WorkArea.Left, info.WorkArea.Top)),
                    transform.Transform(new Point(info.WorkArea.Right, info.WorkArea.Bottom)));
            }
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            DiagnosticsLog.Warn("Monitor work area could not be read; using the system work area. " + exception.Message);
        }
        return workArea;
    }

    private void ApplyMinimumForWorkArea(Rect workArea)
    {
        // An empty or degenerate area leaves the current minimums unchanged.
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }
        // For example, a saved minimum width of 900 on an 800-wide work area gives MinWidth 800;
        // on a 1280-wide area it stays 900.
        MinWidth = Math.Min(_normalMinimumWidth, workArea.Width);
        MinHeight = Math.Min(_normalMinimumHeight, workArea.Height);
    }

    private void FitInitialWindowToWorkArea()
    {
        Rect workArea = GetWindowWorkArea();
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }

        ApplyMinimumForWorkArea(workArea);
        // Re-centre the resolved geometry on the selected work area instead of letting CenterScreen choose the main monitor.
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        // Manual placement is needed for the computed Left and Top to take effect.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // For example, a work area with left 1920 and width 1280 and a window 1000 wide gives Left
        // = 1920 + 140 = 2060.
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;
    }
}
