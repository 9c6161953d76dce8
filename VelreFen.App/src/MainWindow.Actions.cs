/*
 * Prepares a connection from the main window. It blocks connecting unless the user is signed in
 * and has an active subscription. It fetches and caches the tunnel configuration for each
 * location, and builds the list of apps whose traffic goes through the tunnel. Refusals and
 * failures set _lastAction, write to DiagnosticsLog and refresh the UI.
 */
using System.Windows;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns false when there is no session, after opening login, or when no active package is
    /// found. The stored status is used only if it already shows an active package. Otherwise the
    /// status is re-checked with showErrors false, so this method shows the only message box.
    /// </summary>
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

        var subscriptionStatus = _subscriptionStatus.HasActivePackage
            ? _subscriptionStatus
            : await CheckCurrentSubscriptionAsync(showErrors: false);
        if (subscriptionStatus.HasActivePackage)
        {
            return true;
        }

        // The server's own error text is used only when the status is "unknown" and that text is
        // non-blank; every other case gets the generic subscription message.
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
        // Locations without a public id skip the API, the cache and the sign-in check. They return
        // a default profile built from the server endpoint, an empty argument list and the
        // server's own protocol.
        if (string.IsNullOrWhiteSpace(server.PublicId))
        {
            var fallback = WireGuardProfile.DefaultFree(server.Endpoint);
            return new LocationConfigResult(fallback.ToConfigText([]), fallback, server.Protocol);
        }

        // The key includes the transport, so each transport of a server gets its own cache entry.
        // Cached results are returned even when the session is gone.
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
            // Only successful fetches are cached, so a failed location is fetched again on the
            // next call.
            _locationConfigCache[cacheKey] = configResult;
            // Only the transport-less fetch writes its result back into the server entry.
            if (transport is null)
            {
                UpdateServerAfterConfigFetch(server, configResult);
            }

            MarkCalleroAccessVerified();
            DiagnosticsLog.Info(
                $"Loaded protected Callero config. location={server.DisplayName}; publicId={server.PublicId}; " +
                $"protocol={configResult.Protocol}; configId={configResult.ConfigId ?? "<empty>"}; " +
                $"endpoint={configResult.Profile?.PeerEndpoint ?? server.Endpoint}");
            return configResult;
        }
        catch (CalleroApiException apiEx)
        {
            // API failures first update route state through ApplyRouteConfigApiFailure. Both catch
            // paths rethrow, so callers see the failure even when a message box was shown.
            ApplyRouteConfigApiFailure(apiEx);
            DiagnosticsLog.Error($"Loading Callero config failed for {server.DisplayName}.", apiEx);

            if (showErrors)
            {
                MessageBox.Show(this, GetFriendlyApiError(apiEx, "آماده\u200Cسازی مسیر انتخاب\u200Cشده ناموفق بود."), "مسیر", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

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

    private IReadOnlyCollection<TunnelApp> BuildConnectionAllowedApps()
    {
        // Builds new copies of the allowed apps, so entries added or removed here do not change
        // _apps. Related and running game executables are added only when their path is not
        // already listed. Paths are compared without case, so "C:\Game\A.exe" and "c:\game\a.EXE"
        // count as one entry.
        var expandedApps = _apps.Where(app => app.IsAllowed)
            .Select(CloneAllowedApp)
            .ToList();

        foreach (var relatedApp in InstalledAppScanner.ExpandRelatedGameExecutables(expandedApps))
        {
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

    private static TunnelApp CloneAllowedApp(TunnelApp app)
    {
        // Every copy is marked allowed, including apps that were added only through expansion.
        return new TunnelApp
        {
            Id = app.Id,
            Name = app.Name,
            Path = app.Path,
            Kind = app.Kind,
            DiscoverySource = app.DiscoverySource,
            InstallDirectory = app.InstallDirectory,
            // The destination policy resolves an app by its policy entry, so the copy keeps it.
            PolicyKey = app.PolicyKey,
            PolicyIconData = app.PolicyIconData,
            IsAllowed = true
        };
    }
}
