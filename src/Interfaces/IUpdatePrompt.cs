/*
 * Abstracts update dialogs: confirming a version, showing WPF message boxes and opening a URL.
 */
using System.Windows;

namespace HDDAlert.Interfaces;

public interface IUpdatePrompt
{
    bool ConfirmUpdate(string version);
    void ShowMessage(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon);
    void OpenUrl(string url);
}
