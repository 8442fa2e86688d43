/*
 * Runs the About dialog. The constructor loads the XAML, takes the main window's icon when there
 * is one, and shows the running assembly's version. The donate button and the hyperlinks pass a
 * web address to the Windows shell, which opens it in the default browser. If that fails, the
 * error is logged and shown in a message box. Each method catches its own exceptions and logs them
 * through Serilog, so an error here does not reach the dispatcher.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using Serilog;

namespace HDDAlert
{
    /// <summary>
    /// Represents the About window.
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AboutWindow"/> class.
        /// </summary>
        public AboutWindow()
        {
            // Any failure here is only logged, so the window still opens, perhaps with no borrowed
            // icon or version text, and the caller gets no exception.
            try
            {
                InitializeComponent();

                // MainWindow can be null if no main window has been set; the null-conditional
                // check then leaves this window's default icon in place.
                Window? mainWindow = Application.Current.MainWindow;
                if (mainWindow?.Icon != null)
                {
                    Icon = mainWindow.Icon;
                }

                // GetApplicationVersion falls back to "Unknown" on a null version or an exception,
                // so the text then reads "Version: Unknown".
                AppVersionTextBlock.Text = $"Version: {GetApplicationVersion()}";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in AboutWindow constructor.");
            }
        }

        /// <summary>
        /// Handles the click event for the Close button.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in CloseButton_Click");
            }
        }

        private void DonateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string donationUrl = $"https://www.vendor.example/donate?app={Uri.EscapeDataString("hdd-alert")}";
                // UseShellExecute = true makes the shell open the address with its registered
                // handler, normally the default browser, instead of trying to start it as an
                // executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = donationUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error opening donation page");
                System.Windows.MessageBox.Show(
                    "Unable to open the donation page. Please check your default browser settings.",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Handles hyperlink navigation requests within the window.
        /// </summary>
        private void Hyperlink_RequestNavigate(object? sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The URL goes in as a template argument, so Serilog records it as data and braces
                // in it are not read as template placeholders.
                Log.Error(ex, "{Context}", $"Error opening URL: {e.Uri.AbsoluteUri}");
                System.Windows.MessageBox.Show(
                    "Unable to open the link. Please check your default browser settings.", 
                    "Error", 
                    System.Windows.MessageBoxButton.OK, 
                    System.Windows.MessageBoxImage.Error
                );
            }
            finally
            {
                // Set in finally so the request counts as handled whether the launch succeeded or
                // threw.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Gets the application version from the executing assembly.
        /// </summary>
        /// <returns>The version of the application.</returns>
        internal static string GetApplicationVersion()
        {
            try
            {
                // The version comes from the executing assembly's name metadata; a null version
                // and any exception both turn into "Unknown".
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? version.ToString() : "Unknown";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in GetApplicationVersion");
                return "Unknown";
            }
        }
    }
}
