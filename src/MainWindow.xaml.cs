/*
 * Main window of a disk monitor. A DispatcherTimer triggers CheckDiskStatusAndUpdateUiAsync, which
 * fills the disk grid, raises SMART balloons, sets the tray icon to Normal, Warning or Critical,
 * and passes an alert flag to the notification service's email step. An Interlocked flag keeps
 * checks from overlapping, and three consecutive empty disk lists shut the application down. A
 * developer window can replace the real list with one simulated drive C through
 * UpdateDriveCTemperatureAndStatusAsync until a timeout restores it. A donation banner follows
 * HasDonated and a status message; its checks start from buttons, menu items or window activation,
 * one at a time.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using HDDAlert.Models;
using HDDAlert.Services;
using System.Collections.Generic;
using Serilog;

namespace HDDAlert
{
    public partial class MainWindow : IDisposable
    {
        private readonly DiskMonitoringService _diskMonitoringService;
        private readonly NotificationService _notificationService;
        private readonly SystemService _systemService;
        private readonly UnifiedSettings _settings;
        private readonly UnifiedSettingsService _settingsService;
        private readonly UpdateChecker _updateChecker;
        private readonly DonationVerificationService _donationService;
        /// <summary>
        /// Ticks on the UI thread. Its interval comes from TimerIntervalMinutes and is reset after
        /// the configuration dialog saves a new value.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Together with _testDiskInfo, this makes each check use one simulated disk instead of the
        /// real list, until ExitTestingModeAfterDelayAsync clears both.
        /// </summary>
        private bool _isTestingMode;
        private DiskInfo? _testDiskInfo;
        /// <summary>
        /// True while RefreshDonationStatusAsync awaits verification. Further refreshes return
        /// early, and the banner buttons are disabled.
        /// </summary>
        private bool _donationCheckInProgress;
        /// <summary>
        /// While non-empty, this text replaces the default banner text. It is cleared when a new
        /// email is saved or a donation is confirmed.
        /// </summary>
        private string? _donationStatusMessage;
        /// <summary>
        /// Time of the last donation check or email prompt. MinValue lets the next window
        /// activation check right away.
        /// </summary>
        private DateTime _lastDonationCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Counts consecutive checks that found no usable disk. Any check with a valid disk resets
        /// it to zero.
        /// </summary>
        private int _noDisksFailureCount = 0;
        private const int MaxNoDisksFailures = 3;
        /// <summary>
        /// Set by the first DisposeResources call so that later calls do nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// A 0 or 1 flag changed with Interlocked, which has no bool overload for CompareExchange;
        /// 1 means a disk check is running.
        /// </summary>
        private int _isChecking;
        private DeveloperWindow? _developerWindow;
        /// <summary>
        /// Belongs to the latest simulation. Cancelling it stops that simulation's pending timeout.
        /// </summary>
        private CancellationTokenSource? _testingModeCancellation;

        public MainWindow(
            DiskMonitoringService diskMonitoringService,
            NotificationService notificationService,
            SystemService systemService,
            UnifiedSettings settings,
            UnifiedSettingsService settingsService,
            UpdateChecker updateChecker,
            bool isDebugMode
        )
        {
            try
            {
                Log.Debug("{Message}", "Entering MainWindow constructor.");

                _diskMonitoringService = diskMonitoringService;
                _notificationService = notificationService;
                _systemService = systemService;
                _settings = settings;
                // Normalize runs before any setting below is read, such as the timer interval or
                // the email settings.
                _settings.Normalize();
                _settingsService = settingsService;
                _updateChecker = updateChecker;

                // A blank ApiKey in the saved email settings falls back to the ApiKey of a freshly
                // constructed EmailSettings.
                var donationApiKey = string.IsNullOrWhiteSpace(_settings.EmailSettings.ApiKey)
                    ? new EmailSettings().ApiKey
                    : _settings.EmailSettings.ApiKey;
                _donationService = new DonationVerificationService(donationApiKey);

                // The shared converter from application resources receives the same settings
                // object before this window's content is built.
                if (Application.Current.Resources["TemperatureToBackgroundConverter"] is TemperatureToBackgroundConverter tempConverter)
                {
                    tempConverter.Settings = _settings;
                    Log.Debug("{Message}", "TemperatureToBackgroundConverter initialized with settings.");
                }

                // Named elements such as DeveloperMenuItem, DonationBanner and the grid exist only
                // after InitializeComponent.
                InitializeComponent();

                if (!isDebugMode)
                {
                    DeveloperMenuItem.Visibility = Visibility.Collapsed;
                    Log.Debug("{Message}", "Developer menu hidden (not in debug mode).");
                }
                else
                {
                    Log.Debug("{Message}", "Developer menu visible (debug mode enabled).");
                }

                _timer = new DispatcherTimer();
                Log.Debug("{Message}", "DispatcherTimer created.");

                // Notification handlers are wired before InitializeTimer starts the first disk
                // check, which already uses the notification service. The donation banner comes
                // last.
                InitializeNotificationService();
                InitializeTimer();
                InitializeRunOnStartupMenuItem();
                InitializeDonationBanner();

                Log.Debug("{Message}", "Exiting MainWindow constructor.");
            }
            catch (Exception ex)
            {
                // The rethrow reaches App's startup code, which shows an initialization error and
                // shuts down.
                Log.Error(ex, "Error in MainWindow constructor.");
                throw;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            Log.Debug("{Message}", "MainWindow OnClosing event triggered.");

            try
            {
                App.IsShuttingDown = true;

                if (_developerWindow != null)
                {
                    // The developer window is closed with SuppressRestartOnClose set and then
                    // dropped, so its Closed handler has nothing left to clear.
                    _developerWindow.SuppressRestartOnClose = true;
                    _developerWindow.Close();
                    _developerWindow = null;
                }

                DisposeResources();
                base.OnClosing(e);
                Log.Debug("{Message}", "MainWindow closing cleanup completed.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during window closing.");
                // Even when cleanup fails, base.OnClosing still runs. Nothing here sets e.Cancel,
                // so the close goes ahead.
                base.OnClosing(e);
            }
        }

        private void DisposeResources()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Log.Debug("{Message}", "Performing cleanup operations.");

            // The timer stops first so that no new check starts while the services are being
            // disposed.
            _timer.Stop();
            Log.Debug("{Message}", "Timer stopped.");

            // Cancelling ends a pending ExitTestingModeAfterDelayAsync through its
            // OperationCanceledException branch.
            _testingModeCancellation?.Cancel();
            _testingModeCancellation?.Dispose();
            _testingModeCancellation = null;

            _notificationService.Dispose();
            _donationService.Dispose();
            Log.Debug("{Message}", "Services disposed.");
        }

        public void Dispose()
        {
            try
            {
                DisposeResources();
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disposing the main window.");
            }
        }

        private void InitializeNotificationService()
        {
            try
            {
                Log.Debug("{Message}", "Initializing NotificationService handlers.");

                // Both tray requests undo the tray state set by OnStateChanged or
                // ApplyStartupStateAfterLoad: they show the window, restore it and bring back its
                // taskbar button.
                _notificationService.ShowApplicationRequested += (_, _) =>
                {
                    Log.Debug("{Message}", "ShowApplicationRequested event triggered.");
                    Show();
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;
                };

                // Exit_Click has the EventHandler shape, so the tray's exit request reuses it
                // directly.
                _notificationService.ExitRequested += Exit_Click;
                _notificationService.NotifyIconDoubleClicked += (_, _) =>
                {
                    Log.Debug("{Message}", "NotifyIconDoubleClicked event triggered.");
                    Show();
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;
                };

                // Handlers are subscribed before the double-click registration and the startup
                // balloon.
                _notificationService.RegisterDoubleClickHandler();
                _notificationService.ShowStartupMessage();

                Log.Debug("{Message}", "NotificationService handlers initialized.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error initializing notification service");
                throw;
            }
        }

        private void InitializeTimer()
        {
            try
            {
                Log.Debug("{Message}", $"Setting timer interval to {_settings.TimerIntervalMinutes} minutes.");
                // For example, TimerIntervalMinutes of 5 gives a tick every five minutes.
                _timer.Interval = TimeSpan.FromMinutes(_settings.TimerIntervalMinutes);
                _timer.Tick += Timer_TickAsync;
                _timer.Start();
                // The first check runs now instead of one interval later. Its task is discarded
                // because CheckDiskStatusAndUpdateUiAsync catches and logs its own errors.
                _ = CheckDiskStatusAndUpdateUiAsync();
                Log.Debug("Disk monitoring timer initialized with interval of {IntervalMinutes} minutes.", _settings.TimerIntervalMinutes);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error initializing timer");
                throw;
            }
        }

        /// <summary>
        /// App calls this once the taskbar exists. A window that starts in the tray keeps no
        /// taskbar button until a tray handler brings it back.
        /// </summary>
        internal void ApplyStartupStateAfterLoad()
        {
            try
            {
                if (_settings.StartMinimizedToTray)
                {
                    // Only the taskbar button is removed here. Hiding the window happens in App,
                    // either through the Loaded handler or by starting minimized.
                    ShowInTaskbar = false;
                }

                Log.Debug("{Message}", "Startup state applied after load.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error applying the startup state.");
            }
        }

        private void InitializeRunOnStartupMenuItem()
        {
            try
            {
                Log.Debug("{Message}", "Checking run on startup status.");
                bool isRunOnStartup = _systemService.CheckRunOnStartup();
                RunOnStartupMenuItem.IsChecked = isRunOnStartup;
                Log.Debug("{Message}", "Run on startup is " + (isRunOnStartup ? "enabled" : "disabled") + ".");
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the menu item keeps its initial check state.
                Log.Error(ex, "Error initializing run on startup menu item");
            }
        }

        private void InitializeDonationBanner()
        {
            try
            {
                Log.Debug("{Message}", "Initializing donation banner.");
                UpdateDonationBanner();
                // Later checks come from window activation and are throttled in
                // MainWindow_Activated.
                Activated += MainWindow_Activated;
                // A silent first check runs only when an email is saved and no donation is
                // recorded yet.
                if (!string.IsNullOrWhiteSpace(_settings.DonationEmail) && !_settings.HasDonated)
                {
                    _ = RefreshDonationStatusAsync(showMessages: false);
                }
                Log.Debug("{Message}", "Donation banner initialized.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error initializing the donation banner.");
            }
        }

        private void MainWindow_Activated(object? sender, EventArgs e)
        {
            try
            {
                // Nothing to do while a check is running, after a donation is recorded, or without
                // an email.
                if (_donationCheckInProgress || _settings.HasDonated || string.IsNullOrWhiteSpace(_settings.DonationEmail))
                {
                    return;
                }

                // For example, with the last check at 10:00:00, an activation at 10:01:30 is 90
                // seconds later and skipped, while one at 10:02:05 starts a silent refresh.
                if (DateTime.UtcNow - _lastDonationCheckUtc < TimeSpan.FromMinutes(2))
                {
                    return;
                }

                _ = RefreshDonationStatusAsync(showMessages: false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error checking donation status after window activation.");
            }
        }

        /// <summary>
        /// These async void handlers catch everything, so an exception from the donation flow does
        /// not reach the dispatcher.
        /// </summary>
        private async void SetDonationEmailButton_OnClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                await SetDonationEmailAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in the set donation email button handler.");
            }
        }

        private async void SetDonationEmailMenuItem_OnClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                await SetDonationEmailAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in the set donation email menu handler.");
            }
        }

        private async void CheckDonationStatusButton_OnClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                await CheckDonationStatusAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in the donation status button handler.");
            }
        }

        private async void CheckDonationStatusMenuItem_OnClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                await CheckDonationStatusAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in the donation status menu handler.");
            }
        }

        private void DonateButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenDonationPage();
        }

        private void DonateMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            OpenDonationPage();
        }

        private async Task SetDonationEmailAsync()
        {
            try
            {
                // The prompt is prefilled with the donation email, or with the alert email address
                // when none is saved.
                var currentEmail = _settings.DonationEmail;
                if (string.IsNullOrWhiteSpace(currentEmail))
                {
                    currentEmail = _settings.EmailSettings.UserEmail;
                }

                // The time is stamped before the modal prompt. When the prompt closes and this
                // window is activated again, the two-minute throttle skips a background check.
                _lastDonationCheckUtc = DateTime.UtcNow;
                var promptResult = DonationEmailWindow.Show(this, currentEmail);
                if (!promptResult.Confirmed)
                {
                    return;
                }

                // A confirmed prompt with a null email is treated as empty and saved that way,
                // which removes the donation email.
                var email = promptResult.Email ?? string.Empty;
                _settingsService.SaveDonationEmail(_settings, email);
                // The old status message would refer to the previous email, so it is cleared
                // before the banner is redrawn.
                _donationStatusMessage = null;
                UpdateDonationBanner();

                if (string.IsNullOrWhiteSpace(email))
                {
                    MessageBox.Show(
                        "The donation email was removed. The donation banner will stay visible.",
                        "Email Removed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // A new non-empty email is verified right away, with message boxes.
                await RefreshDonationStatusAsync(showMessages: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting donation email");
                MessageBox.Show(
                    "Could not update the donation email: " + ex.Message,
                    "Email Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async Task CheckDonationStatusAsync()
        {
            try
            {
                // Without a saved email the user is prompted first. Cancelling, or confirming a
                // blank address, only redraws the banner and skips the check.
                if (string.IsNullOrWhiteSpace(_settings.DonationEmail))
                {
                    _lastDonationCheckUtc = DateTime.UtcNow;
                    var promptResult = DonationEmailWindow.ShowForDonation(this, _settings.EmailSettings.UserEmail);
                    if (!promptResult.Confirmed || string.IsNullOrWhiteSpace(promptResult.Email))
                    {
                        UpdateDonationBanner();
                        return;
                    }

                    _settingsService.SaveDonationEmail(_settings, promptResult.Email);
                    _donationStatusMessage = null;
                    UpdateDonationBanner();
                }

                await RefreshDonationStatusAsync(showMessages: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error checking donation status");
                MessageBox.Show(
                    "Could not check the donation status: " + ex.Message,
                    "Donation Check Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OpenDonationPage()
        {
            try
            {
                var email = _settings.DonationEmail;
                // The prompt is optional here: if it is cancelled, the page still opens, just
                // without an email parameter.
                if (string.IsNullOrWhiteSpace(email))
                {
                    _lastDonationCheckUtc = DateTime.UtcNow;
                    var promptResult = DonationEmailWindow.ShowForDonation(this, _settings.EmailSettings.UserEmail);
                    if (promptResult.Confirmed && !string.IsNullOrWhiteSpace(promptResult.Email))
                    {
                        _settingsService.SaveDonationEmail(_settings, promptResult.Email);
                        email = promptResult.Email;
                        _donationStatusMessage = null;
                        UpdateDonationBanner();
                    }
                }

                // The app id and the email are escaped with Uri.EscapeDataString, so characters
                // such as '@' or '+' arrive intact in the query string.
                var url = "https://www.app-vendor.example/donate?app=" + Uri.EscapeDataString("hdd-alert");
                if (!string.IsNullOrWhiteSpace(email))
                {
                    url += "&email=" + Uri.EscapeDataString(email);
                }

                // UseShellExecute lets the shell open the URL in the default browser. On .NET Core
                // and later it defaults to false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });

                // Resetting to MinValue lets the next activation, typically when the user returns
                // from the browser, check the donation at once.
                _lastDonationCheckUtc = DateTime.MinValue;
                _donationStatusMessage = "Donation page opened. After donating, click 'I already donated'.";
                UpdateDonationBanner();
                Log.Debug("{Message}", "Donation page opened.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error opening donation page");
                MessageBox.Show(
                    "Could not open the donation page: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async Task RefreshDonationStatusAsync(bool showMessages)
        {
            // Only one verification runs at a time. Overlapping calls return without any message.
            if (_donationCheckInProgress)
            {
                return;
            }

            var email = _settings.DonationEmail;
            // Without an email, only a user-started check explains why nothing happened. Either
            // way the banner is redrawn.
            if (string.IsNullOrWhiteSpace(email))
            {
                if (showMessages)
                {
                    MessageBox.Show(
                        "Add an email address first so the app can look up your donation.",
                        "Email Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                UpdateDonationBanner();
                return;
            }

            // The flag and the time are set before the await, so a second call or an activation in
            // the meantime returns early.
            _donationCheckInProgress = true;
            _lastDonationCheckUtc = DateTime.UtcNow;
            // Only user-started checks show the progress text. Background checks keep whatever
            // message is already there.
            if (showMessages)
            {
                _donationStatusMessage = "Checking donation status...";
            }
            // With the flag set, this redraw disables the three banner buttons.
            UpdateDonationBanner();

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which
                // ApplyDonationVerificationResult needs for message boxes and banner fields.
                var result = await _donationService.VerifyAsync(email).ConfigureAwait(true);
                ApplyDonationVerificationResult(result, showMessages);
            }
            catch (Exception ex)
            {
                Log.Debug("{Message}", "Unexpected error while refreshing donation status: " + ex.Message + ".");
                Log.Error(ex, "Error refreshing donation status");
                if (showMessages)
                {
                    _donationStatusMessage = "Could not check donation status. Please try again later.";
                }
            }
            finally
            {
                // The flag is cleared and the banner redrawn on every exit path, which enables the
                // buttons again.
                _donationCheckInProgress = false;
                UpdateDonationBanner();
            }
        }

        private void ApplyDonationVerificationResult(DonationVerificationResult result, bool showMessages)
        {
            // Only Donated and NotDonated are saved. Every other status falls to the default
            // branch.
            switch (result.Status)
            {
                case DonationVerificationStatus.Donated:
                    // Saving true makes UpdateDonationBanner collapse the banner from now on, and
                    // MainWindow_Activated stops checking.
                    _settingsService.SaveDonationState(_settings, true, DateTime.UtcNow);
                    _donationStatusMessage = null;
                    Log.Debug("{Message}", "Donation confirmed for the saved email.");
                    if (showMessages)
                    {
                        MessageBox.Show(
                            "Thank you! Your donation is recognized and the banner will be hidden.",
                            "Donation Confirmed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    break;
                case DonationVerificationStatus.NotDonated:
                    // A negative result is saved even during a silent check, but the banner text
                    // changes only when showMessages is true.
                    _settingsService.SaveDonationState(_settings, false, DateTime.UtcNow);
                    if (showMessages)
                    {
                        _donationStatusMessage = "No donation found for this email yet.";
                        MessageBox.Show(
                            "No donation was found for this email yet.\n\nIf you just donated, wait a moment and try again. Make sure you donated with the same email saved in the app.",
                            "Donation Not Found",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    break;
                // Any other status saves nothing, so the stored donation state stays as it was.
                default:
                    if (showMessages)
                    {
                        _donationStatusMessage = "Could not check donation status. Please try again later.";
                        MessageBox.Show(
                            "Could not reach app-vendor.example to check your donation. Please check your internet connection and try again.",
                            "Donation Check Failed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    break;
            }
        }

        private void UpdateDonationBanner()
        {
            var email = _settings.DonationEmail;
            DonationBanner.Visibility = _settings.HasDonated ? Visibility.Collapsed : Visibility.Visible;

            // Once a donation is recorded, the banner is collapsed and its text and buttons are
            // left untouched.
            if (_settings.HasDonated)
            {
                return;
            }

            // Precedence: a status message first, then the text for a missing email, then the text
            // for a saved email.
            DonationBannerText.Text = !string.IsNullOrWhiteSpace(_donationStatusMessage)
                ? _donationStatusMessage
                : string.IsNullOrWhiteSpace(email)
                    ? "HDD Alert is free and supported by donations. Add your email and donate to support development."
                    : "HDD Alert is free and supported by donations. If it helps you, please consider a donation.";
            SetEmailButton.Content = string.IsNullOrWhiteSpace(email) ? "Set Email" : "Change Email";
            // All three buttons are disabled for the duration of a verification.
            SetEmailButton.IsEnabled = !_donationCheckInProgress;
            CheckDonationButton.IsEnabled = !_donationCheckInProgress;
            DonateButton.IsEnabled = !_donationCheckInProgress;
        }

        private async void CheckForUpdate_ClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Debug("{Message}", "CheckForUpdate_ClickAsync event triggered.");
                // Whatever CheckForUpdatesAsync returns is not used here.
                await _updateChecker.CheckForUpdatesAsync();
                Log.Debug("{Message}", "Update check completed.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error checking for updates");
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("{Message}", "About_Click event triggered.");
            try
            {
                // With this window as Owner, the modal About window stays on top of it and centred
                // relative to it.
                var aboutWindow = new AboutWindow
                {
                    Owner = this
                };
                _ = aboutWindow.ShowDialog();
                Log.Debug("{Message}", "About window shown and closed.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error opening About window");
                MessageBox.Show("An error occurred: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Log.Debug("{Message}", "Error opening About window: " + ex.Message);
            }
        }

        /// <summary>
        /// Also wired to NotificationService.ExitRequested. Both paths go through
        /// App.ShutdownApplication.
        /// </summary>
        private void Exit_Click(object? sender, EventArgs e)
        {
            try
            {
                Log.Debug("{Message}", "Application exit requested.");
                App.ShutdownApplication();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during application exit");
            }
        }

        private async void RunOnStartupMenuItem_OnClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Debug("{Message}", "RunOnStartupMenuItem_OnClickAsync event triggered.");
                // The check mark is first overwritten with the real system state, so the toggle
                // direction comes from the system and not from the menu item.
                RunOnStartupMenuItem.IsChecked = _systemService.CheckRunOnStartup();
                // For example, if the startup task exists, IsChecked is true and createTask is
                // false, so the task is removed.
                var createTask = !RunOnStartupMenuItem.IsChecked;
                Log.Debug("{Message}", "Configuring startup task: " + (createTask ? "creating" : "removing") + ".");
                var (success, message) = await _systemService.ConfigureStartupTaskAsync(createTask);
                if (success)
                {
                    MessageBox.Show(createTask ? "The application will start up with Windows." : "The application will NOT start up with Windows.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    RunOnStartupMenuItem.IsChecked = createTask;
                    Log.Debug("{Message}", "Startup task " + (createTask ? "created" : "removed") + ".");
                }
                else
                {
                    // On failure, the menu item keeps the re-read state from before the attempt.
                    MessageBox.Show($"The operation has failed: {message}", "Alert", MessageBoxButton.OK);
                    Log.Debug("{Message}", "Startup task configuration failed: " + message);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error configuring startup task");
                MessageBox.Show("An error occurred: " + ex.Message, "Alert", MessageBoxButton.OK);
                Log.Debug("{Message}", "Error configuring startup task: " + ex.Message);
            }
        }

        /// <summary>
        /// async void because it is a timer event handler. The try keeps exceptions off the
        /// dispatcher.
        /// </summary>
        private async void Timer_TickAsync(object? sender, EventArgs e)
        {
            try
            {
                Log.Debug("{Message}", "Timer_TickAsync event triggered.");
                await CheckDiskStatusAndUpdateUiAsync();
                Log.Debug("{Message}", "Timer tick processing completed.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in timer tick");
            }
        }

        private async Task CheckDiskStatusAndUpdateUiAsync()
        {
            // CompareExchange sets the flag to 1 only when it is 0 and returns the old value. A
            // tick or test call that arrives during a slow check sees 1 and returns at once.
            if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
            {
                Log.Debug("{Message}", "CheckDiskStatusAndUpdateUiAsync skipped: already running.");
                return;
            }

            Log.Debug("{Message}", "Entering CheckDiskStatusAndUpdateUiAsync.");
            try
            {
                // In testing mode with no simulated disk, the check does nothing.
                if (!_isTestingMode)
                {
                    await CheckNormalModeAsync();
                }
                else if (_testDiskInfo is not null)
                {
                    await CheckTestingModeAsync(_testDiskInfo);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in checking disk status.");
            }
            finally
            {
                // The flag is released in finally, so one failed check does not block all later
                // ones.
                Interlocked.Exchange(ref _isChecking, 0);
            }

            Log.Debug("{Message}", "Exiting CheckDiskStatusAndUpdateUiAsync.");
        }

        private async Task CheckNormalModeAsync()
        {
            Log.Debug("{Message}", "Fetching disk info (normal mode).");
            IReadOnlyList<DiskInfo> diskInfoList = await _diskMonitoringService.GetAllDiskInfoAsync();
            Log.Debug("{Message}", $"Fetched {diskInfoList.Count} disk(s).");

            // Dispatcher.Invoke runs the grid update synchronously on the UI thread, with rows
            // sorted by drive letter ignoring case.
            Dispatcher.Invoke(() =>
            {
                DiskProbeDataGrid.ItemsSource = diskInfoList
                    .OrderBy(disk => disk.DriveLetter, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            });

            // For example, with Warning at 45 and Critical at 55, a disk at 50 counts as warm and
            // one at 55 as hot.
            bool isAnyHddHot = diskInfoList.Any(disk => disk.Temperature >= _settings.TemperatureThresholds.Critical);
            bool isAnyHddWarm = diskInfoList.Any(disk => disk.Temperature >= _settings.TemperatureThresholds.Warning &&
                                                         disk.Temperature < _settings.TemperatureThresholds.Critical);

            Log.Debug("{Message}", $"Hot HDDs: {isAnyHddHot}, Warm HDDs: {isAnyHddWarm}");

            bool isAnyHddSmartIssue = diskInfoList.Any(disk => HddSmartModel.IsProblemStatus(disk.Status));
            Log.Debug("{Message}", $"Any SMART issues: {isAnyHddSmartIssue}");

            // This runs after the grid update, so an empty result still clears the grid. A true
            // result skips balloons, the tray update and the email step below.
            if (await HandleNoDisksAsync(diskInfoList))
            {
                return;
            }

            // Each disk with a problem SMART status gets its own balloon, awaited one after
            // another.
            foreach (var disk in diskInfoList.Where(disk => HddSmartModel.IsProblemStatus(disk.Status)))
            {
                Log.Debug("{Message}", $"Showing SMART notification for {disk.DriveLetter}.");
                await _notificationService.ShowNotificationAsync($"SMART Status Alert for {disk.DriveLetter}", disk.InterpretedStatus, BalloonIcon.Warning);
            }

            // A SMART problem escalates to Critical just like overheating. Warning applies only when
            // nothing is worse.
            DiskStatus status = isAnyHddHot || isAnyHddSmartIssue
                ? DiskStatus.Critical
                : isAnyHddWarm
                    ? DiskStatus.Warning
                    : DiskStatus.Normal;

            _notificationService.UpdateTrayIcon(status);
            Log.Debug("{Message}", $"Tray icon updated to {status}.");

            // The email step runs on every check and receives true when any disk is hot or has a
            // SMART problem.
            await _notificationService.SendAlertEmailAsync(isAnyHddHot || isAnyHddSmartIssue);
            Log.Debug("{Message}", "Alert email check completed.");
        }

        private async Task<bool> HandleNoDisksAsync(IReadOnlyList<DiskInfo> diskInfoList)
        {
            // A list counts as valid only if at least one disk has a non-empty DeviceId. A list of
            // entries that all lack one is treated as no disks.
            bool hasValidDisks = diskInfoList.Count > 0 &&
                                 diskInfoList.Any(disk => ! string.IsNullOrEmpty(disk.DeviceId));

            if (hasValidDisks)
            {
                _noDisksFailureCount = 0;
                Log.Debug("{Message}", "Disks detected; reset failure count.");
                return false;
            }

            // For example, the first empty check shows "attempt 1/3" and sets the tray to Warning.
            // The third consecutive one also shows the balloon, then the error box, then shuts
            // down.
            _noDisksFailureCount++;
            Log.Debug("{Message}", $"No disks detected (failure count: {_noDisksFailureCount}).");

            await _notificationService.ShowNotificationAsync(
                "No Disks Detected",
                $"No compatible HDDs found (attempt {_noDisksFailureCount}/{MaxNoDisksFailures}). Retrying on next check.",
                BalloonIcon.Warning
            );

            if (_noDisksFailureCount >= MaxNoDisksFailures)
            {
                MessageBox.Show("No compatible HDDs found after multiple attempts. The application will now exit.",
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                App.ShutdownApplication();
                Log.Debug("{Message}", "Shutting down due to repeated no disks detection.");
                // True is returned even after shutdown, so the caller stops processing this
                // result.
                return true;
            }

            _notificationService.UpdateTrayIcon(DiskStatus.Warning);
            return true;
        }

        /// <summary>
        /// Same rules as CheckNormalModeAsync, applied to a single simulated disk, without sorting
        /// or the no-disk handling.
        /// </summary>
        private async Task CheckTestingModeAsync(DiskInfo testDiskInfo)
        {
            Log.Debug("{Message}", "Updating UI in testing mode.");

            Dispatcher.Invoke(() =>
            {
                DiskProbeDataGrid.ItemsSource = new[] { testDiskInfo };
            });

            bool isAnyHddHot = testDiskInfo.Temperature >= _settings.TemperatureThresholds.Critical;
            bool isAnyHddWarm = testDiskInfo.Temperature >= _settings.TemperatureThresholds.Warning &&
                                testDiskInfo.Temperature < _settings.TemperatureThresholds.Critical;

            bool isSmartIssue = HddSmartModel.IsProblemStatus(testDiskInfo.Status);
            if (isSmartIssue)
            {
                Log.Debug("{Message}", $"Showing test SMART notification for {testDiskInfo.DriveLetter}.");
                await _notificationService.ShowNotificationAsync($"SMART Status Alert for {testDiskInfo.DriveLetter}", testDiskInfo.InterpretedStatus, BalloonIcon.Warning);
            }

            DiskStatus status = (isAnyHddHot || isSmartIssue)
                ? DiskStatus.Critical
                : isAnyHddWarm
                    ? DiskStatus.Warning
                    : DiskStatus.Normal;

            _notificationService.UpdateTrayIcon(status);
            await _notificationService.SendAlertEmailAsync(isAnyHddHot || isSmartIssue);
        }

        /// <summary>
        /// Called from the developer window. Returns false when the grid holds no DiskInfo list or
        /// no drive C, and true once testing mode has started.
        /// </summary>
        internal async Task<bool> UpdateDriveCTemperatureAndStatusAsync(int temperature, string status)
        {
            Log.Debug("Entering UpdateDriveCTemperatureAndStatusAsync: temperature={Temperature}, status={Status}.", temperature, status);

            try
            {
                Log.Debug("{Message}", $"Developer mode: Setting temperature to {temperature} and status to {status}");

                // Both a List and an array of DiskInfo qualify. In testing mode the grid holds the
                // one-element test array, so a second simulation finds the previous simulated
                // drive C.
                var currentDisks = DiskProbeDataGrid.ItemsSource as IEnumerable<DiskInfo>;
                if (currentDisks is null)
                {
                    return false;
                }

                // Matches the first drive letter that contains "C:" in any case.
                var diskC = currentDisks.FirstOrDefault(disk => disk.DriveLetter.Contains("C:", StringComparison.OrdinalIgnoreCase));
                Log.Debug("{Message}", $"Drive C found: {diskC != null}");

                if (diskC is null)
                {
                    return false;
                }

                // A new object copies the identity of drive C, so the real DiskInfo in the grid is
                // not modified.
                _testDiskInfo = new DiskInfo
                {
                    DeviceId = diskC.DeviceId,
                    DriveLetter = diskC.DriveLetter,
                    Temperature = temperature,
                    Status = status,
                    InterpretedStatus = new HddSmartModel { Status = status }.InterpretSmartStatus()
                };

                _isTestingMode = true;
                Log.Debug("{Message}", "Entered testing mode.");

                // The previous simulation's timeout is cancelled, so only the latest simulation
                // decides when testing mode ends.
                if (_testingModeCancellation is not null)
                {
                    _testingModeCancellation.Cancel();
                    _testingModeCancellation.Dispose();
                }

                _testingModeCancellation = new CancellationTokenSource();
                var cancellationToken = _testingModeCancellation.Token;

                // The grid is cleared and then given the new one-element array.
                DiskProbeDataGrid.ItemsSource = null;
                DiskProbeDataGrid.ItemsSource = new[] { _testDiskInfo };

                // If a normal check is running at this moment, this call is skipped by the
                // _isChecking flag, and the simulated disk is evaluated on the next check.
                await CheckDiskStatusAndUpdateUiAsync();
                // The timeout runs in the background with the new token. A later simulation or
                // DisposeResources cancels it.
                _ = ExitTestingModeAfterDelayAsync(cancellationToken);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating drive temperature and status.");
                return false;
            }
        }

        private async Task ExitTestingModeAfterDelayAsync(CancellationToken cancellationToken)
        {
            try
            {
                // For example, a TestingModeTimeoutSeconds of 30 brings back the real disks 30
                // seconds after the latest simulation. ConfigureAwait(false) means the code
                // continues off the UI thread.
                await Task.Delay(TimeSpan.FromSeconds(_settings.TestingModeTimeoutSeconds), cancellationToken)
                    .ConfigureAwait(false);
                // The fields and grid are therefore changed through Dispatcher.InvokeAsync. The
                // lambda returns the check's Task, and Unwrap waits for that check to finish.
                await Dispatcher.InvokeAsync(() =>
                {
                    _isTestingMode = false;
                    _testDiskInfo = null;
                    return CheckDiskStatusAndUpdateUiAsync();
                }).Task.Unwrap().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is expected whenever a newer simulation starts or the window is
                // disposed, so it is logged only as debug.
                Log.Debug("{Message}", "Developer testing mode timeout was cancelled because a new simulation started.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exiting developer testing mode.");
            }
        }

        private void OpenDeveloperWindowMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only one developer window exists at a time. A second click activates the open
                // one.
                if (_developerWindow is not null)
                {
                    _developerWindow.Activate();
                    return;
                }

                _developerWindow = new DeveloperWindow();
                _developerWindow.SetMainWindow(this);
                // Clearing the field when the window closes lets the next click create a fresh
                // one.
                _developerWindow.Closed += (_, _) => _developerWindow = null;
                _developerWindow.Show();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error opening the developer window.");
                MessageBox.Show("An error occurred while opening the developer window: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnStateChanged(EventArgs e)
        {
            try
            {
                Log.Debug("{Message}", $"Window state changed to {WindowState}.");
                base.OnStateChanged(e);
                switch (WindowState)
                {
                    // Minimizing sends the window to the tray: it is hidden and loses its taskbar
                    // button until a tray handler restores it.
                    case WindowState.Minimized:
                        Hide();
                        ShowInTaskbar = false;
                        break;
                    case WindowState.Normal:
                        ShowInTaskbar = true;
                        break;
                    // A maximized window keeps its current taskbar setting.
                    case WindowState.Maximized:
                        break;
                    default:
                        Log.Debug("{Message}", $"Unsupported window state: {WindowState}.");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling window state change");
            }
        }

        private void ConfigurationMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            Log.Debug("{Message}", "ConfigurationMenuItem_OnClick event triggered.");
            try
            {
                // The dialog receives this window's settings object, so the timer interval check
                // below reads _settings after the dialog closes.
                var configWindow = new ConfigurationWindow(_settings, _settingsService);
                configWindow.Owner = this;
                bool? result = configWindow.ShowDialog();
                Log.Debug("{Message}", $"Configuration window dialog result: {result}");

                if (result == true)
                {
                    MessageBox.Show("Settings have been saved. Some changes may require restarting the application to take effect.",
                                    "Settings Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The interval is always built from whole minutes, so the cast is exact. For
                    // example, a 5-minute interval against a new setting of 10 restarts the timer,
                    // and the next tick comes ten minutes after saving.
                    if ((int)_timer.Interval.TotalMinutes != _settings.TimerIntervalMinutes)
                    {
                        _timer.Stop();
                        _timer.Interval = TimeSpan.FromMinutes(_settings.TimerIntervalMinutes);
                        _timer.Start();
                        Log.Debug("{Message}", $"Timer interval updated to {_settings.TimerIntervalMinutes} minutes.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error opening configuration window");
                MessageBox.Show("An error occurred: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Log.Debug("{Message}", "Error opening configuration window: " + ex.Message);
            }
        }
    }
}
