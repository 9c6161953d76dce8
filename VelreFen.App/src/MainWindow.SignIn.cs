/*
 * Drives the sign-in screens and route selection for the main window. The phone box leads to
 * RequestOtpAsync and then the OTP view. VerifyEnteredOtpAsync builds and stores the session, then
 * checks the subscription. Route and category combo changes pass through guards based on
 * _connectionStatus. While connected, changing the route goes through a confirmed disconnect,
 * select and reconnect sequence. The _isSyncing flags mark selection changes made by code, so the
 * change handlers ignore the events those changes raise.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using VelreFen.Core;
using IOPath = System.IO.Path;

namespace VelreFen.App;

public partial class MainWindow
{
    /// <summary>
    /// Cached configs are keyed by PublicId. A route that has a PublicId but no cache entry yields
    /// null, so the caller has to obtain the config some other way. Only routes without a PublicId
    /// get a locally built default profile from their endpoint.
    /// </summary>
    private LocationConfigResult? ResolveCachedLocationConfig(ServerLocation server)
    {
        if (!string.IsNullOrWhiteSpace(server.PublicId) && _locationConfigCache.TryGetValue(server.PublicId, out var cached))
        {
            return cached;
        }

        if (!string.IsNullOrWhiteSpace(server.PublicId))
        {
            return null;
        }

        var profile = WireGuardProfile.DefaultFree(server.Endpoint);
        return new LocationConfigResult(
            profile.ToConfigText(Array.Empty<TunnelApp>(), null),
            profile,
            server.Protocol,
            null,
            null,
            null);
    }

    private void NavClick(object sender, RoutedEventArgs e)
    {
        // Navigation buttons carry the target view name in Tag; a button without a string Tag does
        // nothing.
        if (sender is System.Windows.Controls.Button { Tag: string view })
        {
            ShowShell(view);
        }
    }

    private void ShowLogin()
    {
        LoginView.Visibility = Visibility.Visible;
        OtpView.Visibility = Visibility.Collapsed;
        ShellView.Visibility = Visibility.Collapsed;
    }

    private void ShowOtp()
    {
        LoginView.Visibility = Visibility.Collapsed;
        OtpView.Visibility = Visibility.Visible;
        ShellView.Visibility = Visibility.Collapsed;
        OtpCodeBox.Focus();
    }

    private void BrandHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // This hidden unlock counts header clicks until RoutingTestUnlockClickThreshold is
        // reached. It does nothing if the scanner does not allow the test targets, or once they
        // are unlocked. The counter resets on unlock, and only the unlocking click marks the event
        // handled.
        if (!InstalledAppScanner.RoutingTestTargetsCanBeEnabled)
        {
            return;
        }

        if (_routingTestTargetsUnlocked)
        {
            return;
        }

        _routingTestUnlockClickCount++;
        if (_routingTestUnlockClickCount < RoutingTestUnlockClickThreshold)
        {
            return;
        }

        _routingTestTargetsUnlocked = true;
        _routingTestUnlockClickCount = 0;
        InstalledAppScanner.RoutingTestTargetsEnabled = true;
        DiagnosticsLog.Info("Hidden routing test targets unlocked for this app session.");
        LoadDetectedGames();
        _lastAction = "حالت تست مسیر فعال شد";
        RefreshUi();
        e.Handled = true;
    }

    private void PhoneNumberChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => RefreshUi();

    private async void SendOtpClick(object sender, RoutedEventArgs e)
    {
        var phone = PhoneNumberBox.Text.Trim();
        // An empty phone or a request already in progress does nothing.
        if (string.IsNullOrWhiteSpace(phone) || _isAuthBusy)
        {
            return;
        }

        LoginErrorText.Text = string.Empty;
        await RequestOtpAsync(phone, showOtpOnSuccess: true);
    }

    private void BackToLoginClick(object sender, RoutedEventArgs e) => ShowLogin();

    private async void ResendOtpClick(object sender, RoutedEventArgs e)
    {
        // Resending needs an identifier from an earlier request; the placeholder text that
        // LogoutClick assigns counts as none.
        if (_isAuthBusy || string.IsNullOrWhiteSpace(_signedInPhone) || _signedInPhone == "وارد نشده‌اید")
        {
            return;
        }

        await RequestOtpAsync(_signedInPhone, showOtpOnSuccess: false);
    }

    /// <summary>
    /// Both the first send and resend use this method. showOtpOnSuccess decides whether to switch
    /// to the OTP view and which error label receives a failure message.
    /// </summary>
    private async Task RequestOtpAsync(string identifier, bool showOtpOnSuccess)
    {
        _isAuthBusy = true;
        _lastAction = "در حال درخواست کد ورود";
        RefreshUi();

        try
        {
            await _apiClient.RequestOtpAsync(identifier, default);
            // The identifier is kept for VerifyEnteredOtpAsync and for resends.
            _signedInPhone = identifier;
            OtpSubtitleText.Text = "کد ۶ رقمی ارسال‌شده به " + identifier + " را وارد کنید";
            OtpCodeBox.Text = string.Empty;
            OtpErrorText.Text = string.Empty;
            LoginErrorText.Text = string.Empty;
            _lastAction = "کد ورود ارسال شد";
            DiagnosticsLog.Info($"OTP requested through Callero API for phone:{identifier}.");
            if (showOtpOnSuccess)
            {
                ShowOtp();
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("OTP request failed.", ex);
            var message = GetFriendlyApiError(ex, "ارسال کد ورود ناموفق بود. شناسه را بررسی کنید و دوباره تلاش کنید.");
            if (showOtpOnSuccess)
            {
                LoginErrorText.Text = message;
            }
            else
            {
                OtpErrorText.Text = message;
            }
            _lastAction = "درخواست کد ورود ناموفق بود";
        }
        finally
        {
            _isAuthBusy = false;
            RefreshUi();
        }
    }

    private void OtpCodeChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isSyncingOtpText)
        {
            return;
        }

        // Only the first six digits are kept: typing "12a 34567" leaves "123456". Setting Text
        // raises TextChanged again, and _isSyncingOtpText makes that nested call return early. The
        // caret then moves to the end.
        var digits = new string(OtpCodeBox.Text.Where(char.IsDigit).Take(6).ToArray());
        if (!string.Equals(OtpCodeBox.Text, digits, StringComparison.Ordinal))
        {
            _isSyncingOtpText = true;
            OtpCodeBox.Text = digits;
            OtpCodeBox.CaretIndex = OtpCodeBox.Text.Length;
            _isSyncingOtpText = false;
        }

        OtpErrorText.Text = string.Empty;
        RefreshUi();
    }

    private async void VerifyOtpClick(object sender, RoutedEventArgs e) => await VerifyEnteredOtpAsync();

    private async Task VerifyEnteredOtpAsync()
    {
        if (_isAuthBusy)
        {
            return;
        }

        var code = OtpCodeBox.Text.Trim();
        // OtpCodeChanged already limits the box to digits, so a length of six means a complete
        // code.
        if (code.Length != 6)
        {
            OtpErrorText.Text = "کد ۶ رقمی را وارد کنید.";
            return;
        }

        _isAuthBusy = true;
        OtpErrorText.Text = string.Empty;
        _lastAction = "در حال تایید کد ورود";
        RefreshUi();
        try
        {
            var result = await _apiClient.VerifyOtpAsync(
                _signedInPhone,
                code,
                GetDeviceName(),
                _stableDeviceId,
                HardwareFingerprintCollector.Collect());
            // The session starts with no active package. The real status is filled in by
            // CheckCurrentSubscriptionAsync after the session has been saved.
            _authSession = new AuthSession(
                result.AccessToken,
                result.Identifier,
                "phone",
                DateTimeOffset.Now,
                HasActivePackage: false,
                "دسترسی Callero بررسی نشده");
            _signedInPhone = result.Identifier;
            _authSessionStore.Save(_authSession);
            _subscriptionStatus = SubscriptionStatus.Unchecked;
            DiagnosticsLog.Info($"OTP verified through Callero API for phone:{_signedInPhone}.");
            ShowShell("Dashboard");
            _lastAction = "وارد شدید. در حال بررسی اشتراک";
            await CheckCurrentSubscriptionAsync(showErrors: false);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("OTP verification failed.", ex);
            OtpErrorText.Text = GetFriendlyApiError(ex, "تایید کد ورود ناموفق بود. دوباره تلاش کنید.");
            _lastAction = "تایید کد ورود ناموفق بود";
        }
        finally
        {
            _isAuthBusy = false;
            RefreshUi();
        }
    }

    private void LogoutClick(object sender, RoutedEventArgs e)
    {
        DiagnosticsLog.Info("User logged out.");
        // The stored session is cleared as well as the in-memory one. The placeholder phone text
        // assigned here is what ResendOtpClick treats as no identifier.
        _authSessionStore.Clear();
        _authSession = null;
        _subscriptionStatus = SubscriptionStatus.Inactive;
        _signedInPhone = "وارد نشده‌اید";
        PhoneNumberBox.Text = string.Empty;
        OtpCodeBox.Text = string.Empty;
        ShowLogin();
        RefreshUi();
    }

    private async void SubscriptionActionClick(object sender, RoutedEventArgs e)
    {
        if (_authSession is null)
        {
            ShowLogin();
            return;
        }

        // Nothing happens while a check is running or when a package is already active.
        if (_isCheckingSubscription || _subscriptionStatus.HasActivePackage)
        {
            return;
        }

        // These two statuses open the purchase flow; any other status runs a fresh check that
        // shows its errors.
        if (_subscriptionStatus.Status is "subscription_required" or "inactive")
        {
            PurchaseSubscriptionClick(sender, e);
            return;
        }

        await CheckCurrentSubscriptionAsync(showErrors: true);
    }

    private async void ReloadRoutesClick(object sender, RoutedEventArgs e)
    {
        // The catalog is not reloaded while a connection is active or starting, or while locations
        // are loading; the UI is only refreshed.
        if (_connectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected ||
            _isLoadingLocations)
        {
            RefreshUi();
            return;
        }

        DiagnosticsLog.Info("User requested Callero route catalog refresh.");
        await LoadRemoteRouteCatalogAsync();
    }

    private void GameSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyGameFilter();

    private void ApplyGameFilter()
    {
        // A null search box counts as an empty query, which shows every app. Otherwise the match
        // is a case-insensitive substring search over name, path and discovery source.
        var query = GameSearchBox?.Text.Trim().ToLowerInvariant() ?? string.Empty;
        GameLibraryList.ItemsSource = string.IsNullOrEmpty(query)
            ? _apps
            : _apps.Where(app =>
                $"{app.Name} {app.Path} {app.DiscoverySource}".ToLowerInvariant().Contains(query)).ToList();
    }

    private async void RouteComboChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes made by code, and items that are not ServerLocation, are ignored.
        if (_isSyncingServerSelection ||
            sender is not System.Windows.Controls.ComboBox { SelectedItem: ServerLocation server })
        {
            return;
        }

        await HandleServerSelectionAsync(server);
    }

    private async Task HandleServerSelectionAsync(ServerLocation server)
    {
        // While a switch is in progress or a connection is starting, the combo reverts to the
        // current route instead of changing it.
        if (_isSwitchingServer)
        {
            SyncSelectedServerControls(_selectedServer);
            return;
        }

        if (_connectionStatus == ConnectionStatus.Connecting)
        {
            SyncSelectedServerControls(_selectedServer);
            return;
        }

        // A connected or recovered session has to go through the reconnecting switch rather than a
        // plain selection.
        if (_connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun)
        {
            await SwitchConnectedServerAsync(server);
            return;
        }

        SelectServer(server);
    }

    private async Task SwitchConnectedServerAsync(ServerLocation server)
    {
        if (IsSameServer(_selectedServer, server))
        {
            SyncSelectedServerControls(_selectedServer);
            return;
        }

        // A route without a configuration cannot be connected to, so the combo reverts and only a
        // notice is shown.
        if (!server.HasRouteConfig)
        {
            _lastAction = server.DisplayName + " به‌زودی فعال می‌شود";
            SyncSelectedServerControls(_selectedServer);
            RefreshUi();
            return;
        }

        // Cancel is the default button, and any result other than OK reverts the combo.
        var result = MessageBox.Show(
            this,
            "برای تغییر مسیر به " + server.DisplayName + " باید اتصال فعلی قطع و دوباره برقرار شود.\n\nاگر در حال بازی هستی، ارتباطت برای چند لحظه قطع می‌شود. ادامه می‌دهی؟",
            "تغییر مسیر",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel);
        if (result != MessageBoxResult.OK)
        {
            SyncSelectedServerControls(_selectedServer);
            RefreshUi();
            return;
        }

        _isSwitchingServer = true;
        _lastAction = "در حال تغییر مسیر به " + server.DisplayName;
        DiagnosticsLog.Info($"Switching connected route to {server.DisplayName}; publicId={server.PublicId}; id={server.Id}");
        RefreshUi();

        try
        {
            // Disconnect has to come first, because SelectServer does nothing while Connected or
            // Connecting. The finally block clears _isSwitchingServer even if either step throws.
            await DisconnectAsync();
            SelectServer(server);
            await ConnectSelectedServerAsync();
        }
        finally
        {
            _isSwitchingServer = false;
            RefreshUi();
        }
    }

    private async void CategoryComboChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isSyncingCategorySelection ||
            sender is not System.Windows.Controls.ComboBox { SelectedItem: CalleroCatalog category })
        {
            return;
        }

        // Category changes are blocked during a connection. The combo is reset to
        // _selectedCategory, and the sync flag suppresses the event that this reset raises.
        if (_connectionStatus is ConnectionStatus.Connected or ConnectionStatus.Connecting)
        {
            _isSyncingCategorySelection = true;
            try
            {
                CategoryCombo.SelectedItem = _selectedCategory;
            }
            finally
            {
                _isSyncingCategorySelection = false;
            }

            RefreshUi();
            return;
        }

        await LoadLocationsForCategoryAsync(category);
    }

    private void SelectServer(ServerLocation server)
    {
        // The selection cannot change while a connection is active or starting.
        if (_connectionStatus is ConnectionStatus.Connected or ConnectionStatus.Connecting)
        {
            RefreshUi();
            return;
        }

        _selectedServer = server;
        // The previous probe result belongs to the old route, so it is cleared.
        _lastRouteProbe = null;
        _lastAction = server.HasRouteConfig
            ? "مسیر انتخاب شد: " + server.DisplayName
            : server.DisplayName + " به‌زودی فعال می‌شود";
        DiagnosticsLog.Info($"{_lastAction}; hasRouteConfig={server.HasRouteConfig}; enabled={server.IsEnabled}");
        SyncSelectedServerControls(server);
        // A route with a configuration gets its profile written. Otherwise _configPath is cleared
        // so no config from another route is left behind.
        if (server.HasRouteConfig)
        {
            WriteStaticProfile(_lastAction);
        }
        else
        {
            _configPath = null;
        }
        RefreshUi();
    }

    private void SyncSelectedServerControls(ServerLocation server)
    {
        // The list selection is set only if the route is in _servers and is cleared otherwise,
        // while the combo always gets the route.
        var suggestedServer = _servers.Contains(server) ? server : null;
        var wasSyncing = _isSyncingServerSelection;
        _isSyncingServerSelection = true;
        try
        {
            SuggestedServersList.SelectedItem = suggestedServer;
            RouteCombo.SelectedItem = server;
        }
        finally
        {
            // The flag goes back to its earlier value rather than false, so a call made inside
            // another syncing scope keeps that scope's suppression.
            _isSyncingServerSelection = wasSyncing;
        }
    }
}
