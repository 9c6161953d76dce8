/*
 * Rebuilds the window's session state: the game library from discovery plus saved selections, the
 * signed-in session and its subscription status, and the list of server locations.
 * LoadDetectedGames takes its saved rows from the store through
 * LoadSavedGameSelectionsForCurrentMode, or from the apps already marked allowed, and then
 * rebuilds _apps in two passes. ApplySession, SaveCurrentSession and CheckCurrentSubscriptionAsync
 * keep _authSession and _subscriptionStatus in step, and a failed check can fall back to the
 * previous status. ReplaceServerLocations and ClearServerLocations both end in
 * SelectServerWithoutWritingProfile, which raises _isSyncingServerSelection while it moves the
 * list and combo selections.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow : Window
{
    private void LoadDetectedGames(
        IReadOnlyList<TunnelApp> discoveredApps = null,
        bool restorePersistedSelections = false)
    {
        // The store is read only on an explicit restore or when nothing is ticked yet; otherwise
        // the currently allowed apps are snapshotted so a rescan keeps them. Example: with two
        // allowed apps and restorePersistedSelections false, those two become the saved rows and
        // the store is not read.
        var savedSelections = restorePersistedSelections || !_apps.Any(app => app.IsAllowed)
            ? LoadSavedGameSelectionsForCurrentMode()
            : _apps
                .Where(app => app.IsAllowed)
                .Select(app => new SavedGameSelection(
                    app.Name,
                    app.Path,
                    app.Kind,
                    app.DiscoverySource,
                    app.InstallDirectory,
                    app.PolicyKey))
                .ToList();

        // Rows with blank paths are dropped. Paths that differ only in case collapse to their
        // first row, so each path maps to one saved selection.
        var savedByPath = savedSelections
            .Where(selection => !string.IsNullOrWhiteSpace(selection.Path))
            .GroupBy(selection => selection.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // First pass: hidden paths are skipped, and a discovered app is allowed only when its path
        // appears among the saved rows.
        _apps.Clear();
        foreach (var app in discoveredApps ?? InstalledAppScanner.DiscoverApps())
        {
            if (_hiddenAppPaths.Contains(app.Path))
            {
                continue;
            }

            app.IsAllowed = savedByPath.ContainsKey(app.Path);
            _apps.Add(app);
        }

        // Second pass over saved rows, in order: policy-bound rows, utility rows, rows already in
        // the list, then rows for apps that discovery did not return.
        foreach (var saved in savedByPath.Values)
        {
            if (saved.PolicyKey != null)
            {
                // The policy key must match a current rule's key exactly, including case.
                var hasPolicyRule = AppPolicyRuntime.Current.Applications
                    .Any(rule => string.Equals(rule.Key, saved.PolicyKey, StringComparison.Ordinal));
                if (!hasPolicyRule)
                {
                    // The first pass marked the app at this path allowed; without its rule it
                    // is not.
                    foreach (var app in _apps.Where(app => string.Equals(app.Path, saved.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        app.IsAllowed = false;
                    }

                    continue;
                }

                // If neither the Id nor the path is in the list, the row is only logged and is not
                // re-added.
                var policyApp = _apps.FirstOrDefault(app =>
                    string.Equals(app.Id, saved.PolicyKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(app.Path, saved.Path, StringComparison.OrdinalIgnoreCase));
                if (policyApp != null)
                {
                    policyApp.IsAllowed = true;
                    continue;
                }

                DiagnosticsLog.Info($"Saved policy process omitted because it was not discovered. process={saved.Name}; path={saved.Path}");
                continue;
            }

            // When this reports true, the row is treated as handled and gets no entry of its own
            // here.
            if (TryRestoreUtilitySelection(saved.Name, saved.Kind))
            {
                continue;
            }

            // This app was already listed by the first pass, which also set IsAllowed.
            if (_apps.Any(app => string.Equals(app.Path, saved.Path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Hidden paths, missing files and unsupported executables are dropped without a log
            // entry.
            if (_hiddenAppPaths.Contains(saved.Path)
                || !File.Exists(saved.Path)
                || !InstalledAppScanner.IsSupportedGameExecutable(saved.Path, saved.Name))
            {
                continue;
            }

            // For a known launcher, an entry with the same Id or path is reused rather than adding
            // a second one.
            if (InstalledAppScanner.TryCreateKnownLauncher(saved.Path, out var catalogApp)
                && catalogApp != null)
            {
                var existingCatalogApp = _apps.FirstOrDefault(app =>
                    string.Equals(app.Id, catalogApp.Id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(app.Path, catalogApp.Path, StringComparison.OrdinalIgnoreCase));
                if (existingCatalogApp != null)
                {
                    existingCatalogApp.IsAllowed = true;
                }
                else
                {
                    catalogApp.IsAllowed = true;
                    _apps.Add(catalogApp);
                }
                continue;
            }

            // A blank saved name falls back to the file name. For example, a saved path ending in
            // "game.exe" becomes "game". The Id is the path with a "saved:" prefix.
            var name = string.IsNullOrWhiteSpace(saved.Name)
                ? Path.GetFileNameWithoutExtension(saved.Path)
                : saved.Name;
            _apps.Add(new TunnelApp
            {
                Id = $"saved:{saved.Path}",
                Name = name,
                Path = saved.Path,
                Kind = saved.Kind,
                DiscoverySource = saved.DiscoverySource ?? "ذخیره\u200cشده",
                InstallDirectory = saved.InstallDirectory ?? Path.GetDirectoryName(saved.Path),
                IsAllowed = true
            });
        }

        // The list is rebound and filtered only after both passes have finished changing _apps.
        GameLibraryList.ItemsSource = _apps;
        ApplyGameFilter();
        _lastAction = $"{FaNumber(_apps.Count)} بازی، لانچر و ابزار کاربردی شناسایی شد";
        DiagnosticsLog.Info(_lastAction);
        if (restorePersistedSelections)
        {
            // This runs without being awaited, and only on the restore path.
            _ = ApplyPendingAppPolicyAsync(true);
        }
    }

    /// <summary>
    /// Store rows are filtered in two steps: unsupported executables are removed, then routing test
    /// targets are removed unless _routingTestTargetsUnlocked is set. Each step logs how many rows
    /// it removed.
    /// </summary>
    private IReadOnlyList<SavedGameSelection> LoadSavedGameSelectionsForCurrentMode()
    {
        var saved = _gameSelectionStore.Load();
        var validRows = saved
            .Where(selection => InstalledAppScanner.IsSupportedGameExecutable(
                selection.Path,
                selection.Name))
            .ToList();
        var removedInvalid = saved.Count - validRows.Count;
        if (removedInvalid > 0)
        {
            DiagnosticsLog.Info($"Unsupported saved game selections ignored. Count={removedInvalid}");
        }

        if (_routingTestTargetsUnlocked)
        {
            return validRows;
        }

        var rows = validRows
            .Where(selection => !InstalledAppScanner.IsRoutingTestTargetExecutable(selection.Path))
            .ToList();
        var removed = validRows.Count - rows.Count;
        if (removed > 0)
        {
            DiagnosticsLog.Info($"Hidden routing test selections suppressed until QA unlock. Count={removed}");
        }
        return rows;
    }

    /// <summary>
    /// Without a stored session, the current state is left untouched.
    /// </summary>
    private void LoadStoredSession()
    {
        var session = _authSessionStore.Load();
        if (session == null)
        {
            return;
        }

        ApplySession(session);
        _lastAction = "ورود با نشست ذخیره\u200Cشده انجام شد";
        DiagnosticsLog.Info($"Stored auth session loaded for {session.Channel}:{session.Identifier}");
    }

    /// <summary>
    /// Status is rebuilt from the cached session fields only when SubscriptionCheckedAt is set;
    /// otherwise it becomes Unchecked. An inactive package gets a fixed label and the "inactive"
    /// status instead of the stored label.
    /// </summary>
    private void ApplySession(AuthSession session)
    {
        _authSession = session;
        _signedInPhone = session.Identifier;
        _subscriptionStatus = session.SubscriptionCheckedAt.HasValue
            ? new SubscriptionStatus(
                session.HasActivePackage,
                session.HasActivePackage ? session.SubscriptionLabel : "بسته فعال Callero وجود ندارد",
                session.HasActivePackage ? "verified" : "inactive",
                session.SubscriptionExpiresAt,
                session.SubscriptionCheckedAt,
                null)
            : SubscriptionStatus.Unchecked;
    }

    /// <summary>
    /// Copies the checked status into the session record with a with-expression and persists it.
    /// This does nothing when no one is signed in.
    /// </summary>
    private void SaveCurrentSession(SubscriptionStatus subscriptionStatus)
    {
        if (_authSession == null)
        {
            return;
        }

        _authSession = _authSession with
        {
            HasActivePackage = subscriptionStatus.HasActivePackage,
            SubscriptionLabel = subscriptionStatus.PlanName,
            SubscriptionExpiresAt = subscriptionStatus.ExpiresAt,
            SubscriptionCheckedAt = subscriptionStatus.CheckedAt
        };
        _authSessionStore.Save(_authSession);
    }

    /// <summary>
    /// A previous status is still usable if it was active and has no expiry or expires in the
    /// future. For example, an active plan that expired an hour ago returns false.
    /// </summary>
    private static bool CanKeepPreviousSubscriptionStatus(SubscriptionStatus status)
    {
        return status.HasActivePackage
               && (status.ExpiresAt == null || status.ExpiresAt > DateTimeOffset.Now);
    }

    /// <summary>
    /// Returns Inactive without a session. The flag and UI refresh come before the await so the
    /// check shows as running, and the finally block clears the flag on every path.
    /// </summary>
    private async Task<SubscriptionStatus> CheckCurrentSubscriptionAsync(bool showErrors)
    {
        if (_authSession == null)
        {
            return SubscriptionStatus.Inactive;
        }

        var previousStatus = _subscriptionStatus;
        _isCheckingSubscription = true;
        _lastAction = "در حال بررسی اشتراک";
        RefreshUi();
        try
        {
            // On success the status is stored in memory, saved to the session, logged and sent as
            // telemetry before it is returned.
            var status = await _apiClient.GetSubscriptionAsync(_authSession.AccessToken);
            _subscriptionStatus = status;
            SaveCurrentSession(status);
            _lastAction = status.HasActivePackage
                ? "اشتراک فعال تایید شد"
                : "اشتراک فعالی پیدا نشد";
            DiagnosticsLog.Info($"Subscription checked. active={status.HasActivePackage}; status={status.Status}; plan={status.PlanName}");
            await SendTelemetryBestEffortAsync("subscription_checked");
            return status;
        }
        catch (CalleroApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            DiagnosticsLog.Warn("Subscription check returned unauthorized; clearing stored session.");
            _authSessionStore.Clear();
            _authSession = null;
            _subscriptionStatus = SubscriptionStatus.Inactive;
            _signedInPhone = "وارد نشده\u200cاید";
            ShowLogin();
            return _subscriptionStatus;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Subscription check failed.", ex);
            if (CanKeepPreviousSubscriptionStatus(previousStatus))
            {
                _subscriptionStatus = previousStatus;
                _lastAction = "بررسی اشتراک موقتاً ناموفق بود؛ وضعیت قبلی حفظ شد";
                if (showErrors)
                {
                    MessageBox.Show(this, "ارتباط با سرور موقتاً برقرار نشد. وضعیت قبلی اشتراک حفظ شد.", "اشتراک", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return _subscriptionStatus;
            }

            _subscriptionStatus = SubscriptionStatus.Unknown(GetFriendlyApiError(ex, "بررسی اشتراک ناموفق بود."));
            if (showErrors)
            {
                MessageBox.Show(this, _subscriptionStatus.DisplayLabel, "اشتراک", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return _subscriptionStatus;
        }
        finally
        {
            _isCheckingSubscription = false;
            RefreshUi();
        }
    }

    private void ReplaceServerLocations(IReadOnlyList<ServerLocation> locations)
    {
        // An empty catalogue clears the servers, the suggestions and the config cache instead of
        // keeping a stale selection.
        if (locations.Count == 0)
        {
            ClearServerLocations();
            return;
        }

        // The previous id, name and connected entry are captured before _servers is cleared,
        // because the lookups below need them.
        var previousPublicId = _selectedServer.PublicId;
        var previousName = _selectedServer.Name;
        var preserveConnectedSelection = _connectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected;
        var connectedSelection = _selectedServer;
        _servers.Clear();
        foreach (var location in locations)
        {
            _servers.Add(location);
        }

        if (preserveConnectedSelection
            && connectedSelection.HasRouteConfig
            && !_servers.Any(server => IsSameServer(server, connectedSelection)))
        {
            // Keep an already-switched connection visible while the refreshed
            // catalogue is loading.
            _servers.Add(connectedSelection);
        }

        RefreshSuggestedServers();
        // The selection is chosen in this order: the same PublicId (only if it is non-blank), the
        // same name, the first server with a route config, then the first server. First cannot
        // throw because the list is not empty.
        var selectedServer = _servers.FirstOrDefault(server =>
            !string.IsNullOrWhiteSpace(previousPublicId) && string.Equals(server.PublicId, previousPublicId, StringComparison.OrdinalIgnoreCase))
            ?? _servers.FirstOrDefault(server => string.Equals(server.Name, previousName, StringComparison.OrdinalIgnoreCase))
            ?? _servers.FirstOrDefault(server => server.HasRouteConfig)
            ?? _servers.First();
        SelectServerWithoutWritingProfile(selectedServer);
    }

    /// <summary>
    /// Clears _lastRouteProbe because it belonged to the old server. The flag is raised around both
    /// control assignments and lowered in finally, even if one of them throws.
    /// </summary>
    private void SelectServerWithoutWritingProfile(ServerLocation server)
    {
        _selectedServer = server;
        _lastRouteProbe = null;
        _isSyncingServerSelection = true;
        try
        {
            // The empty route state from ClearServerLocations is not in _servers, so in that case
            // the suggested list is deselected.
            var suggestedSelection = _servers.Contains(server) ? server : null;
            SuggestedServersList.SelectedItem = suggestedSelection;
            RouteCombo.SelectedItem = server;
        }
        finally
        {
            _isSyncingServerSelection = false;
        }
    }

    private static double GetRouteScore(ServerLocation server)
    {
        // Lower is better.
        var ping = server.EffectivePingMs > 0 ? server.EffectivePingMs : 650;
        var loss = server.MeasuredLossPercent >= 0 ? server.MeasuredLossPercent : 4d;
        var jitter = server.MeasuredJitterMs > 0 ? server.MeasuredJitterMs : 25;
        var load = server.LoadPercent > 0 ? server.LoadPercent : 55;
        // The final branch checks the raw PingMs rather than EffectivePingMs.
        var confidence = server.TestState switch
        {
            "tested" => 0,
            "testing" => 20,
            "failed" => 500,
            _ when server.PingMs > 0 => 30,
            _ => 90
        };
        // Example: a tested server with ping 40, loss 0, jitter 5 and load 30 scores 40 + 0 + 7.5
        // + 21 + 0 = 68.5. A server with no data scores 650 + 60 + 37.5 + 38.5 + 90 = 876.
        return ping + loss * 15d + jitter * 1.5 + load * 0.7 + confidence;
    }

    private void ClearServerLocations()
    {
        _servers.Clear();
        _suggestedServers.Clear();
        _locationConfigCache.Clear();
        // The empty route state is selected through the same path, so the controls and
        // _lastRouteProbe are reset as well.
        SelectServerWithoutWritingProfile(CreateEmptyRouteState());
    }
}
