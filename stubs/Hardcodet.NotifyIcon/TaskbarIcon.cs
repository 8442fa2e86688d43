// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which the NuGet registry here does not serve.
// It keeps that package's namespace and holds only the members that HDD Alert calls, handing the
// real work on to H.NotifyIcon.Wpf.
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// The balloon symbols that NotificationService asks for.
/// </summary>
public enum BalloonIcon
{
    None,
    Info,
    Warning,
    Error
}

/// <summary>
/// A tray icon that shows itself as soon as it is created in code, as the original package's did.
/// </summary>
public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // H.NotifyIcon only adds an icon to the tray on its own when it sits in a visual tree.
        ForceCreate(enablesEfficiencyMode: false);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        ShowNotification(title, message, symbol switch
        {
            BalloonIcon.Info => NotificationIcon.Info,
            BalloonIcon.Warning => NotificationIcon.Warning,
            BalloonIcon.Error => NotificationIcon.Error,
            _ => NotificationIcon.None
        });
    }

    /// <summary>
    /// Waits, up to the timeout, until the taskbar exists, so that an icon created at logon is not
    /// lost before the shell has started.
    /// </summary>
    public static void WaitForTaskbarStartup(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(250);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);
}
