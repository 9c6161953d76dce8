/*
 * Renders the main window's state into its controls and handles the window's display-side events.
 * Most handlers follow one pattern: they change a field or a saved setting, record a status
 * message in _lastAction, and call RefreshUi. RefreshUi then rebuilds every label, brush and
 * enabled flag from the shared fields, and hands off to the subscription, update, tray and
 * web-state refreshers. Numbers shown to the user pass through FaNumber, which formats them
 * invariantly and maps the ASCII digits to Persian digits. Links, the log folder and the log file
 * open through the shell. Closing hides the window to the tray unless a real exit is allowed, and
 * in that case it disconnects the tunnel before the window goes away.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelreFen.Core;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace VelreFen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Extracts the host part of an endpoint string. Bracketed IPv6 such as "[::1]:443" has its
    /// closing bracket at index 4, so it yields "::1". A bare address that parses as an IP is
    /// returned whole, so "::1" is not split at its last colon. Anything else is cut at the last
    /// colon, so "host:8080" yields "host". Input with no colon, a colon at index 0 (":80"), or
    /// empty brackets ("[]", bracket at index 1) comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string GetEndpointHost(string endpoint)
    {
        var trimmed = endpoint.Trim();
        if (trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            var closingBracket = trimmed.IndexOf(']');
            return closingBracket > 1 ? trimmed.Substring(1, closingBracket - 1) : trimmed;
        }

        if (IPAddress.TryParse(trimmed, out _))
        {
            return trimmed;
        }

        var separator = trimmed.LastIndexOf(':');
        return separator > 0 ? trimmed.Substring(0, separator) : trimmed;
    }

    private void NetworkLockChanged(object sender, RoutedEventArgs e)
    {
        // Events raised before the view is ready are ignored, so nothing is logged or redrawn
        // against controls that are not yet set up.
        if (!_isViewReady)
            return;

        // A sender that is not a CheckBox, or a checkbox whose IsChecked is null, counts as
        // disabled. This handler only reports and redraws the change; it saves no setting.
        var isEnabled = sender is CheckBox checkBox && checkBox.IsChecked == true;
        _lastAction = isEnabled ? "قفل شبکه فعال شد" : "قفل شبکه غیرفعال شد";
        DiagnosticsLog.Info($"Network lock changed: {isEnabled}");
        RefreshUi();
    }

    private void AutoRouteTestChanged(object sender, RoutedEventArgs e)
    {
        if (!_isViewReady)
            return;

        var isEnabled = sender is CheckBox checkBox && checkBox.IsChecked == true;
        // The setting is replaced through a record with-expression and then saved, so the startup
        // auto-test choice persists across runs.
        _appSettings = _appSettings with { AutoTestRoutesOnStartup = isEnabled };
        _appSettingsStore.Save(_appSettings);
        _lastAction = isEnabled ? "بررسی خودکار مسیرها فعال شد" : "بررسی خودکار مسیرها غیرفعال شد";
        DiagnosticsLog.Info($"Startup route auto-test setting changed: {isEnabled}");
        // Turning the option off while an automatic run is in progress cancels that run's token.
        // The status message is replaced with a stopping message, since the run ends on its own
        // afterwards.
        if (!isEnabled && _isAutoRouteTestRunning)
        {
            _routeTestCancellation?.Cancel();
            _lastAction = "در حال توقف بررسی خودکار مسیرها";
        }

        RefreshUi();
    }

    private void ThemeToggleClick(object sender, RoutedEventArgs e)
    {
        _lastAction = "پوسته تیره فعال است";
        DiagnosticsLog.Info("Theme button clicked. Dark theme is fixed for this MVP build.");
        RefreshUi();
    }

    private void RefreshUi()
    {
        // The game route reporter is refreshed before the readiness guard, so it is kept current
        // even while the controls are not usable yet.
        RefreshGameRouteReporter();

        if (!_isViewReady)
            return;

        var connected = _connectionStatus == ConnectionStatus.Connected;
        var connecting = _connectionStatus == ConnectionStatus.Connecting;
        var connectingProtocolLabel = ConnectingProtocolText();
        // The short label is for the badge and the longer ConnectingProtocolText is for the
        // button. Both need more than one protocol and a current number above zero. For example,
        // count 3 and number 2 show protocol ۲ of ۳, while a single protocol shows only the
        // generic connecting text.
        var connectingProtocolShortLabel = _connectingProtocolCount > 1 && _connectingProtocolNumber > 0
            ? "پروتکل " + FaNumber(_connectingProtocolNumber) + " از " + FaNumber(_connectingProtocolCount)
            : "در حال اتصال";
        var activeApps = _apps.Where(app => app.IsAllowed).ToList();
        // Send needs a non-blank phone number. Verify needs exactly six characters in the code
        // box. A force update or a busy auth call disables all three auth buttons.
        SendOtpButton.IsEnabled = !_isForceUpdateActive && !_isAuthBusy && !string.IsNullOrWhiteSpace(PhoneNumberBox.Text);
        // The busy caption appears only on the button whose view is visible, so a busy verify does
        // not relabel the send button.
        SendOtpButton.Content = _isAuthBusy && LoginView.Visibility == Visibility.Visible ? "در حال ارسال..." : "دریافت کد";
        VerifyOtpButton.IsEnabled = !_isForceUpdateActive && !_isAuthBusy && OtpCodeBox.Text.Length == 6;
        VerifyOtpButton.Content = _isAuthBusy && OtpView.Visibility == Visibility.Visible ? "در حال تایید..." : "تایید کد";
        ResendOtpButton.IsEnabled = !_isForceUpdateActive && !_isAuthBusy;

        SidebarStatusText.Text = connected ? "متصل" : connecting ? "در حال اتصال" : "آماده";
        SidebarGamesText.Text = $"{FaNumber(activeApps.Count)} بازی انتخاب‌شده";
        FooterConnectionText.Text = connected ? "متصل" : connecting ? "در حال اتصال" : "قطع";
        FooterServerText.Text = _selectedServer.DisplayName;
        FooterGamesText.Text = $"{FaNumber(activeApps.Count)} بازی انتخاب‌شده";

        ConnectionIconText.Text = connected ? "✓" : connecting ? "..." : "~";
        ConnectionIconText.Foreground = connected ? (SolidColorBrush)FindResource("SuccessBrush") : (SolidColorBrush)FindResource("MutedTextBrush");
        // The subtitle conditions are checked in order: connected, then not signed in, then an
        // active package, then the "subscription_required" status. The last branch covers any
        // other status.
        ConnectionSubtitleText.Text = connected
            ? $"{FaNumber(activeApps.Count)} بازی انتخاب‌شده از مسیر عبور می‌کند"
            : _authSession is null
                ? "برای فعال‌سازی مسیر برنامه‌ها وارد شوید"
                : _subscriptionStatus.HasActivePackage
                    ? "مسیر فقط برای بازی‌های انتخاب‌شده اعمال می‌شود"
                    : _subscriptionStatus.Status == "subscription_required"
                        ? "بسته فعال Callero لازم است"
                        : "دسترسی مسیر هنگام اتصال بررسی می‌شود";
        ConnectionStateBadge.Text = connected ? "فعال" : connecting ? connectingProtocolShortLabel : "آماده";
        ConnectionStateBadge.Foreground = connected
            ? (SolidColorBrush)FindResource("SuccessBrush")
            : connecting
                ? (SolidColorBrush)FindResource("WarningBrush")
                : (SolidColorBrush)FindResource("MutedTextBrush");

        NoGamesAlert.Visibility = Visibility.Collapsed;
        ConnectedStatsPanel.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        DetectedCountText.Text = $"{FaNumber(_apps.Count)} شناسایی‌شده";
        SelectedCountText.Text = $"{FaNumber(activeApps.Count)} انتخاب‌شده";

        ConnectButton.Content = _isSwitchingServer
            ? "در حال تغییر مسیر..."
            : connected
                ? "قطع اتصال"
                : connecting
                    ? connectingProtocolLabel + "..."
                    : "اتصال";
        ConnectButton.Background = connected
            ? (SolidColorBrush)FindResource("DangerBrush")
            : connecting ? (SolidColorBrush)FindResource("WarningBrush") : (SolidColorBrush)FindResource("PrimaryBrush");
        ConnectButton.BorderBrush = ConnectButton.Background;
        // Connect stays enabled while connected, so it can act as disconnect. It is blocked by a
        // force update, a server switch, policy application, an attempt in progress, a route test
        // or a location load. It also needs the selected server to have a route config, unless no
        // app is selected.
        ConnectButton.IsEnabled = !_isForceUpdateActive && !_isSwitchingServer && !_isApplyingAppPolicy && !connecting && !_isTestingRoute && !_isLoadingLocations && (_selectedServer.HasRouteConfig || activeApps.Count == 0);

        TestRouteButton.Content = _isTestingRoute ? "در حال بررسی..." : "بررسی مسیرها";
        // Testing needs at least one server with a route config, whether or not the selected one
        // has it.
        TestRouteButton.IsEnabled = !_isForceUpdateActive && !connecting && !_isTestingRoute && !_isLoadingLocations && _servers.Any(server => server.HasRouteConfig);
        // The progress maximum is at least 1 and the value is clamped into 0..maximum. Total 0
        // gives a bar of 0 out of 1, and 7 completed out of 5 shows a full bar. The progress text
        // still uses the raw counts.
        var progressTotal = Math.Max(1, _routeTestTotalCount);
        var progressCompleted = Math.Clamp(_routeTestCompletedCount, 0, progressTotal);
        var progressText = _routeTestTotalCount > 0
            ? $"{FaNumber(_routeTestCompletedCount)} از {FaNumber(_routeTestTotalCount)} مسیر بررسی شد"
            : "در حال آماده‌سازی بررسی مسیرها";
        var progressCurrent = string.IsNullOrWhiteSpace(_routeTestCurrentServer)
            ? "این کار ممکن است چند لحظه زمان ببرد"
            : "مسیر فعلی: " + _routeTestCurrentServer;
        // The overlay is the visible progress display while testing. The inline progress panel is
        // always collapsed here, but its bar and texts are still filled in.
        RouteTestOverlay.Visibility = _isTestingRoute ? Visibility.Visible : Visibility.Collapsed;
        RouteTestOverlayProgressBar.Maximum = progressTotal;
        RouteTestOverlayProgressBar.Value = progressCompleted;
        RouteTestOverlayProgressText.Text = progressText;
        RouteTestOverlayCurrentText.Text = progressCurrent;
        RouteTestProgressPanel.Visibility = Visibility.Collapsed;
        RouteTestProgressBar.Maximum = progressTotal;
        RouteTestProgressBar.Value = progressCompleted;
        RouteTestProgressText.Text = _isTestingRoute
            ? progressText
            : string.IsNullOrWhiteSpace(_routeTestSummary) ? "بررسی مسیرها تمام شد" : _routeTestSummary;
        RouteTestCurrentText.Text = _isTestingRoute
            ? progressCurrent
            : "نتیجه بررسی روی کارت مسیرها اعمال شد";

        RouteSummaryName.Text = _selectedServer.Name;
        RouteSummaryEndpoint.Text = _selectedServer.EndpointLabel;
        RouteSummaryPing.Text = _selectedServer.PingLabel;
        RouteSummaryHealth.Text = connected ? "مسیر فعال است" : _selectedServer.RouteQualityLabel;
        RouteSummaryMode.Text = _selectedServer.LoadLabel;

        // The category picker additionally needs at least one loaded category. The route picker
        // does not.
        CategoryCombo.IsEnabled = !connected && !connecting && !_isLoadingLocations && !_isTestingRoute && _categories.Count > 0;
        RouteCombo.IsEnabled = !connected && !connecting && !_isLoadingLocations && !_isTestingRoute;
        // The suggested list gets the same condition for enabled, hit testing and focus, so it can
        // be neither clicked nor reached by keyboard while blocked.
        SuggestedServersList.IsEnabled = !_isForceUpdateActive && !_isSwitchingServer && !connecting && !_isTestingRoute;
        SuggestedServersList.IsHitTestVisible = !_isForceUpdateActive && !_isSwitchingServer && !connecting && !_isTestingRoute;
        SuggestedServersList.Focusable = !_isForceUpdateActive && !_isSwitchingServer && !connecting && !_isTestingRoute;

        // Ping and jitter need a probe with at least one reply. Loss is shown for any probe whose
        // LossPercent is zero or more, including one with no replies. The "0.#" format keeps one
        // decimal at most, so 12.34 becomes ۱۲.۳.
        var hasActiveLatencyData = _lastRouteProbe is { Replies: > 0 };
        PingValueText.Text = connected && hasActiveLatencyData ? _selectedServer.PingLabel : "--";
        LossValueText.Text = connected && _lastRouteProbe is { LossPercent: >= 0 } ? FaNumber(_lastRouteProbe.LossPercent, "0.#") + "%" : "--";
        JitterValueText.Text = connected && hasActiveLatencyData ? FaNumber(_lastRouteProbe.JitterMs, "0.#") + " ms" : "--";
        // Uptime is measured from _connectedAt to now and shows zeros whenever the window is not
        // connected.
        UptimeValueText.Text = connected && _connectedAt is not null ? FormatDuration(DateTimeOffset.Now - _connectedAt.Value) : "00:00:00";

        DiagnosticsLogPathBox.Text = DiagnosticsLog.FilePath;
        ActivityLineOne.Text = _lastAction;
        ActivityLineTwo.Text = _authSession is null
            ? "وارد نشده‌اید"
            : _subscriptionStatus.HasActivePackage
                ? $"{FaNumber(activeApps.Count)} بازی در محدوده مسیر"
                : _subscriptionStatus.Status == "unchecked"
                    ? "دسترسی Callero بررسی نشده"
                    : "بسته فعال Callero وجود ندارد";

        ProfilePhoneText.Text = _signedInPhone;
        // The status text checks sign-in first. The brush checks the active package first, then
        // guest, then falls back to the warning brush.
        ProfileStatusText.Text = _authSession is null ? "مهمان" : _subscriptionStatus.HasActivePackage ? "دسترسی Callero فعال" : _subscriptionStatus.Status == "unchecked" ? "بررسی نشده" : "دسترسی Callero وجود ندارد";
        ProfileStatusText.Foreground = _subscriptionStatus.HasActivePackage
            ? (SolidColorBrush)FindResource("SuccessBrush")
            : _authSession is null
                ? (SolidColorBrush)FindResource("MutedTextBrush")
                : (SolidColorBrush)FindResource("WarningBrush");
        // These refreshers run even when the view is otherwise unchanged, so tray and web state
        // follow every RefreshUi call.
        UpdateSubscriptionUi();
        UpdateAppUpdateUi();
        UpdateTrayMenuUi();
        PublishWebState();
    }

    private string ConnectingProtocolText()
    {
        // Shares the condition of the short badge label in RefreshUi. With zero or one protocol it
        // returns the plain connecting text.
        if (_connectingProtocolCount > 1 && _connectingProtocolNumber > 0)
        {
            return "در حال اتصال به پروتکل " + FaNumber(_connectingProtocolNumber) + " از " + FaNumber(_connectingProtocolCount);
        }

        return "در حال اتصال";
    }

    private static string FaNumber(int value)
    {
        // Invariant culture keeps the digits ASCII before mapping, so 42 becomes ۴۲. A minus sign
        // is left as it is.
        return ToPersianDigits(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string FaNumber(double value, string format)
    {
        // The format string follows .NET numeric formatting, and invariant culture keeps the
        // decimal separator as ".", which ToPersianDigits leaves unchanged.
        return ToPersianDigits(value.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string ToPersianDigits(string value)
    {
        // Each ASCII digit is replaced independently, and every other character passes through.
        // Because the targets are not ASCII digits, the order of the replacements does not matter.
        return value
            .Replace('0', '۰')
            .Replace('1', '۱')
            .Replace('2', '۲')
            .Replace('3', '۳')
            .Replace('4', '۴')
            .Replace('5', '۵')
            .Replace('6', '۶')
            .Replace('7', '۷')
            .Replace('8', '۸')
            .Replace('9', '۹');
    }

    private static string GetDeviceName()
    {
        // A blank machine name falls back to "Windows", so the label always has a name in it.
        var machine = string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows" : Environment.MachineName;
        return $"Callero on {machine}";
    }

    private static string GetFriendlyApiError(Exception exception, string fallback)
    {
        // API errors are mapped by HTTP status: 401, 422 and 404 get fixed Persian messages. Other
        // statuses use the server's message, or the caller's fallback when that message is blank.
        if (exception is CalleroApiException apiException)
        {
            return apiException.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "نشست شما منقضی شده است. دوباره وارد شوید.",
                HttpStatusCode.UnprocessableEntity => "درخواست قابل انجام نیست. اشتراک، محدودیت دستگاه یا موجودی کانفیگ را بررسی کنید.",
                HttpStatusCode.NotFound => "مسیر انتخاب‌شده در دسترس نیست.",
                _ => string.IsNullOrWhiteSpace(apiException.Message) ? fallback : apiException.Message
            };
        }

        // Transport failures and timeouts get fixed messages. HttpClient reports a timeout as
        // TaskCanceledException. Any other exception shows its own message, or the fallback when
        // that is blank.
        return exception switch
        {
            HttpRequestException => "ارتباط با API Callero برقرار نشد. اینترنت را بررسی کنید و دوباره تلاش کنید.",
            TaskCanceledException => "درخواست به API Callero بیش از حد طول کشید. دوباره تلاش کنید.",
            _ => string.IsNullOrWhiteSpace(exception.Message) ? fallback : exception.Message
        };
    }

    private void UpdateSubscriptionUi()
    {
        // The early returns make the order a priority list: signed out, then checking, then active
        // package, then "unchecked", then "unknown". Any remaining status falls to the purchase
        // prompt at the end.
        if (_authSession is null)
        {
            TrialTitleText.Text = "ورود لازم است";
            TrialSubtitleText.Text = "برای بررسی دسترسی وارد Callero شوید";
            TrialActionButton.Content = "ورود";
            TrialActionButton.IsEnabled = true;
            TrialActionButton.Visibility = Visibility.Visible;
            ProfileTrialText.Text = "وارد نشده‌اید";
            ProfilePlanText.Text = "برای بررسی دسترسی Callero وارد شوید";
            return;
        }

        if (_isCheckingSubscription)
        {
            TrialTitleText.Text = "در حال بررسی بسته";
            TrialSubtitleText.Text = "وضعیت دسترسی حساب در حال به‌روزرسانی است";
            TrialActionButton.Content = "در حال بررسی...";
            TrialActionButton.IsEnabled = false;
            TrialActionButton.Visibility = Visibility.Visible;
            ProfileTrialText.Text = "در حال بررسی بسته";
            ProfilePlanText.Text = "وضعیت دسترسی حساب در حال به‌روزرسانی است";
            return;
        }

        if (_subscriptionStatus.HasActivePackage)
        {
            TrialTitleText.Text = "دسترسی فعال است";
            TrialSubtitleText.Text = _subscriptionStatus.DisplayLabel;
            // This is the only branch that hides the action button, and it leaves Content
            // untouched. Every other branch therefore sets Visibility back to Visible.
            TrialActionButton.IsEnabled = false;
            TrialActionButton.Visibility = Visibility.Collapsed;
            ProfileTrialText.Text = "دسترسی فعال است";
            ProfilePlanText.Text = _subscriptionStatus.DisplayLabel;
            return;
        }

        if (_subscriptionStatus.Status == "unchecked")
        {
            TrialTitleText.Text = "دسترسی Callero";
            TrialSubtitleText.Text = "وضعیت بسته هنوز بررسی نشده است";
            TrialActionButton.Content = "بررسی اشتراک";
            TrialActionButton.IsEnabled = true;
            TrialActionButton.Visibility = Visibility.Visible;
            ProfileTrialText.Text = "دسترسی Callero بررسی نشده";
            ProfilePlanText.Text = _subscriptionStatus.DisplayLabel;
            return;
        }

        if (_subscriptionStatus.Status == "unknown")
        {
            TrialTitleText.Text = "بررسی بسته ناموفق بود";
            TrialSubtitleText.Text = _subscriptionStatus.DisplayLabel;
            TrialActionButton.Content = "بررسی دوباره";
            TrialActionButton.IsEnabled = true;
            TrialActionButton.Visibility = Visibility.Visible;
            ProfileTrialText.Text = "وضعیت بسته نامشخص است";
            ProfilePlanText.Text = _subscriptionStatus.DisplayLabel;
            return;
        }

        TrialTitleText.Text = "بسته Callero لازم است";
        TrialSubtitleText.Text = _subscriptionStatus.DisplayLabel;
        TrialActionButton.Content = "خرید بسته";
        TrialActionButton.IsEnabled = true;
        TrialActionButton.Visibility = Visibility.Visible;
        ProfileTrialText.Text = "بسته فعال Callero وجود ندارد";
        ProfilePlanText.Text = _subscriptionStatus.DisplayLabel;
    }

    private void UpdateAppUpdateUi()
    {
        // A force update hides the optional notice banner even when a notice exists. The overlay
        // depends on _isForceUpdateActive, not on whether _forceUpdateInfo is set.
        ForceUpdateOverlay.Visibility = _isForceUpdateActive ? Visibility.Visible : Visibility.Collapsed;
        UpdateNoticeBanner.Visibility = !_isForceUpdateActive && _activeUpdateNotice is not null
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Texts are rewritten only when an info object exists. When it is null, the old texts stay
        // in place, but their containers are collapsed by the visibility rules above.
        if (_forceUpdateInfo is not null)
        {
            ForceUpdateTitleText.Text = string.IsNullOrWhiteSpace(_forceUpdateInfo.Title) ? "به‌روزرسانی لازم است" : _forceUpdateInfo.Title;
            ForceUpdateMessageText.Text = string.IsNullOrWhiteSpace(_forceUpdateInfo.Message)
                ? "برای ادامه باید نسخه جدید Callero را نصب کنید."
                : _forceUpdateInfo.Message;
            ForceUpdateReleaseNotesText.Text = _forceUpdateInfo.ReleaseNotes;
            ForceUpdateReleaseNotesText.Visibility = string.IsNullOrWhiteSpace(_forceUpdateInfo.ReleaseNotes) ? Visibility.Collapsed : Visibility.Visible;
            ForceUpdateDownloadButton.Visibility = _forceUpdateInfo.HasDownloadUrl ? Visibility.Visible : Visibility.Collapsed;
            ForceUpdateChangelogButton.Visibility = _forceUpdateInfo.HasChangelogUrl ? Visibility.Visible : Visibility.Collapsed;
            ForceUpdateNoDownloadText.Visibility = _forceUpdateInfo.HasDownloadUrl ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_activeUpdateNotice is not null)
        {
            UpdateNoticeTitleText.Text = string.IsNullOrWhiteSpace(_activeUpdateNotice.Title) ? "نسخه جدید Callero آماده است" : _activeUpdateNotice.Title;
            UpdateNoticeMessageText.Text = string.IsNullOrWhiteSpace(_activeUpdateNotice.Message)
                ? "برای تجربه بهتر می‌توانید Callero را به‌روزرسانی کنید."
                : _activeUpdateNotice.Message;
            UpdateNoticeReleaseNotesText.Text = _activeUpdateNotice.ReleaseNotes;
            UpdateNoticeReleaseNotesText.Visibility = string.IsNullOrWhiteSpace(_activeUpdateNotice.ReleaseNotes) ? Visibility.Collapsed : Visibility.Visible;
            UpdateNoticeDownloadButton.Visibility = _activeUpdateNotice.HasDownloadUrl ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // A negative span, such as one produced when the clock moves back after connecting, is
        // shown as zero.
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;

        // Hours come from TotalHours, so they can go past 24, while minutes and seconds are
        // components. For example, 26h 5m 3s formats as "26:05:03" before the digits are mapped.
        return ToPersianDigits($"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}");
    }

    private void PurchaseSubscriptionClick(object sender, RoutedEventArgs e)
    {
        DiagnosticsLog.Info("Opening Callero subscription website.");
        OpenExternalUrl("https://Callero.example", "سایت Callero");
        _lastAction = "سایت Callero باز شد";
        RefreshUi();
    }

    private void OpenUpdateDownloadClick(object sender, RoutedEventArgs e)
    {
        // During a force update, only the forced release is offered for download. Otherwise the
        // current notice is used.
        var updateInfo = _isForceUpdateActive ? _forceUpdateInfo : _activeUpdateNotice;
        if (updateInfo is null || !updateInfo.HasDownloadUrl)
        {
            _lastAction = "لینک دانلود برای این به‌روزرسانی ثبت نشده است";
            RefreshUi();
            return;
        }

        DiagnosticsLog.Info($"Opening Callero update download URL. version={updateInfo.Version}; url={updateInfo.DownloadUrl}");
        // When the URL is rejected, OpenExternalUrl has already set _lastAction, so only success
        // overwrites it here.
        if (OpenExternalUrl(updateInfo.DownloadUrl, "دانلود به‌روزرسانی"))
        {
            _lastAction = "صفحه دانلود نسخه جدید باز شد";
        }

        RefreshUi();
    }

    private void OpenUpdateChangelogClick(object sender, RoutedEventArgs e)
    {
        // The forced release's changelog wins whenever one is stored, even if the force update is
        // not active. With no changelog URL, the click does nothing at all.
        var updateInfo = _forceUpdateInfo ?? _activeUpdateNotice;
        if (updateInfo is null || !updateInfo.HasChangelogUrl)
        {
            return;
        }

        DiagnosticsLog.Info($"Opening Callero update changelog URL. version={updateInfo.Version}; url={updateInfo.ChangelogUrl}");
        if (OpenExternalUrl(updateInfo.ChangelogUrl, "تغییرات نسخه"))
        {
            _lastAction = "صفحه تغییرات نسخه باز شد";
        }

        RefreshUi();
    }

    private void DismissUpdateNoticeClick(object sender, RoutedEventArgs e)
    {
        if (_activeUpdateNotice is not null)
        {
            // The key is kept in _dismissedUpdateNoticeKey, and clearing _activeUpdateNotice makes
            // UpdateAppUpdateUi collapse the banner on the next refresh.
            _dismissedUpdateNoticeKey = _activeUpdateNotice.NoticeKey;
            DiagnosticsLog.Info($"Dismissed update notice. key={_dismissedUpdateNoticeKey}");
        }

        _activeUpdateNotice = null;
        RefreshUi();
    }

    private bool OpenExternalUrl(string url, string actionLabel)
    {
        // Only absolute http and https addresses reach the shell, since UseShellExecute would hand
        // any other scheme to whatever handler is registered for it. False means rejected, with
        // the reason already in _lastAction.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _lastAction = actionLabel + " آدرس معتبر ندارد";
            DiagnosticsLog.Warn($"External URL rejected for {actionLabel}: {url}");
            return false;
        }

        // The normalized Uri string is passed rather than the raw input, so the address that was
        // checked is the one that opens.
        Process.Start(new ProcessStartInfo
        {
            FileName = uri.ToString(),
            UseShellExecute = true
        });
        return true;
    }

    private void OpenLogFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the directory first gives the shell an existing folder to open.
            // CreateDirectory does nothing if the folder is already there.
            Directory.CreateDirectory(DiagnosticsLog.DirectoryPath);
            Process.Start(new ProcessStartInfo
            {
                FileName = DiagnosticsLog.DirectoryPath,
                UseShellExecute = true
            });
            _lastAction = "پوشه گزارش باز شد";
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Opening log folder failed.", exception);
            _lastAction = "باز کردن پوشه گزارش ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
        }

        RefreshUi();
    }

    private void OpenLogFileClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(DiagnosticsLog.DirectoryPath);
            // An empty log file is created when none exists, so the shell has a file to open
            // instead of failing.
            if (!File.Exists(DiagnosticsLog.FilePath))
                File.WriteAllText(DiagnosticsLog.FilePath, string.Empty);

            Process.Start(new ProcessStartInfo
            {
                FileName = DiagnosticsLog.FilePath,
                UseShellExecute = true
            });
            _lastAction = "فایل گزارش باز شد";
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Opening log file failed.", exception);
            _lastAction = "باز کردن فایل گزارش ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
        }

        RefreshUi();
    }

    private void CopyLogPathClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard, hence the
            // catch.
            System.Windows.Clipboard.SetText(DiagnosticsLog.FilePath);
            _lastAction = "مسیر گزارش کپی شد";
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Copying log path failed.", exception);
            _lastAction = "کپی مسیر گزارش ناموفق بود. جزئیات در گزارش‌ها ذخیره شد.";
        }

        RefreshUi();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Close is turned into minimize-to-tray unless a real exit was allowed, Windows is ending
        // the session, or there is no tray icon to return to.
        if (!_allowWindowClose && !App.IsSessionEnding && _trayIcon is not null)
        {
            e.Cancel = true;
            MinimizeToTray("window close");
            return;
        }

        // The flag is set so that any later close request in this shutdown passes straight through
        // without being redirected to the tray again.
        _allowWindowClose = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        DiagnosticsLog.Info("Window closed.");
        // The route reporter is stopped first, before the timers and the tunnel are shut down.
        StopGameRouteReporter();
        // Timers and the game watcher stop before the tunnel is torn down, so none of them act
        // while the connection goes away. OnClosed cannot await, so the disconnect blocks here
        // until it finishes; it runs on the thread pool, since its awaits would otherwise wait for
        // this blocked UI thread.
        _statusTimer.Stop();
        _relatedAppsRebuildTimer.Stop();
        _runningGameWatcher.Dispose();

        try
        {
            Task.Run(() => _tunnelController.DisconnectAsync()).GetAwaiter().GetResult();

            // A connection picked up from a previous run is stopped as well, on the thread pool
            // and blocking in the same way as the disconnect.
            if (_connectionRecoveredFromPreviousRun)
            {
                Task.Run(() => _tunnelController.StopExistingAsync()).GetAwaiter().GetResult();
            }

            // The connection marker is cleared only after startup finished and the disconnect
            // succeeded. An exception skips this step, so the marker is kept for the next startup.
            if (_startupInitialized)
            {
                _connectionStateStore.Clear("normal window close");
            }
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Error("Window close disconnect failed; keeping active connection marker for next startup reconciliation.", exception);
        }
        finally
        {
            // The tray icon is disposed whether or not the disconnect succeeded.
            DisposeTrayIcon();
        }

        base.OnClosed(e);
    }
}
