/*
 * Edits the application settings in a dialog that works on a copy. The constructor normalizes the
 * caller's settings and clones them into a working object. The sliders and checkbox then write
 * into that copy, and only Save pushes it back. Grid_Loaded fills the controls while
 * _suppressEvents is set, so the change handlers neither mark the settings dirty nor write back.
 * The two threshold handlers set the same flag while moving each other's slider. Save validates
 * the e-mail address, stores a clone through the settings service and, on success, copies it into
 * the caller's object. Cancel and the window's closing path ask before discarding changes.
 */
using System;
using System.Windows;
using HDDAlert.Models;
using HDDAlert.Services;
using Serilog;

namespace HDDAlert
{
    /// <summary>
    /// Interaction logic for ConfigurationWindow.xaml
    /// </summary>
    public partial class ConfigurationWindow : Window
    {
        /// <summary>
        /// The caller's object; this window changes it only through Normalize in the constructor
        /// and CopyFrom after a successful save, so the caller sees saved values in place.
        /// </summary>
        private readonly UnifiedSettings _settings;
        /// <summary>
        /// Copy that the controls edit; its contents are dropped if the window closes without
        /// saving.
        /// </summary>
        private readonly UnifiedSettings _workingSettings;
        private readonly UnifiedSettingsService _settingsService;
        /// <summary>
        /// Dirty flag: set by every change handler and cleared after a save or a confirmed cancel.
        /// OnClosing and ConfirmDiscardChanges decide from it whether to prompt.
        /// </summary>
        private bool _isSettingsChanged = false;
        /// <summary>
        /// While true, every value-changed handler returns at once, so values set by code are not
        /// treated as user edits.
        /// </summary>
        private bool _suppressEvents = false;
        /// <summary>
        /// Written to TestingModeTimeoutSeconds on every save, whatever value the loaded settings
        /// held.
        /// </summary>
        private const int FixedTestingModeTimeout = 10;

