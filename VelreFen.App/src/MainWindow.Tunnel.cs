/*
 * Keeps the split tunnel's routed app set in step with running games and with the user's game
 * list. A watcher reports processes related to running games. The handler moves each report onto
 * the UI thread, drops stale generations and, while connected, restarts a debounce timer. The
 * timer's tick calls RefreshTunnelAllowedAppsAsync, which rebuilds the profile and reconnects
 * unless the routed paths and destination routes are unchanged.
 * ConnectUsingAvailableTransportsAsync tries the transports in a plan in order, and
 * WriteRouteProfile picks the sing-box or WireGuard writer by protocol. Game selection, rescans
 * and manual adds persist the selection and rewrite a static profile through WriteStaticProfile.
 */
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
    /// <summary>
    /// Starts watching only when routing of running games is enabled in settings. It hands over the
    /// currently allowed apps and whether the launcher should be routed along with the game.
    /// </summary>
    private void StartRunningGameWatcher()
    {
        if (!_appSettings.RouteRunningGameProcesses)
        {
            DiagnosticsLog.Info("Running game process routing is disabled in settings.");
            return;
        }

        _runningGameWatcher.Start(_apps.Where(app => app.IsAllowed), _appSettings.RouteLauncherWithRunningGame);
    }

    /// <summary>
    /// Clearing _activeAllowedAppPaths makes the next refresh fail its unchanged-paths check,
    /// because a null set never compares equal. That check would otherwise skip the rebuild.
    /// </summary>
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
        // The body is queued onto the window's dispatcher, so the related-app list and the timer
        // are only touched on the UI thread.
        Dispatcher.InvokeAsync(() =>
        {
            // A report whose generation differs from the watcher's current one comes from an
            // earlier run and is discarded. For example, a report tagged 3 that arrives after the
            // watcher moved to 4 changes nothing.
            if (e.Generation != _runningGameWatcher.Generation)
            {
                return;
            }

            // The list is replaced in full and kept even when not connected; only the rebuild is
            // skipped then.
            _runningGameRelatedApps.Clear();
            _runningGameRelatedApps.AddRange(e.RelatedApps);
            if (_connectionStatus != ConnectionStatus.Connected)
            {
                return;
            }

            // Stopping and restarting resets the interval. A burst of reports therefore yields a
            // single rebuild, one interval after the last report.
            _relatedAppsRebuildTimer.Stop();
            _relatedAppsRebuildTimer.Start();
        });
    }

    private async void OnRelatedAppsRebuildTick(object? sender, EventArgs e)
    {
        // Stopping first makes each tick fire once; only an explicit re-arm schedules another.
        _relatedAppsRebuildTimer.Stop();
        // While a web command or an earlier rebuild is running the rebuild is postponed by
        // re-arming the timer rather than dropped.
        if (_webCommandBusy || _isRefreshingAllowedApps)
        {
            _relatedAppsRebuildTimer.Start();
            return;
        }

        await RefreshTunnelAllowedAppsAsync();
    }

    private async System.Threading.Tasks.Task RefreshTunnelAllowedAppsAsync()
    {
        // A refresh already in progress makes a later call return here, so two rebuilds never
        // overlap; the timer tick re-arms instead, so its change is applied afterwards.
        if (_connectionStatus != ConnectionStatus.Connected || _isRefreshingAllowedApps)
        {
            return;
        }

        // The flag is set before the first await, so a tick that arrives during the rebuild sees
        // it and re-arms instead of starting a second rebuild.
        _isRefreshingAllowedApps = true;
        RefreshUi();
        try
        {
            var allowedApps = BuildConnectionAllowedApps();
            var destinations = _destinationPolicy?.ForApps(allowedApps);
            var allowedAppPaths = allowedApps.Select(app => app.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The rebuild is skipped only when the path sets match case-insensitively and all
            // three destination lists match element by element in the same order. When there is no
            // destination policy, destinations is null, the check fails and the tunnel is rebuilt
            // every time. A reordered but otherwise equal domain list also forces a rebuild.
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
            // Reuses the transport that succeeded at connect time, so no fallback plan runs here;
            // a failure goes straight to the catch below.
            var locationConfig = await EnsureLocationConfigAsync(
                _selectedServer,
                showErrors: false,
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
            // The active routes and paths are recorded only after ConnectAsync returns. If
            // ConnectAsync throws, the catch handles it, and stopping the watcher there clears the
            // saved paths.
            _connectionStatus = await _tunnelController.ConnectAsync(runtimeRequest);
            _activeDestinationRoutes = destinations;
            _activeAllowedAppPaths = allowedAppPaths;
            _connectionStateStore.SaveActive(_selectedServer, allowedApps, NetworkLockCheck.IsChecked == true, _configPath,
                _activeAppPolicyRevision);
            DiagnosticsLog.Info("Allowed app refresh completed and the tunnel is connected again.");
        }
        catch (Exception ex)
        {
            // After a failed rebuild the state is disconnected and the watcher is stopped. No
            // further automatic rebuilds happen until the watcher is started again.
            DiagnosticsLog.Error("Allowed app refresh failed and the tunnel is no longer connected.", ex);
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _lastAction = "به‌روزرسانی مسیر بازی ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
            StopRunningGameWatcher();
        }
        finally
        {
            // Clears the flag on every path, including the early return for unchanged routes, so
            // later ticks are not re-armed forever.
            _isRefreshingAllowedApps = false;
            RefreshUi();
        }
    }

    /// <summary>
    /// Walks the transport plan for the selected server in order and returns the location config of
    /// the first transport that connects.
    /// </summary>
    private async Task<LocationConfigResult> ConnectUsingAvailableTransportsAsync(
        IReadOnlyCollection<TunnelApp> allowedApps,
        DestinationRoutes? destinations
    )
    {
        var attempts = RouteTransportAttemptPlan.Build(_selectedServer);
        var triedConfigs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Exception? lastFailure = null;
        // The count and the current attempt number feed the progress text built by
        // ConnectingProtocolText.
        _connectingProtocolCount = attempts.Count;

        for (var index = 0; index < attempts.Count; index++)
        {
            var transport = attempts[index];
            var isLastAttempt = index == attempts.Count - 1;
            // A null plan entry falls back to the server's own protocol name; the label is used
            // for status logging.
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
                    showErrors: false,
                    transport: transport
                );
                // Two transports that resolve to the same config key are connected only once; the
                // repeat is skipped without counting as a failure.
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
                // The transport is remembered so that later allowed-app rebuilds reconnect over
                // the same one.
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
                // Because of the filter, the exception from the last attempt, and any exception
                // ShouldTryNext rejects, propagate out of the method unchanged. Only retryable
                // failures from earlier attempts are recorded here.
                lastFailure = ex;
                DiagnosticsLog.Warn($"CONNECT_TRANSPORT_FAILED. transport={label}; reason={ex.Message}");
            }
        }

        // Reached only when the final attempt was skipped as a duplicate or the plan is empty. For
        // example, if the first of three attempts fails retryably and the other two repeat its
        // config, that first failure is thrown. An empty plan throws the
        // InvalidOperationException.
        throw lastFailure ?? new InvalidOperationException("No transport was available for this route.");
    }

    private string WriteRouteProfile(
        IReadOnlyCollection<TunnelApp> allowedApps,
        LocationConfigResult locationConfig,
        DestinationRoutes? destinations
    )
    {
        // Any protocol that does not normalize to sing-box is written as a WireGuard profile, and
        // that writer is not given the destination routes.
        if (TunnelProtocol.Normalize(locationConfig.Protocol) != RouteTunnelController.SingBoxProtocol)
        {
            return StaticWireGuardConfig.WriteEffectiveConfig(
                allowedApps,
                _selectedServer,
                locationConfig
            );
        }

        // Each sing-box write picks a new free local port and includes the destination routes.
        return SingBoxConfig.WriteEffectiveConfig(
            allowedApps,
            locationConfig,
            SingBoxConfig.PickFreePort(),
            destinations: destinations
        );
    }

    private GameProfile BuildSelectedGameProfile()
    {
        // Uses the first allowed app, or failing that the first app at all. With no apps, a
        // placeholder profile with "--" labels and an empty path is returned.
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

    /// <summary>
    /// Sets _configPath to the written profile, or to null when nothing is written. The passed
    /// status text becomes _lastAction unless the server has no route or the write fails.
    /// </summary>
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
            // A server with a PublicId but no cached config waits until its protected config is
            // fetched, so no profile is written yet.
            if (locationConfig == null && !string.IsNullOrWhiteSpace(_selectedServer.PublicId))
            {
                _configPath = null;
                _lastAction = lastAction;
                DiagnosticsLog.Info($"WireSock profile write deferred until protected config is fetched for {_selectedServer.DisplayName}.");
                return;
            }

            // Sing-box profiles need a free port chosen at connect time, so they are never written
            // here.
            if (locationConfig != null &&
                TunnelProtocol.Normalize(locationConfig.Protocol) == RouteTunnelController.SingBoxProtocol)
            {
                _configPath = null;
                _lastAction = lastAction;
                DiagnosticsLog.Info($"Profile write deferred to connect time for the sing-box route on {_selectedServer.DisplayName}.");
                return;
            }

            // A null config only reaches this point when PublicId is blank, so the profile is
            // built from the server entry alone.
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

    private void ShowShell(string view)
    {
        LoginView.Visibility = Visibility.Collapsed;
        OtpView.Visibility = Visibility.Collapsed;
        ShellView.Visibility = Visibility.Visible;
        // Views are matched by exact string. An unknown name hides all three panels and leaves
        // every nav button transparent, and the title falls back to the default.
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

    private void AllowedAppChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes raised before the view is ready or while a web command applies a
        // selection. Programmatic changes therefore do not re-save the selection or rewrite the
        // profile.
        if (!_isViewReady || _webApplyingSelection) return;

        var allowedCount = _apps.Count(app => app.IsAllowed);
        _gameSelectionStore.Save(_apps);
        WriteStaticProfile($"{FaNumber(allowedCount)} بازی برای مسیر انتخاب شد");
        DiagnosticsLog.Info($"Allowed game selection changed. Count={allowedCount}");
        RefreshUi();
    }

    private void RefreshDetectedGamesClick(object sender, RoutedEventArgs e)
    {
        // The policy refresh is started without awaiting, so the local scan and profile write
        // below run straight away.
        _ = RefreshAppPolicyAsync();
        DiagnosticsLog.Info("User requested detected game scan refresh.");
        LoadDetectedGames();
        WriteStaticProfile("اسکن بازی‌های شناسایی‌شده به‌روزرسانی شد");
        RefreshUi();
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
            // Adding a game by hand that was hidden un-hides it, and the hidden list is saved
            // right away.
            if (_hiddenAppPaths.Remove(newGame.Path))
            {
                _hiddenAppsStore.Save(_hiddenAppPaths);
            }

            // Paths are compared case-insensitively, so an existing entry is selected rather than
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

        // The selection is saved and the profile rewritten only when something was added or newly
        // selected.
        if (addedCount > 0 || selectedCount > 0)
        {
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
            // Lists at most eight rejected files. For example, 11 rejections show eight lines plus
            // a note that three more were rejected.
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

    private async void ServerSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while the selection is being synced by code, or when the sender or selected item
        // is not a server list entry.
        if (_isSyncingServerSelection || sender is not ListBox listBox || listBox.SelectedItem is not ServerLocation server)
        {
            return;
        }

        await HandleServerSelectionAsync(server);
    }
}
