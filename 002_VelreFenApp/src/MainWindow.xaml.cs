using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow : Window
{
    private void RestoreSelectedApps(IReadOnlyList<LastConnectionApp> apps)
    {
        // Blank paths are ignored. Matching ignores case, so two saved entries differing only in
        // case count once.
        var selectedPaths = apps
            .Where(app => !string.IsNullOrWhiteSpace(app.Path))
            .Select(app => app.Path!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Resets every listed app, so anything not in the saved set is deselected.
        foreach (var app in _apps)
        {
            app.IsAllowed = selectedPaths.Contains(app.Path);
        }

        foreach (var saved in apps)
        {
            // Saved apps not already listed are added only when their file still exists.
            if (string.IsNullOrWhiteSpace(saved.Path)
                || _apps.Any(app => string.Equals(app.Path, saved.Path, StringComparison.OrdinalIgnoreCase))
                || !File.Exists(saved.Path))
            {
                continue;
            }

            _apps.Add(new TunnelApp
            {
                Id = saved.Id,
                Name = saved.Name,
                Path = saved.Path,
                Kind = saved.Kind,
                DiscoverySource = saved.DiscoverySource ?? "نشست قبلی",
                InstallDirectory = saved.InstallDirectory,
                PolicyKey = saved.PolicyKey,
                PolicyIconData = saved.PolicyIconData,
                IsAllowed = true
            });
        }

        ApplyGameFilter();
    }

    private bool TryRestoreUtilitySelection(string name, AppKind previousKind)
    {
        // Only selections saved as Tool or Utility can be restored by name.
        if (previousKind is not (AppKind.Tool or AppKind.Utility))
        {
            return false;
        }

        var utility = _apps.FirstOrDefault(app =>
            app.Kind == AppKind.Utility
            && string.Equals(app.DiscoverySource, "Utility", StringComparison.OrdinalIgnoreCase)
            && string.Equals(app.Name, name, StringComparison.OrdinalIgnoreCase));

        if (utility is null)
        {
            return false;
        }

        utility.IsAllowed = true;
        return true;
    }

    private void RestoreSelectedServer(LastConnectionServer server)
    {
        // Takes the first server in list order that matches on public id, endpoint or name. It is
        // not a ranked search. Blank saved ids and endpoints are skipped so they cannot match
        // servers with blank values.
        var selectedServer = _servers.FirstOrDefault(candidate =>
            (!string.IsNullOrWhiteSpace(server.PublicId)
             && string.Equals(candidate.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(server.Endpoint)
                && string.Equals(candidate.Endpoint, server.Endpoint, StringComparison.OrdinalIgnoreCase))
            || string.Equals(candidate.Name, server.Name, StringComparison.CurrentCultureIgnoreCase));

        // An unknown saved server is rebuilt from its stored data and appended, so the last
        // connection can still be selected.
        if (selectedServer is null)
        {
            selectedServer = server.ToServer();
            _servers.Add(selectedServer);
            RefreshSuggestedServers();
        }

        SelectServerWithoutWritingProfile(selectedServer);
    }

    private async Task StopRecoveredConnectionIfNeededAsync(string reason)
    {
        if (!_connectionRecoveredFromPreviousRun)
        {
            return;
        }

        DiagnosticsLog.Warn("Stopping recovered connection. reason=" + reason);
        // The tunnel is stopped before the stored state is cleared. If stopping throws, the saved
        // state remains and a later call still finds it.
        await _tunnelController.StopExistingAsync();
        _connectionRecoveredFromPreviousRun = false;
        _connectionStatus = ConnectionStatus.Disconnected;
        _connectedAt = null;
        _connectionStateStore.Clear(reason);
        RefreshUi();
    }

    private async Task StopSavedConnectionIfPresentAsync(string reason)
    {
        // Unlike StopRecoveredConnectionIfNeededAsync, this acts on stored state even when no
        // connection was recovered into the UI.
        if (_connectionStateStore.LoadActive() is null)
        {
            return;
        }

        DiagnosticsLog.Warn("Stopping saved active connection without UI recovery. reason=" + reason);
        await _tunnelController.StopExistingAsync();
        _connectionRecoveredFromPreviousRun = false;
        _connectionStatus = ConnectionStatus.Disconnected;
        _connectedAt = null;
        _connectionStateStore.Clear(reason);
        RefreshUi();
    }

    private void ApplyAppVersionLabels()
    {
        var version = ClientRequestMetadata.CurrentAppVersion;
        SidebarVersionText.Text = "v" + version;
        StatusBarVersionText.Text = "Callero v" + version;
    }

    private void ConfigureApiClientMetadata()
    {
        try
        {
            // Example: at 150% scaling DpiScaleX is 1.5, so dpiX is 96 × 1.5 = 144 and
            // scalePercent is 150.
            var dpi = VisualTreeHelper.GetDpi(this);
            var dpiX = (int)Math.Round(dpi.PixelsPerInchX);
            var scalePercent = (int)Math.Round(dpi.DpiScaleX * 100);
            var physicalWidth = ToPixelSize(SystemParameters.PrimaryScreenWidth, dpi.DpiScaleX);
            var physicalHeight = ToPixelSize(SystemParameters.PrimaryScreenHeight, dpi.DpiScaleY);
            var workingWidth = ToPixelSize(SystemParameters.WorkArea.Width, dpi.DpiScaleX);
            var workingHeight = ToPixelSize(SystemParameters.WorkArea.Height, dpi.DpiScaleY);

            _apiClient.SetClientMetadata(ClientRequestMetadata.Create(
                platform: "WPF",
                screenResolution: physicalWidth > 0 && physicalHeight > 0 ? $"{physicalWidth}x{physicalHeight}" : null,
                workingAreaResolution: workingWidth > 0 && workingHeight > 0 ? $"{workingWidth}x{workingHeight}" : null,
                dpi: dpiX > 0 ? dpiX : null,
                screenScalePercent: scalePercent > 0 ? scalePercent : null,
                monitorCount: GetMonitorCount()));
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn("Client request metadata screen collection failed: " + ex.Message);
            // Even on failure, metadata is still set, carrying only the platform.
            _apiClient.SetClientMetadata(ClientRequestMetadata.Create("WPF", null, null, null, null, null));
        }
    }

    /// <summary>
    /// Returns true when the caller may go on and false while a forced update blocks the app. A
    /// check already in progress answers from the current force flag instead of starting a second
    /// request.
    /// </summary>
    private async Task<bool> CheckForAppUpdateAsync(string reason)
    {
        if (_isCheckingUpdate)
        {
            return !_isForceUpdateActive;
        }

        _isCheckingUpdate = true;
        _lastAction = "در حال بررسی نسخه Callero";
        RefreshUi();

        try
        {
            var result = await _apiClient.CheckAppUpdateAsync(
                platform: "windows",
                currentVersion: ClientRequestMetadata.CurrentAppVersion,
                currentBuildNumber: 29,
                clientInstallId: _stableDeviceId);

            DiagnosticsLog.Info(
                $"Update check completed. reason={reason}; available={result.UpdateAvailable}; " +
                $"force={result.ForceUpdate}; notice={result.UpdateNotice}; " +
                $"current={result.CurrentVersion}; build={(result.CurrentBuildNumber?.ToString() ?? "<none>")}; " +
                $"target={result.Update?.Version ?? "<none>"}");

            if (!result.UpdateAvailable)
            {
                _isForceUpdateActive = false;
                _forceUpdateInfo = null;
                _activeUpdateNotice = null;
                // Only a startup check reports "up to date"; later checks leave the last status
                // message alone.
                _lastAction = reason == "startup" ? "نسخه برنامه به‌روز است" : _lastAction;
                return true;
            }

            if (result.ForceUpdate)
            {
                _isForceUpdateActive = true;
                // CreateFallbackUpdateInfo is reached only when Update is null, so every field it
                // builds falls back to its default text or empty value.
                _forceUpdateInfo = result.Update ?? CreateFallbackUpdateInfo(result);
                _activeUpdateNotice = null;
                _lastAction = "برای ادامه باید Callero را به‌روزرسانی کنید";
                DiagnosticsLog.Warn(
                    $"Force update required. version={_forceUpdateInfo.Version}; " +
                    $"build={(_forceUpdateInfo.BuildNumber?.ToString() ?? "<none>")}; " +
                    $"download={_forceUpdateInfo.DownloadUrl}");
                return false;
            }

            _isForceUpdateActive = false;
            _forceUpdateInfo = null;
            // A notice is shown only if its key differs, ignoring case, from the one the user
            // dismissed, so a dismissed notice stays hidden until the service sends a new key.
            if (result.UpdateNotice && result.Update is not null
                && !string.Equals(_dismissedUpdateNoticeKey, result.Update.NoticeKey, StringComparison.OrdinalIgnoreCase))
            {
                _activeUpdateNotice = result.Update;
                _lastAction = "نسخه جدید Callero آماده است";
            }

            return true;
        }
        catch (Exception ex)
        {
            // A failed request only blocks when an earlier check had already demanded a forced
            // update; otherwise the app keeps running.
            DiagnosticsLog.Warn("Update check failed and was treated as non-blocking. reason=" + reason + "; " + ex.Message);
            _lastAction = _isForceUpdateActive ? "به‌روزرسانی اجباری لازم است" : "بررسی نسخه ناموفق بود؛ ادامه می‌دهیم";
            return !_isForceUpdateActive;
        }
        finally
        {
            // Runs on every path, so the busy flag is always cleared and the UI always reflects
            // the outcome.
            _isCheckingUpdate = false;
            RefreshUi();
        }
    }

    private static AppUpdateInfo CreateFallbackUpdateInfo(AppUpdateCheckResult result)
    {
        return new AppUpdateInfo(
            null,
            result.Platform,
            result.Update?.Version ?? string.Empty,
            result.Update?.BuildNumber,
            result.Update?.MinSupportedVersion ?? string.Empty,
            result.Update?.Title ?? "به‌روزرسانی Callero لازم است",
            result.Update?.Message ?? "برای ادامه باید نسخه جدید Callero را نصب کنید.",
            result.Update?.ReleaseNotes ?? string.Empty,
            result.Update?.DownloadUrl ?? string.Empty,
            result.Update?.ChangelogUrl ?? string.Empty,
            result.Update?.StartsAt,
            result.Update?.EndsAt);
    }

    /// <summary>
    /// Converts WPF device-independent units to physical pixels, e.g. 1280 × 1.5 = 1920.
    /// </summary>
    private static int ToPixelSize(double deviceIndependentPixels, double dpiScale)
    {
        return (int)Math.Round(deviceIndependentPixels * dpiScale);
    }

    private static int GetMonitorCount()
    {
        if (!OperatingSystem.IsWindows())
        {
            return 1;
        }

        var count = 0;
        try
        {
            // The callback runs during this synchronous call, so the lambda and the captured count
            // stay alive while it is used.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (_, _, _, _) =>
            {
                count++;
                return true;
            }, IntPtr.Zero);
        }
        catch (DllNotFoundException)
        {
            return 1;
        }

        // Reports at least one monitor, even when enumeration counts none.
        return Math.Max(1, count);
    }

    private void LoadDetectedGames(IReadOnlyList<TunnelApp>? discoveredApps = null, bool restorePersistedSelections = false)
    {
        // Persisted selections are used when asked for or when nothing is selected yet; otherwise
        // the current in-memory selection survives a rescan. This must run before _apps.Clear()
        // below.
        var savedSelections = restorePersistedSelections || !_apps.Any(app => app.IsAllowed)
            ? LoadSavedGameSelectionsForCurrentMode()
            : _apps.Where(app => app.IsAllowed).Select(app => new SavedGameSelection(app.Path, app.Name, app.Kind, app.DiscoverySource, app.InstallDirectory, app.PolicyKey, app.PolicyIconData)).ToList();
        // Several saved entries for the same path, differing only in case, collapse to the first
        // one.
        var savedSelectionByPath = savedSelections
            .Where(selection => !string.IsNullOrWhiteSpace(selection.Path))
            .GroupBy(selection => selection.Path!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        _apps.Clear();

        foreach (var app in discoveredApps ?? InstalledAppScanner.DiscoverApps())
        {
            if (_hiddenAppPaths.Contains(app.Path))
            {
                continue;
            }

            app.IsAllowed = savedSelectionByPath.ContainsKey(app.Path);
            _apps.Add(app);
        }

        foreach (var saved in savedSelectionByPath.Values)
        {
            // Entries with a policy key are dropped once the current policy no longer lists that
            // key.
            if (saved.PolicyKey is not null)
            {
                if (!VelreFen.Core.AppPolicyRuntime.Current.Applications.Any(policy => string.Equals(policy.PolicyKey, saved.PolicyKey, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Non-games and games whose saved file is gone are matched by policy key to a
                // dynamically installed app, whose path may have changed since the selection was
                // saved.
                if (saved.Kind != AppKind.Game || !File.Exists(saved.Path))
                {
                    var matchedDynamicApp = _apps.FirstOrDefault(app =>
                        app.DiscoveryKind == VelreFen.Core.AppDiscoveryKind.DynamicInstall
                        && string.Equals(app.PolicyKey, saved.PolicyKey, StringComparison.OrdinalIgnoreCase));
                    if (matchedDynamicApp is not null)
                    {
                        matchedDynamicApp.IsAllowed = true;
                        continue;
                    }
                }
            }

            // A saved tool or utility is re-selected by name; when that succeeds no path-based
            // entry is added for it.
            if (TryRestoreUtilitySelection(saved.Name, saved.Kind))
            {
                continue;
            }

            // Skips paths already listed, hidden paths, missing files and executables that are no
            // longer supported.
            if (_apps.Any(app => string.Equals(app.Path, saved.Path, StringComparison.OrdinalIgnoreCase))
                || _hiddenAppPaths.Contains(saved.Path)
                || !File.Exists(saved.Path)
                || !InstalledAppScanner.IsSupportedGameExecutable(saved.Path, saved.Name))
            {
                continue;
            }

            if (InstalledAppScanner.TryCreateKnownLauncher(saved.Path, out var catalogApp) && catalogApp is not null)
            {
                // A known launcher can come back under a different path, so it also matches an
                // existing entry by name, policy key or executable identity. This avoids listing
                // it twice.
                var existingApp = _apps.FirstOrDefault(app =>
                    string.Equals(app.Path, catalogApp.Path, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(app.Name, catalogApp.Name, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(app.PolicyKey)
                        && string.Equals(app.PolicyKey, catalogApp.PolicyKey, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(app.ExecutableIdentity)
                        && string.Equals(app.ExecutableIdentity, catalogApp.ExecutableIdentity, StringComparison.OrdinalIgnoreCase)));
                if (existingApp is not null)
                {
                    existingApp.IsAllowed = true;
                }
                else
                {
                    catalogApp.IsAllowed = true;
                    _apps.Add(catalogApp);
                }
                continue;
            }

            // Fallback entry for a saved executable the scan did not find. A blank saved name
            // falls back to the file name without its extension.
            _apps.Add(new TunnelApp
            {
                Id = "saved:" + saved.Path,
                Name = string.IsNullOrWhiteSpace(saved.Name) ? Path.GetFileNameWithoutExtension(saved.Path) : saved.Name,
                Path = saved.Path,
                Kind = saved.Kind,
                DiscoverySource = saved.DiscoverySource ?? "ذخیره‌شده",
                InstallDirectory = saved.InstallDirectory ?? Path.GetDirectoryName(saved.Path),
                IsAllowed = true
            });
        }

        // Reassigned after the rebuild so the list binds to the refreshed collection.
        GameLibraryList.ItemsSource = _apps;
        ApplyGameFilter();
        _lastAction = FaNumber(_apps.Count) + " بازی، لانچر و ابزار کاربردی شناسایی شد";
        DiagnosticsLog.Info(_lastAction);
    }

    private IReadOnlyList<SavedGameSelection> LoadSavedGameSelectionsForCurrentMode()
    {
        // Saved entries whose executable is no longer supported, and routing test targets, are
        // filtered out here; each group is only counted in the log.
        var selections = _gameSelectionStore.Load();
        var supportedExecutables = selections
            .Where(selection => InstalledAppScanner.IsSupportedGameExecutable(selection.Path, selection.Name))
            .ToList();

        var discardedCount = selections.Count - supportedExecutables.Count;
        if (discardedCount > 0)
        {
            DiagnosticsLog.Info($"Unsupported saved game selections ignored. Count={discardedCount}");
        }

        var clientSelections = supportedExecutables
            .Where(selection => !InstalledAppScanner.IsRoutingTestTargetExecutable(selection.Path))
            .ToList();
        var excludedTestTargets = supportedExecutables.Count - clientSelections.Count;
        if (excludedTestTargets > 0)
        {
            DiagnosticsLog.Info($"Routing test selections excluded from the client. Count={excludedTestTargets}");
        }

        return clientSelections;
    }

    private void LoadStoredSession()
    {
        var storedSession = _authSessionStore.Load();
        if (storedSession is null)
        {
            return;
        }

        ApplySession(storedSession);
        _lastAction = "ورود با نشست ذخیره‌شده انجام شد";
        DiagnosticsLog.Info("Stored auth session loaded for " + storedSession.Channel + ":" + storedSession.Identifier);
    }

    private void ApplySession(AuthSession session)
    {
        _authSession = session;
        _signedInPhone = session.Identifier;
        // A session whose subscription was never checked is reported as unchecked, whatever
        // HasActivePackage holds.
        _subscriptionStatus = session.SubscriptionCheckedAt is null
            ? SubscriptionStatus.Unchecked
            : new SubscriptionStatus(
                session.HasActivePackage,
                session.HasActivePackage ? session.SubscriptionLabel : "بسته فعال Callero وجود ندارد",
                session.HasActivePackage ? "verified" : "inactive",
                session.SubscriptionExpiresAt,
                session.SubscriptionCheckedAt);
    }

    private void SaveCurrentSession(SubscriptionStatus subscriptionStatus)
    {
        if (_authSession is null)
        {
            return;
        }

        // Copies the record with the new subscription fields and persists it, so the next start
        // can restore this status through ApplySession.
        _authSession = _authSession with
        {
            HasActivePackage = subscriptionStatus.HasActivePackage,
            SubscriptionLabel = subscriptionStatus.PlanName,
            SubscriptionExpiresAt = subscriptionStatus.ExpiresAt,
            SubscriptionCheckedAt = subscriptionStatus.CheckedAt
        };

        _authSessionStore.Save(_authSession);
    }

    private static bool CanKeepPreviousSubscriptionStatus(SubscriptionStatus status)
    {
        // A missing expiry counts as open-ended; an expired package cannot be kept.
        return status.HasActivePackage
            && (status.ExpiresAt is null || status.ExpiresAt > DateTimeOffset.Now);
    }

    private async Task<SubscriptionStatus> CheckCurrentSubscriptionAsync(bool showErrors)
    {
        if (_authSession is null)
        {
            return SubscriptionStatus.Inactive;
        }

        // Captured before the request so a failed check can fall back to it.
        var previousStatus = _subscriptionStatus;
        _isCheckingSubscription = true;
        _lastAction = "در حال بررسی اشتراک";
        RefreshUi();

        try
        {
            var status = await _apiClient.GetSubscriptionAsync(_authSession.AccessToken);
            _subscriptionStatus = status;
            SaveCurrentSession(status);
            _lastAction = status.HasActivePackage ? "اشتراک فعال تایید شد" : "اشتراک فعالی پیدا نشد";
            DiagnosticsLog.Info($"Subscription checked. active={status.HasActivePackage}; status={status.Status}; plan={status.PlanName}");
            await SendTelemetryBestEffortAsync("subscription_checked");
            return status;
        }
        catch (CalleroApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            DiagnosticsLog.Warn("Subscription check returned unauthorized; clearing stored session.");
            _authSessionStore.Clear();
            _authSession = null;
            _subscriptionStatus = SubscriptionStatus.Inactive;
            _signedInPhone = "وارد نشده‌اید";
            ShowLogin();
            return _subscriptionStatus;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Subscription check failed.", ex);
            // Other failures keep the previous status only while it is still an unexpired active
            // package.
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

    private async Task LoadRemoteRouteCatalogAsync(bool preferLastConnectedCatalog = false)
    {
        if (_isLoadingLocations)
        {
            return;
        }

        _isLoadingLocations = true;
        _lastAction = "در حال بارگذاری دسته‌بندی مسیرها";
        RefreshUi();

        try
        {
            var categories = await _apiClient.GetCatalogsAsync();
            if (categories.Count > 0)
            {
                // The last connected catalog is preferred only when asked for. If
                // ReplaceCategories leaves no selection, the first category is loaded; Count > 0
                // makes First() safe.
                ReplaceCategories(categories, preferLastConnectedCatalog ? _appSettings.LastConnectedCatalogId : null);
                var categoryToLoad = _selectedCategory ?? _categories.First();
                // This method already holds the busy flag. Passing manageBusy: false stops the
                // inner call from seeing the flag and returning at once.
                await LoadLocationsForCategoryAsync(categoryToLoad, manageBusy: false);
                return;
            }

            // An empty catalog list and a failed catalog request both fall back to the flat route
            // list.
            DiagnosticsLog.Warn("Callero categories API returned no published categories; loading flat route list.");
            await LoadFlatLocationsAsync("هیچ دسته‌بندی منتشرشده‌ای پیدا نشد", manageBusy: false);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Loading Callero categories failed; loading flat route list.", ex);
            await LoadFlatLocationsAsync("بارگذاری دسته‌بندی مسیرها ناموفق بود", manageBusy: false);
        }
        finally
        {
            _isLoadingLocations = false;
            RefreshUi();
        }
    }

    private async Task LoadLocationsForCategoryAsync(CalleroCatalog category, bool manageBusy = true)
    {
        if (manageBusy && _isLoadingLocations)
        {
            return;
        }

        if (manageBusy)
        {
            _isLoadingLocations = true;
        }

        _lastAction = "در حال بارگذاری مسیرهای " + category.DisplayLabel;
        RefreshUi();

        try
        {
            var servers = await _apiClient.GetServersByCatalogAsync(category.PublicId);
            // The category becomes selected only when it has servers, so an empty category never
            // replaces a working list.
            if (servers.Count > 0)
            {
                SetSelectedCategory(category);
                ReplaceServerLocations(servers);
                _lastAction = FaNumber(servers.Count) + " مسیر برای " + category.DisplayLabel + " بارگذاری شد";
                DiagnosticsLog.Info(_lastAction + "; categoryPublicId=" + category.PublicId);
            }
            else if (_servers.Count == 0)
            {
                DiagnosticsLog.Warn("Callero category returned no published locations. category=" + category.DisplayLabel + "; publicId=" + category.PublicId);
                ClearServerLocations();
                _lastAction = "برای " + category.DisplayLabel + " مسیری منتشر نشده است";
            }
            else
            {
                DiagnosticsLog.Warn("Callero category returned no published locations. category=" + category.DisplayLabel + "; publicId=" + category.PublicId);
                _lastAction = "برای " + category.DisplayLabel + " مسیری منتشر نشده است؛ لیست قبلی حفظ شد";
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Loading Callero category locations failed. category=" + category.DisplayLabel + "; publicId=" + category.PublicId, ex);
            _lastAction = _servers.Count == 0 ? "بارگذاری مسیرهای " + category.DisplayLabel + " ناموفق بود" : "بارگذاری مسیرهای " + category.DisplayLabel + " ناموفق بود؛ لیست قبلی حفظ شد";
        }
        finally
        {
            // When called with manageBusy: false, the caller owns the flag and its final
            // RefreshUi.
            if (manageBusy)
            {
                _isLoadingLocations = false;
                RefreshUi();
            }
        }
    }
}
