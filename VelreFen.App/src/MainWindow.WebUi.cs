/*
 * Connects the main window to a page hosted in WebView2. PublishWebState reads the WPF controls
 * and window fields into one JSON "state" message and posts it to the page. ExecuteWebCommandAsync
 * maps named commands from the page onto the window's existing click handlers and async
 * operations. Commands check their input through GetWebString and NormalizeWebDigits, and the
 * EnsureWeb guards refuse them by throwing while a conflicting operation runs. Changes that touch
 * a live connection are confirmed by ConfirmWebSelectionChange and pushed to the tunnel by
 * ApplyWebSelectionToTunnelAsync.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds the full page model from current control text, visibility and window flags. It posts
    /// the model only when its serialized JSON differs from the last one sent, so it can be called
    /// after any change without flooding the page.
    /// </summary>
    internal void PublishWebState()
    {
        // Nothing is sent while the window is closing, while the web UI is waiting to be
        // recreated, or while the view is hidden or has no core. It also waits until the server
        // list and a selected server exist, because the server section below dereferences
        // _selectedServer.
        if (_allowWindowClose || _webUiNeedsRecreate ||
            ClientWebView.Visibility != Visibility.Visible ||
            ClientWebView.CoreWebView2 is null ||
            _servers is null ||
            _selectedServer is null)
        {
            return;
        }

        // A quiet selection runs as a web command but is not reported as busy, so the page does
        // not lock its controls for it.
        bool busy = _webCommandBusy && !_webQuietSelection;
        // A forced update takes precedence over an ordinary update notice. When both are null, the
        // "update" field is sent as null.
        AppUpdateInfo? update = _isForceUpdateActive ? _forceUpdateInfo : _activeUpdateNotice;
        var connection = _connectionStatus switch
        {
            ConnectionStatus.Connected => "connected",
            ConnectionStatus.Connecting => "connecting",
            _ => "idle"
        };
        bool startupReady = _startupInitialized;
        string startupStage = _webStartupStage;
        string appVersion = ClientRequestMetadata.CurrentAppVersion;
        // The first visible view in this order wins. When login, OTP, profile and settings are all
        // hidden, the page is told "dashboard".
        string view =
            LoginView.Visibility == Visibility.Visible ? "login" :
            OtpView.Visibility == Visibility.Visible ? "otp" :
            ProfileView.Visibility == Visibility.Visible ? "profile" :
            SettingsView.Visibility == Visibility.Visible ? "settings" :
            "dashboard";
        string signedInPhone = _signedInPhone;
        string authSubtitle = OtpSubtitleText.Text;
        bool authBusy = _isAuthBusy || busy;
        string loginError = LoginErrorText.Text;
        string otpError = OtpErrorText.Text;
        // An app's icon comes from the file at its path when one can be extracted. Otherwise the
        // icon data from the app policy is used.
        var apps = _apps.Select(app => new
        {
            id = app.Id,
            name = app.Name,
            path = app.Path,
            kind = app.Kind.ToString().ToLowerInvariant(),
            source = app.DiscoverySource ?? "نصب‌شده",
            allowed = app.IsAllowed,
            icon = GetWebIcon(app.Path) ?? app.PolicyIconData
        }).ToArray();
        var categories = _categories.Select(category => new
        {
            id = category.PublicId,
            name = category.DisplayLabel,
            count = category.CountLabel
        }).ToArray();
        string? selectedCategory = _selectedCategory?.PublicId;
        var servers = _servers.Select(server => new
        {
            id = WebServerId(server),
            name = server.Name,
            country = server.CountryName,
            flag = server.CountryFlag,
            networkCountry = server.FromCountryFlag,
            region = server.Region,
            ping = server.PingLabel,
            load = server.LoadLabel,
            quality = server.RouteQualityLabel,
            detail = server.TestDetailLabel,
            state = server.TestState,
            hasRoute = server.HasRouteConfig
        }).ToArray();
        // A selected server without route configuration is reported as no selection, so the page
        // highlights nothing.
        string? selectedServer = _selectedServer.HasRouteConfig ? WebServerId(_selectedServer) : null;
        // These values mirror the native hub controls. The enabled and busy flags add extra
        // conditions: for example, Connect stays disabled while allowed apps are refreshing or an
        // app policy is being applied, even when the button itself is enabled.
        var hub = new
        {
            connection,
            connectLabel = ConnectButton.Content?.ToString() ?? "اتصال",
            connectEnabled = ConnectButton.IsEnabled && !busy && !_isRefreshingAllowedApps && !_isApplyingAppPolicy,
            testEnabled = TestRouteButton.IsEnabled && !busy,
            routingBusy = busy || _isLoadingLocations || _isSwitchingServer || _isRefreshingAllowedApps || connection == "connecting",
            ping = PingValueText.Text,
            loss = LossValueText.Text,
            jitter = JitterValueText.Text,
            uptime = UptimeValueText.Text,
            subtitle = ConnectionSubtitleText.Text,
            badge = ConnectionStateBadge.Text
        };
        var subscription = new
        {
            active = _subscriptionStatus.HasActivePackage,
            title = TrialTitleText.Text,
            subtitle = TrialSubtitleText.Text,
            // A hidden button (active package) keeps a stale label, so none is sent and the page
            // shows its default.
            action = TrialActionButton.Visibility == Visibility.Visible ? TrialActionButton.Content?.ToString() : null,
            enabled = _authSession is not null && !_isCheckingSubscription && !busy
        };
        // The property names here become the JSON field names the page reads, subject to the
        // WebJson options. Renaming one changes the message contract.
        var model = new
        {
            startupReady,
            startupStage,
            appVersion,
            view,
            phone = signedInPhone,
            authSubtitle,
            authBusy,
            loginError,
            otpError,
            apps,
            categories,
            selectedCategory,
            servers,
            selectedServer,
            hub,
            subscription,
            settings = new
            {
                networkLock = NetworkLockCheck.IsChecked == true,
                autoTest = AutoRouteTestCheck.IsChecked == true,
                defaultServer = _appSettings.PreferBestPingOnStartup ? "bestPing" : "lastServer"
            },
            routeTest = new
            {
                running = _isTestingRoute,
                done = _routeTestCompletedCount,
                total = _routeTestTotalCount,
                current = _routeTestCurrentServer,
                summary = _routeTestSummary
            },
            update = update is null ? null : new
            {
                active = _isForceUpdateActive,
                title = update.Title,
                message = update.Message,
                notes = update.ReleaseNotes,
                download = update.HasDownloadUrl,
                changelog = !string.IsNullOrWhiteSpace(update.ChangelogUrl)
            },
            status = _lastAction,
            logPath = DiagnosticsLogPathBox.Text
        };
        // Every message is wrapped as { type: "state", payload } so the page can tell state
        // updates apart from other message types.
        string json = JsonSerializer.Serialize(new { type = "state", payload = model }, WebJson);
        // The comparison is on the whole serialized string. Any change in any field, even a label
        // text, triggers a new post.
        if (json == _lastWebState)
        {
            return;
        }

        // The cache is updated before posting. A post that fails with the exceptions caught below
        // is not retried until the state changes again.
        _lastWebState = json;
        // InvalidOperationException and COMException thrown while posting are ignored. Any other
        // exception propagates to the caller.
        try
        {
            ClientWebView.CoreWebView2.PostWebMessageAsJson(json);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or COMException)
        {
        }
    }

    /// <summary>
    /// Returns a PNG data URI of the icon associated with a file path, or null. Each result is
    /// cached per path in _webIcons, including null, so each file is read at most once.
    /// </summary>
    private string? GetWebIcon(string path)
    {
        // A cached null counts as a hit, so a path whose icon failed is not tried again.
        if (_webIcons.TryGetValue(path, out string? icon))
        {
            return icon;
        }

        string? encoded = null;
        try
        {
            using Icon? source = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (source is not null)
            {
                using Bitmap bitmap = source.ToBitmap();
                using var stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                // Produces a value such as "data:image/png;base64,...", which the page can use
                // directly as an image source.
                encoded = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }
        catch (Exception exception) when (
            exception is IOException or ArgumentException or System.ComponentModel.Win32Exception or
            UnauthorizedAccessException)
        {
            // An icon that cannot be read is cached as missing.
        }

        // This also runs when extraction threw one of the listed exceptions or found no icon. In
        // that case null is stored.
        _webIcons[path] = encoded;
        return encoded;
    }

    /// <summary>
    /// Gives the id the page uses for a server: the PublicId when it is present, otherwise the
    /// numeric Id in invariant culture. For example, a blank PublicId with Id 42 gives "42".
    /// selectServer matches ids with this same function.
    /// </summary>
    private static string WebServerId(ServerLocation server) =>
        string.IsNullOrWhiteSpace(server.PublicId)
            ? server.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : server.PublicId;

    /// <summary>
    /// Handles one command posted from the page. Invalid payloads and refused operations are
    /// signalled by throwing ArgumentException or InvalidOperationException with a localized
    /// message. Unknown commands throw too.
    /// </summary>
    private async Task ExecuteWebCommandAsync(string command, JsonElement payload)
    {
        switch (command)
        {
            case "sendOtp":
                // A second send is dropped silently while an auth request is already running.
                if (_isAuthBusy)
                {
                    return;
                }

                // Digits are normalized first, then spaces, parentheses and hyphens are removed.
                // For example, "(0912) 345-6789" becomes "09123456789".
                string phone = new(NormalizeWebDigits(GetWebString(payload, "phone"))
                    .Where(c => !char.IsWhiteSpace(c) && c is not ('(' or ')' or '-')).ToArray());
                // The cleaned number must be 6 to 32 characters long and contain only ASCII digits
                // or '+'. The '+' may appear in any position.
                if (phone.Length is < 6 or > 32 || phone.Any(c => !char.IsAsciiDigit(c) && c != '+'))
                {
                    throw new ArgumentException("شماره تلفن را درست وارد کنید.");
                }

                // Mirrors the number into the native box, so the native login flow sees the same
                // value as the page.
                PhoneNumberBox.Text = phone;
                await RequestOtpAsync(phone, true);
                break;
            case "verifyOtp":
                // The code is written into OtpCodeBox because VerifyEnteredOtpAsync takes no
                // argument.
                OtpCodeBox.Text = NormalizeWebDigits(GetWebString(payload, "code"));
                await VerifyEnteredOtpAsync();
                break;
            case "resendOtp":
                // A resend goes to the phone already signed in, and only while the OTP view is
                // shown.
                if (!_isAuthBusy && OtpView.Visibility == Visibility.Visible)
                {
                    await RequestOtpAsync(_signedInPhone, false);
                }

                break;
            case "backToLogin":
                ShowLogin();
                break;
            case "logout":
                // A live or recovered connection is closed before the logout handler runs.
                if (_connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun)
                {
                    await DisconnectAsync();
                }

                LogoutClick(this, new RoutedEventArgs());
                break;
            case "navigate":
                string view = GetWebString(payload, "view");
                // Without a session, any navigation falls back to the login view.
                if (_authSession is null)
                {
                    ShowLogin();
                }
                else
                {
                    // Any view name other than "profile" or "settings" opens the dashboard.
                    ShowShell(view == "profile"
                        ? "Profile"
                        : view == "settings"
                            ? "Settings"
                            : "Dashboard");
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
                    await CheckCurrentSubscriptionAsync(true);
                }
                break;
            case "connect":
                // Connect acts as a toggle. While a connection, route test or location load is in
                // progress, the command does nothing.
                if (_connectionStatus == ConnectionStatus.Connected)
                {
                    await DisconnectAsync();
                }
                else if (_connectionStatus != ConnectionStatus.Connecting &&
                         !_isTestingRoute && !_isLoadingLocations)
                {
                    // A non-null result is an error message. It is rethrown so the page can
                    // display it.
                    string? error = await ConnectSelectedServerAsync();
                    if (error is not null)
                    {
                        throw new InvalidOperationException(error);
                    }
                }

                break;
            case "selectServer":
                EnsureWebRouteEditable();
                // The id is compared using WebServerId. A missing list or an unknown id throws.
                ServerLocation server = _servers?.FirstOrDefault(item =>
                    WebServerId(item) == GetWebString(payload, "id")) ??
                    throw new ArgumentException("این مسیر در دسترس نیست.");
                await HandleServerSelectionAsync(server);
                break;
            case "selectCategory":
                // Changing the category also requires the tunnel to be disconnected, including a
                // connection recovered from a previous run.
                EnsureWebRouteEditable(true);
                CalleroCatalog category = _categories.FirstOrDefault(item =>
                    item.PublicId == GetWebString(payload, "id")) ??
                    throw new ArgumentException("این گروه مسیر در دسترس نیست.");
                await LoadLocationsForCategoryAsync(category, true);
                break;
            case "testRoutes":
                EnsureWebRouteEditable();
                // The probe is skipped when no server has route configuration.
                if (_servers?.Any(item => item.HasRouteConfig) == true)
                {
                    await RunRouteTestAsync("Manual web UI route probe", autoSelectBestServer: false, isAutomatic: false);
                }

                break;
            case "reloadRoutes":
                EnsureWebRouteEditable(true);
                await LoadRemoteRouteCatalogAsync(false);
                break;
            case "addGame":
                // Each selection command first refuses to run during a connect, switch, refresh or
                // route test. It then asks for confirmation only when a connection would be
                // interrupted.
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
                    // The scanning flag is cleared in finally even when the policy refresh, scan
                    // or tunnel apply throws.
                    _isScanningAppLibrary = true;
                    try
                    {
                        await RefreshAppPolicyAsync();
                        // Installed-app discovery runs on the thread pool so the window stays
                        // responsive. The result is then loaded back on the calling context.
                        IReadOnlyList<TunnelApp> detected = await Task.Run(() => InstalledAppScanner.DiscoverApps());
                        LoadDetectedGames(detected, false);
                        _gameSelectionStore.Save(_apps, true);
                        await ApplyWebSelectionToTunnelAsync();
                    }
                    finally
                    {
                        _isScanningAppLibrary = false;
                    }

                    // Runs after the scanning flag is cleared, so pending policy work queued
                    // during the scan is applied now.
                    await ApplyPendingAppPolicyAsync(false);
                }

                break;
            case "setAllowedApps":
                EnsureWebSelectionEditable();
                // The payload must be an object with an "ids" array. Anything else is rejected as
                // an invalid selection.
                if (payload.ValueKind != JsonValueKind.Object ||
                    !payload.TryGetProperty("ids", out JsonElement idsValue) ||
                    idsValue.ValueKind != JsonValueKind.Array)
                {
                    throw new ArgumentException("انتخاب بازی‌ها معتبر نیست.");
                }

                // Non-string ids become "" and duplicates collapse into the set. Comparison is
                // ordinal, so ids are case-sensitive.
                var selected = idsValue.EnumerateArray()
                    .Select(id => id.GetString() ?? "")
                    .ToHashSet(StringComparer.Ordinal);
                // Any id the window does not know means the page holds a stale list, so the whole
                // request is refused.
                if (selected.Any(id => _apps.All(app => app.Id != id)))
                {
                    throw new ArgumentException("فهرست بازی‌ها تغییر کرده است. دوباره انتخاب کنید.");
                }

                var current = _apps.Where(app => app.IsAllowed).Select(app => app.Id).ToHashSet(StringComparer.Ordinal);
                // An identical selection is a no-op and shows no confirmation prompt.
                if (!current.SetEquals(selected) && ConfirmWebSelectionChange())
                {
                    // _webApplyingSelection is raised while IsAllowed is rewritten for each app
                    // and is cleared in finally even if saving throws.
                    _webApplyingSelection = true;
                    try
                    {
                        foreach (TunnelApp app in _apps)
                        {
                            app.IsAllowed = selected.Contains(app.Id);
                        }

                        _gameSelectionStore.Save(_apps, false);
                    }
                    finally
                    {
                        _webApplyingSelection = false;
                    }

                    // Runs after the flag is cleared, once the new selection has been saved.
                    await ApplyWebSelectionToTunnelAsync();
                }

                break;
            case "removeGame":
                EnsureWebSelectionEditable();
                // An unknown id is ignored without an error, unlike in selectServer.
                TunnelApp? removed = _apps.FirstOrDefault(app => app.Id == GetWebString(payload, "id"));
                if (removed is not null && ConfirmWebSelectionChange())
                {
                    // The path is also recorded as hidden and persisted before the app is removed
                    // from the list.
                    _hiddenAppPaths.Add(removed.Path);
                    _hiddenAppsStore.Save(_hiddenAppPaths);
                    _apps.Remove(removed);
                    _gameSelectionStore.Save(_apps, false);
                    await ApplyWebSelectionToTunnelAsync();
                }

                break;
            case "settings":
                // A payload that is not an object is ignored. Each setting is applied
                // independently, and missing keys are left unchanged.
                if (payload.ValueKind == JsonValueKind.Object)
                {
                    // Applied only for a boolean that differs from the current value. An active
                    // connection is closed, the setting changed, then reconnected; a reconnect
                    // error string is rethrown so the page shows it. Declining the
                    // prompt skips the rest of this payload, including autoTest and defaultServer.
                    if (payload.TryGetProperty("networkLock", out JsonElement networkLock) &&
                        networkLock.ValueKind is JsonValueKind.True or JsonValueKind.False &&
                        NetworkLockCheck.IsChecked != networkLock.GetBoolean())
                    {
                        // The guard is applied only when networkLock actually changes, so autoTest
                        // and defaultServer stay editable during operations.
                        EnsureWebSelectionEditable();
                        if (!ConfirmWebSelectionChange())
                        {
                            break;
                        }

                        // Connection state is captured before disconnecting, because
                        // DisconnectAsync changes _connectionStatus.
                        bool reconnect =
                            _connectionStatus == ConnectionStatus.Connected ||
                            _connectionRecoveredFromPreviousRun;
                        if (reconnect)
                        {
                            await DisconnectAsync();
                        }

                        // The check box is changed while disconnected, so the reconnect uses the
                        // new value.
                        NetworkLockCheck.IsChecked = networkLock.GetBoolean();
                        if (reconnect && await ConnectSelectedServerAsync() is { } reconnectError)
                        {
                            throw new InvalidOperationException(reconnectError);
                        }
                    }

                    // autoTest is applied without confirmation and without touching the
                    // connection.
                    if (payload.TryGetProperty("autoTest", out JsonElement autoTest) &&
                        autoTest.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        AutoRouteTestCheck.IsChecked = autoTest.GetBoolean();
                    }

                    // When the key is present but is not "bestPing" or "lastServer", the request
                    // throws. This includes non-string values, which GetWebString reads as "".
                    if (payload.TryGetProperty("defaultServer", out _))
                    {
                        bool preferBestPing = GetWebString(payload, "defaultServer") switch
                        {
                            "bestPing" => true,
                            "lastServer" => false,
                            _ => throw new ArgumentException("گزینهٔ سرور پیش‌فرض معتبر نیست.")
                        };
                        // Settings are rebuilt with a record "with" expression and saved only when
                        // the value actually changes.
                        if (_appSettings.PreferBestPingOnStartup != preferBestPing)
                        {
                            _appSettings = _appSettings with
                            {
                                PreferBestPingOnStartup = preferBestPing
                            };
                            _appSettingsStore.Save(_appSettings);
                        }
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
                // handler sees it as happening now, and the routed event it stands for, without
                // which WPF refuses the handler's e.Handled.
                BrandHeaderMouseLeftButtonDown(
                    this,
                    new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
                    {
                        RoutedEvent = UIElement.MouseLeftButtonDownEvent
                    });
                break;
            // The channel name picks a fixed URL and label, and any other value throws. Nothing
            // from the page becomes part of the URL.
            case "openSocial":
                (string url, string label) = GetWebString(payload, "channel") switch
                {
                    "telegram" => ("https://t.me/example_channel", "تلگرام"),
                    "instagram" => ("https://www.instagram.com/example.channel", "اینستاگرام"),
                    _ => throw new ArgumentException("شبکهٔ اجتماعی درخواستی معتبر نیست.")
                };
                OpenExternalUrl(url, label);
                break;
            // Any command name not listed above is rejected.
            default:
                throw new ArgumentException("این فرمان پشتیبانی نمی‌شود.");
        }
    }

    /// <summary>
    /// Throws while a connect, server switch, allowed-app refresh or route test is running. This
    /// keeps app and settings edits from overlapping those operations.
    /// </summary>
    private void EnsureWebSelectionEditable()
    {
        if (_connectionStatus == ConnectionStatus.Connecting || _isSwitchingServer ||
            _isRefreshingAllowedApps || _isTestingRoute)
        {
            throw new InvalidOperationException("پس از پایان عملیات جاری، بازی‌ها و تنظیمات را تغییر دهید.");
        }
    }

    /// <summary>
    /// Works like EnsureWebSelectionEditable, but also blocks while locations load. With
    /// requireDisconnected set, it also blocks while connected or recovered.
    /// </summary>
    private void EnsureWebRouteEditable(bool requireDisconnected = false)
    {
        if (_isRefreshingAllowedApps || _isTestingRoute || _isLoadingLocations ||
            _connectionStatus == ConnectionStatus.Connecting || _isSwitchingServer ||
            (requireDisconnected && (_connectionStatus == ConnectionStatus.Connected ||
                                     _connectionRecoveredFromPreviousRun)))
        {
            throw new InvalidOperationException("پس از پایان اتصال یا عملیات جاری، مسیر را تغییر دهید.");
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this returns true at once when there is neither a
    /// live nor a recovered connection. Otherwise it shows a warning with Cancel as the default and
    /// returns true only for OK.
    /// </summary>
    private bool ConfirmWebSelectionChange()
    {
        return _connectionStatus != ConnectionStatus.Connected &&
               !_connectionRecoveredFromPreviousRun ||
               MessageBox.Show(this,
                   "برای اعمال این تغییر، اتصال برای چند لحظه قطع و دوباره برقرار می‌شود. ادامه می‌دهید؟",
                   "تغییر برنامه‌های مسیردهی‌شده",
                   MessageBoxButton.OKCancel,
                   MessageBoxImage.Warning,
                   MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Pushes the current app selection to the tunnel. A recovered connection is always rebuilt. A
    /// live one is refreshed in place, or disconnected when nothing is left to route.
    /// </summary>
    private async Task ApplyWebSelectionToTunnelAsync()
    {
        // A connection recovered from a previous run is fully reconnected rather than refreshed.
        if (_connectionRecoveredFromPreviousRun)
        {
            await DisconnectAsync();
            await ConnectSelectedServerAsync();
            return;
        }

        // Routing continues when at least one app is allowed or the destination policy has global
        // routes.
        if (_apps.Any(app => app.IsAllowed) || _destinationPolicy?.HasGlobalRoutes == true)
        {
            if (_connectionStatus == ConnectionStatus.Connected)
            {
                // The running-app watcher is restarted before the refresh so it follows the new
                // selection.
                StopRunningGameWatcher();
                StartRunningGameWatcher();
                await RefreshTunnelAllowedAppsAsync();
            }
            else
            {
                // While disconnected, only a status message with the localized count of selected
                // apps is written.
                WriteStaticProfile(FaNumber(_apps.Count(app => app.IsAllowed)) + " برنامه برای مسیر انتخاب شد");
            }
        }
        else if (_connectionStatus == ConnectionStatus.Connected)
        {
            // A live connection with no allowed apps and no global routes is closed.
            await DisconnectAsync();
        }
    }

    /// <summary>
    /// Returns the named string property, or "" when the value is not an object, the property is
    /// missing, or it is not a string. Callers therefore never get null.
    /// </summary>
    private static string GetWebString(JsonElement value, string property)
    {
        return value.ValueKind == JsonValueKind.Object &&
               value.TryGetProperty(property, out JsonElement child) &&
               child.ValueKind == JsonValueKind.String
            ? child.GetString() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Maps Extended Arabic-Indic digits (U+06F0 to U+06F9) and Arabic-Indic digits (U+0660 to
    /// U+0669) to ASCII by their offset from the zero digit. For example, '۵' minus '۰' is 5, which
    /// gives '5'. All other characters pass through unchanged.
    /// </summary>
    private static string NormalizeWebDigits(string value)
    {
        return new string(value.Select(character => character switch
        {
            >= '۰' and <= '۹' => (char)('0' + character - '۰'),
            >= '٠' and <= '٩' => (char)('0' + character - '٠'),
            _ => character
        }).ToArray());
    }
}
