/*
 * Restores the app selection and server from the last connection, stops a connection carried over
 * from an earlier run, counts monitors, and loads route catalogs from the API. App restore marks
 * existing entries as allowed by case-insensitive path match. It then appends saved apps whose
 * files still exist and reapplies the filter. Catalog loading holds `_isLoadingLocations` across
 * the whole chain and calls the per-category load with `manageBusy` false, so the flag is cleared
 * and the UI refreshed once, in the outer `finally`. If the catalog list is empty or the request
 * throws, it falls back to a flat route list.
 */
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
        // Blank paths are dropped, and the set ignores case, so "C:\A.exe" and "c:\a.exe" count as
        // one path.
        var selectedPaths = apps
            .Where(app => !string.IsNullOrWhiteSpace(app.Path))
            .Select(app => app.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var app in _apps)
        {
            // Every existing entry is overwritten, so apps missing from the saved list end up
            // deselected rather than keeping their earlier state.
            app.IsAllowed = selectedPaths.Contains(app.Path);
        }

        foreach (var saved in apps)
        {
            // A saved app is skipped if it has no path, is already listed (ignoring case), or its
            // file no longer exists; only the remaining apps are appended, already allowed.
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

        // Runs once after both passes so the filtered view sees the new flags and the appended
        // apps together.
        ApplyGameFilter();
    }

    private void RestoreSelectedServer(LastConnectionServer server)
    {
        // The first candidate matching on any of three keys wins. Public id and endpoint are
        // compared ordinally ignoring case, and only when the saved value is non-blank. Name is
        // compared in the current culture ignoring case and is always checked.
        var selectedServer = _servers.FirstOrDefault(candidate =>
            (!string.IsNullOrWhiteSpace(server.PublicId)
             && string.Equals(candidate.PublicId, server.PublicId, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(server.Endpoint)
                && string.Equals(candidate.Endpoint, server.Endpoint, StringComparison.OrdinalIgnoreCase))
            || string.Equals(candidate.Name, server.Name, StringComparison.CurrentCultureIgnoreCase));

        if (selectedServer is null)
        {
            // With no match, the saved server is rebuilt and added, and the suggested list is
            // refreshed so it includes the new entry.
            selectedServer = server.ToServer();
            _servers.Add(selectedServer);
            RefreshSuggestedServers();
        }

        SelectServerWithoutWritingProfile(selectedServer);
    }

    private async Task StopRecoveredConnectionIfNeededAsync(string reason)
    {
        // Does nothing unless this run adopted a connection from a previous run.
        if (!_connectionRecoveredFromPreviousRun)
        {
            return;
        }

        DiagnosticsLog.Warn("Stopping recovered connection. reason=" + reason);
        await _tunnelController.StopExistingAsync();
        // Resets the in-memory state before clearing the store, so the following refresh shows a
        // disconnected state.
        _connectionRecoveredFromPreviousRun = false;
        _connectionStatus = ConnectionStatus.Disconnected;
        _connectedAt = null;
        _connectionStateStore.Clear(reason);
        RefreshUi();
    }

    private async Task StopSavedConnectionIfPresentAsync(string reason)
    {
        // Checks the store directly, so a saved connection is stopped even when the UI never
        // adopted it.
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

    private static int ToPixelSize(double deviceIndependentPixels, double dpiScale)
    {
        // For example, 100 device-independent pixels at scale 1.5 gives 150.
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
            // The callback runs once per monitor; returning true keeps the enumeration going.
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

        // Reports at least one monitor even if the enumeration counted none.
        return Math.Max(1, count);
    }

    private async Task LoadRemoteRouteCatalogAsync(bool preferLastConnectedCatalog = false)
    {
        // Prevents overlapping loads; a second call made while loading returns at once.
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
                // The last connected catalog id is passed as the preferred selection only when the
                // caller asks for it.
                ReplaceCategories(categories, preferLastConnectedCatalog ? _appSettings.LastConnectedCatalogId : null);
                // Falls back to the first category when `ReplaceCategories` left nothing selected.
                var categoryToLoad = _selectedCategory ?? _categories.First();
                await LoadLocationsForCategoryAsync(categoryToLoad, manageBusy: false);
                return;
            }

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
        // With `manageBusy` false the caller owns the flag, so the guard and the flag updates are
        // skipped.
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
            // The category is selected and the servers replaced only when the result is non-empty.
            // An empty result clears the list only if it was already empty; otherwise the previous
            // list is kept.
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
            // When servers are already loaded, the message adds that the previous list was kept.
            _lastAction = _servers.Count == 0 ? "بارگذاری مسیرهای " + category.DisplayLabel + " ناموفق بود" : "بارگذاری مسیرهای " + category.DisplayLabel + " ناموفق بود؛ لیست قبلی حفظ شد";
        }
        finally
        {
            // Clears the flag and refreshes only when this method set the flag; otherwise the
            // caller's `finally` does both.
            if (manageBusy)
            {
                _isLoadingLocations = false;
                RefreshUi();
            }
        }
    }
}
