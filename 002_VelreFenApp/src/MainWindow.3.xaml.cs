using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow
{
    private void StartRunningGameWatcher()
    {
        if (!_appSettings.RouteRunningGameProcesses)
        {
            DiagnosticsLog.Info("Running game process routing is disabled in settings.");
            return;
        }

        _runningGameWatcher.Start(_apps.Where(app => app.IsAllowed), _appSettings.RouteLauncherWithRunningGame);
    }

    private void StopRunningGameWatcher()
    {
        _runningGameWatcher.Stop();
        _relatedAppsRebuildTimer.Stop();
        _runningGameRelatedApps.Clear();
        _activeAllowedAppPaths = null;
    }

    private void OnRunningGameRelatedProcessesChanged(
        object? sender,
        RelatedProcessesChangedEventArgs e
    )
    {
        Dispatcher.InvokeAsync(() =>
        {
            // The handler runs later on the dispatcher, so an event raised before the watcher was
            // stopped or restarted can arrive stale; only the current generation is applied.
            if (e.Generation != _runningGameWatcher.Generation)
            {
                return;
            }

            // The related list is kept current even while disconnected, but only a connected
            // tunnel is rebuilt.
            _runningGameRelatedApps.Clear();
            _runningGameRelatedApps.AddRange(e.RelatedApps);
            if (_connectionStatus != ConnectionStatus.Connected)
            {
                return;
            }

            // Restarting the timer debounces: a burst of process changes gives one rebuild after
            // the interval, not one per event.
            _relatedAppsRebuildTimer.Stop();
            _relatedAppsRebuildTimer.Start();
        });
    }

    private async void OnRelatedAppsRebuildTick(object? sender, EventArgs e)
    {
        _relatedAppsRebuildTimer.Stop();
        // While a web command is running the rebuild is postponed by re-arming the timer rather
        // than dropped.
        if (_webCommandBusy)
        {
            _relatedAppsRebuildTimer.Start();
            return;
        }

        await RefreshTunnelAllowedAppsAsync();
    }

    private async System.Threading.Tasks.Task RefreshTunnelAllowedAppsAsync()
    {
        // A refresh already in progress makes later ticks return here, so two rebuilds never
        // overlap.
        if (_connectionStatus != ConnectionStatus.Connected || _isRefreshingAllowedApps)
        {
            return;
        }

        _isRefreshingAllowedApps = true;
        RefreshUi();
        try
        {
            var allowedApps = BuildConnectionAllowedApps();
            var destinations = _destinationPolicy?.ForApps(allowedApps);
            var allowedAppPaths = allowedApps.Select(app => app.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Skipped only when both the path set and every destination list match. If either
            // destination side is null it always rebuilds. The lists are compared in order, so the
            // same entries reordered still count as a change.
            if (_activeAllowedAppPaths?.SetEquals(allowedAppPaths) == true &&
                _activeDestinationRoutes != null &&
                destinations != null &&
                _activeDestinationRoutes.IpCidrs.SequenceEqual(destinations.IpCidrs) &&
                _activeDestinationRoutes.Domains.SequenceEqual(destinations.Domains) &&
                _activeDestinationRoutes.DomainSuffixes.SequenceEqual(destinations.DomainSuffixes))
            {
                DiagnosticsLog.Info("Allowed app refresh skipped because the routed executable paths are unchanged.");
                return;
            }

            DiagnosticsLog.Section("Allowed app refresh for running game");
            DiagnosticsLog.Info($"Rebuilding tunnel with allowed app count: {allowedApps.Count}");
            // Reuses the transport that won at connect time, fetching a fresh config rather than
            // the cached profile.
            var locationConfig = await EnsureLocationConfigAsync(
                _selectedServer,
                preferCachedProfile: false,
                transport: _activeTransport
            );
            _configPath = WriteRouteProfile(
                allowedApps,
                locationConfig,
                destinations
            );
            var runtimeRequest = new TunnelRequest(
                BuildSelectedGameProfile(),
                _selectedServer,
                allowedApps,
                NetworkLockCheck.IsChecked == true,
                _configPath,
                locationConfig.Profile,
                locationConfig.Protocol,
                locationConfig.ConfigId,
                destinations
            );
            _connectionStatus = await _tunnelController.ConnectAsync(runtimeRequest);
            // Active state is recorded only after ConnectAsync returns, so the skip check never
            // compares against a tunnel that failed to come up.
            _activeDestinationRoutes = destinations;
            _activeAllowedAppPaths = allowedAppPaths;
            _connectionStateStore.SaveActive(_selectedServer, allowedApps, NetworkLockCheck.IsChecked == true, _configPath,
                _activeAppPolicyRevision);
            DiagnosticsLog.Info("Allowed app refresh completed and the tunnel is connected again.");
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Allowed app refresh failed and the tunnel is no longer connected.", ex);
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _lastAction = "به‌روزرسانی مسیر بازی ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
            // Stopping the watcher also clears the active path set, so the next refresh after a
            // reconnect cannot be skipped.
            StopRunningGameWatcher();
        }
        finally
        {
            _isRefreshingAllowedApps = false;
            RefreshUi();
        }
    }

    private async Task<LocationConfigResult> ConnectUsingAvailableTransportsAsync(
        IReadOnlyCollection<TunnelApp> allowedApps,
        DestinationRoutes? destinations
    )
    {
        var attempts = RouteTransportAttemptPlan.Build(_selectedServer);
        // Different transports can resolve to the same config; each config key is tried at most
        // once.
        var triedConfigs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Exception? lastFailure = null;
        _connectingProtocolCount = attempts.Count;

        for (var index = 0; index < attempts.Count; index++)
        {
            var transport = attempts[index];
            var isLastAttempt = index == attempts.Count - 1;
            // A null transport stands for the server's own protocol.
            var label = transport?.DisplayName ??
                TunnelProtocol.DisplayName(_selectedServer.Protocol);
            _connectingProtocolNumber = index + 1;
            _lastAction = index > 0
                ? "پروتکل قبلی وصل نشد؛ " + ConnectingProtocolText()
                : ConnectingProtocolText();
            RefreshUi();

            try
            {
                var locationConfig = await EnsureLocationConfigAsync(
                    _selectedServer,
                    preferCachedProfile: false,
                    transport: transport
                );
                // A duplicate on the last attempt leaves the loop and reaches the throw below.
                if (!triedConfigs.Add(RouteTransportAttemptPlan.ConfigKey(locationConfig)))
                {
                    DiagnosticsLog.Info($"CONNECT_TRANSPORT_DUPLICATE_SKIPPED. transport={label}");
                    continue;
                }
                await SendTelemetryBestEffortAsync(
                    "config_received",
                    payload: BuildProtocolTelemetryPayload(locationConfig)
                );
                _configPath = WriteRouteProfile(
                    allowedApps,
                    locationConfig,
                    destinations
                );
                var runtimeRequest = new TunnelRequest(
                    BuildSelectedGameProfile(),
                    _selectedServer,
                    allowedApps,
                    NetworkLockCheck.IsChecked == true,
                    _configPath,
                    locationConfig.Profile,
                    locationConfig.Protocol,
                    locationConfig.ConfigId,
                    destinations
                );
                _connectionStatus = await _tunnelController.ConnectAsync(runtimeRequest);
                // Remembered so that running-game rebuilds use the same transport.
                _activeTransport = transport;
                _activeAllowedAppPaths = allowedApps.Select(app => app.Path)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (index > 0)
                {
                    DiagnosticsLog.Info($"CONNECT_TRANSPORT_FALLBACK_SUCCEEDED. transport={label}");
                }
                return locationConfig;
            }
            catch (Exception ex) when (
                isLastAttempt == false &&
                RouteTransportAttemptPlan.ShouldTryNext(ex)
            )
            {
                lastFailure = ex;
                DiagnosticsLog.Warn($"CONNECT_TRANSPORT_FAILED. transport={label}; reason={ex.Message}");
            }
        }

        // Reached only when the plan is empty or the remaining attempts were duplicates; then the
        // last swallowed failure is rethrown, if any.
        throw lastFailure ?? new InvalidOperationException("No transport was available for this route.");
    }

    private string WriteRouteProfile(
        IReadOnlyCollection<TunnelApp> allowedApps,
        LocationConfigResult locationConfig,
        DestinationRoutes? destinations
    )
    {
        // Any protocol that does not normalize to "singbox" is written as a WireGuard profile.
        if (TunnelProtocol.Normalize(locationConfig.Protocol) != "singbox")
        {
            return StaticWireGuardConfig.WriteEffectiveConfig(
                allowedApps,
                _selectedServer,
                locationConfig,
                qosRuleIdentifier: null,
                includeProcessMappings: destinations is not { IsEmpty: false }
            );
        }

        return SingBoxConfig.WriteEffectiveConfig(
            allowedApps,
            locationConfig,
            SingBoxConfig.PickFreePort(),
            qosRuleIdentifier: null,
            destinations
        );
    }

    private GameProfile BuildSelectedGameProfile()
    {
        // Prefers the first selected game, then any game, then a placeholder profile when the list
        // is empty.
        var selectedApp = _apps.FirstOrDefault(app => app.IsAllowed) ?? _apps.FirstOrDefault();
        if (selectedApp == null)
        {
            return new GameProfile(
                "no-games",
                "هیچ بازی‌ای انتخاب نشده",
                "بازی شناسایی‌شده",
                _selectedServer.Region,
                "#3B82F6",
                "--",
                "--",
                "--",
                string.Empty
            );
        }

        return new GameProfile(
            selectedApp.Id,
            selectedApp.Name,
            selectedApp.DiscoverySource ?? "بازی شناسایی‌شده",
            _selectedServer.Region,
            "#3B82F6",
            _selectedServer.PingLabel,
            _selectedServer.HealthLabel,
            "--",
            selectedApp.Path
        );
    }

    private void WriteStaticProfile(string lastAction)
    {
        if (!_selectedServer.HasRouteConfig)
        {
            _configPath = null;
            _lastAction = $"{_selectedServer.DisplayName} هنوز مسیر ندارد";
            DiagnosticsLog.Warn(_lastAction);
            return;
        }

        try
        {
            var locationConfig = ResolveCachedLocationConfig(_selectedServer);
            // A server with a PublicId has no usable profile until its protected config is cached,
            // so nothing is written yet.
            if (locationConfig == null && !string.IsNullOrWhiteSpace(_selectedServer.PublicId))
            {
                _configPath = null;
                _lastAction = lastAction;
                DiagnosticsLog.Info($"WireSock profile write deferred until protected config is fetched for {_selectedServer.DisplayName}.");
                return;
            }

            // Sing-box profiles need the port and destinations chosen at connect time.
            if (locationConfig != null &&
                TunnelProtocol.Normalize(locationConfig.Protocol) == "singbox")
            {
                _configPath = null;
                _lastAction = lastAction;
                DiagnosticsLog.Info($"Profile write deferred to connect time for the sing-box route on {_selectedServer.DisplayName}.");
                return;
            }

            _configPath = locationConfig == null
                ? StaticWireGuardConfig.WriteEffectiveConfig(_apps, _selectedServer)
                : StaticWireGuardConfig.WriteEffectiveConfig(_apps, _selectedServer, locationConfig);
            _lastAction = lastAction;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Writing static WireSock profile failed.", ex);
            _configPath = null;
            _lastAction = "نوشتن پروفایل ثابت ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
        }
    }

    private LocationConfigResult? ResolveCachedLocationConfig(ServerLocation server)
    {
        // Servers with a PublicId come only from the cache. Servers without one get a default free
        // profile built from their endpoint.
        if (!string.IsNullOrWhiteSpace(server.PublicId) &&
            _locationConfigCache.TryGetValue(server.PublicId, out var cachedConfig))
        {
            return cachedConfig;
        }

        if (!string.IsNullOrWhiteSpace(server.PublicId))
        {
            return null;
        }

        var profile = WireGuardProfile.DefaultFree(server.Endpoint);
        return new LocationConfigResult(
            profile.ToConfigText(Array.Empty<TunnelApp>()),
            profile,
            server.Protocol
        );
    }

    private void NavClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string view)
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

    private void ShowShell(string view)
    {
        LoginView.Visibility = Visibility.Collapsed;
        OtpView.Visibility = Visibility.Collapsed;
        ShellView.Visibility = Visibility.Visible;
        DashboardView.Visibility = view == "Dashboard" ? Visibility.Visible : Visibility.Collapsed;
        ProfileView.Visibility = view == "Profile" ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = view == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        DashboardNav.Background = view == "Dashboard" ? _activeNavBrush : _transparentBrush;
        ProfileNav.Background = view == "Profile" ? _activeNavBrush : _transparentBrush;
        SettingsNav.Background = view == "Settings" ? _activeNavBrush : _transparentBrush;
        MainTitleText.Text = view switch
        {
            "Profile" => "پروفایل",
            "Settings" => "تنظیمات",
            _ => "مدیریت اتصال"
        };
        RefreshUi();
    }

    private void PhoneNumberChanged(object sender, TextChangedEventArgs e)
    {
        RefreshUi();
    }

    private async void SendOtpClick(object sender, RoutedEventArgs e)
    {
        var input = PhoneNumberBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(input) || _isAuthBusy)
        {
            return;
        }

        LoginErrorText.Text = string.Empty;
        await RequestOtpAsync(input, showOtpOnSuccess: true);
    }

    private void BackToLoginClick(object sender, RoutedEventArgs e)
    {
        ShowLogin();
    }

    private async void ResendOtpClick(object sender, RoutedEventArgs e)
    {
        // Resending needs a phone from an earlier successful request; the text set on logout
        // counts as none.
        if (_isAuthBusy || string.IsNullOrWhiteSpace(_signedInPhone) || _signedInPhone == "وارد نشده‌اید")
        {
            return;
        }

        await RequestOtpAsync(_signedInPhone, showOtpOnSuccess: false);
    }

    private async System.Threading.Tasks.Task RequestOtpAsync(string identifier, bool showOtpOnSuccess)
    {
        _isAuthBusy = true;
        _lastAction = "در حال درخواست کد ورود";
        RefreshUi();

        try
        {
            await _apiClient.RequestOtpAsync(identifier);
            // Stored only after the request succeeds; verification sends this identifier.
            _signedInPhone = identifier;
            OtpSubtitleText.Text = $"کد ۶ رقمی ارسال‌شده به {identifier} را وارد کنید";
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
            var friendly = GetFriendlyApiError(ex, "ارسال کد ورود ناموفق بود. شناسه را بررسی کنید و دوباره تلاش کنید.");
            // The caller decides where the error shows: the login view for a first send, the code
            // view for a resend.
            if (showOtpOnSuccess)
            {
                LoginErrorText.Text = friendly;
            }
            else
            {
                OtpErrorText.Text = friendly;
            }
            _lastAction = "درخواست کد ورود ناموفق بود";
        }
        finally
        {
            _isAuthBusy = false;
            RefreshUi();
        }
    }

    private void OtpCodeChanged(object sender, TextChangedEventArgs e)
    {
        // Writing Text below raises this event again; the flag stops that nested call.
        if (_isSyncingOtpText)
        {
            return;
        }

        // Keeps digits only and at most six, e.g. "12-34 5678" becomes "123456". char.IsDigit also
        // accepts non-ASCII decimal digits.
        var normalized = new string(OtpCodeBox.Text.Where(char.IsDigit).Take(6).ToArray());
        if (!string.Equals(OtpCodeBox.Text, normalized, StringComparison.Ordinal))
        {
            _isSyncingOtpText = true;
            OtpCodeBox.Text = normalized;
            // Moves the caret to the end, since replacing Text would otherwise leave it at the
            // start.
            OtpCodeBox.CaretIndex = OtpCodeBox.Text.Length;
            _isSyncingOtpText = false;
        }

        OtpErrorText.Text = string.Empty;
        RefreshUi();
    }

    private async void VerifyOtpClick(object sender, RoutedEventArgs e)
    {
        await VerifyEnteredOtpAsync();
    }

    private async System.Threading.Tasks.Task VerifyEnteredOtpAsync()
    {
        if (_isAuthBusy)
        {
            return;
        }

        var code = OtpCodeBox.Text.Trim();
        // Short codes are rejected locally without calling the API.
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
            var result = await _apiClient.VerifyOtpAsync(_signedInPhone, code, GetDeviceName(), _stableDeviceId, HardwareFingerprintCollector.Collect());
            // The session starts inactive; the subscription check below decides access.
            _authSession = new AuthSession(
                result.AccessToken,
                result.Identifier,
                "phone",
                DateTimeOffset.Now,
                IsActive: false,
                "دسترسی Callero بررسی نشده"
            );
            _signedInPhone = result.Identifier;
            _authSessionStore.Save(_authSession);
            _subscriptionStatus = SubscriptionStatus.Unchecked;
            DiagnosticsLog.Info($"OTP verified through Callero API for phone:{_signedInPhone}.");
            ShowShell("Dashboard");
            _lastAction = "وارد شدید. در حال بررسی اشتراک";
            await CheckCurrentSubscriptionAsync(showValidationMessage: false);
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
        if (_authSession == null)
        {
            ShowLogin();
            return;
        }

        // Nothing to do while a check is running or a package is already active.
        if (_isCheckingSubscription || _subscriptionStatus.HasActivePackage)
        {
            return;
        }

        // These statuses lead to purchase instead of another check.
        if (_subscriptionStatus.Status is "subscription_required" or "inactive")
        {
            PurchaseSubscriptionClick(sender, e);
            return;
        }

        await CheckCurrentSubscriptionAsync(showValidationMessage: true);
    }

    private void AllowedAppChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised during view setup or while the web view applies a selection, so
        // those are not saved or written again.
        if (!_isViewReady || _webApplyingSelection) return;

        var allowedCount = _apps.Count(app => app.IsAllowed);
        _gameSelectionStore.Save(_apps);
        WriteStaticProfile($"{FaNumber(allowedCount)} بازی برای مسیر انتخاب شد");
        DiagnosticsLog.Info($"Allowed game selection changed. Count={allowedCount}");
        RefreshUi();
    }

    private void RefreshDetectedGamesClick(object sender, RoutedEventArgs e)
    {
        // Not awaited; the local scan below runs without waiting for the policy refresh.
        _ = RefreshAppPolicyAsync();
        DiagnosticsLog.Info("User requested detected game scan refresh.");
        LoadDetectedGames();
        WriteStaticProfile("اسکن بازی‌های شناسایی‌شده به‌روزرسانی شد");
        RefreshUi();
    }

    private async void ReloadRoutesClick(object sender, RoutedEventArgs e)
    {
        // The catalog is not reloaded while a tunnel is up or coming up, or while a load is
        // already running.
        if (_connectionStatus is ConnectionStatus.Connected or ConnectionStatus.Connecting || _isLoadingLocations)
        {
            RefreshUi();
            return;
        }

        DiagnosticsLog.Info("User requested Callero route catalog refresh.");
        await LoadRemoteRouteCatalogAsync(showFailure: false);
    }

    private void AddGameClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "افزودن فایل اجرایی بازی",
            Filter = "فایل اجرایی بازی (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        if (dialog.ShowDialog(this) != true)
        {
            DiagnosticsLog.Info("Manual game add canceled.");
            return;
        }

        var addedCount = 0;
        var selectedCount = 0;
        var rejected = new List<string>();
        foreach (var filePath in dialog.FileNames)
        {
            DiagnosticsLog.Info($"Manual game add requested: {filePath}");
            if (!InstalledAppScanner.TryCreateManualGame(filePath, out var newGame, out var failureReason) || newGame == null)
            {
                rejected.Add($"{Path.GetFileName(filePath)}: {failureReason}");
                DiagnosticsLog.Warn($"Manual game add rejected: {filePath}; {failureReason}");
                continue;
            }
            // Manually adding a hidden path unhides it.
            if (_hiddenAppPaths.Remove(newGame.Path))
            {
                _hiddenAppsStore.Save(_hiddenAppPaths);
            }

            // Paths match case-insensitively; an existing entry is only selected, never
            // duplicated.
            var existing = _apps.FirstOrDefault(app => string.Equals(app.Path, newGame.Path, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.IsAllowed = true;
                selectedCount++;
                DiagnosticsLog.Info($"Manual game already existed and was selected: {existing.Name}; {existing.Path}");
                continue;
            }
            newGame.IsAllowed = true;
            _apps.Add(newGame);
            addedCount++;
        }

        if (addedCount > 0 || selectedCount > 0)
        {
            // Clearing the search makes the full list the right source before the filter
            // reapplies.
            GameSearchBox.Text = string.Empty;
            GameLibraryList.ItemsSource = _apps;
            _lastAction = $"{FaNumber(addedCount)} بازی افزوده شد و {FaNumber(selectedCount)} بازی موجود انتخاب شد";
            _gameSelectionStore.Save(_apps);
            WriteStaticProfile(_lastAction);
        }
        else
        {
            _lastAction = "هیچ بازی‌ای افزوده نشد";
        }

        ApplyGameFilter();
        RefreshUi();
        if (rejected.Count > 0)
        {
            // Lists at most eight rejections, e.g. 11 rejected shows 8 lines and "3 more".
            var detail = "برخی فایل‌ها افزوده نشدند:\n\n" + string.Join("\n", rejected.Take(8));
            if (rejected.Count > 8)
            {
                detail += $"\n...و {FaNumber(rejected.Count - 8)} مورد دیگر.";
            }
            MessageBox.Show(this, detail, "افزودن بازی", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (addedCount > 0 || selectedCount > 0)
        {
            MessageBox.Show(this, _lastAction, "افزودن بازی", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void GameSearchChanged(object sender, TextChangedEventArgs e)
    {
        ApplyGameFilter();
    }

    private void ApplyGameFilter()
    {
        // Tolerates a null search box; the match is case-insensitive over name, path and discovery
        // source.
        var query = GameSearchBox?.Text.Trim().ToLowerInvariant() ?? string.Empty;
        GameLibraryList.ItemsSource = string.IsNullOrEmpty(query)
            ? _apps
            : _apps.Where(app => $"{app.Name} {app.Path} {app.DiscoverySource}".ToLowerInvariant().Contains(query)).ToList();
    }

    private async void ServerSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while the list is synced in code.
        if (_isSyncingServerSelection || sender is not ListBox listBox || listBox.SelectedItem is not ServerLocation server)
        {
            return;
        }

        await HandleServerSelectionAsync(server);
    }
}
