/*
 * The window holds the app's state: observable collections bound to the server and category
 * controls, a set of stores, two timers, a running-game watcher, and many busy flags. This part of
 * the class wires that state up and handles the tray icon, the start-up route test, re-selecting
 * utilities, client screen metadata and the app update check. The constructor binds the list
 * controls and hooks the timers, the watcher and StateChanged, while the tray icon is built
 * separately by InitializeTrayIcon. Tray menu events are sent to the WPF dispatcher through
 * RunOnUiThread. Most paths set _lastAction and then call RefreshUi, and check the busy flags
 * before starting work that could overlap.
 */
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Webview2 = Microsoft.Web.WebView2.Core;
using Wpf = Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using VelreFen.Core;

namespace VelreFen.App;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<TunnelApp> _apps = [];
    private readonly ObservableCollection<CalleroCatalog> _categories = [];
    private readonly ObservableCollection<ServerLocation> _suggestedServers = [];
    private readonly RouteTunnelController _tunnelController = new RouteTunnelController();
    private readonly CalleroApiClient _apiClient = new();
    private readonly AuthSessionStore _authSessionStore = new();
    private readonly GameSelectionStore _gameSelectionStore = new();
    private readonly HiddenAppsStore _hiddenAppsStore = new();
    /// <summary>
    /// Paths are compared ignoring case, so entries that differ only in letter case count as one.
    /// The field is not readonly, so the whole set can be replaced.
    /// </summary>
    private HashSet<string> _hiddenAppPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly AppSettingsStore _appSettingsStore = new();
    private readonly StableDeviceIdStore _stableDeviceIdStore = new();
    private readonly AppPolicyStore _appPolicyStore = new();
    private readonly AppPolicyUpdateQueue _appPolicyUpdates = new();
    private readonly ConnectionStateStore _connectionStateStore = new();
    /// <summary>
    /// Keys are matched ignoring case.
    /// </summary>
    private readonly Dictionary<string, string> _webIcons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Results are kept per key, with keys matched ignoring case.
    /// </summary>
    private readonly Dictionary<string, LocationConfigResult> _locationConfigCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The constructor gives this timer a one-second interval and makes each tick call RefreshUi.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new();
    private readonly RunningGameWatcher _runningGameWatcher = new();
    /// <summary>
    /// The constructor gives this timer a three-second interval and hands its ticks to
    /// OnRelatedAppsRebuildTick.
    /// </summary>
    private readonly DispatcherTimer _relatedAppsRebuildTimer = new();
    private readonly List<TunnelApp> _runningGameRelatedApps = [];
    private readonly SolidColorBrush _transparentBrush = Brushes.Transparent;

    /// <summary>
    /// Starting status texts, shown before any action has run.
    /// </summary>
    private string _lastAction = "آماده";
    private string _signedInPhone = "وارد نشده‌اید";
    private string _webStartupStage = "در حال آماده‌سازی برنامه…";
    /// <summary>
    /// RunContinuationsAsynchronously makes code awaiting this source resume separately, not inline
    /// inside the call that completes it. The field is not readonly, so it can be swapped for a
    /// fresh source.
    /// </summary>
    private TaskCompletionSource<bool> _webUiReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SubscriptionStatus _subscriptionStatus = SubscriptionStatus.Inactive;
    private string _routeTestCurrentServer = string.Empty;
    private string _routeTestSummary = string.Empty;
    private AppSettings _appSettings = AppSettings.Default;
    private string _stableDeviceId = string.Empty;

    // ICMP echoes per route probe; the loss figure is the share of these that got no reply.
    private const int RouteProbeIcmpSamples = 4;
    // Clicks on the brand that unlock the routing test targets.
    private const int RoutingTestUnlockClickThreshold = 7;
    // Poll step, in ms, of the startup route test's wait for a subscription check in flight.
    private const int SubscriptionWaitPollMilliseconds = 7;
    private const string WebViewRuntimeDownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// Readonly, so it must be set in the constructor, which reads it from the ActiveNavBrush
    /// resource.
    /// </summary>
    private readonly SolidColorBrush _activeNavBrush;
    /// <summary>
    /// Starts empty in the constructor, and the same instance is bound to both SuggestedServersList
    /// and RouteCombo.
    /// </summary>
    private ObservableCollection<ServerLocation> _servers;
    /// <summary>
    /// Starts as the placeholder from CreateEmptyRouteState, so it is never null after
    /// construction.
    /// </summary>
    private ServerLocation _selectedServer;
    private CalleroCatalog? _selectedCategory;
    private AuthSession? _authSession;
    private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;
    private DateTimeOffset? _connectedAt;
    private string? _configPath;
    private RouteTransport? _activeTransport;
    private HashSet<string>? _activeAllowedAppPaths;
    private WindowsDestinationPolicy? _destinationPolicy;
    private DestinationRoutes? _activeDestinationRoutes;
    private long _activeAppPolicyRevision;
    private RouteProbeResult? _lastRouteProbe;
    private int _connectingProtocolNumber;
    private int _connectingProtocolCount;
    private AppUpdateInfo? _forceUpdateInfo;
    private AppUpdateInfo? _activeUpdateNotice;
    /// <summary>
    /// CheckForAppUpdateAsync does not show an update notice again when its NoticeKey matches this
    /// value, ignoring case.
    /// </summary>
    private string? _dismissedUpdateNoticeKey;
    private CancellationTokenSource? _routeTestCancellation;
    private int _routeTestCompletedCount;
    private int _routeTestTotalCount;
    private DateTimeOffset? _routeTestFinishedAt;
    /// <summary>
    /// Counted toward RoutingTestUnlockClickThreshold.
    /// </summary>
    private int _routingTestUnlockClickCount;
    private Forms.NotifyIcon? _trayIcon;
    private Forms.ToolStripMenuItem? _trayStatusMenuItem;
    private Forms.ToolStripMenuItem? _trayShowMenuItem;
    private Forms.ToolStripMenuItem? _trayDisconnectMenuItem;
    private Forms.ToolStripMenuItem? _trayOpenLogsMenuItem;
    private Forms.ToolStripMenuItem? _trayQuitMenuItem;
    private Border? _webUiErrorPanel;
    private string? _lastWebState;
    private double _normalMinimumWidth;
    private double _normalMinimumHeight;
    private WindowsGameRouteReporter? _gameRouteReporter;
    private CancellationTokenSource? _gameRouteReporterStop;
    private Task? _gameRouteReporterRun;
    private TunnelApp[] _gameRouteReporterLibrary = [];
    private AuthSession? _gameRouteReporterSession;
    private bool _gameRouteReporterAllowUpload;

    // Ready flags: the controls may be driven, and the start-up routine has finished.
    private bool _isViewReady;
    private bool _startupInitialized;
    /// <summary>
    /// Set by QuitApplicationAsync. While it is true, minimizing no longer hides the window to the
    /// tray, and further quit requests return at once.
    /// </summary>
    private bool _allowWindowClose;
    /// <summary>
    /// Limits the tray balloon to the first time the window is hidden.
    /// </summary>
    private bool _hasShownTrayNotice;
    /// <summary>
    /// Makes TryRunStartupRouteTestAsync run once per window, even when it ends up skipping the
    /// test.
    /// </summary>
    private bool _hasAttemptedStartupRouteTest;
    /// <summary>
    /// The tray status, tray disconnect, quit and start-up test all treat this flag like a live
    /// connection.
    /// </summary>
    private bool _connectionRecoveredFromPreviousRun;
    private bool _isAuthBusy;
    /// <summary>
    /// TryRunStartupRouteTestAsync polls this flag while it waits for a subscription check in
    /// flight.
    /// </summary>
    private bool _isCheckingSubscription;
    private bool _isCheckingUpdate;
    /// <summary>
    /// When true, CheckForAppUpdateAsync returns false, both on a re-entrant call and after a
    /// failed check.
    /// </summary>
    private bool _isForceUpdateActive;
    private bool _isLoadingLocations;
    private bool _isTestingRoute;
    private bool _isAutoRouteTestRunning;
    private bool _isSwitchingServer;
    private bool _isPreparingConnection;
    private bool _isRefreshingAllowedApps;
    private bool _isApplyingAppPolicy;
    private bool _isScanningAppLibrary;
    private bool _routingTestTargetsUnlocked;
    private bool _isSyncingServerSelection;
    private bool _isSyncingCategorySelection;
    private bool _isSyncingOtpText;
    private bool _webCommandBusy;
    private bool _webQuietSelection;
    private bool _webApplyingSelection;
    private bool _webUiNeedsRecreate;
    private bool _webUiEventsAttached;
    private bool _webUiCloseHandlerAttached;

    public MainWindow()
    {
        DiagnosticsLog.StartSession();
        InitializeComponent();
        ConfigureInitialWindowSizing();
        ApplyAppVersionLabels();
        // FindResource throws when the key is missing, and the cast requires the resource to be a
        // SolidColorBrush.
        _activeNavBrush = (SolidColorBrush)FindResource("ActiveNavBrush");
        _servers = [];
        _selectedServer = CreateEmptyRouteState();
        CategoryCombo.ItemsSource = _categories;
        // Both controls share the _servers instance, so they always list the same servers.
        SuggestedServersList.ItemsSource = _servers;
        RouteCombo.ItemsSource = _servers;
        // Neither control starts with a selection.
        SuggestedServersList.SelectedItem = null;
        RouteCombo.SelectedItem = null;
        _statusTimer.Interval = TimeSpan.FromSeconds(1);
        _statusTimer.Tick += (_, _) => RefreshUi();
        _relatedAppsRebuildTimer.Interval = TimeSpan.FromSeconds(3);
        _relatedAppsRebuildTimer.Tick += OnRelatedAppsRebuildTick;
        _runningGameWatcher.RelatedProcessesChanged += OnRunningGameRelatedProcessesChanged;
        // Without this handler, minimizing would not send the window to the tray.
        StateChanged += MainWindowStateChanged;
    }

    private void InitializeTrayIcon()
    {
        try
        {
            // The menu has a disabled status line, then show, disconnect, open logs and quit,
            // split by separators. Each click goes through RunOnUiThread, and handlers that return
            // a Task pick the async overload.
            var menu = new Forms.ContextMenuStrip();
            _trayStatusMenuItem = new Forms.ToolStripMenuItem("وضعیت: آماده") { Enabled = false };
            _trayShowMenuItem = new Forms.ToolStripMenuItem("نمایش Callero", null, (_, _) => RunOnUiThread(ShowFromTray));
            _trayDisconnectMenuItem = new Forms.ToolStripMenuItem("قطع اتصال", null, (_, _) => RunOnUiThread(DisconnectFromTrayAsync));
            _trayOpenLogsMenuItem = new Forms.ToolStripMenuItem("باز کردن گزارش\u200Cها", null, (_, _) => RunOnUiThread(OpenLogsFromTray));
            _trayQuitMenuItem = new Forms.ToolStripMenuItem("خروج کامل", null, (_, _) => RunOnUiThread(QuitApplicationAsync));
            menu.Items.Add(_trayStatusMenuItem);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(_trayShowMenuItem);
            menu.Items.Add(_trayDisconnectMenuItem);
            menu.Items.Add(_trayOpenLogsMenuItem);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(_trayQuitMenuItem);
            // Updating the items as the menu opens makes their texts and enabled states match the
            // state at that moment.
            menu.Opening += (_, _) => RunOnUiThread(UpdateTrayMenuUi);

            _trayIcon = new Forms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Text = "Callero",
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (_, _) => RunOnUiThread(ShowFromTray);
            _trayIcon.BalloonTipClicked += (_, _) => RunOnUiThread(ShowFromTray);
            UpdateTrayMenuUi();
            DiagnosticsLog.Info("System tray icon initialized.");
        }
        catch (Exception ex)
        {
            // After a failure, any half-built icon is disposed. _trayIcon is then null, so
            // MinimizeToTray falls back to an ordinary minimize.
            DiagnosticsLog.Warn("System tray icon could not be initialized. Close will exit normally. " + ex.Message);
            DisposeTrayIcon();
        }
    }

    /// <summary>
    /// Uses the icon tied to the running executable. Any exception, a missing path or a null icon
    /// falls through to the stock application icon.
    /// </summary>
    private static Drawing.Icon LoadTrayIcon()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
            {
                var icon = Drawing.Icon.ExtractAssociatedIcon(processPath);
                if (icon is not null)
                {
                    return icon;
                }
            }
        }
        catch
        {
        }

        // The clone is a separate copy, so when DisposeTrayIcon disposes the tray icon it does not
        // touch the shared system icon.
        return (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Runs the action inline on the dispatcher thread. From any other thread it queues the action
    /// and returns without waiting.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Always queued, even when called from the UI thread. The lambda is async void, so the
    /// try/catch is what keeps an exception from the awaited action from escaping; it logs the
    /// error, sets a failure message and refreshes.
    /// </summary>
    private void RunOnUiThread(Func<Task> action)
    {
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Error("System tray action failed.", ex);
                _lastAction = "اجرای فرمان کنار ساعت ناموفق بود. جزئیات در گزارش\u200Cها ذخیره شد.";
                RefreshUi();
            }
        }));
    }

    /// <summary>
    /// Reverses MinimizeToTray: it restores the taskbar entry, shows the window, leaves the
    /// minimized state and activates it.
    /// </summary>
    private void ShowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Focus();
        UpdateTrayMenuUi();
        DiagnosticsLog.Info("Window restored from system tray.");
    }

    private async Task DisconnectFromTrayAsync()
    {
        // These are the same conditions that disable the tray disconnect item, so a click that
        // arrives while one of them holds is ignored.
        if (_webCommandBusy || _isRefreshingAllowedApps || _isSwitchingServer)
        {
            return;
        }

        // With nothing connected there is nothing to drop; the call only refreshes the view.
        if (_connectionStatus != ConnectionStatus.Connected && !_connectionRecoveredFromPreviousRun)
        {
            RefreshUi();
            return;
        }

        _lastAction = "در حال قطع اتصال از کنار ساعت";
        RefreshUi();
        await DisconnectAsync();
    }

    private void OpenLogsFromTray()
    {
        try
        {
            // Opens the folder that holds the log file through the shell. If no folder can be
            // taken from the path, it does nothing.
            var logDirectory = Path.GetDirectoryName(DiagnosticsLog.FilePath);
            if (string.IsNullOrWhiteSpace(logDirectory))
            {
                return;
            }

            // Creating the folder first gives the shell a folder to open even before any log has
            // been written.
            Directory.CreateDirectory(logDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = logDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Error("Opening diagnostics log directory from tray failed.", ex);
        }
    }

    private async Task QuitApplicationAsync()
    {
        // A second quit request while the first is still awaiting DisconnectAsync returns here.
        if (_allowWindowClose)
        {
            return;
        }

        DiagnosticsLog.Info("User requested full app quit from system tray.");
        // Set before Close, so a minimize during shutdown does not hide the window to the tray
        // again.
        _allowWindowClose = true;
        if (_trayIcon is not null)
        {
            // Hides the icon at once, before the disconnect that may take time.
            _trayIcon.Visible = false;
        }

        if (_connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun)
        {
            // The disconnect is awaited before Close and Shutdown, so the route is dropped while
            // the window still exists.
            await DisconnectAsync();
        }

        Close();
        Application.Current.Shutdown();
    }

    private void MinimizeToTray(string reason)
    {
        // With no tray icon, the window just minimizes. The StateChanged that follows calls back
        // here, sets the same state again and ends there.
        if (_trayIcon is null)
        {
            WindowState = WindowState.Minimized;
            return;
        }

        ShowInTaskbar = false;
        Hide();
        UpdateTrayMenuUi();
        DiagnosticsLog.Info("Window hidden to system tray. reason=" + reason);
        if (_hasShownTrayNotice)
        {
            return;
        }

        _hasShownTrayNotice = true;
        _trayIcon.BalloonTipTitle = "Callero";
        _trayIcon.BalloonTipText = "Callero کنار ساعت فعال است. برای خروج کامل روی آیکن راست\u200Cکلیک کنید.";
        // The balloon is requested with a 2500 ms timeout and only appears on the first hide.
        _trayIcon.ShowBalloonTip(2500);
    }

    private void MainWindowStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && !_allowWindowClose)
        {
            MinimizeToTray("window minimized");
        }
    }

    /// <summary>
    /// A connection, live or recovered, wins over connecting, and both win over the idle text. For
    /// example, when connected the text is the status prefix plus _selectedServer.DisplayName.
    /// </summary>
    private void UpdateTrayMenuUi()
    {
        if (_trayIcon is null)
        {
            return;
        }

        var isConnected = _connectionStatus == ConnectionStatus.Connected || _connectionRecoveredFromPreviousRun;
        var isConnecting = _connectionStatus == ConnectionStatus.Connecting;
        var status = isConnected ? "متصل: " + _selectedServer.DisplayName : isConnecting ? "در حال اتصال" : "آماده";
        _trayIcon.Text = TrimTrayText("Callero - " + status);
        if (_trayStatusMenuItem is not null)
        {
            _trayStatusMenuItem.Text = "وضعیت: " + status;
        }

        if (_trayShowMenuItem is not null)
        {
            _trayShowMenuItem.Enabled = true;
        }

        if (_trayDisconnectMenuItem is not null)
        {
            // Disconnect is offered only while a route is up and none of the blocking operations
            // checked in DisconnectFromTrayAsync is running.
            _trayDisconnectMenuItem.Enabled = isConnected && !_webCommandBusy && !_isRefreshingAllowedApps && !_isSwitchingServer;
        }

        if (_trayOpenLogsMenuItem is not null)
        {
            _trayOpenLogsMenuItem.Enabled = true;
        }

        if (_trayQuitMenuItem is not null)
        {
            _trayQuitMenuItem.Enabled = true;
        }
    }

    /// <summary>
    /// Text longer than 63 characters is cut to its first 60 plus "...". For example, 70 characters
    /// become 63.
    /// </summary>
    private static string TrimTrayText(string text)
    {
        if (text.Length > 63)
        {
            return string.Concat(text.AsSpan(0, 60), "...");
        }

        return text;
    }

    private void DisposeTrayIcon()
    {
        // The field is cleared before disposal, so a second call finds null and returns.
        var trayIcon = _trayIcon;
        _trayIcon = null;
        if (trayIcon is null)
        {
            return;
        }

        trayIcon.Visible = false;
        trayIcon.ContextMenuStrip?.Dispose();
        trayIcon.Icon?.Dispose();
        trayIcon.Dispose();
    }

    private async Task TryRunStartupRouteTestAsync()
    {
        if (_hasAttemptedStartupRouteTest)
        {
            return;
        }

        // The flag is set before any check, so a skipped attempt is not retried later.
        _hasAttemptedStartupRouteTest = true;
        if (!_appSettings.AutoTestRoutesOnStartup)
        {
            DiagnosticsLog.Info("Startup route auto-test skipped because the setting is disabled.");
            return;
        }

        // Skipped when connecting, connected or recovered, so probing does not disturb a route in
        // use.
        if (_connectionStatus != ConnectionStatus.Disconnected || _connectionRecoveredFromPreviousRun)
        {
            DiagnosticsLog.Info("Startup route auto-test skipped because a route is already active.");
            return;
        }

        if (_authSession is null)
        {
            DiagnosticsLog.Info("Startup route auto-test skipped because the user is not signed in.");
            return;
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            _lastAction = "اینترنت برای بررسی خودکار مسیرها در دسترس نیست";
            DiagnosticsLog.Warn("Startup route auto-test skipped because Windows reports no network connectivity.");
            RefreshUi();
            return;
        }

        var subscriptionWaitStartedAt = DateTimeOffset.UtcNow;
        // Waits at most about 5 seconds for a subscription check already in flight, polling at
        // SubscriptionWaitPollMilliseconds. After that it reads _subscriptionStatus as it stands or
        // asks again.
        while (_isCheckingSubscription && DateTimeOffset.UtcNow - subscriptionWaitStartedAt < TimeSpan.FromSeconds(5))
        {
            await Task.Delay(SubscriptionWaitPollMilliseconds);
        }

        // Reuses the cached status if it already shows an active package. Otherwise it asks again
        // through CheckCurrentSubscriptionAsync(false).
        var subscription = _subscriptionStatus.HasActivePackage
            ? _subscriptionStatus
            : await CheckCurrentSubscriptionAsync(false);
        if (!subscription.HasActivePackage)
        {
            DiagnosticsLog.Info("Startup route auto-test skipped because no active subscription was found.");
            return;
        }

        // When categories exist, the flat list is loaded first, so the test covers servers across
        // all of them.
        if (_categories.Count > 0)
        {
            DiagnosticsLog.Info("Startup route auto-test loading flat route list before probing all servers.");
            await LoadFlatLocationsAsync("بررسی خودکار همه مسیرها", false);
        }

        // At least one server needs HasRouteConfig; otherwise there is nothing to probe.
        if (!_servers.Any(server => server.HasRouteConfig))
        {
            DiagnosticsLog.Info("Startup route auto-test skipped because no routable servers are loaded.");
            return;
        }

        // The best route is picked only when the user prefers it over the last connected one.
        await RunRouteTestAsync("Startup route auto-test", _appSettings.PreferBestPingOnStartup, true);
    }

    /// <summary>
    /// Works only when the previous kind was Launcher or Utility. It marks the first Utility app
    /// whose DiscoverySource is "Utility" and whose name matches, ignoring case, as allowed.
    /// Returns whether such an app was found.
    /// </summary>
    private bool TryRestoreUtilitySelection(string name, AppKind previousKind)
    {
        if (previousKind is not (AppKind.Launcher or AppKind.Utility))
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

    /// <summary>
    /// Both labels take the version from ClientRequestMetadata.CurrentAppVersion, one inside the
    /// sidebar text and one inside the status bar text.
    /// </summary>
    private void ApplyAppVersionLabels()
    {
        var version = ClientRequestMetadata.CurrentAppVersion;
        SidebarVersionText.Text = "v" + version;
        StatusBarVersionText.Text = "Callero v" + version;
    }

    /// <summary>
    /// Reads the screen DPI and size for the API client's request metadata. For example,
    /// PixelsPerInchX of 144 gives screenDpi 144, and DpiScaleX of 1.5 gives a scale of 150
    /// percent.
    /// </summary>
    private void ConfigureApiClientMetadata()
    {
        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var screenDpi = (int)Math.Round(dpi.PixelsPerInchX);
            var screenScalePercent = (int)Math.Round(dpi.DpiScaleX * 100d);
            var displayWidth = ToPixelSize(SystemParameters.PrimaryScreenWidth, dpi.DpiScaleX);
            var displayHeight = ToPixelSize(SystemParameters.PrimaryScreenHeight, dpi.DpiScaleY);
            // A resolution string is sent only when both sizes are positive; otherwise it is null.
            // Likewise, a DPI or scale of zero or less is sent as null.
            var displayResolution = displayWidth > 0 && displayHeight > 0 ? $"{displayWidth}x{displayHeight}" : null;
            var workAreaWidth = ToPixelSize(SystemParameters.WorkArea.Width, dpi.DpiScaleX);
            var workAreaHeight = ToPixelSize(SystemParameters.WorkArea.Height, dpi.DpiScaleY);
            var workAreaResolution = workAreaWidth > 0 && workAreaHeight > 0 ? $"{workAreaWidth}x{workAreaHeight}" : null;
            _apiClient.SetClientMetadata(ClientRequestMetadata.Create(
                "WPF",
                displayResolution,
                workAreaResolution,
                screenDpi > 0 ? screenDpi : null,
                screenScalePercent > 0 ? screenScalePercent : null,
                GetMonitorCount()));
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn("Client request metadata screen collection failed: " + ex.Message);
            // If collection fails, the client still gets metadata, built with only the "WPF"
            // argument.
            _apiClient.SetClientMetadata(ClientRequestMetadata.Create("WPF"));
        }
    }

    /// <summary>
    /// Returns whether the app may go on, which is true unless a forced update is active. A call
    /// made while a check is running returns that answer without sending a second request.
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
                "windows",
                ClientRequestMetadata.CurrentAppVersion,
                12,
                _stableDeviceId,
                CancellationToken.None);
            DiagnosticsLog.Info(
                $"Update check completed. reason={reason}; available={result.UpdateAvailable}; " +
                $"force={result.ForceUpdate}; notice={result.UpdateNotice}; " +
                $"current={result.CurrentVersion}; build={result.CurrentBuildNumber?.ToString() ?? "<none>"}; " +
                $"target={result.Update?.Version ?? "<none>"}");

            // No update clears every forced-update and notice state. Only the "startup" reason
            // replaces _lastAction with the up-to-date text.
            if (!result.UpdateAvailable)
            {
                _isForceUpdateActive = false;
                _forceUpdateInfo = null;
                _activeUpdateNotice = null;
                _lastAction = reason == "startup" ? "نسخه برنامه به\u200Cروز است" : _lastAction;
                return true;
            }

            if (result.ForceUpdate)
            {
                _isForceUpdateActive = true;
                // When the response has no update details, CreateFallbackUpdateInfo builds a
                // record with its default title and message.
                _forceUpdateInfo = result.Update ?? CreateFallbackUpdateInfo(result);
                _activeUpdateNotice = null;
                _lastAction = "برای ادامه باید Callero را به\u200Cروزرسانی کنید";
                DiagnosticsLog.Warn(
                    $"Force update required. version={_forceUpdateInfo.Version}; build={_forceUpdateInfo.BuildNumber?.ToString() ?? "<none>"}; " +
                    $"download={_forceUpdateInfo.DownloadUrl}");
                return false;
            }

            // For an optional update, the notice is set only when offered and not dismissed.
            // Otherwise _activeUpdateNotice keeps whatever value it had before.
            _isForceUpdateActive = false;
            _forceUpdateInfo = null;
            if (result.UpdateNotice
                && result.Update is not null
                && !string.Equals(_dismissedUpdateNoticeKey, result.Update.NoticeKey, StringComparison.OrdinalIgnoreCase))
            {
                _activeUpdateNotice = result.Update;
                _lastAction = "نسخه جدید Callero آماده است";
            }

            return true;
        }
        catch (Exception ex)
        {
            // A failed check blocks only when an earlier check has already set
            // _isForceUpdateActive.
            DiagnosticsLog.Warn("Update check failed and was treated as non-blocking. reason=" + reason + "; " + ex.Message);
            _lastAction = _isForceUpdateActive ? "به\u200Cروزرسانی اجباری لازم است" : "بررسی نسخه ناموفق بود؛ ادامه می\u200Cدهیم";
            return !_isForceUpdateActive;
        }
        finally
        {
            // Runs on every path, so the busy flag is always cleared and the view refreshed.
            _isCheckingUpdate = false;
            RefreshUi();
        }
    }

    /// <summary>
    /// Copies whatever fields result.Update has and fills missing ones with empty strings, null or
    /// the default title and message. From CheckForAppUpdateAsync it is reached only when Update is
    /// null, so every field takes its default.
    /// </summary>
    private static AppUpdateInfo CreateFallbackUpdateInfo(AppUpdateCheckResult result)
    {
        return new AppUpdateInfo(
            null,
            result.Platform,
            result.Update?.Version ?? string.Empty,
            result.Update?.BuildNumber,
            result.Update?.MinSupportedVersion ?? string.Empty,
            result.Update?.Title ?? "به\u200Cروزرسانی Callero لازم است",
            result.Update?.Message ?? "برای ادامه باید نسخه جدید Callero را نصب کنید.",
            result.Update?.ReleaseNotes ?? string.Empty,
            result.Update?.DownloadUrl ?? string.Empty,
            result.Update?.ChangelogUrl ?? string.Empty,
            result.Update?.StartsAt,
            result.Update?.EndsAt);
    }
}