        public ConfigurationWindow(UnifiedSettings settings, UnifiedSettingsService settingsService)
        {
            try
            {
                Log.Debug("{Message}", "Entering ConfigurationWindow constructor.");
                // Null arguments are rejected here; the catch below logs them and rethrows, so no
                // window is created.
                _settings = settings ?? throw new ArgumentNullException(nameof(settings));
                _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
                // Normalize runs on the caller's object before cloning, so the working copy starts
                // from normalized values.
                _settings.Normalize();
                _workingSettings = settings.Clone();

                // _workingSettings is already assigned at this point, so it exists if a control
                // raises a change event while the XAML is being loaded.
                InitializeComponent();
                Log.Debug("{Message}", "Exiting ConfigurationWindow constructor.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in ConfigurationWindow constructor.");
                // Rethrown after logging so the caller gets no half-built window.
                throw;
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Debug("{Message}", "Grid_Loaded event triggered.");
            try
            {
                // Setting slider values below raises ValueChanged. With suppression on, those
                // handlers skip, so loading neither marks the settings dirty nor writes the
                // slider's version of a value back into the working copy.
                _suppressEvents = true;
                Log.Debug("{Message}", "Suppressing events during initialization.");

                // Set initial values
                IntervalSlider.Value = _workingSettings.TimerIntervalMinutes;
                // Formatted with the invariant culture, as in every handler, so the labels show
                // plain integers.
                IntervalValueTextBlock.Text = _workingSettings.TimerIntervalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Log.Debug("{Message}", $"IntervalSlider set to {_workingSettings.TimerIntervalMinutes}.");

                WarningThresholdSlider.Value = _workingSettings.TemperatureThresholds.Warning;
                WarningThresholdValueTextBlock.Text = _workingSettings.TemperatureThresholds.Warning.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Log.Debug("{Message}", $"WarningThresholdSlider set to {_workingSettings.TemperatureThresholds.Warning}.");

                CriticalThresholdSlider.Value = _workingSettings.TemperatureThresholds.Critical;
                CriticalThresholdValueTextBlock.Text = _workingSettings.TemperatureThresholds.Critical.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Log.Debug("{Message}", $"CriticalThresholdSlider set to {_workingSettings.TemperatureThresholds.Critical}.");

                EnableEmailCheckbox.IsChecked = _workingSettings.EmailEnabled;
                UserEmailTextBox.Text = _workingSettings.EmailSettings.UserEmail;
                Log.Debug("{Message}", $"Email enabled: {_workingSettings.EmailEnabled}.");

                // Update enabled states
                UpdateControlStates();
                Log.Debug("{Message}", "Control states updated.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error initializing the configuration window.");
                System.Windows.MessageBox.Show(
                    $"Error initializing settings: {ex.Message}", 
                    "Error", 
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error
                );
            }
            finally
            {
                // Reset in finally so that a failed load does not leave every change handler
                // switched off for the rest of the window's life.
                _suppressEvents = false;
                Log.Debug("{Message}", "Events suppression ended.");
            }
        }

        /// <summary>
        /// Update the enable state of UI controls based on checkbox values
        /// </summary>
        private void UpdateControlStates()
        {
            try
            {
                Log.Debug("{Message}", "Updating control states.");
                // Update email controls
                bool emailEnabled = EnableEmailCheckbox.IsChecked ?? false;
                // The checkbox, not the working settings, drives this; an indeterminate (null)
                // checkbox counts as off, which disables the address box and the test button.
                UserEmailTextBox.IsEnabled = emailEnabled;
                TestButton.IsEnabled = emailEnabled;
                Log.Debug("{Message}", $"Email controls {(emailEnabled ? "enabled" : "disabled")}.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating control states");
            }
        }

        private void IntervalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_suppressEvents)
                    return;
                // Returns if the label is not assigned yet, which can happen when the slider
                // raises ValueChanged while the XAML is still loading.
                if (IntervalValueTextBlock == null)
                {
                    return;
                }
                // The cast truncates, so a slider value of 7.9 becomes 7 minutes.
                int value = (int)e.NewValue;
                IntervalValueTextBlock.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _workingSettings.TimerIntervalMinutes = value;
                _isSettingsChanged = true;
                Log.Debug("{Message}", $"IntervalSlider changed to {value}. Settings changed: {_isSettingsChanged}.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in IntervalSlider_ValueChanged");
            }
        }

        private void WarningThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_suppressEvents)
                    return;
                if (WarningThresholdValueTextBlock == null ||
                    CriticalThresholdSlider == null ||
                    CriticalThresholdValueTextBlock == null)
                {
                    return;
                }
                // Truncated the same way; the working copy holds whole degrees.
                int warningValue = (int)e.NewValue;
                WarningThresholdValueTextBlock.Text = warningValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Keeps Critical above Warning. If the new Warning reaches or passes Critical,
                // Critical moves to Warning + 4, capped at the critical slider's maximum. For
                // example, Warning 58 with Critical 55 sets Critical to 62; with a maximum of 60
                // it becomes 60.
                if (_workingSettings.TemperatureThresholds.Critical <= warningValue)
                {
                    // Suppression stops the critical slider's handler from reacting to the value
                    // set below and moving Warning back.
                    _suppressEvents = true;
                    int newCritical = (int)Math.Min(CriticalThresholdSlider.Maximum, warningValue + 4);
                    CriticalThresholdSlider.Value = newCritical;
                    // Both values change together, so a new TemperatureThresholds is built; the
                    // else branch uses a with-expression to change only Warning.
                    _workingSettings.TemperatureThresholds = new TemperatureThresholds
                    {
                        Warning = warningValue,
                        Critical = newCritical
                    };

                    CriticalThresholdValueTextBlock.Text = newCritical.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    _suppressEvents = false;
                    Log.Debug("{Message}", $"Adjusted CriticalThreshold to {newCritical} due to Warning change.");
                }
                else
                {
                    _workingSettings.TemperatureThresholds = _workingSettings.TemperatureThresholds with { Warning = warningValue };
                }

                _isSettingsChanged = true;
                Log.Debug("{Message}", $"WarningThresholdSlider changed to {warningValue}. Settings changed: {_isSettingsChanged}.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in WarningThresholdSlider_ValueChanged");
            }
        }

        private void CriticalThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_suppressEvents)
                    return;
                if (CriticalThresholdValueTextBlock == null ||
                    WarningThresholdSlider == null ||
                    WarningThresholdValueTextBlock == null)
                {
                    return;
                }
                // Truncated to whole degrees like the other sliders.
                int criticalValue = (int)e.NewValue;
                CriticalThresholdValueTextBlock.Text = criticalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Mirror of the warning case. If the new Critical drops to or below Warning,
                // Warning moves to Critical - 4, floored at the warning slider's minimum. For
                // example, Critical 50 with Warning 52 sets Warning to 46.
                if (_workingSettings.TemperatureThresholds.Warning >= criticalValue)
                {
                    _suppressEvents = true;
                    int newWarning = (int)Math.Max(WarningThresholdSlider.Minimum, criticalValue - 4);
                    WarningThresholdSlider.Value = newWarning;
                    _workingSettings.TemperatureThresholds = new TemperatureThresholds
                    {
                        Warning = newWarning,
                        Critical = criticalValue
                    };

                    WarningThresholdValueTextBlock.Text = newWarning.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    _suppressEvents = false;
                    Log.Debug("{Message}", $"Adjusted WarningThreshold to {newWarning} due to Critical change.");
                }
                else
                {
                    _workingSettings.TemperatureThresholds = _workingSettings.TemperatureThresholds with { Critical = criticalValue };
                }

                _isSettingsChanged = true;
                Log.Debug("{Message}", $"CriticalThresholdSlider changed to {criticalValue}. Settings changed: {_isSettingsChanged}.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in CriticalThresholdSlider_ValueChanged");
            }
        }

        private void EnableEmailCheckbox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_suppressEvents)
                    return;
                // The dependent controls are enabled or disabled first, then the new state is
                // recorded; an indeterminate checkbox counts as unchecked.
                UpdateControlStates();
                _workingSettings.EmailEnabled = EnableEmailCheckbox.IsChecked ?? false;
                _isSettingsChanged = true;
                Log.Debug("{Message}", $"Email enabled changed to {_workingSettings.EmailEnabled}. Settings changed: {_isSettingsChanged}.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in EnableEmailCheckbox_CheckedChanged");
            }
        }

        /// <summary>
        /// An exception from the awaited send lands in the outer catch; as an async void handler it
        /// has no task that a caller could observe.
        /// </summary>
        private async void TestButton_ClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Debug("{Message}", "TestButton_ClickAsync event triggered.");
                // The address is taken from the text box, not the working copy, so an address can
                // be tested before it is saved.
                string email = UserEmailTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(email))
                {
                    System.Windows.MessageBox.Show("Please enter your email address.", "Validation Error", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    Log.Debug("{Message}", "Test email aborted: empty email.");
                    return;
                }
                if (!IsValidEmail(email))
                {
                    System.Windows.MessageBox.Show("Please enter a valid email address.", "Validation Error", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    Log.Debug("{Message}", "Test email aborted: invalid email format.");
                    return;
                }

                // Disabled during the send so that a second test cannot start; the finally block
                // below restores it.
                TestButton.IsEnabled = false;
                TestButton.Content = "Sending...";
                Log.Debug("{Message}", "Sending test email...");

                try
                {
                    // Sends from a clone that carries the typed address, so a test changes neither
                    // the working copy nor the dirty flag.
                    UnifiedSettings testSettings = _workingSettings.Clone();
                    testSettings.EmailSettings = testSettings.EmailSettings with { UserEmail = email };
                    var emailService = new EmailService(testSettings);
                    var result = await emailService.SendAlertEmailAsync(
                        subject: "HDD Alert - Test Email",
                        body: "This is a test email from HDD Alert application. If you received this email, your settings are correctly configured."
                    );

                    // An ordinary send failure comes back as a result with a message; only thrown
                    // exceptions reach the outer catch.
                    if (result.Success)
                    {
                        System.Windows.MessageBox.Show("Test email has been sent. Please check your inbox.", 
                            "Test Successful", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        Log.Debug("{Message}", "Test email sent successfully.");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show($"Failed to send test email: {result.Message}", "Error", 
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        Log.Debug("{Message}", $"Test email failed: {result.Message}");
                    }
                }
                finally
                {
                    // Runs on success, failure result or exception, so the button never stays
                    // stuck on "Sending...". The e-mail switch decides whether it is enabled again.
                    UpdateControlStates();
                    // The caption is put back separately because UpdateControlStates only changes
                    // IsEnabled.
                    TestButton.Content = "Test Email Settings";
                    Log.Debug("{Message}", "Test button reset.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending test email");
                System.Windows.MessageBox.Show($"Failed to send test email: {ex.Message}", "Error", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Log.Debug("{Message}", $"Failed to send test email: {ex.Message}");
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Debug("{Message}", "SaveButton_Click event triggered.");

            // The address is checked only when e-mail is enabled. A failed check returns before
            // anything is saved and leaves the window open for correction.
            if (EnableEmailCheckbox.IsChecked ?? false)
            {
                var email = UserEmailTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(email))
                {
                    System.Windows.MessageBox.Show("Please enter your email address.", "Validation Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    Log.Debug("{Message}", "Save aborted: empty email.");
                    return;
                }
                if (!IsValidEmail(email))
                {
                    System.Windows.MessageBox.Show("Please enter a valid email address.", "Validation Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    Log.Debug("{Message}", "Save aborted: invalid email format.");
                    return;
                }
                _workingSettings.EmailSettings = _workingSettings.EmailSettings with { UserEmail = email };
                Log.Debug("{Message}", "User email updated for saving.");
            }
            else
            {
                // With e-mail off, the stored address is cleared rather than kept.
                _workingSettings.EmailSettings = _workingSettings.EmailSettings with { UserEmail = string.Empty };
                Log.Debug("{Message}", "User email cleared (email disabled).");
            }

            try
            {
                // Read straight from the checkbox, so the saved flag matches what the control
                // shows.
                _workingSettings.EmailEnabled = EnableEmailCheckbox.IsChecked ?? false;
                _workingSettings.TestingModeTimeoutSeconds = FixedTestingModeTimeout;
                Log.Debug("{Message}", "Saving updated settings...");

                // The donation fields are copied from the caller's original settings, so saving
                // through this dialog never changes them, whatever the working copy holds.
                UnifiedSettings settingsToSave = _workingSettings.Clone();
                settingsToSave.DonationEmail = _settings.DonationEmail;
                settingsToSave.HasDonated = _settings.HasDonated;
                settingsToSave.DonationLastCheckedUtc = _settings.DonationLastCheckedUtc;

                // Save reports failure by returning false. Only on true is the caller's object
                // updated and the window closed, so after a failed save the window stays open and
                // the caller's settings are unchanged.
                if (_settingsService.Save(settingsToSave))
                {
                    _settings.CopyFrom(settingsToSave);
                    // Cleared before Close so that OnClosing does not prompt about changes that
                    // were just saved.
                    _isSettingsChanged = false;
                    DialogResult = true;
                    Close();
                    Log.Debug("{Message}", "Settings saved successfully.");
                }
                else
                {
                    System.Windows.MessageBox.Show("Failed to save settings. Please check application logs for details.", "Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    Log.Debug("{Message}", "Failed to save settings.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving settings");
                System.Windows.MessageBox.Show($"Error saving settings: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Log.Debug("{Message}", $"Error saving settings: {ex.Message}");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Log.Debug("{Message}", "CancelButton_Click event triggered.");
                // Prompts only when there are unsaved changes; any answer other than Yes keeps the
                // window open.
                if (!ConfirmDiscardChanges())
                {
                    Log.Debug("{Message}", "Cancel aborted due to unsaved changes.");
                    return;
                }
                // Cleared so that OnClosing, reached through Close, does not ask a second time.
                _isSettingsChanged = false;
                DialogResult = false;
                Close();
                Log.Debug("{Message}", "Configuration window cancelled and closed.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in CancelButton_Click");
            }
        }

        /// <summary>
        /// Ensures unsaved changes prompt the user before the window closes.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Covers the title-bar close and any other close path; Save and Cancel clear the
                // flag first, so they pass straight through here.
                if (_isSettingsChanged && !ConfirmDiscardChanges())
                {
                    e.Cancel = true;
                    return;
                }

                base.OnClosing(e);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error closing the configuration window.");
                // If the check throws, the close still goes ahead.
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Prompts the user to confirm discarding unsaved changes.
        /// </summary>
        /// <returns><c>true</c> when closing can proceed; otherwise <c>false</c>.</returns>
        private bool ConfirmDiscardChanges()
        {
            if (!_isSettingsChanged)
            {
                return true;
            }

            // Only an explicit Yes allows the changes to be discarded.
            return System.Windows.MessageBox.Show(
                "You have unsaved changes. Are you sure you want to cancel?",
                "Unsaved Changes",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
        }

        internal static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            try
            {
                // MailAddress throws on a string it cannot parse, and the catch below turns that
                // into false.
                var addr = new System.Net.Mail.MailAddress(email);
                bool result = string.Equals(addr.Address, email, StringComparison.Ordinal);
                Log.Debug("{Message}", $"Email validation result: {result}");
                return result;
            }
            catch
            {
                Log.Debug("{Message}", "Email validation failed.");
                return false;
            }
        }
    }
}
