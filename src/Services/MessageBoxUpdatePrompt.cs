/*
 * Implements IUpdatePrompt with blocking WPF message boxes and shell launching, so UpdateChecker
 * can talk to the user through the interface alone.
 */
using System.Diagnostics;
using System.Windows;
using HDDAlert.Interfaces;

namespace HDDAlert.Services;

/// <summary>
/// The program's own update prompt: WPF message boxes and the default browser.
/// </summary>
public class MessageBoxUpdatePrompt : IUpdatePrompt
{
    public bool ConfirmUpdate(string version)
    {
        return MessageBox.Show(
            $"Version {version} of HDD Alert is available. Do you want to download it now?",
            "Update Available",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information) == MessageBoxResult.Yes;
    }

    public void ShowMessage(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        MessageBox.Show(messageBoxText, caption, button, icon);
    }

    public void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the shell, which opens it in the default browser
        // instead of trying to run it as an executable file.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
