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
        // Only messages from the packaged page itself are accepted: https, this exact host, port
        // 443 and the single /index.html path. Anything else, including other paths on the same
        // host, is dropped silently and gets no result.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source) || source.Scheme != "https" ||
            source.Host != "callero.invalid" || source.Port != 443 || source.AbsolutePath != "/index.html")
        {
            return;
        }

        string? requestId = null;
        try
        {
            // The size cap is checked before parsing, so a very large message never reaches
            // JsonDocument. Oversized messages get no result, because the request id has not been
            // read yet.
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
            // A missing or non-string id becomes an empty string rather than null. SendWebResult
            // skips empty ids, so such commands still run but are never answered.
            requestId = GetWebString(root, "requestId");
            if (requestId.Length > 80)
            {
                return;
            }
            string command = GetWebString(root, "command");
            JsonElement payload = root.TryGetProperty("payload", out JsonElement value) && value.ValueKind == JsonValueKind.Object
                ? value
                : default;

            if (command == "ready")
            {
                // Clearing the cached state forces PublishWebState to send a full snapshot. A page
                // that reloads must rebuild from host state, not receive a diff against what the
                // old page saw.
                _lastWebState = null;
                MarkWebUiReady();
                PublishWebState();
                SendWebResult(requestId, true);
                return;
            }
            // Window chrome, ready and cancel bypass the startup, busy and forced-update gates
            // below. The user can always minimise, close or stop a running probe, even while
            // another command holds _webCommandBusy.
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
            // Error text is returned to the page only for InvalidOperationException and
            // ArgumentException, so these gates and the validation throws show their own messages.
            // Every other exception type is replaced by a generic retry message.
            if (!_startupInitialized)
            {
                throw new InvalidOperationException("راه‌اندازی برنامه هنوز تمام نشده است.");
            }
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

            // Only one web command runs at a time. The flag is set before the first await and
            // cleared in finally, so a failed command never leaves the UI locked.
            _webCommandBusy = true;
            RefreshUi();
            try
            {
                await ExecuteWebCommandAsync(command, payload);
            }
            finally
            {
                _webCommandBusy = false;
                RefreshUi();
            }
            // The result is sent only after the busy flag is cleared and the UI is refreshed. By
            // the time the page sees success, it can issue the next command.
            SendWebResult(requestId, true);
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Warn("Web UI command failed: " + exception.GetType().Name);
            string message = exception is InvalidOperationException or ArgumentException
                ? exception.Message
                : "اجرای این درخواست انجام نشد. دوباره تلاش کنید.";
            SendWebResult(requestId, false, message);
            RefreshUi();
        }
    }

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

    private async Task ExecuteWebCommandAsync(string command, JsonElement payload)
    {
        switch (command)
        {
            case "sendOtp":
                // A second send while a request is in flight is ignored rather than rejected. The
                // caller still receives success.
                if (_isAuthBusy)
                {
                    return;
                }
                // Persian and Arabic-Indic digits are mapped to ASCII first. Spaces, parentheses
                // and dashes are then removed. For example, "(۰۹۱۲) ۳۴۵-۶۷۸۹" becomes
                // "09123456789", which has 11 characters and is accepted. Only ASCII digits and
                // '+' may remain, and the length must be from 6 to 32.
                string rawPhone = NormalizeWebDigits(GetWebString(payload, "phone"));
                string phone = new(rawPhone.Where(character =>
                    !char.IsWhiteSpace(character) && character is not ('(' or ')' or '-')).ToArray());
                if (phone.Length is < 6 or > 32 || phone.Any(character => !char.IsAsciiDigit(character) && character != '+'))
                {
                    throw new ArgumentException("شماره تلفن را درست وارد کنید.");
                }
                PhoneNumberBox.Text = phone;
                await RequestOtpAsync(phone, sendNow: true);
                break;
            case "verifyOtp":
                OtpCodeBox.Text = NormalizeWebDigits(GetWebString(payload, "code"));
                await VerifyEnteredOtpAsync();
                break;
            case "resendOtp":
                if (!_isAuthBusy && OtpView.Visibility == Visibility.Visible)
                {
                    await RequestOtpAsync(_signedInPhone, sendNow: false);
                }
                break;
            case "backToLogin":
                ShowLogin();
                break;
            case "logout":
                // The tunnel is disconnected before signing out, so no connection outlives the
                // session that opened it.
                if (_connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun)
                {
                    await DisconnectAsync();
                }
                LogoutClick(this, new RoutedEventArgs());
                break;
            case "navigate":
                string view = GetWebString(payload, "view");
                if (_authSession is null)
                {
                    ShowLogin();
                }
                else
                {
                    // Unknown view names fall back to Dashboard. When signed out, every view goes
                    // to the login screen.
                    ShowShell(view == "profile" ? "Profile" : view == "settings" ? "Settings" : "Dashboard");
                }
                break;
            case "purchase":
                PurchaseSubscriptionClick(this, new RoutedEventArgs());
                break;
            case "checkSubscription":
                if (_authSession is null)
                {
                    ShowLogin();
                }
                else
                {
                    await CheckCurrentSubscriptionAsync(showProgress: true);
                }
                break;
            case "connect":
                // Connect acts as a toggle. While a connection is in progress, or a route test or
                // location load is running, the command does nothing and still reports success.
                if (_connectionStatus == ConnectionStatus.Connected)
                {
                    await DisconnectAsync();
                }
                else if (_connectionStatus != ConnectionStatus.Connecting && !_isTestingRoute && !_isLoadingLocations)
                {
                    await ConnectSelectedServerAsync();
                }
                break;
            case "selectServer":
                {
                    EnsureWebRouteEditable();
                    string requestedServer = GetWebString(payload, "id");
                    ServerLocation selectedServer = _servers.FirstOrDefault(item => WebServerId(item) == requestedServer)
                        ?? throw new ArgumentException("این مسیر در دسترس نیست.");
                    await HandleServerSelectionAsync(selectedServer);
                    break;
                }
            case "selectCategory":
                {
                    // Changing the category reloads locations and may auto-select a route, so it
                    // is refused while connected, including a connection recovered from a previous
                    // run.
                    EnsureWebRouteEditable(requireDisconnected: true);
                    string requestedCategory = GetWebString(payload, "id");
                    CalleroCatalog selectedCategory = _categories.FirstOrDefault(item => item.PublicId == requestedCategory)
                        ?? throw new ArgumentException("این گروه مسیر در دسترس نیست.");
                    await LoadLocationsForCategoryAsync(selectedCategory, autoSelectBest: true);
                    break;
                }
            case "testRoutes":
                EnsureWebRouteEditable();
                // No probe is run when no server has a route config.
                if (_servers.Any(server => server.HasRouteConfig))
                {
                    await RunRouteTestAsync("Manual web UI route probe", AutomaticRouteTest: false, LogHistory: false);
                }
                break;
            case "reloadRoutes":
                EnsureWebRouteEditable(requireDisconnected: true);
                await LoadRemoteRouteCatalogAsync();
                break;
            case "addGame":
                EnsureWebSelectionEditable();
                if (ConfirmWebSelectionChange())
                {
                    AddGameClick(this, new RoutedEventArgs());
                    await ApplyWebSelectionToTunnelAsync();
                }
                break;
            case "rescanGames":
                EnsureWebSelectionEditable();
                if (ConfirmWebSelectionChange())
                {
                    // RefreshAppPolicyAsync is started without awaiting it. Any policy it stages
                    // is applied by ApplyPendingAppPolicyAsync only after the scan flag is
                    // cleared, outside the try block.
                    _isScanningAppLibrary = true;
                    try
                    {
                        RefreshAppPolicyAsync();
                        // Discovery runs on the thread pool to keep the UI thread responsive. The
                        // result is loaded back on the UI thread after the await.
                        IReadOnlyList<TunnelApp> detectedApps = await Task.Run(InstalledAppScanner.DiscoverApps);
                        LoadDetectedGames(detectedApps, showMessage: false);
                        _gameSelectionStore.Save(_apps, hasChosenSelection: true);
                        await ApplyWebSelectionToTunnelAsync();
                    }
                    finally
                    {
                        _isScanningAppLibrary = false;
                    }
                    await ApplyPendingAppPolicyAsync(showDetails: false);
                }
                break;
            case "setAllowedApps":
                EnsureWebSelectionEditable();
                if (payload.ValueKind != JsonValueKind.Object ||
                    !payload.TryGetProperty("ids", out JsonElement ids) ||
                    ids.ValueKind != JsonValueKind.Array)
                {
                    throw new ArgumentException("انتخاب بازی‌ها معتبر نیست.");
                }
                HashSet<string> selectedIds = ids.EnumerateArray()
                    .Select(id => id.GetString() ?? string.Empty).ToHashSet(StringComparer.Ordinal);
                if (selectedIds.Any(id => !_apps.Any(app => app.Id == id)))
                {
                    throw new ArgumentException("فهرست بازی‌ها تغییر کرده است. دوباره انتخاب کنید.");
                }
                // Nothing happens when the selection is unchanged. That means no prompt, no save
                // and no reconnect. Duplicate ids in the payload collapse in the HashSet, and a
                // JSON null id becomes an empty string that matches no app and is rejected above.
                if (!_apps.Where(app => app.IsAllowed).Select(app => app.Id).ToHashSet()
                    .SetEquals(selectedIds) && ConfirmWebSelectionChange())
                {
                    // While _webApplyingSelection is set, per-app IsAllowed changes can be told
                    // apart from user edits in the native list. It is cleared in finally, even if
                    // Save throws.
                    _webApplyingSelection = true;
                    try
                    {
                        foreach (TunnelApp app in _apps)
                        {
                            app.IsAllowed = selectedIds.Contains(app.Id);
                        }
                        _gameSelectionStore.Save(_apps, hasChosenSelection: false);
                    }
                    finally
                    {
                        _webApplyingSelection = false;
                    }
                    await ApplyWebSelectionToTunnelAsync();
                }
                break;
            case "removeGame":
                EnsureWebSelectionEditable();
                TunnelApp? appToRemove = _apps.FirstOrDefault(app => app.Id == GetWebString(payload, "id"));
                if (appToRemove is not null && ConfirmWebSelectionChange())
                {
                    // The path is saved as hidden before the app leaves the list, so a later
                    // rescan will not bring it back. Only the first match by id is removed.
                    _hiddenAppPaths.Add(appToRemove.Path);
                    _hiddenAppsStore.Save(_hiddenAppPaths);
                    _apps.Remove(appToRemove);
                    _gameSelectionStore.Save(_apps, hasChosenSelection: false);
                    await ApplyWebSelectionToTunnelAsync();
                }
                break;
            case "settings":
                if (payload.ValueKind == JsonValueKind.Object)
                {
                    // The Changed handler of the native checkbox is not relied on. The tunnel is
                    // disconnected before the saved choice changes, and reconnected only if it was
                    // up before. Setting the same value is a no-op, so it causes no prompt.
                    if (payload.TryGetProperty("networkLock", out JsonElement networkLock) &&
                        networkLock.ValueKind is JsonValueKind.True or JsonValueKind.False &&
                        NetworkLockCheck.IsChecked != networkLock.GetBoolean())
                    {
                        EnsureWebSelectionEditable();
                        if (!ConfirmWebSelectionChange())
                        {
                            break;
                        }
                        // The WebView checkbox cannot raise its desktop Changed event, so break the tunnel explicitly
                        // before changing the saved choice and reconnect only when this window was the active client.
                        bool reconnect = _connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun;
                        if (reconnect)
                        {
                            await DisconnectAsync();
                        }
                        NetworkLockCheck.IsChecked = networkLock.GetBoolean();
                        if (reconnect)
                        {
                            await ConnectSelectedServerAsync();
                        }
                    }
                    // Auto-test is applied without any editable or confirm check. Only JSON true
                    // or false is accepted, and other kinds are ignored.
                    if (payload.TryGetProperty("autoTest", out JsonElement autoTest) &&
                        autoTest.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        AutoRouteTestCheck.IsChecked = autoTest.GetBoolean();
                    }
                }
                break;
            case "openLogFolder":
                OpenLogFolderClick(this, new RoutedEventArgs());
                break;
            case "openLogFile":
                OpenLogFileClick(this, new RoutedEventArgs());
                break;
            case "copyLogPath":
                CopyLogPathClick(this, new RoutedEventArgs());
                break;
            case "updateDownload":
                OpenUpdateDownloadClick(this, new RoutedEventArgs());
                break;
            case "updateChangelog":
                OpenUpdateChangelogClick(this, new RoutedEventArgs());
                break;
            case "dismissUpdate":
                DismissUpdateNoticeClick(this, new RoutedEventArgs());
                break;
            case "brandClick":
                // The synthetic click carries the current tick count as its timestamp, so the
                // handler sees it as happening now.
                BrandHeaderMouseLeftButtonDown(
                    this,
                    new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left));
                break;
            default:
                throw new ArgumentException("این فرمان پشتیبانی نمی‌شود.");
        }
    }

    private void EnsureWebSelectionEditable()
    {
        if (_connectionStatus == ConnectionStatus.Connecting ||
            _isSwitchingServer || _isRefreshingAllowedApps || _isTestingRoute)
        {
            throw new InvalidOperationException("پس از پایان عملیات جاری، بازی‌ها و تنظیمات را تغییر دهید.");
        }
    }

    private void EnsureWebRouteEditable(bool requireDisconnected = false)
    {
        if (_isRefreshingAllowedApps || _isTestingRoute || _isLoadingLocations ||
            _connectionStatus == ConnectionStatus.Connecting || _isSwitchingServer ||
            (requireDisconnected && (_connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun)))
        {
            throw new InvalidOperationException("پس از پایان اتصال یا عملیات جاری، مسیر را تغییر دهید.");
        }
    }

    private bool ConfirmWebSelectionChange()
    {
        // No prompt is shown when nothing is connected. Otherwise the default button is Cancel, so
        // closing the dialog or pressing Escape declines the change.
        return (_connectionStatus != ConnectionStatus.Connected && !_connectionRecoveredFromPreviousRun) ||
            System.Windows.MessageBox.Show(
                this,
                "برای اعمال این تغییر، اتصال برای چند لحظه قطع و دوباره برقرار می‌شود. ادامه می‌دهید؟",
                "تغییر برنامه‌های مسیردهی‌شده",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }

    /// <summary>
    /// The order of checks matters. An empty selection must disconnect before any reconnect is
    /// attempted, so the recovered and connected branches below run only while at least one app is
    /// allowed.
    /// </summary>
    private async Task ApplyWebSelectionToTunnelAsync()
    {
        if (!_apps.Any(app => app.IsAllowed))
        {
            // The local tunnel is fail-closed. If the user removes the last game while a local client is active,
            // fully disconnect so routed apps do not remain blocked without any in-app path to fix the policy.
            if (_connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun)
            {
                await DisconnectAsync();
            }
        }
        else if (_connectionRecoveredFromPreviousRun)
        {
            // A recovered tunnel cannot update its generation-bound policy pipe. Do a clean reconnect rather
            // than leaving the visible games and the enforced process identities on different sets.
            await DisconnectAsync();
            await ConnectSelectedServerAsync();
        }
        else if (_connectionStatus == ConnectionStatus.Connected)
        {
            // Force the live process watcher to settle its generation-bound policy; the connection and any
            // already bypassed application tree are intentionally left untouched.
            StopRunningGameWatcher();
            StartRunningGameWatcher();
            await RefreshTunnelAllowedAppsAsync();
        }
        else
        {
            WriteStaticProfile(FaNumber(_apps.Count(app => app.IsAllowed)) + " برنامه برای مسیر انتخاب شد");
        }
    }

    private void SendWebResult(string? requestId, bool ok, string? error = null)
    {
        // Results are dropped while the window is closing, the WebView is collapsed, or the
        // WebView is waiting to be recreated. There is no live page to receive them.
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
    /// This returns an empty string, never null, for a non-object element, a missing property or a
    /// non-string value. That includes the default payload when the message had no object payload.
    /// </summary>
    private static string GetWebString(JsonElement value, string property) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out JsonElement item) &&
        item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Each digit is shifted from the start of its own block. For example, '۷' (U+06F7) minus '۰'
    /// (U+06F0) is 7, giving '7'. All other characters pass through unchanged.
    /// </summary>
    private static string NormalizeWebDigits(string value) => new(value.Select(character =>
        character is >= '۰' and <= '۹'
            ? (char)('0' + character - '۰')
            : character is >= '٠' and <= '٩'
                ? (char)('0' + character - '٠')
                : character).ToArray());

    /// <summary>
    /// If the page never sends ready, this throws TimeoutException after 20 seconds.
    /// </summary>
    internal async Task WaitForWebUiReadyAsync() =>
        await _webUiReady.Task.WaitAsync(TimeSpan.FromSeconds(20));

    internal void MarkWebUiReady()
    {
        // TrySetResult succeeds only once, so state is published here only on the first ready.
        // Later ready messages publish through the command handler.
        if (_webUiReady.TrySetResult(true))
        {
            PublishWebState();
        }
    }

    /// <summary>
    /// The host is compared case-insensitively and user info is rejected, so credentials in the URL
    /// cannot make a different authority look local.
    /// </summary>
    private static bool IsLocalWebUiOrigin(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        string.Equals(uri.Host, "callero.invalid", StringComparison.OrdinalIgnoreCase) &&
        uri.Port == 443 && uri.UserInfo.Length == 0;

    internal void ShowWebUiStartupError(Exception exception, Func<Task> retry)
    {
        // Without a Panel parent, there is nowhere to overlay the error and the call does nothing.
        if (ClientWebView.Parent is not Panel parent)
        {
            return;
        }
        // Any earlier error panel is removed first, so a failed retry replaces the overlay instead
        // of stacking another one.
        RemoveWebUiStartupError();
        ClientWebView.Visibility = Visibility.Collapsed;

        bool runtimeMissing = exception is WebView2RuntimeNotFoundException;
        bool runtimeUpdateRequired = exception is WebViewRuntimeUpdateRequiredException;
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
            // The button stays disabled after a successful retry. A failed retry calls this method
            // again, which rebuilds the panel with a fresh, enabled button.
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
        // A high z-order keeps the overlay above the collapsed WebView and its siblings.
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
        // The designed minimums are captured once, before any monitor tightening, so moving back
        // to a large monitor restores them.
        _normalMinimumWidth = MinWidth;
        _normalMinimumHeight = MinHeight;
        SourceInitialized += (_, _) =>
        {
            FitInitialWindowToWorkArea();
            // The move handler is attached only after the HWND exists, so every later move
            // recomputes the minimum for the monitor now under the window.
            LocationChanged += (_, _) => ApplyMinimumForWorkArea(GetWindowWorkArea());
        };
    }

    // SourceInitialized has the native HWND, so this reads the real monitor even with per-monitor-v2 DPI.
    private Rect GetWindowWorkArea()
    {
        Rect workArea = SystemParameters.WorkArea;
        try
        {
            // The flag value 2 asks for the nearest monitor. Device pixels are converted to DIPs
            // through the composition transform. If that conversion fails, the system work area is
            // used.
            IntPtr monitor = MonitorFromWindowForSizing(new System.Windows.Interop.WindowInteropHelper(this).Handle, 2);
            var info = new SizingMonitorInfo { Size = Marshal.SizeOf<SizingMonitorInfo>() };
            System.Windows.Media.Matrix? fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice;
            if (monitor != IntPtr.Zero && GetMonitorInfoForSizing(monitor, ref info) && fromDevice is { } transform)
            {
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
        // An empty or unreadable work area leaves the current minimums unchanged.
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }
        // Minimums only shrink to fit. For example, with a designed minimum of 1100 and a 1024
        // DIP-wide work area, MinWidth becomes 1024.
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

        // The minimums are lowered before Width and Height are clamped, so the new size is not
        // pushed back up by the old minimum.
        ApplyMinimumForWorkArea(workArea);
        // Re-centre the resolved geometry on the selected work area instead of letting CenterScreen choose the main monitor.
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is centred on the monitor it started on. For example, with a work area at
        // left 1920 and width 1280, and a window width of 1000, Left = 1920 + 140 = 2060.
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;
    }
}
