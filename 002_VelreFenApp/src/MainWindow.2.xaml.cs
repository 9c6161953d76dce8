using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow : Window
{
    private async Task LoadFlatLocationsAsync(string fallbackReason, bool manageBusy = true, string? requiredServerPublicId = null)
    {
        // With manageBusy false, the caller owns _isLoadingLocations and the final RefreshUi, and
        // this call neither checks nor resets the flag.
        if (manageBusy && _isLoadingLocations) return;
        if (manageBusy)
        {
            _isLoadingLocations = true;
        }

        _lastAction = "در حال بارگذاری همه مسیرها";
        RefreshUi();

        try
        {
            var servers = await _apiClient.GetServersAsync();
            // An empty response never wipes a populated list; it clears only when nothing was
            // loaded before. A failure follows the same rule below.
            if (servers.Count == 0)
            {
                DiagnosticsLog.Warn("Callero flat locations API returned no published locations. reason=" + fallbackReason);
                if (_servers.Count == 0)
                {
                    ClearServerLocations();
                    _lastAction = "هیچ مسیر منتشرشده‌ای پیدا نشد";
                }
                else
                {
                    _lastAction = "هیچ مسیر تازه‌ای دریافت نشد؛ لیست قبلی حفظ شد";
                }

                return;
            }

            // When the caller needs a specific routable location and the new list lacks it, the
            // current list and selection are kept.
            if (requiredServerPublicId is not null &&
                FindRoutableServer(servers, requiredServerPublicId) is null)
            {
                return;
            }

            // The flat list spans all categories, so the category selection is cleared before the
            // locations are swapped in.
            SetSelectedCategory(null);
            ReplaceServerLocations(servers);
            _lastAction = FaNumber(servers.Count) + " مسیر بارگذاری شد";
            DiagnosticsLog.Info(_lastAction + "; fallbackReason=" + fallbackReason);
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Loading Callero flat locations failed. reason=" + fallbackReason, exception);

            if (_servers.Count == 0)
            {
                ClearServerLocations();
                _lastAction = "بارگذاری مسیرها ناموفق بود";
            }
            else
            {
                _lastAction = "بارگذاری مسیرها ناموفق بود؛ لیست قبلی حفظ شد";
            }
        }
        finally
        {
            if (manageBusy)
            {
                _isLoadingLocations = false;
                RefreshUi();
            }
        }
    }

    private void ReplaceCategories(IReadOnlyList<CalleroCatalog> categories, string? preferredCatalogId)
    {
        var previousPublicId = _selectedCategory?.PublicId ?? preferredCatalogId;
        _categories.Clear();
        foreach (var category in categories)
        {
            _categories.Add(category);
        }

        // Expects at least one category; with none, First throws. The previous selection wins over
        // the preferred id, then the first category with locations.
        var selected = _categories.FirstOrDefault(category => !string.IsNullOrWhiteSpace(previousPublicId) && string.Equals(category.PublicId, previousPublicId, StringComparison.OrdinalIgnoreCase))
                       ?? _categories.FirstOrDefault(category => category.LocationsCount > 0)
                       ?? _categories.First();

        SetSelectedCategory(selected);
    }

    private void SetSelectedCategory(CalleroCatalog? selected)
    {
        _isSyncingCategorySelection = true;
        try
        {
            _selectedCategory = selected;
            CategoryCombo.SelectedItem = selected;
        }
        finally
        {
            _isSyncingCategorySelection = false;
        }
    }

    /// <summary>
    /// Returns null for a blank id and ignores matches that have no route config.
    /// </summary>
    private static ServerLocation? FindRoutableServer(IEnumerable<ServerLocation> servers, string? publicId)
    {
        return !string.IsNullOrWhiteSpace(publicId)
            ? servers.FirstOrDefault(server => server.HasRouteConfig && string.Equals(server.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    private void ReplaceServerLocations(IReadOnlyList<ServerLocation> locations)
    {
        if (locations.Count == 0)
        {
            ClearServerLocations();
            return;
        }

        var previousPublicId = _selectedServer.PublicId;
        var previousName = _selectedServer.Name;
        // Captured before the list is cleared, so that a route that is starting or running keeps
        // its selection through the replacement.
        var preserveConnectedSelection = _connectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected;
        var connectedSelection = _selectedServer;

        _servers.Clear();
        foreach (var location in locations)
        {
            _servers.Add(location);
        }

        if (preserveConnectedSelection &&
            connectedSelection.HasRouteConfig &&
            !_servers.Any(server => IsSameServer(server, connectedSelection)))
        {
            // Keep an already-running route visible even if the new list
            // no longer contains it.
            _servers.Add(connectedSelection);
        }

        RefreshSuggestedServers();

        // Selection falls back in order: same PublicId, same name, first routable, first entry.
        // The list is non-empty here, so First cannot throw.
        var selected = _servers.FirstOrDefault(server => !string.IsNullOrWhiteSpace(previousPublicId) && string.Equals(server.PublicId, previousPublicId, StringComparison.OrdinalIgnoreCase))
                       ?? _servers.FirstOrDefault(server => string.Equals(server.Name, previousName, StringComparison.OrdinalIgnoreCase))
                       ?? _servers.FirstOrDefault(server => server.HasRouteConfig)
                       ?? _servers.First();

        SelectServerWithoutWritingProfile(selected);
    }

    private void SelectServerWithoutWritingProfile(ServerLocation server)
    {
        _selectedServer = server;
        // The last probe belonged to the previous selection, so it is discarded.
        _lastRouteProbe = null;
        _isSyncingServerSelection = true;
        try
        {
            var suggested = _servers.Contains(server) ? server : null;
            SuggestedServersList.SelectedItem = suggested;
            RouteCombo.SelectedItem = server;
        }
        finally
        {
            _isSyncingServerSelection = false;
        }
    }

    private void RefreshSuggestedServers()
    {
        _suggestedServers.Clear();
        // Keeps the three best-scoring routable locations, with ties broken by display name in the
        // current culture.
        var ranked = _servers
            .Where(server => server.HasRouteConfig)
            .OrderBy(GetRouteScore)
            .ThenBy(server => server.DisplayName, StringComparer.CurrentCulture)
            .Take(3)
            .ToList();

        if (ranked.Count == 0)
        {
            // Without routable locations, still show the first few
            // locations instead of an empty box.
            ranked = _servers.Take(3).ToList();
        }

        foreach (var server in ranked)
        {
            _suggestedServers.Add(server);
        }
    }

    /// <summary>
    /// Lower scores rank first. Unmeasured values are replaced by fixed defaults. Example: ping 40,
    /// loss 0, jitter 4, load 30 and state "tested" give 40 + 0 + 6 + 21 + 0 = 67. A location with
    /// no measurements and no raw ping scores 650 + 60 + 37.5 + 38.5 + 90 = 876.
    /// </summary>
    private static double GetRouteScore(ServerLocation server)
    {
        var ping = server.EffectivePingMs > 0 ? server.EffectivePingMs : 650;
        // Loss uses >= 0 because zero loss is a real measurement, and only a negative value counts
        // as unmeasured. Ping, jitter and load treat zero as missing.
        var loss = server.MeasuredLossPercent >= 0 ? server.MeasuredLossPercent : 4;
        var jitter = server.MeasuredJitterMs > 0 ? server.MeasuredJitterMs : 25;
        var load = server.LoadPercent > 0 ? server.LoadPercent : 55;
        // A failed test adds 500. An untested location costs 30 if it has a raw ping and 90
        // otherwise.
        var statusPenalty = server.TestState switch
        {
            "tested" => 0,
            "testing" => 20,
            "failed" => 500,
            _ when server.PingMs > 0 => 30,
            _ => 90,
        };

        return ping + (loss * 15) + (jitter * 1.5) + (load * 0.7) + statusPenalty;
    }

    private void ClearServerLocations()
    {
        _servers.Clear();
        _suggestedServers.Clear();
        // Cached configs belong to the old list, so they are dropped with it.
        _locationConfigCache.Clear();
        SelectServerWithoutWritingProfile(CreateEmptyRouteState());
    }

    private static ServerLocation CreateEmptyRouteState()
    {
        return new ServerLocation(0, "مسیر انتخاب نشده", "مسیر انتخاب نشده", string.Empty, "داده از سرور دریافت نشده است", string.Empty, 0, 0, "در انتظار سرور", false);
    }

    /// <summary>
    /// The button toggles: it disconnects when connected and connects when disconnected. Clicks
    /// during a server switch or while connecting are ignored.
    /// </summary>
    private async void ConnectClick(object sender, RoutedEventArgs e)
    {
        if (_isSwitchingServer)
        {
            return;
        }

        if (_connectionStatus == ConnectionStatus.Connected)
        {
            await DisconnectAsync();
            return;
        }

        if (_connectionStatus == ConnectionStatus.Connecting)
        {
            return;
        }

        var selectionMessage = await ConnectSelectedServerAsync();
        if (selectionMessage is not null)
        {
            MessageBox.Show(this, selectionMessage, "انتخاب بازی", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task<string?> ConnectSelectedServerAsync()
    {
        // A click during policy application or preparation is ignored and returns null, so no
        // dialog appears. A dialog is shown only for a non-null return.
        if (_isApplyingAppPolicy || _isPreparingConnection)
        {
            return null;
        }

        await ApplyPendingAppPolicyAsync(userInitiated: true);
        if (!_apps.Any(app => app.IsAllowed))
        {
            _lastAction = "ابتدا بازی مورد نظر را از لیست بازی ها انتخاب و دوباره تلاش کنید";
            RefreshUi();
            return "ابتدا بازی مورد نظر را از لیست بازی ها انتخاب و دوباره تلاش کنید";
        }

        _isPreparingConnection = true;
        try
        {
            await ConnectSelectedServerCoreAsync();
        }
        finally
        {
            _isPreparingConnection = false;
        }

        return null;
    }

    private async Task ConnectSelectedServerCoreAsync()
    {
        // The update, subscription and route checks all run before the status becomes Connecting,
        // so an early return leaves the connection state unchanged.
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

        WindowsDestinationPolicy destinationPolicy;
        DestinationRoutes destinationRoutes;
        IReadOnlyCollection<TunnelApp> allowedApps;
        try
        {
            // _authSession is non-null here, because EnsureActivePackageBeforeConnectAsync returns
            // false without a session. The policy is fetched before the status changes, so a
            // failure here needs no rollback.
            destinationPolicy = await _apiClient.GetWindowsDestinationPolicyAsync(_authSession!.AccessToken);
            allowedApps = BuildConnectionAllowedApps();
            destinationRoutes = destinationPolicy.ForApps(allowedApps);
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Could not load the Windows destination policy.", exception);
            _lastAction = "دریافت فهرست مقصدها از سرور ناموفق بود. دوباره تلاش کنید.";
            RefreshUi();
            return;
        }

        // An empty app set is still accepted when the policy supplies destination routes for it.
        if (allowedApps.Count == 0 && destinationRoutes.IsEmpty)
        {
            _lastAction = "حداقل یک برنامه را انتخاب کنید. مقصد عمومی برای اتصال تعریف نشده است.";
            DiagnosticsLog.Warn("Connect blocked because no games or destinations are selected.");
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
            // This diagnostic runs before the tunnel route changes.
            await ProbeSelectedServerAsync("Pre-connect route probe");
            _lastAction = "در حال شروع مسیر";
            RefreshUi();
            DiagnosticsLog.Info($"UI selected game count including hidden health checks: {allowedApps.Count}");
            var configResult = await ConnectUsingAvailableTransportsAsync(allowedApps, destinationRoutes);
            // These fields are assigned only after a transport has connected. The catch blocks
            // reset them, so a failed attempt leaves no half-set connection.
            _destinationPolicy = destinationPolicy;
            _activeDestinationRoutes = destinationRoutes;
            _connectedAt = DateTimeOffset.Now;
            _connectionRecoveredFromPreviousRun = false;
            // Saved with the exact app set and policy revision in use. A user disconnect clears
            // this entry.
            _connectionStateStore.SaveActive(_selectedServer, allowedApps, NetworkLockCheck.IsChecked == true, _configPath, _activeAppPolicyRevision);
            RememberConnectedServer();
            _lastAction = "مسیر متصل شد";
            DiagnosticsLog.Info("Connect workflow completed successfully.");
            StartRunningGameWatcher();
            await SendTelemetryBestEffortAsync("connection_started", payload: BuildProtocolTelemetryPayload(configResult));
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
            _activeDestinationRoutes = null;
            _destinationPolicy = null;
            // A TimeoutException gets its own message, telling the user that no protocol of this
            // route reached the internet.
            _lastAction = exception is TimeoutException
                ? "هیچ‌یک از پروتکل‌های این مسیر به اینترنت نرسید. مسیر دیگری را امتحان کنید."
                : GetFriendlyApiError(exception, "اتصال ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.");
            RefreshUi();
            MessageBox.Show(this, _lastAction, "اتصال ناموفق", MessageBoxButton.OK, MessageBoxImage.Warning);
            await SendTelemetryBestEffortAsync("connection_failed", payload: new Dictionary<string, object?>
            {
                ["reason"] = exception.Message
            });
        }

        RefreshUi();
    }

    private void RememberConnectedServer()
    {
        // Locations without a PublicId are never remembered.
        if (string.IsNullOrWhiteSpace(_selectedServer.PublicId))
        {
            return;
        }

        // Settings are compared by value, so the file is written only when the remembered ids
        // actually change.
        var updated = _appSettings with
        {
            LastConnectedServerPublicId = _selectedServer.PublicId,
            LastConnectedCatalogId = _selectedCategory?.PublicId,
        };
        if (updated != _appSettings)
        {
            _appSettings = updated;
            _appSettingsStore.Save(_appSettings);
        }
    }

    private async Task DisconnectAsync()
    {
        var disconnected = false;
        try
        {
            DiagnosticsLog.Info("User clicked disconnect.");
            StopRunningGameWatcher();
            await _tunnelController.DisconnectAsync();
            if (_connectionRecoveredFromPreviousRun)
            {
                // A session recovered from a previous run must still stop
                // the existing tunnel on disconnect.
                await _tunnelController.StopExistingAsync();
            }

            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _activeTransport = null;
            _activeDestinationRoutes = null;
            _destinationPolicy = null;
            _connectionRecoveredFromPreviousRun = false;
            _connectionStateStore.Clear("user disconnect");
            disconnected = true;
            _lastAction = "قطع شد";
            await SendTelemetryBestEffortAsync("connection_stopped");
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Disconnect failed.", exception);
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _lastAction = "قطع اتصال ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
        }
        finally
        {
            RefreshUi();
        }

        // The pending app policy is applied only after a clean disconnect.
        if (disconnected)
        {
            await ApplyPendingAppPolicyAsync(userInitiated: false);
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

        // A cached active status skips the network check; only an inactive one is queried again.
        var status = _subscriptionStatus.HasActivePackage
            ? _subscriptionStatus
            : await CheckCurrentSubscriptionAsync(updateUi: false);
        if (status.HasActivePackage)
        {
            return true;
        }

        // For status "unknown" the returned error text is shown, since the package state could not
        // be determined. Otherwise the generic subscription message is shown.
        var message = status.Status == "unknown" && !string.IsNullOrWhiteSpace(status.ErrorMessage)
            ? status.ErrorMessage
            : "برای اتصال باید اشتراک فعال Callero داشته باشید.";
        _lastAction = "برای اتصال اشتراک فعال لازم است";
        DiagnosticsLog.Warn("Connect blocked because no active subscription was found. status=" + status.Status + "; message=" + message);
        RefreshUi();
        MessageBox.Show(this, message, "اشتراک فعال نیست", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private async Task<LocationConfigResult> EnsureLocationConfigAsync(
        ServerLocation server,
        bool showErrors,
        RouteTransport? transport = null)
    {
        // Locations without a PublicId use the default free profile. No sign-in, cache or request
        // is involved.
        if (string.IsNullOrWhiteSpace(server.PublicId))
        {
            var fallback = WireGuardProfile.DefaultFree(server.Endpoint);
            return new LocationConfigResult(fallback.ToConfigText(), fallback, server.Protocol);
        }

        // Only successful results are cached. Failures are rethrown, so a later call fetches
        // again.
        var cacheKey = BuildLocationConfigCacheKey(server, transport);
        if (_locationConfigCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        if (_authSession is null)
        {
            throw new InvalidOperationException("برای استفاده از این مسیر ابتدا وارد شوید.");
        }

        _lastAction = "در حال آماده‌سازی " + server.DisplayName;
        RefreshUi();

        try
        {
            var result = await _apiClient.GetServerConfigAsync(server.PublicId, _authSession.AccessToken, transport);
            _locationConfigCache[cacheKey] = result;
            if (transport is null)
            {
                // Only the default config updates the listed location;
                // transport attempts must not make it appear on a
                // fallback endpoint.
                UpdateServerAfterConfigFetch(server, result);
            }
            MarkCalleroAccessVerified();
            DiagnosticsLog.Info(
                $"Loaded protected Callero config. location={server.DisplayName}; publicId={server.PublicId}; " +
                $"protocol={result.Protocol}; configId={result.ConfigId ?? "<empty>"}; " +
                $"endpoint={result.Profile?.PeerEndpoint ?? server.Endpoint}");
            return result;
        }
        catch (CalleroApiException exception)
        {
            ApplyRouteConfigApiFailure(exception);
            var message = GetFriendlyApiError(exception, "آماده‌سازی مسیر انتخاب‌شده ناموفق بود.");
            DiagnosticsLog.Error("Loading Callero config failed for " + server.DisplayName + ".", exception);
            if (showErrors)
            {
                MessageBox.Show(this, message, "مسیر", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            throw;
        }
        catch (Exception exception)
        {
            var message = GetFriendlyApiError(exception, "آماده‌سازی مسیر انتخاب‌شده ناموفق بود.");
            DiagnosticsLog.Error("Loading Callero config failed for " + server.DisplayName + ".", exception);
            if (showErrors)
            {
                MessageBox.Show(this, message, "مسیر", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            throw;
        }
    }

    /// <summary>
    /// Example: PublicId "abc" gives "abc" for the default config, and "abc|" plus the transport's
    /// CacheKey for a transport attempt, so the two never overwrite each other. PublicId is not
    /// blank here, because EnsureLocationConfigAsync returns earlier for blank ids.
    /// </summary>
    private static string BuildLocationConfigCacheKey(ServerLocation server, RouteTransport? transport)
    {
        return transport is null
            ? server.PublicId!
            : server.PublicId + "|" + transport.CacheKey;
    }

    private void MarkCalleroAccessVerified()
    {
        // A successful protected config fetch counts as proof of access. An existing active status
        // is kept, so its own details are not overwritten.
        var currentStatus = _subscriptionStatus.HasActivePackage
            ? _subscriptionStatus
            : new SubscriptionStatus(true, "دسترسی Callero تایید شد", "verified_by_config", null, DateTimeOffset.Now);
        _subscriptionStatus = currentStatus;
        SaveCurrentSession(currentStatus);
    }

    private void ApplyRouteConfigApiFailure(CalleroApiException exception)
    {
        // Unauthorized discards the stored session and forces sign-in. A subscription failure is
        // saved together with the server's message.
        if (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            DiagnosticsLog.Warn("Protected Callero config returned unauthorized; clearing stored session.");
            _authSessionStore.Clear();
            _authSession = null;
            _subscriptionStatus = SubscriptionStatus.Inactive;
            _signedInPhone = "وارد نشده‌اید";
            ShowLogin();
        }
        else if (RouteTransportAttemptPlan.IsSubscriptionFailure(exception))
        {
            _subscriptionStatus = new SubscriptionStatus(
                false,
                "بسته Callero لازم است",
                "subscription_required",
                null,
                DateTimeOffset.Now,
                GetFriendlyApiError(exception, "حساب شما بسته فعال Callero ندارد."));
            SaveCurrentSession(_subscriptionStatus);
        }
        else if (exception.StatusCode == HttpStatusCode.NotFound)
        {
            _lastAction = "مسیر انتخاب\u200cشده منتشر نشده است";
        }
    }

    private void UpdateServerAfterConfigFetch(ServerLocation server, LocationConfigResult configResult)
    {
        var updatedServer = server with
        {
            Endpoint = configResult.Profile?.PeerEndpoint ?? server.Endpoint,
            HealthLabel = "مسیر آماده شد",
            Protocol = configResult.Protocol
        };

        // The record from `with` is a new instance, and the list may hold a different instance
        // than server. The reference lookup therefore falls back to a case-insensitive PublicId
        // match. At -1 the location is no longer listed, and only the selection below is updated.
        var index = _servers.IndexOf(server);
        if (index < 0)
        {
            index = _servers.Select((item, itemIndex) => new { item, itemIndex })
                .FirstOrDefault(item => string.Equals(item.item.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase))?.itemIndex ?? -1;
        }

        // The flag marks the list and control writes below as programmatic. It is reset even if
        // one of them throws.
        _isSyncingServerSelection = true;
        try
        {
            if (index >= 0)
            {
                _servers[index] = updatedServer;
                // The suggested list still holds the old instance, so the ranking is rebuilt to
                // pick up the replaced one.
                RefreshSuggestedServers();
            }

            if (string.Equals(_selectedServer.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase) ||
                _selectedServer.Id == server.Id)
            {
                _selectedServer = updatedServer;
                SuggestedServersList.SelectedItem = _servers.Contains(updatedServer) ? updatedServer : null;
                RouteCombo.SelectedItem = updatedServer;
            }
        }
        finally
        {
            _isSyncingServerSelection = false;
        }
    }

    private IReadOnlyCollection<TunnelApp> BuildConnectionAllowedApps()
    {
        // Duplicates are detected by path, case-insensitively, so an executable already selected
        // is not added twice.
        var selectedApps = _apps
            .Where(app => app.IsAllowed)
            .Select(app => app.CreateRoutingSnapshot())
            .ToList();

        // Keep related executables of the selected games in the same
        // protected scope.
        foreach (var relatedApp in InstalledAppScanner.ExpandRelatedGameExecutables(selectedApps))
        {
            if (selectedApps.All(app => !string.Equals(app.Path, relatedApp.Path, StringComparison.OrdinalIgnoreCase)))
            {
                selectedApps.Add(relatedApp);
                DiagnosticsLog.Info("Added hidden related game executable: " + relatedApp.Name + "; " + relatedApp.Path);
            }
        }

        foreach (var runningApp in _runningGameRelatedApps)
        {
            if (selectedApps.All(app => !string.Equals(app.Path, runningApp.Path, StringComparison.OrdinalIgnoreCase)))
            {
                selectedApps.Add(runningApp);
                DiagnosticsLog.Info("Added running game related executable: " + runningApp.Name + "; " + runningApp.Path);
            }
        }

        // Runs after both expansions, so the client's own executable cannot re-enter through a
        // related or running app.
        if (selectedApps.RemoveAll(app => StaticWireGuardConfig.IsCalleroExecutable(app.Path)) > 0)
        {
            DiagnosticsLog.Warn("Removed Callero.exe from selected tunnel apps; API traffic stays direct.");
        }

        return selectedApps;
    }
}
