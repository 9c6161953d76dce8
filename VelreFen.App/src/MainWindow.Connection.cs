/*
 * Loads the route locations, keeps the category and suggested-server selections in step with them,
 * and runs the connect and disconnect workflows for the main window. A connect click goes through
 * ConnectSelectedServerAsync, which applies any pending app policy and checks that at least one
 * app is allowed. ConnectSelectedServerCoreAsync then checks for an update and an active package,
 * fetches the destination policy, probes the route and starts a transport. All steps share
 * _connectionStatus and _lastAction, and each ends with RefreshUi so the window shows the result.
 * Busy flags stop overlapping runs, and the syncing flags mark selection changes made by code.
 */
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
    /// <summary>
    /// Fetches every published location. The current list is replaced only by a non-empty response
    /// that passes the optional required-id check. An empty response or a failure clears the list
    /// only when no list was loaded before. With manageBusy false, the caller owns the busy flag,
    /// so the re-entry check, the reset and the final RefreshUi are skipped.
    /// </summary>
    private async Task LoadFlatLocationsAsync(string fallbackReason, bool manageBusy = true, string? requiredServerPublicId = null)
    {
        // A second call made while a managed load is running returns at once instead of loading
        // twice.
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

            // A saved selection must still exist in the new list, with a route config, before the
            // list is replaced. If a required id is missing or only non-routable in the response,
            // the old list stays and the saved route is not lost.
            if (requiredServerPublicId is not null &&
                FindRoutableServer(servers, requiredServerPublicId) is null)
            {
                _lastAction = "مسیر ذخیره‌شده در فهرست تازه نبود؛ لیست قبلی حفظ شد";
                return;
            }

            // The flat list belongs to no category, so the category selection is cleared before
            // the locations are swapped.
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
            // The finally block runs after the early returns and the catch too, so a managed load
            // always resets the flag and refreshes the window.
            if (manageBusy)
            {
                _isLoadingLocations = false;
                RefreshUi();
            }
        }
    }

    /// <summary>
    /// Picks the category to select in this order: the category matching the current or preferred
    /// id (case-insensitive), then the first one with locations, then the first one. First() throws
    /// on an empty list, so callers must pass at least one category.
    /// </summary>
    private void ReplaceCategories(IReadOnlyList<CalleroCatalog> categories, string? preferredCatalogId)
    {
        // The current selection wins, and preferredCatalogId is used only when no category is
        // selected yet.
        var previousPublicId = _selectedCategory?.PublicId ?? preferredCatalogId;
        _categories.Clear();
        foreach (var category in categories)
        {
            _categories.Add(category);
        }

        var selected = _categories.FirstOrDefault(category => !string.IsNullOrWhiteSpace(previousPublicId) && string.Equals(category.PublicId, previousPublicId, StringComparison.OrdinalIgnoreCase))
                       ?? _categories.FirstOrDefault(category => category.LocationsCount > 0)
                       ?? _categories.First();

        SetSelectedCategory(selected);
    }

    /// <summary>
    /// The syncing flag is true only while the field and the combo are assigned. The finally block
    /// resets it even if the assignment throws.
    /// </summary>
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
    /// A null or blank id returns null without scanning. A match needs a route config and the same
    /// public id in any letter case.
    /// </summary>
    private static ServerLocation? FindRoutableServer(IEnumerable<ServerLocation> servers, string? publicId)
    {
        return !string.IsNullOrWhiteSpace(publicId)
            ? servers.FirstOrDefault(server => server.HasRouteConfig && string.Equals(server.PublicId, publicId, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// Takes the three routable locations with the lowest GetRouteScore. Ties are ordered by
    /// display name in the current culture.
    /// </summary>
    private void RefreshSuggestedServers()
    {
        _suggestedServers.Clear();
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

    private static ServerLocation CreateEmptyRouteState()
    {
        return new ServerLocation(0, "مسیر انتخاب نشده", "مسیر انتخاب نشده", string.Empty, "داده از سرور دریافت نشده است", string.Empty, 0, 0, "در انتظار سرور", false);
    }

    /// <summary>
    /// Checks run in this order: a server switch in progress ignores the click, a connected state
    /// turns the click into a disconnect, and a connect in progress ignores it. Only a non-null
    /// message from the connect path is shown in a dialog.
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

    /// <summary>
    /// Returns a message only when no app is allowed. It returns null when a policy apply or a
    /// connect is already running, and after any connect attempt. The pending policy is applied
    /// first so that IsAllowed reflects it.
    /// </summary>
    private async Task<string?> ConnectSelectedServerAsync()
    {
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
            // Resetting in finally keeps a failed connect from blocking every later click.
            _isPreparingConnection = false;
        }

        return null;
    }

    /// <summary>
    /// Each gate before the status change returns without touching _connectionStatus, so a blocked
    /// connect leaves the window disconnected.
    /// </summary>
    private async Task ConnectSelectedServerCoreAsync()
    {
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
            // The destination policy is fetched with the signed-in session's token. A failure in
            // the fetch or in ForApps aborts the connect before any status change.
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

        // The connect is blocked only when there is neither an app nor a destination route, so
        // destination routes alone are enough to connect.
        if (allowedApps.Count == 0 && destinationRoutes.IsEmpty)
        {
            _lastAction = "حداقل یک برنامه را انتخاب کنید. مقصد عمومی برای اتصال تعریف نشده است.";
            DiagnosticsLog.Warn("Connect blocked because no games or destinations are selected.");
            RefreshUi();
            return;
        }
        DiagnosticsLog.Info("User clicked connect.");
        _connectionStatus = ConnectionStatus.Connecting;
        // The protocol counters are reset so the progress display starts fresh for this attempt.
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
            // The active route state is committed only after a transport connects. If this call
            // throws, none of the assignments below happen.
            var configResult = await ConnectUsingAvailableTransportsAsync(allowedApps, destinationRoutes);
            _destinationPolicy = destinationPolicy;
            _activeDestinationRoutes = destinationRoutes;
            _connectedAt = DateTimeOffset.Now;
            _connectionRecoveredFromPreviousRun = false;
            // Persists the active connection, with the network-lock choice and the current app
            // policy revision, after the connection succeeds.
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
            // A cancel returns to disconnected without a dialog. The final RefreshUi shows the
            // message.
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
            // A TimeoutException means no protocol of the route reached the internet. Other errors
            // go through GetFriendlyApiError, with a generic fallback message.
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

        // This covers the success and cancel paths, which do not refresh inside their own blocks.
        RefreshUi();
    }

    /// <summary>
    /// Records the last connected location and category. A location without a public id is skipped.
    /// Settings are saved only when the new record differs in value, so an unchanged choice causes
    /// no write.
    /// </summary>
    private void RememberConnectedServer()
    {
        if (string.IsNullOrWhiteSpace(_selectedServer.PublicId))
        {
            return;
        }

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

    /// <summary>
    /// disconnected becomes true only after every step in the try block succeeds. The pending app
    /// policy is then applied outside the try, so its failures are not handled here.
    /// </summary>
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
            // On failure the window still shows disconnected, but the saved connection state is
            // not cleared.
            _connectionStatus = ConnectionStatus.Disconnected;
            _connectedAt = null;
            _lastAction = "قطع اتصال ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
        }
        finally
        {
            RefreshUi();
        }

        if (disconnected)
        {
            await ApplyPendingAppPolicyAsync(userInitiated: false);
        }
    }

    /// <summary>
    /// The key is the public id alone when there is no transport. Otherwise it is the public id and
    /// the transport key joined by a pipe: "abc" with key "ws" gives "abc|ws".
    /// </summary>
    private static string BuildLocationConfigCacheKey(ServerLocation server, RouteTransport? transport)
    {
        return transport is null
            ? server.PublicId
            : server.PublicId + "|" + transport.CacheKey;
    }

    /// <summary>
    /// An existing active status is kept. Otherwise a config that was fetched is taken as proof of
    /// access, and an active status stamped with the current time is stored and saved with the
    /// session.
    /// </summary>
    private void MarkCalleroAccessVerified()
    {
        var currentStatus = _subscriptionStatus.HasActivePackage
            ? _subscriptionStatus
            : new SubscriptionStatus(true, "دسترسی Callero تایید شد", "verified_by_config", null, DateTimeOffset.Now, null);
        _subscriptionStatus = currentStatus;
        SaveCurrentSession(currentStatus);
    }

    /// <summary>
    /// Maps a protected-config failure to state. 401 drops the stored session and shows the login,
    /// a subscription failure stores an inactive status, and 404 only sets the message. Any other
    /// status changes nothing.
    /// </summary>
    private void ApplyRouteConfigApiFailure(CalleroApiException exception)
    {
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

    /// <summary>
    /// Locations are immutable records, so a copy carrying the fetched endpoint and protocol
    /// replaces the old one. The copy keeps the old endpoint when the profile has none.
    /// </summary>
    private void UpdateServerAfterConfigFetch(ServerLocation server, LocationConfigResult configResult)
    {
        var updatedServer = server with
        {
            Endpoint = configResult.Profile?.PeerEndpoint ?? server.Endpoint,
            HealthLabel = "مسیر آماده شد",
            Protocol = configResult.Protocol
        };

        // A reference lookup is tried first. If the list was reloaded meanwhile, the lookup falls
        // back to a case-insensitive public-id match, and -1 means the location is gone.
        var index = _servers.IndexOf(server);
        if (index < 0)
        {
            index = _servers.Select((item, itemIndex) => new { item, itemIndex })
                .FirstOrDefault(item => string.Equals(item.item.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase))?.itemIndex ?? -1;
        }

        // The flag marks the list and combo updates below as changes made by code rather than by
        // the user.
        _isSyncingServerSelection = true;
        try
        {
            if (index >= 0)
            {
                _servers[index] = updatedServer;
                RefreshSuggestedServers();
            }

            // The selection matches by public id or by numeric id, so it is updated even when only
            // one of them agrees.
            if (string.Equals(_selectedServer.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase) ||
                _selectedServer.Id == server.Id)
            {
                _selectedServer = updatedServer;
                // The suggested list selects the copy only when _servers holds it. Otherwise its
                // selection is cleared.
                SuggestedServersList.SelectedItem = _servers.Contains(updatedServer) ? updatedServer : null;
                RouteCombo.SelectedItem = updatedServer;
            }
        }
        finally
        {
            _isSyncingServerSelection = false;
        }
    }
}
