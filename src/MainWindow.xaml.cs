/*
 * Reads the Windows security state through a service, shows it as status tiles, raises tray
 * notifications when protection changes and, once this PC is paired, reports each result to a
 * cloud workspace. Most work goes through RefreshHealthAsync. Startup, the monitoring timer, the
 * tray menu, the refresh button and every Defender action call it, and each call stores the latest
 * health, renders it, evaluates notifications, reports to the cloud and rearms the timer. A single
 * AgentSettings object is the shared state: handlers change it, save it and then re-render panels
 * from it. Code that sets controls itself sets _loadingSettings around the change, so change
 * handlers ignore it. Closing or minimising only hides the window to the tray; the window really
 * closes only after ExitApplication, the session-ending handler or a launched update sets
 * _exitRequested.
 */
using Microsoft.Win32;
using EvtaRio.Security.Models;
using EvtaRio.Security.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace EvtaRio.Security;

public partial class MainWindow : Window
{
    /// <summary>
    /// Services are created once for the window's lifetime. ExitApplication and a launched update
    /// dispose the tray icon, cloud and update services before shutting down.
    /// </summary>
    private readonly WindowsSecurityService _securityService = new();
    private readonly SettingsService _settingsService = new();
    private readonly StartupService _startupService = new();
    private readonly TrayIconService _trayIcon = new();
    private readonly CloudMonitoringService _cloudMonitoringService = new();
    private readonly UpdateService _updateService = new();
    private readonly SecretProtector _secretProtector = new();
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so the tick handler can touch controls
    /// directly. ConfigureMonitoringTimer and ScheduleNextAutomaticCheck set its interval from
    /// CheckIntervalMinutes.
    /// </summary>
    private readonly DispatcherTimer _monitoringTimer = new();

    /// <summary>
    /// Shared status colours: green for healthy, amber for warnings or paused states, red for
    /// failures and muted grey for unknown or inactive states.
    /// </summary>
    private readonly SolidColorBrush _green = new(Color.FromRgb(22, 131, 74));
    private readonly SolidColorBrush _amber = new(Color.FromRgb(196, 116, 0));
    private readonly SolidColorBrush _red = new(Color.FromRgb(190, 44, 44));
    private readonly SolidColorBrush _muted = new(Color.FromRgb(104, 114, 127));

    /// <summary>
    /// Replaced in the constructor by the saved settings. Every handler changes this one instance
    /// and saves it as a whole.
    /// </summary>
    private AgentSettings _settings = new();
    /// <summary>
    /// Remembers whether the last render allowed Defender actions, so SetBusy(false) doesn't
    /// re-enable scan buttons that the last check disabled.
    /// </summary>
    private bool _actionsAvailable;
    /// <summary>
    /// While true, checkbox and combo box change handlers return at once, so values loaded or
    /// reverted by code are not saved back as user edits.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Guards against overlapping refreshes; a second call made while one is running returns
    /// without queueing.
    /// </summary>
    private bool _refreshInProgress;
    private bool _exitRequested;
    private bool _trayHintShown;
    /// <summary>
    /// Notification baseline. _lastCheckFailed limits failure warnings to the first failure in a
    /// run, _lastProtected stays null until the first successful check, and _lastHealth keeps the
    /// latest result so pairing or re-enabling cloud reporting can send it at once.
    /// </summary>
    private bool _lastCheckFailed;
    private bool? _lastProtected;
    private int _lastUnresolvedThreatCount;
    private SecurityHealth? _lastHealth;

    public MainWindow()
    {
        // Must run first, because the following lines use named controls from the XAML.
        InitializeComponent();
        ComputerNameText.Text = Environment.MachineName;
        _settings = _settingsService.Load();
        // The start-with-Windows choice is taken from the system rather than the saved file, so
        // the checkbox shows the registration that is actually in place.
        _settings.StartWithWindows = _startupService.IsEnabled();
        LoadSettingsIntoDashboard();

        // The handler is attached before configuration. ConfigureMonitoringTimer starts the timer
        // only when monitoring is enabled.
        _monitoringTimer.Tick += MonitoringTimer_Tick;
        ConfigureMonitoringTimer();

        // Tray events are queued onto the window's dispatcher with BeginInvoke, so their handlers
        // run on the UI thread after the current work finishes. A tray check notifies on problems,
        // as timer ticks do.
        _trayIcon.OpenRequested += (_, _) => Dispatcher.BeginInvoke(ShowFromTray);
        _trayIcon.CheckRequested += (_, _) => Dispatcher.BeginInvoke(async () => await RefreshHealthAsync(notifyOnProblem: true));
        _trayIcon.ExitRequested += (_, _) => Dispatcher.BeginInvoke(ExitApplication);
        Closing += MainWindow_Closing;
        StateChanged += MainWindow_StateChanged;
        Loaded += MainWindow_Loaded;
        // When Windows ends the session, the exit flag lets MainWindow_Closing allow the close
        // instead of hiding to the tray.
        Application.Current.SessionEnding += (_, _) =>
        {
            _exitRequested = true;
            _trayIcon.Dispose();
        };
    }

    /// <summary>
    /// Switches are matched case-insensitively. --background hides to the tray without the hint and
    /// makes the first check notify, --first-run-startup pre-ticks start-with-Windows in the
    /// welcome dialog and --technician opens the technician overlay. If the welcome dialog is
    /// cancelled, the app is already shutting down, so nothing else runs.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var arguments = Environment.GetCommandLineArgs();
        var isBackground = arguments.Any(argument => argument.Equals("--background", StringComparison.OrdinalIgnoreCase));
        var isFirstRunStartup = arguments.Any(argument => argument.Equals("--first-run-startup", StringComparison.OrdinalIgnoreCase));
        // Example: a first launch with --first-run-startup while the startup registration is off
        // still suggests true to the welcome dialog.
        var suggestStartWithWindows = _settings.StartWithWindows || isFirstRunStartup;
        if (!CompleteFirstRunSetup(suggestStartWithWindows))
        {
            return;
        }

        if (isBackground)
        {
            HideToTray(showHint: false);
        }

        if (arguments.Any(argument => argument.Equals("--technician", StringComparison.OrdinalIgnoreCase)))
        {
            OpenTechnicianSetup();
        }

