using System.Windows;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow
{
    /// <summary>
    /// The start-up routine: stores and policy first, then the page and its ready handshake, then
    /// session, library, a connection left by the last run, update check, catalog and the optional
    /// route test. Commands from the page are refused until _startupInitialized is set.
    /// </summary>
    private async void MainWindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _stableDeviceId = _stableDeviceIdStore.LoadOrCreate();
            _hiddenAppPaths = _hiddenAppsStore.Load();
            _appSettings = _appSettingsStore.Load();
            AutoRouteTestCheck.IsChecked = _appSettings.AutoTestRoutesOnStartup;

            // A tunnel left running by the last run keeps the policy it was started with; a newer
            // cached policy waits in the queue until that session ends.
            var savedConnection = _connectionStateStore.LoadActive();
            var cachedPolicy = _appPolicyStore.Load();
            var activePolicy = AppPolicySessionRules.ForStartup(
                cachedPolicy,
                savedConnection is not null,
                savedConnection?.AppPolicyRevision ?? 0,
                savedConnection?.AppPolicyJson);
            AppPolicyRuntime.Activate(activePolicy.Policy);
            _activeAppPolicyRevision = activePolicy.Revision;
            _appPolicyUpdates.Offer(cachedPolicy, activePolicy.Revision);

            ConfigureApiClientMetadata();
            InitializeTrayIcon();
            _isViewReady = true;

            _webStartupStage = "در حال بارگذاری رابط برنامه…";
            try
            {
                await InitializeWebUiAsync();
                await WaitForWebUiReadyAsync();
            }
            catch (Exception ex)
            {
                // The routine goes on, so a successful retry finds the rest of the state ready.
                DiagnosticsLog.Error("Web UI startup failed.", ex);
                ShowWebUiStartupError(ex, async () =>
                {
                    await InitializeWebUiAsync();
                    await WaitForWebUiReadyAsync();
                    PublishWebState();
                });
            }

            _webStartupStage = "در حال بازیابی نشست…";
            LoadStoredSession();
            if (_authSession is null)
            {
                ShowLogin();
            }
            else
            {
                ShowShell("Dashboard");
            }

            _webStartupStage = "در حال شناسایی بازی‌ها…";
            RefreshUi();
            LoadDetectedGames(await Task.Run(InstalledAppScanner.DiscoverApps), restorePersistedSelections: true);

            _webStartupStage = "در حال بررسی اتصال قبلی…";
            RefreshUi();
            if (_authSession is null)
            {
                // Signed out, the tunnel left by the last run is not taken over but stopped.
                await StopSavedConnectionIfPresentAsync("startup without a stored session");
            }
            else
            {
                await ReconcileSavedConnectionAsync();
            }

            // A stale marker is gone now, so a newer policy may be activated.
            await ApplyPendingAppPolicyAsync(false);

            _webStartupStage = "در حال بررسی نسخه برنامه…";
            if (await CheckForAppUpdateAsync("startup"))
            {
                if (_authSession is not null)
                {
                    // Not awaited; the startup route test waits for it a few seconds.
                    _ = CheckCurrentSubscriptionAsync(false);
                }

                _webStartupStage = "در حال بارگذاری مسیرها…";
                await LoadRemoteRouteCatalogAsync(!_appSettings.PreferBestPingOnStartup);
                await RestoreLastConnectedServerAsync();
                _ = RefreshAppPolicyAsync();
            }
            else
            {
                // A forced update blocks use, so a tunnel taken over from the last run is stopped.
                await StopRecoveredConnectionIfNeededAsync("startup forced update");
            }

            _startupInitialized = true;
            _statusTimer.Start();
            RefreshUi();
            // A forced update blocks everything but its own actions, so no route is tested then.
            if (!_isForceUpdateActive)
            {
                await TryRunStartupRouteTestAsync();
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Startup failed.", ex);
            _lastAction = "راه‌اندازی کامل نشد. جزئیات در گزارش‌ها ذخیره شد.";
            _startupInitialized = true;
            _statusTimer.Start();
            RefreshUi();
        }
    }

    /// <summary>
    /// With the "last server" setting, the route connected last time is selected again, loading the
    /// flat list when the chosen category lacks it. Nothing changes while a tunnel is up.
    /// </summary>
    private async Task RestoreLastConnectedServerAsync()
    {
        var publicId = _appSettings.LastConnectedServerPublicId;
        if (_appSettings.PreferBestPingOnStartup || string.IsNullOrWhiteSpace(publicId)
            || _connectionStatus != ConnectionStatus.Disconnected || _connectionRecoveredFromPreviousRun)
        {
            return;
        }

        if (FindRoutableServer(_servers, publicId) is null)
        {
            await LoadFlatLocationsAsync("بازیابی آخرین مسیر", requiredServerPublicId: publicId);
        }

        if (FindRoutableServer(_servers, publicId) is { } server)
        {
            SelectServer(server);
        }
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => MinimizeToTray("minimize button");

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Fetches a newer detection policy revision (the store sends the cached ETag) and queues it;
    /// it is activated at once only when no tunnel runs.
    /// </summary>
    private async Task RefreshAppPolicyAsync()
    {
        try
        {
            var snapshot = await _appPolicyStore.RefreshAsync(_apiClient);
            _appPolicyUpdates.Offer(snapshot, _activeAppPolicyRevision);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn("App detection policy refresh failed; the active policy stays: " + ex.Message);
            return;
        }

        await ApplyPendingAppPolicyAsync(false);
    }

    /// <summary>
    /// A queued policy is activated only while disconnected (a running tunnel, a recovered one or
    /// a saved marker not yet reconciled keeps the policy it started with) and not during a
    /// library scan; the library is then rebuilt under the new rules, keeping the selection.
    /// </summary>
    private async Task ApplyPendingAppPolicyAsync(bool userInitiated)
    {
        var pending = _appPolicyUpdates.Pending;
        if (pending is null || _isApplyingAppPolicy || _isScanningAppLibrary
            || _connectionStatus != ConnectionStatus.Disconnected || _connectionRecoveredFromPreviousRun
            || _connectionStateStore.LoadActive() is not null)
        {
            return;
        }

        _isApplyingAppPolicy = true;
        RefreshUi();
        try
        {
            AppPolicyRuntime.Activate(pending.Policy);
            _activeAppPolicyRevision = pending.Revision;
            _appPolicyUpdates.Acknowledge(pending.Revision);
            DiagnosticsLog.Info($"App detection policy activated. revision={pending.Revision}; userInitiated={userInitiated}");
            LoadDetectedGames(await Task.Run(InstalledAppScanner.DiscoverApps));
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Applying the app detection policy failed.", ex);
        }
        finally
        {
            _isApplyingAppPolicy = false;
            RefreshUi();
        }
    }

    /// <summary>
    /// Keeps the game route reporter in step with the session and the library. It is started once,
    /// and told again only when something it uses changed, since each update restarts its checks.
    /// </summary>
    private void RefreshGameRouteReporter()
    {
        if (!OperatingSystem.IsWindows() || _allowWindowClose)
        {
            return;
        }

        if (_gameRouteReporter is null)
        {
            _gameRouteReporter = new WindowsGameRouteReporter(_apiClient);
            _gameRouteReporterStop = new CancellationTokenSource();
            var reporter = _gameRouteReporter;
            var stopping = _gameRouteReporterStop.Token;
            // Run off the UI thread, so stopping it on close can wait without a deadlock.
            _gameRouteReporterRun = Task.Run(() => reporter.RunAsync(stopping));
        }

        var library = _gameRouteReporterLibrary.SequenceEqual(_apps) ? _gameRouteReporterLibrary : _apps.ToArray();
        // An upload in flight is cancelled while a tunnel comes up, so it never races the route change.
        var allowUpload = _connectionStatus != ConnectionStatus.Connecting;
        if (ReferenceEquals(library, _gameRouteReporterLibrary) && _gameRouteReporterSession == _authSession
            && _gameRouteReporterAllowUpload == allowUpload)
        {
            return;
        }

        _gameRouteReporterLibrary = library;
        _gameRouteReporterSession = _authSession;
        _gameRouteReporterAllowUpload = allowUpload;
        _gameRouteReporter.Update(_authSession?.Identifier, _authSession?.AccessToken, library, allowUpload);
    }

    private void StopGameRouteReporter()
    {
        if (_gameRouteReporter is null)
        {
            return;
        }

        // The reporter saves open captures as it stops, so the close waits a little for it.
        _gameRouteReporterStop?.Cancel();
        try
        {
            _gameRouteReporterRun?.Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException ex)
        {
            DiagnosticsLog.Warn("Game route reporter stopped with an error: " + ex.InnerException?.Message);
        }

        _gameRouteReporterStop?.Dispose();
        _gameRouteReporterStop = null;
        _gameRouteReporter = null;
    }
}
