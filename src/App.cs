/*
 * Starts the WPF application in a fixed order: bootstrap logging, claim the single-instance guard,
 * wait for the taskbar or open the debug window, load settings and configure logging from them,
 * try a portable update, apply the theme, then build the main window and its services. A failure
 * in the first group of steps or in window creation is logged, shown in a message box, and ends
 * the process. When the update step returns true, no window is created; an elevated helper is
 * launched instead and the process exits. SettingsService and SystemService are statics shared
 * with the main window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using HDDAlert.Logging;
using HDDAlert.Models;
using HDDAlert.Services;
using Serilog;

namespace HDDAlert
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until InitializeMainWindow runs. ActivateExistingInstance and the final
        /// startup step both check it for null.
        /// </summary>
        private MainWindow? _mainWindow;
        /// <summary>
        /// A null guard after TryAcquire ends startup. Otherwise it later hosts the activation pipe
        /// listener.
        /// </summary>
        private SingleInstanceGuard? _singleInstanceGuard;
        public static UnifiedSettingsService SettingsService { get; } = new UnifiedSettingsService();
        /// <summary>
        /// Static initializers run in textual order, so SettingsService already exists when this
        /// line calls its Load to build SystemService.
        /// </summary>
        public static SystemService SystemService { get; } = new SystemService(SettingsService.Load());
        
        /// <summary>
        /// Set to true by ShutdownApplication and by MainWindow.OnClosing just before the
        /// application closes.
        /// </summary>
        public static bool IsShuttingDown { get; set; } = false;

        /// <summary>
        /// This is async void because it overrides a void method. Its awaits resume on the
        /// dispatcher thread, so later UI steps run where WPF needs them.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Bootstrap logging is set up before anything else. The full configuration waits until
            // settings are loaded, because it takes them as input.
            LoggingConfiguration.ConfigureBootstrap(IsDebugMode(e));
            bool shouldShutdown = false;
            bool updateRequested = false;
            string? executablePath = Environment.ProcessPath;

            try
            {
                // The activation callback queues ActivateExistingInstance on the dispatcher so
                // that it runs on the UI thread.
                _singleInstanceGuard = SingleInstanceGuard.TryAcquire(
                    SingleInstanceGuard.DefaultMutexName,
                    SingleInstanceGuard.DefaultActivationPipeName,
                    () => Dispatcher.BeginInvoke(ActivateExistingInstance));

                // No guard means startup stops here, before any window or settings work.
                if (_singleInstanceGuard == null)
                {
                    shouldShutdown = true;
                    Current?.Shutdown();
                    return;
                }

                base.OnStartup(e);

                // Outside debug mode, startup waits up to ten seconds for the taskbar. In debug
                // mode a DebugWindow showing LoggingConfiguration.DebugSink opens instead.
                if (!IsDebugMode(e))
                {
                    TaskbarIcon.WaitForTaskbarStartup(TimeSpan.FromSeconds(10));
                }
                else
                {
                    new DebugWindow(LoggingConfiguration.DebugSink).Show();
                }

                UnifiedSettings appSettings = SettingsService.Load();
                LoggingConfiguration.Configure(IsDebugMode(e), appSettings);
                Log.Debug("{Message}", "Application settings loaded.");

                // This is true only when a newer portable build was found and
                // AutoUpdatePortableAsync reported success. It decides below whether a window is
                // created at all.
                updateRequested = await TryHandleUpdateBeforeStartAsync(appSettings);

                // Theme errors fall back inside ApplyThemeFromSettings. A failed run-on-startup
                // lookup is only logged.
                ApplyThemeFromSettings(appSettings);
                LogStartupState();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during application startup initialization.");
                // The inner exception's message is appended on a second line when there is one,
                // for example "Error during startup: X" followed by "Inner: Y".
                MessageBox.Show("Error during startup: " + ex.Message
                    + (ex.InnerException != null ? "\nInner: " + ex.InnerException.Message : string.Empty),
                    "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                shouldShutdown = true;
                Current!.Shutdown();
                return;
            }

            if (shouldShutdown)
            {
                return;
            }

            try
            {
                // While an update is pending, neither the window nor the activation listener
                // starts, and the update branch below exits the process.
                if (!updateRequested)
                {
                    InitializeMainWindow();
                    // Listening starts only after _mainWindow exists. That way a pipe activation
                    // raises the window and does not reach the branch of ActivateExistingInstance
                    // that shuts the process down.
                    _singleInstanceGuard?.StartListening(SingleInstanceGuard.DefaultActivationPipeName, ActivateExistingInstanceFromPipe);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error initializing the main window.");
                MessageBox.Show("An error occurred while initializing the main window: " + ex.Message,
                    "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
                shouldShutdown = true;
                Current!.Shutdown();
                return;
            }

            if (shouldShutdown)
            {
                Current?.Shutdown();
                return;
            }

            if (updateRequested && !string.IsNullOrWhiteSpace(executablePath))
            {
                // The helper receives the running executable's path and the assembly version as
                // text. This process then shuts down at once.
                ExternalProcessLauncher.StartElevatedUpdateReplace(executablePath, typeof(App).Assembly.GetName().Version!.ToString());
                Log.Debug("{Message}", "Launched elevated update helper and shutting down current process.");
                Current?.Shutdown();
                return;
            }

            TaskbarIcon.WaitForTaskbarStartup(TimeSpan.FromSeconds(10));
            // If no window was created, _mainWindow is still null and the null-conditional call is
            // skipped.
            _mainWindow?.ApplyStartupStateAfterLoad();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LoggingConfiguration.Shutdown();
            base.OnExit(e);
        }

        private static bool IsDebugMode(StartupEventArgs e)
            => IsDebugMode(e.Args);

        /// <summary>
        /// Only the first argument counts, compared without regard to case. For example, "--DEBUG"
        /// gives true, while "-v --debug" gives false because "--debug" is not first.
        /// </summary>
        private static bool IsDebugMode(string[] args)
            => args.Length > 0 && string.Equals(args[0], "--debug", StringComparison.OrdinalIgnoreCase);

        private static async Task<bool> TryHandleUpdateBeforeStartAsync(UnifiedSettings settings)
        {
            // No network call is made unless AutoUpdateOnStartup is on and the build is portable.
            if (!settings.AutoUpdateOnStartup || !PortableRuntimeGuard.IsPortableBuild())
            {
                return false;
            }

            var checker = new UpdateChecker();
            var info = await checker.CheckForUpdatesAsync().ConfigureAwait(true);
            // A null result from the check means no update information, so startup continues
            // normally.
            if (info == null)
            {
                return false;
            }

            var currentVersion = typeof(App).Assembly.GetName().Version!;
            var latestVersion = info.GetLatestVersion() ?? currentVersion;
            if (latestVersion <= currentVersion)
            {
                return false;
            }

            return await checker.AutoUpdatePortableAsync(info).ConfigureAwait(true);
        }

        /// <summary>
        /// Handles activation requests. If the main window does not exist yet, there is nothing to
        /// raise, so the user is told and this process shuts down.
        /// </summary>
        private void ActivateExistingInstance()
        {
            if (_mainWindow == null)
            {
                MessageBox.Show("The application is already running.", "HDD Alert", MessageBoxButton.OK, MessageBoxImage.Information);
                Current?.Shutdown();
                return;
            }

            _singleInstanceGuard?.BringCurrentProcessWindowToFront();
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
            // Turning Topmost on and then off lifts the window above others without leaving it
            // pinned on top.
            _mainWindow.Topmost = true;
            _mainWindow.Topmost = false;
            _mainWindow.Focus();
        }

        private void ActivateExistingInstanceFromPipe()
        {
            // The call is queued on the dispatcher, so the window is only touched from the UI
            // thread, whatever thread raised the pipe callback.
            Dispatcher.BeginInvoke(ActivateExistingInstance);
        }

        private void ApplyThemeFromSettings(UnifiedSettings appSettings)
        {
            try
            {
                ThemeManager.LoadAndApplyTheme(appSettings.SelectedTheme);
                Log.Debug("{Message}", "Theme applied: " + appSettings.SelectedTheme + ".");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error applying theme settings.");
                // If this fallback also throws, the exception leaves the method and reaches
                // OnStartup's first catch, which reports a startup error and shuts down.
                ThemeManager.LoadAndApplyTheme("Dark");
                Log.Debug("{Message}", "Applied default theme due to error.");
            }
        }

        private void LogStartupState()
        {
            try
            {
                // This only records the run-on-startup state in the log. A failure here never
                // stops startup.
                bool runOnStartup = SystemService.CheckRunOnStartup();
                Log.Debug("{Message}", "Run on startup is " + (runOnStartup ? "enabled" : "disabled") + ".");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error checking run on startup state.");
            }
        }

        private void InitializeMainWindow()
        {
            Log.Debug("{Message}", "Initializing MainWindow.");
            // Settings are loaded again here. This instance is the one the window and the
            // notification service receive.
            UnifiedSettings appSettings = SettingsService.Load();
            Log.Debug("{Message}", "Settings loaded into MainWindow.");

            // Any exception from here on reaches OnStartup's second catch, which shows an
            // initialization error and shuts down.
            PortableRuntimeGuard.ValidateRequirements(appSettings);

            HddSmartctlService.ResetInstallationStatus();
            // Falls back to the base directory when the process path is unavailable.
            string exePath = Environment.ProcessPath ?? AppContext.BaseDirectory;
            bool isPortable = PortableRuntimeGuard.IsPortableBuild();
            var diskMonitoringService = new DiskMonitoringService(isPortable, exePath);
            var notificationService = new NotificationService(appSettings, null);
            Log.Debug("{Message}", "Services initialized for MainWindow.");

            // GetCommandLineArgs starts with the program path, so Skip(1) lines it up with
            // StartupEventArgs.Args before IsDebugMode checks it.
            _mainWindow = new MainWindow(
                diskMonitoringService,
                notificationService,
                SystemService,
                appSettings,
                SettingsService,
                new UpdateChecker(),
                IsDebugMode(Environment.GetCommandLineArgs().Skip(1).ToArray())
            );
            Log.Debug("{Message}", "MainWindow instance created.");

            MainWindow = _mainWindow;

            var shouldStartMinimized = appSettings.StartMinimizedToTray;
            var hideUntilWindowLoaded = appSettings.HideUntilWindowLoaded;

            // When both settings are on, the window is shown and then hidden as soon as it loads,
            // and WindowState is reset to Normal so a later Show from the tray restores it at
            // normal size.
            if (shouldStartMinimized && hideUntilWindowLoaded)
            {
                _mainWindow.Loaded += (sender, e) =>
                {
                    _mainWindow.Hide();
                    _mainWindow.WindowState = WindowState.Normal;
                    Log.Debug("{Message}", "MainWindow loaded and hidden before minimizing to tray.");
                };
            }

            _mainWindow.Show();
            Log.Debug("{Message}", "MainWindow shown as visible.");

            // Without HideUntilWindowLoaded, starting minimized goes through
            // MainWindow.OnStateChanged, which hides a minimized window and removes its taskbar
            // button. With it on but StartMinimizedToTray off, the window simply stays shown.
            if (!hideUntilWindowLoaded)
            {
                _mainWindow.WindowState = shouldStartMinimized ? WindowState.Minimized : WindowState.Normal;
            }
        }

        public static void ShutdownApplication()
        {
            // The flag is set before Shutdown, so it is already true while windows close.
            IsShuttingDown = true;
            Log.Debug("{Message}", "Application is shutting down.");
            Current?.Shutdown();
        }
    }
}