        // Only a background launch makes this first check raise tray warnings; an interactive
        // launch just renders the result.
        await RefreshHealthAsync(notifyOnProblem: isBackground);
    }

    /// <summary>
    /// Returns true at once once first-run setup has completed. Otherwise it shows the modal
    /// welcome dialog, and any result other than true exits the application and returns false. If
    /// changing the startup registration or saving throws, StartWithWindows is re-read from the
    /// system and a warning is shown, but setup is still treated as complete for this run.
    /// </summary>
    private bool CompleteFirstRunSetup(bool suggestStartWithWindows)
    {
        if (_settings.FirstRunCompleted)
        {
            return true;
        }

        var welcome = new WelcomeWindow(_settings.MonitoringEnabled, suggestStartWithWindows)
        {
            Owner = this
        };

        if (welcome.ShowDialog() != true)
        {
            ExitApplication();
            return false;
        }

        _settings.MonitoringEnabled = welcome.MonitoringEnabled;
        _settings.StartWithWindows = welcome.StartWithWindows;
        _settings.FirstRunCompleted = true;
        try
        {
            _startupService.SetEnabled(_settings.StartWithWindows);
            _settingsService.Save(_settings);
        }
        catch (Exception exception)
        {
            _settings.StartWithWindows = _startupService.IsEnabled();
            MessageBox.Show(
                "EvtaRio Security is ready, but one of the startup settings could not be saved:\n\n" + exception.Message,
                "EvtaRio Security",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // The welcome dialog may have changed monitoring, so the dashboard and timer are refreshed
        // from the updated settings.
        LoadSettingsIntoDashboard();
        ConfigureMonitoringTimer();
        return true;
    }

    /// <summary>
    /// Callers get no result. The finally block clears the guard, clears the busy state and rearms
    /// the timer even when reading health throws, so one failed check doesn't stop automatic
    /// checks.
    /// </summary>
    private async Task RefreshHealthAsync(bool notifyOnProblem = false)
    {
        if (_refreshInProgress)
        {
            return;
        }

        _refreshInProgress = true;
        try
        {
            SetBusy(true, "Checking Windows security…");
            var health = await _securityService.GetHealthAsync();
            // Stored before rendering so later pairing or re-enabling of cloud reporting can
            // report this result without a new check.
            _lastHealth = health;
            RenderHealth(health);
            EvaluateTrayNotification(health, notifyOnProblem);
            // Runs last, after the dashboard and tray reflect the new state;
            // ReportHealthToCloudAsync catches its own failures and only shows them in the cloud
            // panel.
            await ReportHealthToCloudAsync(health);
        }
        finally
        {
            _refreshInProgress = false;
            SetBusy(false);
            // Rearming here restarts the full interval from the end of this check, whatever
            // started it.
            ScheduleNextAutomaticCheck();
        }
    }

    /// <summary>
    /// A non-blank Error short-circuits rendering. All tiles show unavailable or unknown, the
    /// threat grid and its empty text are both hidden and Defender actions are disabled. Otherwise
    /// each tile is derived from the health flags.
    /// </summary>
    private void RenderHealth(SecurityHealth health)
    {
        LastCheckedText.Text = $"Checked {health.CheckedAt:HH:mm}";

        if (!string.IsNullOrWhiteSpace(health.Error))
        {
            SetOverall(false, "Security status unavailable", health.Error);
            SetTile(AntivirusStatusText, AntivirusDetailText, "Unavailable", "Could not read Defender", _red);
            SetTile(FirewallStatusText, FirewallDetailText, "Unknown", "Could not read firewall", _muted);
            SetTile(DefinitionsStatusText, DefinitionsDetailText, "Unknown", "Could not read definitions", _muted);
            SetTile(ThreatStatusText, ThreatDetailText, "Unknown", "Could not read history", _muted);
            ThreatsGrid.ItemsSource = null;
            ThreatsGrid.Visibility = Visibility.Collapsed;
            NoThreatsText.Visibility = Visibility.Collapsed;
            EnableActions(false);
            return;
        }

        if (health.IsProtected)
        {
            SetOverall(true, "This PC is protected", "Microsoft Defender and Windows Firewall are working correctly.");
        }
        else
        {
            SetOverall(false, health.UnresolvedThreatCount > 0 ? "Threats need attention" : "Protection needs attention", BuildAttentionSummary(health));
        }

        // The headline needs Defender to be available, antivirus enabled and real-time protection
        // on, but the detail line reports only the real-time flag.
        var antivirusHealthy = health.DefenderAvailable && health.AntivirusEnabled && health.RealTimeProtectionEnabled;
        SetTile(AntivirusStatusText, AntivirusDetailText,
            antivirusHealthy ? "Protected" : "Needs attention",
            health.RealTimeProtectionEnabled ? "Real-time protection is on" : "Real-time protection is off",
            antivirusHealthy ? _green : _red);

        SetTile(FirewallStatusText, FirewallDetailText,
            health.FirewallEnabled ? "Protected" : "Needs attention",
            FirewallDetail(health.FirewallProfiles),
            health.FirewallEnabled ? _green : _red);

        // When no update timestamp exists, the detail line falls back to the raw signature version
        // string.
        SetTile(DefinitionsStatusText, DefinitionsDetailText,
            health.SignaturesOutOfDate ? "Out of date" : "Up to date",
            health.SignatureUpdatedAt is null ? health.SignatureVersion : "Updated " + FriendlyDate(health.SignatureUpdatedAt),
            health.SignaturesOutOfDate ? _amber : _green);

        // ThreatCount is all recent detections and UnresolvedThreatCount the ones still open.
        // Example: 3 detections all resolved shows "Handled" with "3 recent detections resolved";
        // 1 unresolved shows "1 threat" in red.
        if (health.ThreatCount == 0)
        {
            SetTile(ThreatStatusText, ThreatDetailText, "None found", "No recent detections", _green);
        }
        else if (health.UnresolvedThreatCount == 0)
        {
            SetTile(ThreatStatusText, ThreatDetailText, "Handled", $"{health.ThreatCount} recent detection{Plural(health.ThreatCount)} resolved", _green);
        }
        else
        {
            SetTile(ThreatStatusText, ThreatDetailText,
                health.UnresolvedThreatCount == 1 ? "1 threat" : $"{health.UnresolvedThreatCount} threats",
                "Needs attention - review the history below", _red);
        }

        // FriendlyDate turns missing or implausibly old timestamps into "Not recorded".
        QuickScanDateText.Text = FriendlyDate(health.QuickScanStartedAt);
        FullScanDateText.Text = FriendlyDate(health.FullScanStartedAt);
        TamperStatusText.Text = health.TamperProtectionEnabled ? "On" : "Off";
        TamperStatusText.Foreground = health.TamperProtectionEnabled ? _green : _amber;
        ThreatsGrid.ItemsSource = health.RecentThreats;
        // The grid and the "no threats" text are mutually exclusive, chosen by ThreatCount.
        ThreatsGrid.Visibility = health.ThreatCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoThreatsText.Visibility = health.ThreatCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Scan and update buttons are usable only when Defender itself is available, whatever the
        // other flags say.
        EnableActions(health.DefenderAvailable);
    }

    /// <summary>
    /// The tray icon state is updated on every check, but balloons appear only when notifyOnProblem
    /// is true. A failed check warns only on the first failure in a run. It returns before touching
    /// _lastProtected, so later comparisons resume from the last successful check.
    /// </summary>
    private void EvaluateTrayNotification(SecurityHealth health, bool notifyOnProblem)
    {
        if (!string.IsNullOrWhiteSpace(health.Error))
        {
            _trayIcon.SetProtected(false);
            if (notifyOnProblem && !_lastCheckFailed)
            {
                _trayIcon.ShowWarning("Security check failed", "EvtaRio Security could not read Windows Security. Open the dashboard for details.");
            }

            _lastCheckFailed = true;
            return;
        }

        _trayIcon.SetProtected(health.IsProtected);

        if (notifyOnProblem)
        {
            // Examples: protected before and unprotected now warns; the first check (null) being
            // unprotected warns; still unprotected with unresolved threats rising from 1 to 2
            // warns; still unprotected with the same count stays silent.
            var protectionBecameUnprotected = (_lastProtected is null || _lastProtected.Value) && !health.IsProtected;
            var threatCountIncreased = health.UnresolvedThreatCount > _lastUnresolvedThreatCount;
            if (!health.IsProtected && (protectionBecameUnprotected || threatCountIncreased))
            {
                _trayIcon.ShowWarning("Protection needs attention", BuildAttentionSummary(health));
            }
            else if (health.IsProtected && _lastProtected is false)
            {
                _trayIcon.ShowInformation("Protection restored", "Microsoft Defender and Windows Firewall are working correctly again.");
            }
        }

        // The baseline is updated even when notifyOnProblem is false. A manual refresh that finds
        // the PC unprotected therefore stops the next timer tick from warning about the same
        // state.
        _lastCheckFailed = false;
        _lastProtected = health.IsProtected;
        _lastUnresolvedThreatCount = health.UnresolvedThreatCount;
    }

    /// <summary>
    /// Copies settings into the controls with change handlers muted, then refreshes the derived
    /// monitoring, cloud and subscription text.
    /// </summary>
    private void LoadSettingsIntoDashboard()
    {
        _loadingSettings = true;
        try
        {
            MonitoringCheckBox.IsChecked = _settings.MonitoringEnabled;
            StartWithWindowsCheckBox.IsChecked = _settings.StartWithWindows;
            CloudServerUrlTextBox.Text = _settings.CloudServerUrl;
            // A blank saved device label falls back to the machine name as the suggested label.
            CloudDeviceNameTextBox.Text = string.IsNullOrWhiteSpace(_settings.CloudDeviceName) ? Environment.MachineName : _settings.CloudDeviceName;
            CloudMonitoringCheckBox.IsChecked = _settings.CloudMonitoringEnabled;
            // The interval item is the one whose Tag parses to the saved minute count; if none
            // matches, SelectedItem becomes null and nothing is selected.
            IntervalComboBox.SelectedItem = IntervalComboBox.Items
                .OfType<System.Windows.Controls.ComboBoxItem>()
                .FirstOrDefault(item => int.TryParse(item.Tag?.ToString(), out var value) && value == _settings.CheckIntervalMinutes);
        }
        finally
        {
            // Clearing the flag in finally keeps the handlers working even if a control assignment
            // throws.
            _loadingSettings = false;
        }

        UpdateMonitoringText();
        UpdateCloudPanel();
        UpdateSubscriptionPanel();
    }


    /// <summary>
    /// Pairing requires a server address, device id and protected token, all non-blank; the device
    /// label and the reporting flag play no part. Disconnecting, or a pairing whose save fails,
    /// clears enough of these to make this false.
    /// </summary>
    private bool IsCloudPaired =>
        !string.IsNullOrWhiteSpace(_settings.CloudServerUrl) &&
        !string.IsNullOrWhiteSpace(_settings.CloudDeviceId) &&
        !string.IsNullOrWhiteSpace(_settings.CloudTokenProtected);

    /// <summary>
    /// Pairing inputs are editable only while unpaired, and disconnect and the reporting checkbox
    /// only while paired.
    /// </summary>
    private void UpdateCloudPanel()
    {
        var paired = IsCloudPaired;
        CloudServerUrlTextBox.IsEnabled = !paired;
        CloudDeviceNameTextBox.IsEnabled = !paired;
        CloudPairingCodeTextBox.IsEnabled = !paired;
        CloudPairButton.IsEnabled = !paired;
        CloudDisconnectButton.IsEnabled = paired;
        CloudMonitoringCheckBox.IsEnabled = paired;

        if (!paired)
        {
            CloudStatusText.Text = "Not paired with a EvtaRio workspace.";
            CloudStatusText.Foreground = _muted;
            CloudConnectionText.Text = "Managed monitoring not connected";
            CloudConnectionText.Foreground = _muted;
            CloudConnectionDot.Fill = _muted;
            CloudLastReportText.Text = "No monitoring reports sent.";
            UpdateSubscriptionPanel();
            return;
        }

        CloudStatusText.Text = _settings.CloudMonitoringEnabled
            ? "Paired and reporting the latest privacy-minimal security status."
            : "Paired, but cloud reporting is paused.";
        CloudStatusText.Foreground = _settings.CloudMonitoringEnabled ? _green : _amber;
        CloudConnectionText.Text = _settings.CloudMonitoringEnabled ? "Connected to managed monitoring" : "Managed monitoring paused";
        CloudConnectionText.Foreground = _settings.CloudMonitoringEnabled ? _green : _amber;
        CloudConnectionDot.Fill = _settings.CloudMonitoringEnabled ? _green : _amber;
        // LastCloudReportAt is stored as local time, so it is shown without conversion.
        CloudLastReportText.Text = _settings.LastCloudReportAt is null
            ? "Waiting for the first monitoring report."
            : $"Last contact: {_settings.LastCloudReportAt:dd MMM yyyy, HH:mm}";
        UpdateSubscriptionPanel();
    }

    /// <summary>
    /// Any failure to unprotect the stored token becomes an InvalidOperationException whose message
    /// tells the user to re-pair. Callers show it through exception.Message.
    /// </summary>
    private string GetCloudDeviceToken()
    {
        try
        {
            return _secretProtector.Unprotect(_settings.CloudTokenProtected);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("The saved cloud credential can no longer be read. Disconnect and pair this PC again.", exception);
        }
    }

    /// <summary>
    /// Does nothing unless reporting is enabled and the PC is paired. On success it stamps the
    /// contact time, applies the server's subscription and update data, saves and turns the panel
    /// green. Any exception, including an unreadable token or a failed save, turns the panel red
    /// and is not rethrown, so cloud problems never fail a refresh.
    /// </summary>
    private async Task ReportHealthToCloudAsync(SecurityHealth health)
    {
        if (!_settings.CloudMonitoringEnabled || !IsCloudPaired)
        {
            return;
        }

        try
        {
            // The check interval is sent with the report, together with the device identity and
            // health.
            var result = await _cloudMonitoringService.ReportAsync(
                _settings.CloudServerUrl,
                GetCloudDeviceToken(),
                _settings.CloudDeviceId,
                _settings.CloudDeviceName,
                health,
                _settings.CheckIntervalMinutes);
            // Saving after ApplyServerState persists the server's subscription and update data
            // together with the contact time. If the save throws, the panel shows a failure even
            // though the report call itself returned.
            _settings.LastCloudReportAt = DateTime.Now;
            ApplyServerState(result);
            _settingsService.Save(_settings);

            CloudStatusText.Text = "Latest security status reported successfully.";
            CloudStatusText.Foreground = _green;
            CloudConnectionText.Text = "Connected to managed monitoring";
            CloudConnectionText.Foreground = _green;
            CloudConnectionDot.Fill = _green;
            CloudLastReportText.Text = $"Last contact: {_settings.LastCloudReportAt:dd MMM yyyy, HH:mm}";
        }
        catch (Exception exception)
        {
            CloudStatusText.Text = "Cloud report failed: " + exception.Message;
            CloudStatusText.Foreground = _red;
            CloudConnectionText.Text = "Monitoring contact failed";
            CloudConnectionText.Foreground = _red;
            CloudConnectionDot.Fill = _red;
        }
    }

    /// <summary>
    /// A missing Subscription or Update object clears its fields to empty strings rather than
    /// keeping old values. A blank status becomes "unknown", which the subscription panel shows as
    /// not set.
    /// </summary>
    private void ApplyServerState(CloudReportResult result)
    {
        _settings.SubscriptionLicenceId = result.Subscription?.LicenceId ?? "";
        _settings.SubscriptionStatus = string.IsNullOrWhiteSpace(result.Subscription?.Status) ? "unknown" : result.Subscription.Status;
        _settings.SubscriptionPlan = result.Subscription?.Plan ?? "";
        _settings.SubscriptionRenewalDate = result.Subscription?.RenewalDate ?? "";
        _settings.UpdateLatestVersion = result.Update?.LatestVersion ?? "";
        _settings.UpdateDownloadUrl = result.Update?.DownloadUrl ?? "";
        _settings.UpdateSha256 = result.Update?.Sha256 ?? "";
        UpdateSubscriptionPanel();
    }

    /// <summary>
    /// Unpaired PCs show the shop button and never the update button. When paired, the status is
    /// trimmed and lower-cased. Only "active" and "complimentary" hide the shop button; every other
    /// status, including "unknown", shows it.
    /// </summary>
    private void UpdateSubscriptionPanel()
    {
        if (!IsCloudPaired)
        {
            SubscriptionStatusText.Text = "Not connected";
            SubscriptionStatusText.Foreground = _muted;
            SubscriptionDetailText.Text = "Pair this PC for managed subscription status.";
            SubscriptionShopButton.Visibility = Visibility.Visible;
            AppUpdateButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Example: a stored status of " Past_Due " becomes "past_due" and shows "Payment needs
        // attention" in amber.
        var status = (_settings.SubscriptionStatus ?? "unknown").Trim().ToLowerInvariant();
        var active = status is "active" or "complimentary";
        SubscriptionShopButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        switch (status)
        {
            case "active":
                SubscriptionStatusText.Text = "Active · support included";
                SubscriptionStatusText.Foreground = _green;
                break;
            case "complimentary":
                SubscriptionStatusText.Text = "Active · complimentary";
                SubscriptionStatusText.Foreground = _green;
                break;
            case "past_due":
                SubscriptionStatusText.Text = "Payment needs attention";
                SubscriptionStatusText.Foreground = _amber;
                break;
            case "expired":
                SubscriptionStatusText.Text = "Subscription expired";
                SubscriptionStatusText.Foreground = _red;
                break;
            case "cancelled":
                SubscriptionStatusText.Text = "Subscription cancelled";
                SubscriptionStatusText.Foreground = _red;
                break;
            default:
                SubscriptionStatusText.Text = "Subscription not set";
                SubscriptionStatusText.Foreground = _muted;
                break;
        }

        // The detail line joins whichever parts are present with " · ". The plan is matched
        // case-insensitively, so "MONTHLY" becomes "Monthly plan" and any unrecognised plan
        // "Managed plan". The renewal date appears only if DateTime.TryParse accepts it under the
        // current culture.
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(_settings.SubscriptionLicenceId))
        {
            details.Add(_settings.SubscriptionLicenceId);
        }
        if (!string.IsNullOrWhiteSpace(_settings.SubscriptionPlan))
        {
            details.Add(_settings.SubscriptionPlan.Equals("monthly", StringComparison.OrdinalIgnoreCase) ? "Monthly plan" : _settings.SubscriptionPlan.Equals("annual", StringComparison.OrdinalIgnoreCase) ? "Annual plan" : _settings.SubscriptionPlan.Equals("complimentary", StringComparison.OrdinalIgnoreCase) ? "Complimentary plan" : "Managed plan");
        }
        if (DateTime.TryParse(_settings.SubscriptionRenewalDate, out var renewalDate))
        {
            details.Add($"Renews/expires {renewalDate:dd MMM yyyy}");
        }
        // With no licence id, plan or parseable date, a fixed managed-by line is shown instead.
        SubscriptionDetailText.Text = details.Count == 0 ? "Managed by Harbourline Tech" : string.Join(" · ", details);

        // The update button appears only when UpdateService.IsNewerVersion reports the server's
        // version as newer than the running agent's version and a download address exists.
        var hasNewerVersion = UpdateService.IsNewerVersion(_settings.UpdateLatestVersion, CloudMonitoringService.AgentVersion)
            && !string.IsNullOrWhiteSpace(_settings.UpdateDownloadUrl);
        AppUpdateButton.Visibility = hasNewerVersion ? Visibility.Visible : Visibility.Collapsed;
        if (hasNewerVersion)
        {
            AppUpdateButton.Content = "Update to v" + _settings.UpdateLatestVersion;
        }
    }

    /// <summary>
    /// Stopping first makes an interval change take effect from now. When monitoring is off, the
    /// timer stays stopped.
    /// </summary>
    private void ConfigureMonitoringTimer()
    {
        _monitoringTimer.Stop();

        if (_settings.MonitoringEnabled)
        {
            _monitoringTimer.Interval = TimeSpan.FromMinutes(_settings.CheckIntervalMinutes);
            _monitoringTimer.Start();
        }

        UpdateMonitoringText();
    }

    /// <summary>
    /// When monitoring is off this only updates the text; the timer was already stopped by
    /// ConfigureMonitoringTimer or RunActionAsync.
    /// </summary>
    private void ScheduleNextAutomaticCheck()
    {
        if (!_settings.MonitoringEnabled)
        {
            NextCheckText.Text = "Automatic checks are disabled.";
            return;
        }

        _monitoringTimer.Stop();
        _monitoringTimer.Interval = TimeSpan.FromMinutes(_settings.CheckIntervalMinutes);
        _monitoringTimer.Start();
        // Shows the time computed from the interval just applied. For example, a check finishing
        // at 14:05 with 30 minutes shows 14:35.
        NextCheckText.Text = $"Next automatic check: {DateTime.Now.Add(_monitoringTimer.Interval):HH:mm}";
    }

    /// <summary>
    /// The next-check time is an estimate from the current time, not from when the timer was last
    /// started. The interval picker is disabled while monitoring is off.
    /// </summary>
    private void UpdateMonitoringText()
    {
        if (_settings.MonitoringEnabled)
        {
            MonitoringStatusText.Text = "Monitoring is on. EvtaRio Security will warn you if protection changes.";
            MonitoringStatusText.Foreground = _green;
            NextCheckText.Text = $"Next automatic check: {DateTime.Now.AddMinutes(_settings.CheckIntervalMinutes):HH:mm}";
        }
        else
        {
            MonitoringStatusText.Text = "Monitoring is off. Security status will only be checked when the dashboard is opened or refreshed.";
            MonitoringStatusText.Foreground = _amber;
            NextCheckText.Text = "Automatic checks are disabled.";
        }

        IntervalComboBox.IsEnabled = _settings.MonitoringEnabled;
    }

    /// <summary>
    /// Save errors are shown in the action text and not rethrown, so callers go on to apply the
    /// in-memory change, for example reconfiguring the timer.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            _settingsService.Save(_settings);
            ActionResultText.Foreground = _green;
            ActionResultText.Text = "Monitoring settings saved.";
        }
        catch (Exception exception)
        {
            ActionResultText.Foreground = _red;
            ActionResultText.Text = "Settings could not be saved: " + exception.Message;
        }
    }

    /// <summary>
    /// Only two visual states exist: a green tick on a light green background, or a red "!" on a
    /// light red background.
    /// </summary>
    private void SetOverall(bool protectedStatus, string title, string detail)
    {
        OverallStatusText.Text = title;
        OverallDetailText.Text = detail;
        StatusIcon.Text = protectedStatus ? "✓" : "!";
        StatusIcon.Foreground = protectedStatus ? _green : _red;
        StatusIconBackground.Background = new SolidColorBrush(protectedStatus ? Color.FromRgb(215, 243, 227) : Color.FromRgb(252, 225, 225));
    }

    /// <summary>
    /// Missing or disabled antivirus is reported instead of, not as well as, real-time protection
    /// being off. Example: real-time protection off and definitions out of date gives "Real-time
    /// protection is off, security definitions are out of date." When no checked flag applies, a
    /// generic prompt is returned.
    /// </summary>
    private static string BuildAttentionSummary(SecurityHealth health)
    {
        var needs = new List<string>();
        if (!health.DefenderAvailable || !health.AntivirusEnabled)
        {
            needs.Add("antivirus is unavailable");
        }
        else if (!health.RealTimeProtectionEnabled)
        {
            needs.Add("real-time protection is off");
        }

        if (!health.FirewallEnabled)
        {
            needs.Add("a firewall profile is off");
        }

        if (health.SignaturesOutOfDate)
        {
            needs.Add("security definitions are out of date");
        }

        if (health.UnresolvedThreatCount > 0)
        {
            needs.Add(health.UnresolvedThreatCount == 1 ? "1 threat needs attention" : $"{health.UnresolvedThreatCount} threats need attention");
        }

        if (needs.Count == 0)
        {
            return "Review the security details in EvtaRio Security.";
        }

        var summary = string.Join(", ", needs);
        // needs holds only non-empty phrases here, so summary[0] exists; the first letter is
        // capitalised and a full stop added.
        return char.ToUpperInvariant(summary[0]) + summary[1..] + ".";
    }

    /// <summary>
    /// Returns the plural suffix: "" for exactly 1, "s" for every other count, including 0.
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    /// <summary>
    /// Lists disabled profile names in the order given. Example: Domain on, Private off and Public
    /// off gives "Off: Private, Public"; an empty list gets its own message.
    /// </summary>
    private static string FirewallDetail(IReadOnlyList<FirewallProfile> profiles)
    {
        if (profiles.Count == 0)
        {
            return "No firewall profiles reported";
        }

        var disabled = profiles.Where(profile => !profile.Enabled).Select(profile => profile.Name).ToArray();
        return disabled.Length == 0 ? "All profiles are enabled" : "Off: " + string.Join(", ", disabled);
    }

    /// <summary>
    /// Null or any year before 2000 counts as not recorded, which covers DateTime.MinValue (year 1)
    /// and similar placeholder timestamps.
    /// </summary>
    private static string FriendlyDate(DateTime? date)
    {
        return date is null || date.Value.Year < 2000 ? "Not recorded" : date.Value.ToString("dd MMM yyyy, HH:mm");
    }

    /// <summary>
    /// Colours only the headline; the detail text keeps its XAML colour.
    /// </summary>
    private static void SetTile(System.Windows.Controls.TextBlock headline, System.Windows.Controls.TextBlock detail, string headlineText, string detailText, Brush colour)
    {
        headline.Text = headlineText;
        headline.Foreground = colour;
        detail.Text = detailText;
    }

    /// <summary>
    /// Refresh is always enabled when idle, but the Defender action buttons return only if the last
    /// render allowed them. A blank message leaves the current action text in place, so
    /// SetBusy(false) keeps the last result visible.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        BusyProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = !busy;
        QuickScanButton.IsEnabled = !busy && _actionsAvailable;
        FullScanButton.IsEnabled = !busy && _actionsAvailable;
        UpdateButton.IsEnabled = !busy && _actionsAvailable;
        if (!string.IsNullOrWhiteSpace(message))
        {
            ActionResultText.Text = message;
        }
    }

    /// <summary>
    /// Records the flag so SetBusy applies the same limit later.
    /// </summary>
    private void EnableActions(bool enabled)
    {
        _actionsAvailable = enabled;
        QuickScanButton.IsEnabled = enabled;
        FullScanButton.IsEnabled = enabled;
        UpdateButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Runs a Defender action with the busy state shown, then refreshes so the new scan dates and
    /// definitions appear. The success text is written after the refresh, replacing its "Checking"
    /// message.
    /// </summary>
    private async Task RunActionAsync(string progressMessage, string successMessage, Func<Task> action)
    {
        try
        {
            // Prevent an automatic check from competing with a user-started scan.
            _monitoringTimer.Stop();
            SetBusy(true, progressMessage);
            await action();
            // RefreshHealthAsync rearms the timer in its finally block, so the timer stopped above
            // restarts here on success.
            await RefreshHealthAsync();
            ActionResultText.Foreground = _green;
            ActionResultText.Text = successMessage;
        }
        catch (Exception exception)
        {
            ActionResultText.Foreground = _red;
            ActionResultText.Text = "Windows could not complete that action: " + exception.Message;
            // On failure the refresh never ran, so the timer stopped at the start must be rearmed
            // here.
            ScheduleNextAutomaticCheck();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Restores the taskbar entry before showing, un-minimises the window, then brings it to the
    /// front.
    /// </summary>
    private void ShowFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The tray hint is shown at most once per run, tracked by _trayHintShown.
    /// </summary>
    private void HideToTray(bool showHint = true)
    {
        Hide();
        ShowInTaskbar = false;

        if (showHint && !_trayHintShown)
        {
            _trayIcon.ShowInformation(
                "EvtaRio Security is still running",
                "Automatic monitoring will continue in the system tray.");
            _trayHintShown = true;
        }
    }

    /// <summary>
    /// The exit flag is set first so the Closing event raised during Shutdown is not cancelled and
    /// turned into a hide.
    /// </summary>
    private void ExitApplication()
    {
        _exitRequested = true;
        _monitoringTimer.Stop();
        _trayIcon.Dispose();
        _cloudMonitoringService.Dispose();
        _updateService.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Automatic checks always notify, so changes found in the background raise tray balloons.
    /// </summary>
    private async void MonitoringTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshHealthAsync(notifyOnProblem: true);
    }

    /// <summary>
    /// Saves the new monitoring choice, then starts or stops the timer to match, even if saving
    /// failed.
    /// </summary>
    private void MonitoringSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }

        _settings.MonitoringEnabled = MonitoringCheckBox.IsChecked == true;
        SaveSettings();
        ConfigureMonitoringTimer();
    }

    /// <summary>
    /// Ignores programmatic changes, a cleared selection or an item whose Tag isn't an integer.
    /// Otherwise the new interval is saved and the timer restarted with it.
    /// </summary>
    private void IntervalComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingSettings || IntervalComboBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item
            || !int.TryParse(item.Tag?.ToString(), out var minutes))
        {
            return;
        }

        _settings.CheckIntervalMinutes = minutes;
        SaveSettings();
        ConfigureMonitoringTimer();
    }

    /// <summary>
    /// SaveSettings handles its own errors, so this catch handles failures from changing the
    /// Windows startup registration.
    /// </summary>
    private void StartWithWindowsSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }

        try
        {
            _settings.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
            _startupService.SetEnabled(_settings.StartWithWindows);
            SaveSettings();
        }
        catch (Exception exception)
        {
            // Reverts the setting and the checkbox to the system's actual startup state. The flag
            // stops this change from re-entering the handler.
            _settings.StartWithWindows = _startupService.IsEnabled();
            _loadingSettings = true;
            StartWithWindowsCheckBox.IsChecked = _settings.StartWithWindows;
            _loadingSettings = false;
            ActionResultText.Foreground = _red;
            ActionResultText.Text = "Windows startup could not be changed: " + exception.Message;
        }
    }

    /// <summary>
    /// While unpaired the checkbox is forced back off. A failed save restores both the setting and
    /// the checkbox to the previous value. Enabling reporting with a known result starts an
    /// immediate report without awaiting it; ReportHealthToCloudAsync catches its own errors.
    /// </summary>
    private void CloudMonitoringSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }

        if (!IsCloudPaired)
        {
            _loadingSettings = true;
            CloudMonitoringCheckBox.IsChecked = false;
            _loadingSettings = false;
            return;
        }

        var previousValue = _settings.CloudMonitoringEnabled;
        _settings.CloudMonitoringEnabled = CloudMonitoringCheckBox.IsChecked == true;
        try
        {
            _settingsService.Save(_settings);
        }
        catch (Exception exception)
        {
            _settings.CloudMonitoringEnabled = previousValue;
            _loadingSettings = true;
            CloudMonitoringCheckBox.IsChecked = previousValue;
            _loadingSettings = false;
            CloudStatusText.Text = "Cloud setting could not be saved: " + exception.Message;
            CloudStatusText.Foreground = _red;
            return;
        }

        UpdateCloudPanel();
        if (_settings.CloudMonitoringEnabled && _lastHealth is not null)
        {
            _ = ReportHealthToCloudAsync(_lastHealth);
        }
    }

    /// <summary>
    /// Needs a device label and pairing code; the server address is normalised by the service, and
    /// any exception it throws ends in the pairing-failed message. Each attempt registers a new
    /// random device id, and the returned token is stored only in protected form.
    /// </summary>
    private async void CloudPairButton_Click(object sender, RoutedEventArgs e)
    {
        var serverUrl = CloudServerUrlTextBox.Text.Trim();
        var deviceName = CloudDeviceNameTextBox.Text.Trim();
        var pairingCode = CloudPairingCodeTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(deviceName) || string.IsNullOrWhiteSpace(pairingCode))
        {
            CloudStatusText.Text = "Enter the device label and one-time pairing code from the EvtaRio workspace.";
            CloudStatusText.Foreground = _red;
            return;
        }

        CloudPairButton.IsEnabled = false;
        CloudStatusText.Text = "Pairing this PC securely…";
        CloudStatusText.Foreground = _muted;
        try
        {
            serverUrl = CloudMonitoringService.NormaliseServerUrl(serverUrl);
            var deviceId = Guid.NewGuid().ToString("D");
            var result = await _cloudMonitoringService.PairAsync(serverUrl, pairingCode, deviceId, deviceName);
            // Settings change only after the server accepts the pairing, so a failed pairing call
            // leaves the earlier settings untouched.
            _settings.CloudServerUrl = serverUrl;
            _settings.CloudDeviceId = deviceId;
            _settings.CloudDeviceName = deviceName;
            _settings.CloudTokenProtected = _secretProtector.Protect(result.DeviceToken);
            _settings.CloudMonitoringEnabled = true;
            _settings.LastCloudReportAt = null;
            try
            {
                _settingsService.Save(_settings);
            }
            catch
            {
                // If the pairing cannot be saved, the server registration is undone on a
                // best-effort basis so no device is left that this PC cannot use. Its own failure
                // is ignored. Clearing the token leaves this PC unpaired in memory as well. The
                // rethrow reports the original save error as a pairing failure.
                _settings.CloudTokenProtected = "";
                _settings.CloudMonitoringEnabled = false;
                try { await _cloudMonitoringService.UnpairAsync(serverUrl, result.DeviceToken, deviceId); }
                catch { }
                throw;
            }
            // Muted so that ticking the box doesn't run CloudMonitoringSettingChanged, which would
            // save again and start a second report.
            _loadingSettings = true;
            CloudMonitoringCheckBox.IsChecked = true;
            _loadingSettings = false;
            CloudPairingCodeTextBox.Clear();
            UpdateCloudPanel();
            CloudStatusText.Text = "Paired successfully with " + result.SiteName + ".";
            CloudStatusText.Foreground = _green;
            if (_lastHealth is not null)
            {
                // If a check has already run, the first report is sent right away instead of
                // waiting for the next check.
                await ReportHealthToCloudAsync(_lastHealth);
            }
        }
        catch (Exception exception)
        {
            CloudStatusText.Text = "Pairing failed: " + exception.Message;
            CloudStatusText.Foreground = _red;
            // The pair button is re-enabled only on failure; after success UpdateCloudPanel
            // disables it because the PC is now paired.
            CloudPairButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// After confirmation, unregisters the device from the server. If that fails, for any reason
    /// including an unreadable token, the user decides whether to remove the pairing locally
    /// anyway. Local removal clears every cloud, subscription and update field, and the dashboard
    /// resets even if saving fails.
    /// </summary>
    private async void CloudDisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Disconnect this PC from its EvtaRio workspace? Local security monitoring will continue.",
                "Disconnect cloud monitoring",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        CloudDisconnectButton.IsEnabled = false;
        var removeLocally = true;
        try
        {
            // GetCloudDeviceToken runs inside the try, so a credential that can't be read also
            // leads to the remove-anyway prompt.
            await _cloudMonitoringService.UnpairAsync(_settings.CloudServerUrl, GetCloudDeviceToken(), _settings.CloudDeviceId);
        }
        catch (Exception exception)
        {
            var choice = MessageBox.Show(
                "The workspace could not be contacted:\n\n" + exception.Message + "\n\nRemove the pairing from this PC anyway? You may need to remove the offline device from the web dashboard later.",
                "Workspace unavailable",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            removeLocally = choice == MessageBoxResult.Yes;
        }

        if (!removeLocally)
        {
            CloudDisconnectButton.IsEnabled = true;
            return;
        }

        // Subscription status returns to "unknown", the same value ApplyServerState uses for a
        // blank status.
        _settings.CloudMonitoringEnabled = false;
        _settings.CloudServerUrl = "";
        _settings.CloudDeviceId = "";
        _settings.CloudDeviceName = "";
        _settings.CloudTokenProtected = "";
        _settings.LastCloudReportAt = null;
        _settings.SubscriptionLicenceId = "";
        _settings.SubscriptionStatus = "unknown";
        _settings.SubscriptionPlan = "";
        _settings.SubscriptionRenewalDate = "";
        _settings.UpdateLatestVersion = "";
        _settings.UpdateDownloadUrl = "";
        _settings.UpdateSha256 = "";
        try
        {
            _settingsService.Save(_settings);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "The device was removed from the workspace, but the local pairing settings could not be saved:\n\n" + exception.Message,
                "Local settings error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Muted so clearing the checkbox doesn't run the cloud setting handler.
        _loadingSettings = true;
        CloudMonitoringCheckBox.IsChecked = false;
        _loadingSettings = false;
        CloudServerUrlTextBox.Text = "";
        CloudDeviceNameTextBox.Text = Environment.MachineName;
        CloudPairingCodeTextBox.Clear();
        UpdateCloudPanel();
    }

    /// <summary>
    /// Minimising hides to the tray and may show the one-time hint.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            HideToTray(showHint: true);
        }
    }

    /// <summary>
    /// Unless an exit was requested, closing is cancelled and the window hides to the tray, so
    /// monitoring keeps running.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_exitRequested)
        {
            return;
        }

        e.Cancel = true;
        HideToTray(showHint: true);
    }

    /// <summary>
    /// A manual refresh doesn't raise tray balloons, but it still updates the notification
    /// baseline.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshHealthAsync();

    private async void QuickScanButton_Click(object sender, RoutedEventArgs e)
    {
        await RunActionAsync(
            "Starting a Microsoft Defender quick scan…",
            "Quick scan completed.",
            () => _securityService.StartQuickScanAsync());
    }

    /// <summary>
    /// The full scan runs only after the user confirms.
    /// </summary>
    private async void FullScanButton_Click(object sender, RoutedEventArgs e)
    {
        var answer = MessageBox.Show(
            "A full scan may take a long time and can make the PC feel slower while it runs. Start it now?",
            "Start full scan",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer == MessageBoxResult.Yes)
        {
            await RunActionAsync(
                "Running a Microsoft Defender full scan…",
                "Full scan completed.",
                () => _securityService.StartFullScanAsync());
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await RunActionAsync(
            "Updating Microsoft Defender security intelligence…",
            "Security definitions updated.",
            () => _securityService.UpdateSignaturesAsync());
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow
        {
            Owner = this
        };
        about.ShowDialog();
    }

    /// <summary>
    /// Without a download address nothing happens. Without a hash, the address is only opened in
    /// the browser, and only if it is an absolute http or https address. With a hash, the user
    /// confirms, the service downloads the installer and launches it using that hash, and the app
    /// then shuts down.
    /// </summary>
    private async void AppUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.UpdateDownloadUrl))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_settings.UpdateSha256))
        {
            try
            {
                if (!Uri.TryCreate(_settings.UpdateDownloadUrl, UriKind.Absolute, out var downloadPage)
                    || (downloadPage.Scheme != Uri.UriSchemeHttps && downloadPage.Scheme != Uri.UriSchemeHttp))
                {
                    throw new InvalidOperationException("The update download address is not a web address.");
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloadPage.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "The update download page could not be opened:\n\n" + exception.Message,
                    "EvtaRio Security update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return;
        }

        var confirmed = MessageBox.Show(
            "EvtaRio Security v" + _settings.UpdateLatestVersion + " is available.\n\nDownload and start the verified installer now?",
            "EvtaRio Security update",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmed != MessageBoxResult.Yes)
        {
            return;
        }

        AppUpdateButton.IsEnabled = false;
        try
        {
            ActionResultText.Foreground = _muted;
            ActionResultText.Text = "Downloading and verifying the EvtaRio Security update…";
            await _updateService.DownloadAndLaunchAsync(_settings.UpdateDownloadUrl, _settings.UpdateSha256);
            // Repeats ExitApplication's steps so the window closes and the app exits while the
            // installer runs.
            _exitRequested = true;
            _monitoringTimer.Stop();
            _trayIcon.Dispose();
            _cloudMonitoringService.Dispose();
            _updateService.Dispose();
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            // On failure the button is re-enabled so the user can retry, and the error appears in
            // both the action text and a message box.
            AppUpdateButton.IsEnabled = true;
            ActionResultText.Foreground = _red;
            ActionResultText.Text = "EvtaRio Security could not install the update: " + exception.Message;
            MessageBox.Show(ActionResultText.Text, "EvtaRio Security update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens a fixed shop address through the shell; if that fails, the message gives the address
    /// to type in by hand.
    /// </summary>
    private void SubscriptionShopButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://harbourline-tech.example/shop/")
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "The EvtaRio Security subscription page could not be opened. Please visit harbourline-tech.example/shop/ in your browser.\n\n" + exception.Message,
                "EvtaRio Security subscriptions",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The support panel is an overlay in the same window, shown and hidden by visibility.
    /// </summary>
    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        SupportPanelOverlay.Visibility = Visibility.Visible;
    }

    private void CloseSupportButton_Click(object sender, RoutedEventArgs e)
    {
        SupportPanelOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the support site through the shell; on failure the message gives the address to type
    /// in by hand.
    /// </summary>
    private void SupportWebsiteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://harbourline-tech.example")
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "The support website could not be opened. Please visit harbourline-tech.example in your browser.\n\n" + exception.Message,
                "Harbourline Tech support",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Starts Quick Assist through its protocol link. Any failure shows manual instructions instead
    /// of the exception text.
    /// </summary>
    private void RemoteAssistanceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-quick-assist://")
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            MessageBox.Show(
                "Quick Assist could not be opened automatically.\n\nPress Windows + Ctrl + Q, or search the Start menu for Quick Assist. Then enter the secure code provided by Harbourline Tech.",
                "Start Remote Assistance",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void TechnicianButton_Click(object sender, RoutedEventArgs e)
    {
        OpenTechnicianSetup();
    }

    /// <summary>
    /// Shared by the technician button and the --technician switch; it only shows the overlay.
    /// </summary>
    private void OpenTechnicianSetup()
    {
        TechnicianPanelOverlay.Visibility = Visibility.Visible;
    }

    private void CloseTechnicianButton_Click(object sender, RoutedEventArgs e)
    {
        TechnicianPanelOverlay.Visibility = Visibility.Collapsed;
    }
}
