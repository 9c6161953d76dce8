using System.Windows;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow
{
    private async Task ConnectSelectedServerCoreAsync()
    {
        // The update check can block the connect; a false result ends it before any subscription
        // or route work begins.
        if (!await CheckForAppUpdateAsync("pre-connect"))
        {
            return;
        }

        if (!await EnsureActivePackageBeforeConnectAsync())
        {
            return;
        }

        if (!_selectedServer.HasRouteConfig)
        {
            _lastAction = "این مسیر هنوز آماده نیست";
            DiagnosticsLog.Warn(_lastAction);
            RefreshUi();
            return;
        }

        // Only apps the user selected count here; hidden related executables are added later and
        // cannot meet this requirement alone.
        var selectedGameApps = _apps.Where(app => app.IsAllowed && !StaticWireGuardConfig.IsCalleroExecutable(app.Path)).ToList();
        if (selectedGameApps.Count == 0)
        {
            _lastAction = "پیش از اتصال حداقل یک بازی یا لانچر شناسایی\u200Cشده را انتخاب کنید";
            DiagnosticsLog.Warn("Connect blocked because no detected games or launchers are selected.");
            RefreshUi();
            return;
        }

        DiagnosticsLog.Info("User clicked connect.");
        _connectionStatus = ConnectionStatus.Connecting;
        _connectingProtocolNumber = 0;
        _connectingProtocolCount = 0;
        _lastAction = "در حال تست پینگ مسیر پیش از اتصال";
        await SendTelemetryBestEffortAsync("connect_requested");
        RefreshUi();
        try
        {
            // The probe runs before the UI shows the route as starting, so ping test results are
            // in place before any tunnel attempt.
            await ProbeSelectedServerAsync("Pre-connect route probe");
            _lastAction = "در حال شروع مسیر";
            RefreshUi();
            var allowedApps = BuildConnectionAllowedApps();

            DiagnosticsLog.Info($"UI selected game count including hidden health checks: {allowedApps.Count}");
            var locationConfig = await ConnectUsingAvailableTransportsAsync(allowedApps);

            // Saved only after a transport connected, so a restart can recover the running session
            // with the same apps and config path.
            _connectedAt = DateTimeOffset.Now;
            _connectionRecoveredFromPreviousRun = false;
            _connectionStateStore.SaveActive(_selectedServer, allowedApps, NetworkLockCheck.IsChecked == true, _configPath, _activeAppPolicyRevision);
            _lastAction = "مسیر بازی\u200Cها متصل شد";
            DiagnosticsLog.Info("Connect workflow completed successfully.");
            StartRunningGameWatcher();
            await SendTelemetryBestEffortAsync("connection_started", payload: BuildProtocolTelemetryPayload(locationConfig));
        }
        catch (OperationCanceledException)
        {
            DiagnosticsLog.Warn("Connect operation was canceled.");
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _lastAction = "اتصال لغو شد";
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Connect failed.", exception);
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _activeTransport = null;
            // A TimeoutException is treated as every protocol failing to reach the internet; other
            // errors use the friendly API message.
            _lastAction = exception is TimeoutException
                ? "هیچ\u200Cیک از پروتکل\u200Cهای این مسیر به اینترنت نرسید. مسیر دیگری را امتحان کنید."
                : GetFriendlyApiError(exception, "اتصال ناموفق بود. جزئیات در گزارش\u200Cها ذخیره شد.");
            RefreshUi();
            MessageBox.Show(this, _lastAction, "اتصال ناموفق", MessageBoxButton.OK, MessageBoxImage.Warning);
            await SendTelemetryBestEffortAsync("connection_failed", payload: new Dictionary<string, object?> { ["reason"] = exception.Message });
        }
        RefreshUi();
    }

    private async Task DisconnectAsync()
    {
        var disconnected = false;
        try
        {
            DiagnosticsLog.Info("User clicked disconnect.");
            // The watcher is stopped first so a process event cannot trigger a rebuild while the
            // tunnel is being torn down.
            StopRunningGameWatcher();
            await _tunnelController.DisconnectAsync();
            if (_connectionRecoveredFromPreviousRun)
            {
                // The process was handed to us from a previous run; ensure no orphan survives.
                await _tunnelController.StopExistingAsync();
            }

            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _activeTransport = null;
            _connectionRecoveredFromPreviousRun = false;
            _connectionStateStore.Clear("user disconnect");
            // Set only after the full disconnect has succeeded; a pending app policy is then
            // applied once the UI is refreshed.
            disconnected = true;
            _lastAction = "قطع شد";
            await SendTelemetryBestEffortAsync("connection_stopped");
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Disconnect failed.", exception);
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _lastAction = "قطع اتصال ناموفق بود. جزئیات در گزارش\u200Cها ذخیره شد.";
        }
        finally
        {
            RefreshUi();
        }

        if (disconnected)
        {
            await ApplyPendingAppPolicyAsync(false);
        }
    }

    private async Task<bool> EnsureActivePackageBeforeConnectAsync()
    {
        if (_authSession is null)
        {
            _lastAction = "برای اتصال ابتدا وارد شوید";
            DiagnosticsLog.Warn("Connect blocked because the user is not signed in.");
            ShowLogin();
            RefreshUi();
            return false;
        }

        // A cached active status skips the network check; only an inactive cache asks the server
        // again, without showing errors.
        var subscriptionStatus = _subscriptionStatus.HasActivePackage
            ? _subscriptionStatus
            : await CheckCurrentSubscriptionAsync(showErrors: false);
        if (subscriptionStatus.HasActivePackage)
        {
            return true;
        }

        // The server's error text is shown only for an unknown status that carries one; otherwise
        // the generic subscription message is shown.
        var message = subscriptionStatus.Status == "unknown" && !string.IsNullOrWhiteSpace(subscriptionStatus.ErrorMessage)
            ? subscriptionStatus.ErrorMessage!
            : "برای اتصال باید اشتراک فعال Callero داشته باشید.";
        _lastAction = "برای اتصال اشتراک فعال لازم است";
        DiagnosticsLog.Warn($"Connect blocked because no active subscription was found. status={subscriptionStatus.Status}; message={message}");
        RefreshUi();
        MessageBox.Show(this, message, "اشتراک فعال نیست", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private async Task<LocationConfigResult> EnsureLocationConfigAsync(ServerLocation server, bool showErrors, RouteTransport? transport = null)
    {
        // A server without a PublicId needs no sign-in and no fetch; a default profile is built
        // from its endpoint and is not cached.
        if (string.IsNullOrWhiteSpace(server.PublicId))
        {
            var fallback = WireGuardProfile.DefaultFree(server.Endpoint);
            return new LocationConfigResult(fallback.ToConfigText([]), fallback, server.Protocol);
        }

        // Each transport gets its own cache slot, e.g. PublicId "abc" with transport key "t"
        // becomes "abc|t", so fallback configs never overwrite the default one.
        var cacheKey = BuildLocationConfigCacheKey(server, transport);
        if (_locationConfigCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        if (_authSession is null)
        {
            throw new InvalidOperationException("برای استفاده از این مسیر ابتدا وارد شوید.");
        }

        _lastAction = "در حال آماده\u200Cسازی " + server.DisplayName;
        RefreshUi();

        try
        {
            var configResult = await _apiClient.GetServerConfigAsync(server.PublicId, _authSession.AccessToken, transport);
            _locationConfigCache[cacheKey] = configResult;
            // Only the default-transport fetch rewrites the server's endpoint and protocol;
            // fallback transports leave the listed server unchanged.
            if (transport is null)
            {
                UpdateServerAfterConfigFetch(server, configResult);
            }

            // A successful protected fetch counts as proof of access, so the session is marked
            // active even if the subscription check had not confirmed it.
            MarkCalleroAccessVerified();
            DiagnosticsLog.Info(
                $"Loaded protected Callero config. location={server.DisplayName}; publicId={server.PublicId}; " +
                $"protocol={configResult.Protocol}; configId={configResult.ConfigId ?? "<empty>"}; " +
                $"endpoint={configResult.Profile?.PeerEndpoint ?? server.Endpoint}");
            return configResult;
        }
        catch (CalleroApiException apiEx)
        {
            ApplyRouteConfigApiFailure(apiEx);
            DiagnosticsLog.Error($"Loading Callero config failed for {server.DisplayName}.", apiEx);

            if (showErrors)
            {
                MessageBox.Show(this, GetFriendlyApiError(apiEx, "آماده\u200Cسازی مسیر انتخاب\u200Cشده ناموفق بود."), "مسیر", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The exception is rethrown after logging so the transport loop can decide whether to
            // try the next protocol.
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error($"Loading Callero config failed for {server.DisplayName}.", exception);
            if (showErrors)
            {
                MessageBox.Show(this, GetFriendlyApiError(exception, "آماده\u200Cسازی مسیر انتخاب\u200Cشده ناموفق بود."), "مسیر", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            throw;
        }
    }

    private static string BuildLocationConfigCacheKey(ServerLocation server, RouteTransport? transport)
    {
        return transport is null ? server.PublicId! : server.PublicId + "|" + transport.CacheKey;
    }

    private void MarkCalleroAccessVerified()
    {
        var status = _subscriptionStatus.HasActivePackage
            ? _subscriptionStatus
            : new SubscriptionStatus(
                HasActivePackage: true,
                DisplayText: "دسترسی Callero تایید شد",
                Status: "verified_by_config",
                ExpiresAt: null,
                CheckedAt: DateTimeOffset.Now);
        _subscriptionStatus = status;
        SaveCurrentSession(status);
    }

    private void ApplyRouteConfigApiFailure(CalleroApiException exception)
    {
        // Unauthorized clears the stored session entirely, so later connects stop at the sign-in
        // check instead of retrying with a dead token.
        if (exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            DiagnosticsLog.Warn("Protected Callero config returned unauthorized; clearing stored session.");
            _authSessionStore.Clear();
            _authSession = null;
            _subscriptionStatus = SubscriptionStatus.Inactive;
            _signedInPhone = "وارد نشده\u200Cاید";
            ShowLogin();
            return;
        }

        if (RouteTransportAttemptPlan.IsSubscriptionFailure(exception))
        {
            _subscriptionStatus = new SubscriptionStatus(
                HasActivePackage: false,
                DisplayText: "بسته Callero لازم است",
                Status: "subscription_required",
                ExpiresAt: null,
                CheckedAt: DateTimeOffset.Now,
                ErrorMessage: GetFriendlyApiError(exception, "حساب شما بسته فعال Callero ندارد."));
            SaveCurrentSession(_subscriptionStatus);
            return;
        }

        if (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            _lastAction = "مسیر انتخاب\u200Cشده منتشر نشده است";
        }
    }

    private void UpdateServerAfterConfigFetch(ServerLocation server, LocationConfigResult configResult)
    {
        var updated = server with
        {
            Endpoint = configResult.Profile?.PeerEndpoint ?? server.Endpoint,
            HealthLabel = "مسیر آماده شد",
            Protocol = configResult.Protocol
        };
        // The record may already have been replaced by an earlier update, so reference lookup can
        // fail; the fallback matches by PublicId ignoring case.
        var index = _servers.IndexOf(server);
        if (index < 0)
        {
            index = _servers.Select((value, itemIndex) => new { value, itemIndex })
                .FirstOrDefault(item => string.Equals(item.value.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase))?.itemIndex ?? -1;
        }
        // Held while the selection controls are reassigned, in the same try/finally, and always
        // cleared afterwards.
        _isSyncingServerSelection = true;
        try
        {
            if (index >= 0)
            {
                _servers[index] = updated;
                RefreshSuggestedServers();
            }

            if (string.Equals(_selectedServer.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase) ||
                _selectedServer.Id == server.Id)
            {
                _selectedServer = updated;
                // The suggested list gets the updated item only when the server list holds it;
                // otherwise its selection is cleared.
                SuggestedServersList.SelectedItem = _servers.Contains(updated) ? updated : null;
                RouteCombo.SelectedItem = updated;
            }
        }
        finally
        {
            _isSyncingServerSelection = false;
        }
    }

    private IReadOnlyCollection<TunnelApp> BuildConnectionAllowedApps()
    {
        // Copies are used so that marking related executables allowed never changes the user's own
        // app entries.
        var expandedApps = _apps.Where(app => app.IsAllowed)
            .Select(CloneAllowedApp)
            .ToList();

        foreach (var relatedApp in InstalledAppScanner.ExpandRelatedGameExecutables(expandedApps))
        {
            // Paths compare without case, matching Windows file paths, so the same executable is
            // never routed twice.
            if (expandedApps.All(app => !string.Equals(app.Path, relatedApp.Path, StringComparison.OrdinalIgnoreCase)))
            {
                expandedApps.Add(relatedApp);
                DiagnosticsLog.Info($"Added hidden related game executable: {relatedApp.Name}; {relatedApp.Path}");
            }
        }

        foreach (var runningApp in _runningGameRelatedApps)
        {
            if (expandedApps.All(app => !string.Equals(app.Path, runningApp.Path, StringComparison.OrdinalIgnoreCase)))
            {
                expandedApps.Add(runningApp);
                DiagnosticsLog.Info($"Added running game related executable: {runningApp.Name}; {runningApp.Path}");
            }
        }

        // Runs after both expansions because related or running executables may include Callero
        // itself; its API traffic has to stay off the tunnel.
        var removed = expandedApps.RemoveAll(app => StaticWireGuardConfig.IsCalleroExecutable(app.Path));
        if (removed > 0)
        {
            DiagnosticsLog.Warn("Removed Callero.exe from selected tunnel apps; API traffic stays direct.");
        }

        return expandedApps;
    }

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

    private void OnRunningGameRelatedProcessesChanged(object? sender, RelatedProcessesChangedEventArgs e)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // Events from an earlier watcher generation are dropped, so a stopped or restarted
            // watcher cannot replace the current related-app list.
            if (e.Generation != _runningGameWatcher.Generation)
            {
                return;
            }

            _runningGameRelatedApps.Clear();
            _runningGameRelatedApps.AddRange(e.RelatedApps);
            // The list is still updated while not connected, so the next connect picks up running
            // related games; only the tunnel rebuild is skipped.
            if (_connectionStatus != ConnectionStatus.Connected)
            {
                return;
            }

            // Restarting the timer debounces bursts of process events into a single rebuild.
            _relatedAppsRebuildTimer.Stop();
            _relatedAppsRebuildTimer.Start();
        });
    }

    private async void OnRelatedAppsRebuildTick(object? sender, EventArgs e)
    {
        _relatedAppsRebuildTimer.Stop();
        // A web command in progress pushes the rebuild back by one more timer interval instead of
        // running both at once.
        if (_webCommandBusy)
        {
            _relatedAppsRebuildTimer.Start();
            return;
        }

        await RefreshTunnelAllowedAppsAsync();
    }

    private async Task RefreshTunnelAllowedAppsAsync()
    {
        if (_connectionStatus != ConnectionStatus.Connected)
        {
            return;
        }

        // Guards against a second tick starting a rebuild while the previous one is still awaiting
        // the tunnel.
        if (_isRefreshingAllowedApps)
        {
            return;
        }
        _isRefreshingAllowedApps = true;
        RefreshUi();

        try
        {
            var allowedApps = BuildConnectionAllowedApps();
            var allowedAppPaths = allowedApps.Select(app => app.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A rebuild that would route the same path set, ignoring case, is skipped to avoid
            // dropping and reconnecting the tunnel for nothing.
            if (_activeAllowedAppPaths?.SetEquals(allowedAppPaths) == true)
            {
                DiagnosticsLog.Info("Allowed app refresh skipped because the routed executable paths are unchanged.");
                return;
            }

            DiagnosticsLog.Section("Allowed app refresh for running game");
            DiagnosticsLog.Info($"Rebuilding tunnel with allowed app count: {allowedApps.Count}");
            var locationConfig = await EnsureLocationConfigAsync(_selectedServer, showErrors: false, transport: _activeTransport);
            _configPath = WriteRouteProfile(allowedApps, locationConfig);
            var request = new TunnelRequest(
                BuildSelectedGameProfile(),
                _selectedServer,
                allowedApps,
                NetworkLockCheck.IsChecked == true,
                _configPath,
                locationConfig.Profile,
                locationConfig.Protocol,
                locationConfig.ConfigId);
            _connectionStatus = await _tunnelController.ConnectAsync(request);
            // Recorded only after a successful reconnect, so a failed rebuild is retried with the
            // new set next time.
            _activeAllowedAppPaths = allowedAppPaths;
            _connectionStateStore.SaveActive(_selectedServer, allowedApps, NetworkLockCheck.IsChecked == true, _configPath, _activeAppPolicyRevision);
            DiagnosticsLog.Info("Allowed app refresh completed and the tunnel is connected again.");
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Allowed app refresh failed and the tunnel is no longer connected.", exception);
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _lastAction = "به\u200Cروزرسانی مسیر بازی ناموفق بود. جزئیات در گزارش\u200Cها ذخیره شد.";
            // A failed rebuild leaves no tunnel, so the watcher is stopped too; it is restarted
            // only by a later successful connect.
            StopRunningGameWatcher();
        }
        finally
        {
            _isRefreshingAllowedApps = false;
            RefreshUi();
        }
    }

    private async Task<LocationConfigResult> ConnectUsingAvailableTransportsAsync(IReadOnlyCollection<TunnelApp> allowedApps)
    {
        // Attempts may contain null, meaning the server's own default protocol; null also selects
        // the plain PublicId cache key and lets the fetch update the server entry.
        var attempts = RouteTransportAttemptPlan.Build(_selectedServer);
        var triedConfigs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Exception? lastFailure = null;
        _connectingProtocolCount = attempts.Count;
        for (var index = 0; index < attempts.Count; index++)
        {
            var transport = attempts[index];
            var isLastAttempt = index == attempts.Count - 1;
            var label = transport?.DisplayName ?? TunnelProtocol.DisplayName(_selectedServer.Protocol);
            // One-based for display, e.g. the second of three attempts shows as 2 of 3.
            _connectingProtocolNumber = index + 1;
            _lastAction = index > 0 ? "پروتکل قبلی وصل نشد؛ " + ConnectingProtocolText() : ConnectingProtocolText();
            RefreshUi();

            try
            {
                var locationConfig = await EnsureLocationConfigAsync(_selectedServer, showErrors: false, transport: transport);
                // Two transports can resolve to the same config; the key dedupes them so an
                // identical profile is not tried twice, and a skipped duplicate does not count as
                // a failure.
                if (!triedConfigs.Add(RouteTransportAttemptPlan.ConfigKey(locationConfig)))
                {
                    DiagnosticsLog.Info("CONNECT_TRANSPORT_DUPLICATE_SKIPPED. transport=" + label);
                    continue;
                }

                await SendTelemetryBestEffortAsync("config_received", payload: BuildProtocolTelemetryPayload(locationConfig));
                _configPath = WriteRouteProfile(allowedApps, locationConfig);
                var request = new TunnelRequest(
                    BuildSelectedGameProfile(),
                    _selectedServer,
                    allowedApps,
                    NetworkLockCheck.IsChecked == true,
                    _configPath,
                    locationConfig.Profile,
                    locationConfig.Protocol,
                    locationConfig.ConfigId);
                _connectionStatus = await _tunnelController.ConnectAsync(request);
                // Stored only after ConnectAsync returns, so a later allowed-app rebuild fetches
                // the config for the transport that actually connected.
                _activeTransport = transport;
                _activeAllowedAppPaths = allowedApps.Select(app => app.Path)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (index > 0)
                {
                    DiagnosticsLog.Info("CONNECT_TRANSPORT_FALLBACK_SUCCEEDED. transport=" + label);
                }
                return locationConfig;
            }
            catch (Exception exception) when (!isLastAttempt && RouteTransportAttemptPlan.ShouldTryNext(exception))
            {
                lastFailure = exception;
                DiagnosticsLog.Warn("CONNECT_TRANSPORT_FAILED. transport=" + label + "; reason=" + exception.Message);
            }
        }

        // Reached only when every attempt was skipped or caught; lastFailure is null when all
        // configs were duplicates or the plan was empty, so a generic error is thrown instead.
        throw lastFailure ?? new InvalidOperationException("No transport was available for this route.");
    }
    private string WriteRouteProfile(IReadOnlyCollection<TunnelApp> allowedApps, LocationConfigResult locationConfig)
    {
        // Any protocol that does not normalize to singbox is written as a WireGuard profile.
        if (TunnelProtocol.Normalize(locationConfig.Protocol) != "singbox")
        {
            return StaticWireGuardConfig.WriteEffectiveConfig(allowedApps, _selectedServer, locationConfig);
        }

        // sing-box gets a free local port picked each time the profile is written.
        return SingBoxConfig.WriteEffectiveConfig(allowedApps, locationConfig, SingBoxConfig.PickFreePort());
    }

    private static TunnelApp CloneAllowedApp(TunnelApp app)
    {
        return new TunnelApp
        {
            Id = app.Id,
            Name = app.Name,
            Path = app.Path,
            Kind = app.Kind,
            DiscoverySource = app.DiscoverySource,
            InstallDirectory = app.InstallDirectory,
            IsAllowed = true
        };
    }

    private GameProfile BuildSelectedGameProfile()
    {
        // Falls back to the first app even when none is allowed, and uses a placeholder profile
        // only when the app list is empty.
        var app = _apps.FirstOrDefault(item => item.IsAllowed) ?? _apps.FirstOrDefault();
        if (app is null)
        {
            return new GameProfile(
                Id: "no-games",
                Name: "هیچ بازی\u200Cای انتخاب نشده",
                Kind: "بازی شناسایی\u200Cشده",
                ServerRegion: _selectedServer.Region,
                AccentHex: "#3B82F6",
                Ping: "--",
                Loss: "--",
                Connections: "--",
                ExecutablePath: string.Empty);
        }

        return new GameProfile(
            Id: app.Id,
            Name: app.Name,
            Kind: app.DiscoverySource ?? "بازی شناسایی\u200Cشده",
            ServerRegion: _selectedServer.Region,
            AccentHex: "#3B82F6",
            Ping: _selectedServer.PingLabel,
            Loss: _selectedServer.HealthLabel,
            Connections: "--",
            ExecutablePath: app.Path);
    }

    private void WriteStaticProfile(string lastAction)
    {
        if (!_selectedServer.HasRouteConfig)
        {
            _configPath = null;
            _lastAction = _selectedServer.DisplayName + " هنوز مسیر ندارد";
            DiagnosticsLog.Warn(_lastAction);
            return;
        }

        try
        {
            var cached = ResolveCachedLocationConfig(_selectedServer);
            // A protected route without a cached config cannot be written yet; the path stays null
            // until connect fetches it.
            if (cached is null && !string.IsNullOrWhiteSpace(_selectedServer.PublicId))
            {
                _configPath = null;
                _lastAction = lastAction;
                DiagnosticsLog.Info("WireSock profile write deferred until protected config is fetched for " + _selectedServer.DisplayName + ".");
                return;
            }

            // sing-box profiles need a port and the final app list, so they are written at connect
            // time.
            if (cached is not null && TunnelProtocol.Normalize(cached.Protocol) == "singbox")
            {
                _configPath = null;
                _lastAction = lastAction;
                DiagnosticsLog.Info("Profile write deferred to connect time for the sing-box route on " + _selectedServer.DisplayName + ".");
                return;
            }

            _configPath = cached is null
                ? StaticWireGuardConfig.WriteEffectiveConfig(_apps, _selectedServer)
                : StaticWireGuardConfig.WriteEffectiveConfig(_apps, _selectedServer, cached);
            _lastAction = lastAction;
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Writing static WireSock profile failed.", exception);
            _configPath = null;
            _lastAction = "نوشتن پروفایل ثابت ناموفق بود. جزئیات در گزارش\u200Cها ذخیره شد.";
        }
    }
}
