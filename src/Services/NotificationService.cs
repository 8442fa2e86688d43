/*
 * Owns the tray icon and turns tray interactions and disk status into UI feedback and optional
 * alert emails. The constructor normalizes the shared settings and builds the icon and its menu.
 * Callers then subscribe to the three events, can call RegisterDoubleClickHandler, and push status
 * through UpdateTrayIcon. Alerts always show a balloon first. Email goes out only when asked for
 * and when GetEmailService can supply a sender, which it creates lazily and then caches. Icons
 * fall back to the default resource and then to a blank bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Hardcodet.Wpf.TaskbarNotification;
using HDDAlert.Models;
using Serilog;

namespace HDDAlert.Services;

public class NotificationService : IDisposable
{
    /// <summary>
    /// Shared with the caller and normalized in place by the constructor; icon paths and email
    /// settings are read from it again on every update.
    /// </summary>
    private readonly UnifiedSettings _settings;
    /// <summary>
    /// Either injected or created on first need by GetEmailService, then reused for every later
    /// email.
    /// </summary>
    private EmailService? _emailService;
    private readonly TaskbarIcon _taskbarIcon;
    /// <summary>
    /// Guards RegisterDoubleClickHandler so the anonymous handler, which cannot be removed later,
    /// is attached only once.
    /// </summary>
    private bool _doubleClickHandlerRegistered;
    private bool _disposed = false;

    public event EventHandler? ShowApplicationRequested;

    public event EventHandler? ExitRequested;

    public event EventHandler? NotifyIconDoubleClicked;

    /// <summary>
    /// Errors here are logged and rethrown, so a failed construction never yields a service.
    /// Failures inside InitializeTrayIcon are swallowed there and never reach this catch.
    /// </summary>
    public NotificationService(UnifiedSettings settings, EmailService? emailService)
    {
        try
        {
            _settings = settings;
            _settings.Normalize();
            _emailService = emailService;
            _taskbarIcon = new TaskbarIcon();
            InitializeTrayIcon();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in NotificationService constructor.");
            throw;
        }
    }

    private void InitializeTrayIcon()
    {
        try
        {
            _taskbarIcon.IconSource = LoadIconFromResource(_settings.IconPaths.Normal);

            _taskbarIcon.ContextMenu = CreateContextMenu();
            _taskbarIcon.ToolTipText = "HDD Alert - hard drive temperature monitor";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error initializing the tray icon.");
        }
    }

    private ContextMenu CreateContextMenu()
    {
        try
        {
            var contextMenu = new ContextMenu
            {
                ToolTip = "HDD Alert tray menu"
            };

            var showMenuItem = new MenuItem
            {
                Header = "Show Application",
                ToolTip = "Open the HDD Alert main window",
                Icon = new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/images/start.png")),
                    Width = 16,
                    Height = 16,
                    ToolTip = "Show application icon"
                }
            };
            // Raises ShowApplicationRequested synchronously through the application dispatcher, so
            // subscribers run on the UI thread and the click waits for them; their exceptions are
            // logged here.
            showMenuItem.Click += (_, _) =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ShowApplicationRequested?.Invoke(this, EventArgs.Empty);
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error showing the main window from the tray menu.");
                }
            };
            contextMenu.Items.Add(showMenuItem);

            var exitMenuItem = new MenuItem
            {
                Header = "Exit",
                ToolTip = "Close HDD Alert completely",
                Icon = new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/images/exit.png")),
                    Width = 16,
                    Height = 16,
                    ToolTip = "Exit application icon"
                }
            };
            // Unlike the show item, this raises ExitRequested directly on the thread that
            // delivered the click, and subscriber exceptions are not caught here.
            exitMenuItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
            contextMenu.Items.Add(exitMenuItem);

            return contextMenu;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error creating the tray context menu.");
            // A menu without items still gives the tray a valid ContextMenu, so the icon stays
            // usable when building the items fails.
            return new ContextMenu { ToolTip = "HDD Alert tray menu" };
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Without the flag, each call would add another handler, and one
    /// double-click would raise NotifyIconDoubleClicked once per call.
    /// </summary>
    public void RegisterDoubleClickHandler()
    {
        try
        {
            if (_doubleClickHandlerRegistered)
            {
                return;
            }

            _taskbarIcon.TrayMouseDoubleClick += (_, _) =>
            {
                NotifyIconDoubleClicked?.Invoke(this, EventArgs.Empty);
            };
            _doubleClickHandlerRegistered = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error registering the tray icon double-click handler.");
        }
    }

    public void ShowStartupMessage()
    {
        try
        {
            _taskbarIcon.ShowBalloonTip(
                "HDD Alert is Running",
                "Click the tray icon to open the main window.",
                BalloonIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error showing the startup message.");
        }
    }

    /// <summary>
    /// The balloon is always shown first. The email step returns early when sendEmail is false or
    /// no sender is available. A failed send is logged at debug level with its retryable flag and
    /// never thrown.
    /// </summary>
    public async Task ShowNotificationAsync(string title, string text, BalloonIcon icon, bool sendEmail = false)
    {
        try
        {
            _taskbarIcon.ShowBalloonTip(title, text, icon);

            if (!sendEmail)
            {
                return;
            }

            var emailService = GetEmailService();
            if (emailService == null)
            {
                return;
            }

            // ConfigureAwait(false) lets the continuation run on a pool thread; only logging
            // follows, so no UI object is touched after this await.
            var result = await emailService.SendAlertEmailAsync(title, text).ConfigureAwait(false);
            if (!result.Success)
            {
                Log.Debug("Email notification failed: {Message} (Retryable={IsRetryable}).", result.Message, result.IsRetryable);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error showing a notification.");
        }
    }

    public void UpdateTrayIcon(DiskStatus status)
    {
        try
        {
            // Any status value not listed falls to the Default icon path. The tooltip shows the
            // enum name, so Critical gives "HDD Alert - Critical".
            var iconPath = status switch
            {
                DiskStatus.Critical => _settings.IconPaths.Critical,
                DiskStatus.Warning => _settings.IconPaths.Warning,
                DiskStatus.Normal => _settings.IconPaths.Normal,
                _ => _settings.IconPaths.Default,
            };

            _taskbarIcon.IconSource = LoadIconFromResource(iconPath);
            _taskbarIcon.ToolTipText = $"HDD Alert - {status}";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error updating the tray icon.");
        }
    }

    /// <summary>
    /// Does nothing unless isCritical is true; the subject and body are fixed, so no drive details
    /// travel through this path.
    /// </summary>
    public async Task SendAlertEmailAsync(bool isCritical)
    {
        try
        {
            if (!isCritical)
            {
                return;
            }

            var emailService = GetEmailService();
            if (emailService == null)
            {
                return;
            }

            var result = await emailService.SendAlertEmailAsync(
                "HDD Alert - CRITICAL Drive Alert",
                "One or more hard drives has reached a critical temperature level or reported a S.M.A.R.T. failure. Please check your system immediately.").ConfigureAwait(false);

            if (!result.Success)
            {
                Log.Debug("Critical alert email failed: {Message} (Retryable={IsRetryable}).", result.Message, result.IsRetryable);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error sending the critical alert email.");
        }
    }

    /// <summary>
    /// Returns the cached sender first, without rechecking EmailEnabled. Otherwise it creates one
    /// only when email is enabled and the user address is not blank. For example, EmailEnabled true
    /// with UserEmail "  " yields null and caches nothing.
    /// </summary>
    private EmailService? GetEmailService()
    {
        if (_emailService != null)
        {
            return _emailService;
        }

        if (!_settings.EmailEnabled || string.IsNullOrWhiteSpace(_settings.EmailSettings.UserEmail))
        {
            return null;
        }

        _emailService = new EmailService(_settings);
        return _emailService;
    }

    public void Dispose()
    {
        try
        {
            // The flag makes a second Dispose call return before touching the already disposed
            // tray icon.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _taskbarIcon.Dispose();
            GC.SuppressFinalize(this);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error disposing NotificationService.");
        }
    }

    private BitmapSource LoadIconFromResource(string iconName)
    {
        try
        {
            // Icon names are resolved as resource paths inside the HDDAlert assembly, so a
            // settings value names an embedded resource rather than a file on disk.
            return new BitmapImage(new Uri("pack://application:,,,/HDDAlert;component/" + iconName));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load icon {IconName}; using the default icon.", iconName);
            try
            {
                // If the Default path itself was what failed, this retry fails the same way and
                // the blank bitmap below is used.
                return new BitmapImage(new Uri("pack://application:,,,/HDDAlert;component/" + _settings.IconPaths.Default));
            }
            catch (Exception fallbackEx)
            {
                Log.Error(fallbackEx, "Failed to load the fallback icon {IconName}; using a blank icon.", _settings.IconPaths.Default);
                // A blank 1x1 icon keeps the tray stable when no icon resource can be loaded.
                return BitmapSource.Create(1, 1, 96, 96, PixelFormats.Indexed1, new BitmapPalette([Colors.Transparent]), new byte[1], 1);
            }
        }
    }
}
