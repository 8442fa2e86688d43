/*
 * Lets a developer push a chosen temperature and SMART status onto the main window's drive C
 * entry, and restarts the whole application when the window is closed. SetMainWindow must be
 * called before Apply is used, or Apply only shows an error. Closing asks the user to confirm
 * unless the app is already shutting down or SuppressRestartOnClose is set. On confirmation it
 * starts a new copy of the current executable with the same arguments, re-quoted by QuoteArgument,
 * and then shuts down the running instance.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

using System.Windows;
using System.Windows.Controls;


namespace HDDAlert
{
    public partial class DeveloperWindow : Window
    {
        /// <summary>
        /// Assigned only through SetMainWindow. While it is still null, Apply aborts with an error
        /// message.
        /// </summary>
        private MainWindow? _mainWindow;
        /// <summary>
        /// When true, closing skips both the restart prompt and the restart. The internal setter
        /// lets other code in the assembly close this window quietly.
        /// </summary>
        internal bool SuppressRestartOnClose { get; set; }

        // Constructor
        public DeveloperWindow()
        {
            // Exceptions are logged and swallowed, so construction still returns a window even if
            // InitializeComponent failed.
            try
            {
                Serilog.Log.Debug("{Message}", "Entering DeveloperWindow constructor.");
                InitializeComponent();

                // Attach the Closing event handler
                this.Closing += DeveloperWindow_Closing;

                Serilog.Log.Debug("{Message}", "Exiting DeveloperWindow constructor.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in DeveloperWindow constructor.");
            }
        }

        // Set MainWindow
        internal void SetMainWindow(MainWindow mainWindow)
        {
            try
            {
                // A null argument throws here and is caught just below. It is only logged, and
                // _mainWindow keeps its previous value.
                _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            }
            catch (Exception ex)
            {

                Serilog.Log.Error(ex, "Error in SetMainWindow.");
            }
        }

        // Apply Changes button event
        private async void ApplyChanges_ClickAsync(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so nothing awaits it. Any exception, including one from
            // the awaited update, has to be handled by this catch.
            try
            {
                Serilog.Log.Debug("{Message}", "ApplyChanges_ClickAsync event triggered.");

                if (_mainWindow == null)
                {
                    System.Windows.MessageBox.Show("Main window reference is missing.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Serilog.Log.Debug("{Message}", "Apply changes aborted: missing main window reference.");
                    return;
                }

                // The cast truncates toward zero, so a slider value of 45.9 is applied as 45.
                int temperature = (int)TemperatureSlider.Value;

                // Only a ComboBoxItem selection is accepted. No selection, or an item of another
                // type, falls through to the else branch.
                if (SmartStatusComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    // The item's content text becomes the status string. A null ToString result
                    // becomes an empty string.
                    string smartStatus = selectedItem.Content.ToString() ?? string.Empty;
                    

                    Serilog.Log.Debug("{Message}", $"Applying developer changes: Temperature = {temperature}, Status = {smartStatus}");

                    // A false result means drive C was not in the main window's disk list. The
                    // success message appears only when the update returns true.
                    if (!await _mainWindow.UpdateDriveCTemperatureAndStatusAsync(temperature, smartStatus))
                    {
                        System.Windows.MessageBox.Show(
                            "Drive C was not found in the current disk list.",
                            "Changes Not Applied",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        Serilog.Log.Debug("{Message}", "Changes were not applied because Drive C was unavailable.");
                        return;
                    }

                    System.Windows.MessageBox.Show("Changes applied successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    Serilog.Log.Debug("{Message}", "Changes applied successfully.");
                }
                else
                {
                    System.Windows.MessageBox.Show("Please select a valid SMART status.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Serilog.Log.Debug("{Message}", "Apply changes aborted: no SMART status selected.");
                }
            }
            catch (Exception ex)
            {

                Serilog.Log.Error(ex, "Error applying developer changes.");
                // The exception message is shown to the user as well as logged.
                System.Windows.MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Window Closing event

        private void DeveloperWindow_Closing(object? sender, CancelEventArgs e)
        {
            Serilog.Log.Debug("{Message}", "DeveloperWindow_Closing event triggered.");

            try
            {
                // During an application shutdown, or when suppression is set, the window closes
                // without prompting or restarting.
                if (App.IsShuttingDown || SuppressRestartOnClose)
                {
                    e.Cancel = false;
                    return;
                }

                MessageBoxResult result = System.Windows.MessageBox.Show(
                    "The application needs to restart after closing the Developer Window.\nDo you want to continue?",
                    "Restart Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Answering No keeps the window open and starts nothing. Closing it again later
                // shows the prompt again.
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true; // Cancel the closing event
                    Serilog.Log.Debug("{Message}", "Restart cancelled by user.");
                    return;
                }

                e.Cancel = false; // Allow window to close

                Serilog.Log.Debug("{Message}", "Developer window closed. Restarting application...");

                // Restart the main application
                string? filename = Process.GetCurrentProcess().MainModule?.FileName;

                // Cancel is already false here, so without an executable path the window still
                // closes. No new process starts and the current instance keeps running.
                if (string.IsNullOrEmpty(filename))
                {
                    Serilog.Log.Error(new InvalidOperationException("MainModule path was null."), "Failed to get the current executable path for restart.");
                    Serilog.Log.Debug("{Message}", "Failed to get executable path for restart.");
                    return;
                }

                // GetCommandLineArgs puts the program path first, and Skip(1) drops it so only the
                // user's arguments are passed on.
                string[] commandLineArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
                // Each argument is quoted where needed so spaces and quotes survive the join. For
                // example, the arguments a b and c become "\"a b\" c".
                string arguments = string.Join(" ", commandLineArgs.Select(QuoteArgument));
                Serilog.Log.Debug("{Message}", "Restarting with arguments: " + arguments);

                // The new process is started before the current one is shut down, so both run for
                // a short time.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filename,
                    Arguments = arguments,
                    UseShellExecute = true
                });

                Serilog.Log.Debug("{Message}", "New process started for restart.");

                // Close the currently running app instance
                App.ShutdownApplication();

            }
            catch (Exception ex)
            {

                // If starting the process fails, the window still closes because Cancel is false,
                // and the current instance is not shut down.
                Serilog.Log.Error(ex, "Error restarting the application.");
                System.Windows.MessageBox.Show($"Failed to restart application: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Examples: "a b" becomes "\"a b\"", "x\"y" becomes "\"x\\\"y\"", and an empty argument
        /// becomes "\"\"". Quoting the empty argument keeps its position instead of letting it
        /// vanish in the join. Backslashes before a quote or at the end are doubled, so they do
        /// not escape the quote that follows them.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                return "\"\"";
            }

            // Arguments with no space, tab or quote pass through unchanged. The inner Replace
            // doubles the backslashes before each quote and adds one to escape the quote itself.
            // The outer Replace doubles trailing backslashes, so x y\ becomes "x y\\" and the
            // closing quote stays intact.
            return argument.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0
                ? "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\""
                : argument;
        }
    }
}
