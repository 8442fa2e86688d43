/*
 * Shows a modal dialog that collects an optional donation email, validates it and returns the
 * outcome as a DonationEmailPromptResult. Show and ShowForDonation differ only in heading and
 * message text. Both go through ShowCore, which builds the window, centres it on an owner if one
 * is given, blocks in ShowDialog and then reads Result. Save records the trimmed text, with an
 * empty entry stored as null to mean removal. Skip, or closing the window any other way, yields a
 * not-saved result with no email.
 */
using System.Windows;

using HDDAlert.Models;
using Serilog;

namespace HDDAlert;

/// <summary>
/// Dialog used to edit the donation email stored locally on this computer.
/// </summary>
public partial class DonationEmailWindow : Window
{
    /// <summary>
    /// The constructor is private, so instances come only from ShowCore. Failures are logged and
    /// rethrown so that ShowCore returns its fallback result.
    /// </summary>
    private DonationEmailWindow(string currentEmail, bool donationPrompt)
    {
        try
        {
            InitializeComponent();
            // ShowCore already replaces a null email with an empty string, so this is a second
            // guard.
            EmailTextBox.Text = currentEmail ?? string.Empty;

            if (donationPrompt)
            {
                HeadingText.Text = "Support HDD Alert";
                MessageText.Text =
                    "HDD Alert is free and supported by donations. Enter the email you use on " +
                    "donations.example so the app can recognize your donation and remove the banner. " +
                    "The email is stored only on this computer.";
            }
            else
            {
                HeadingText.Text = "Donation email";
                MessageText.Text =
                    "Enter the email you use for donations on donations.example. " +
                    "The app checks this email against your donation history. " +
                    "Leave it empty to remove the saved email.";
            }

            // Focus is set once the window has loaded, so the caret is in the text box when the
            // dialog appears.
            Loaded += (_, _) => EmailTextBox.Focus();
            // Any edit hides the validation message left by a failed save.
            EmailTextBox.TextChanged += (_, _) => ValidationText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error initializing the donation email window.");
            throw;
        }
    }

    /// <summary>
    /// Gets the result of the dialog.
    /// </summary>
    private DonationEmailPromptResult Result { get; set; } = new(false, null);

    /// <summary>
    /// Shows the dialog and returns the selected donation email result.
    /// </summary>
    public static DonationEmailPromptResult Show(Window? owner, string? currentEmail)
    {
        return ShowCore(owner, currentEmail, donationPrompt: false);
    }

    /// <summary>
    /// Shows the dialog with donation-specific wording, used by the donate button.
    /// </summary>
    public static DonationEmailPromptResult ShowForDonation(Window? owner, string? currentEmail)
    {
        return ShowCore(owner, currentEmail, donationPrompt: true);
    }

    private static DonationEmailPromptResult ShowCore(Window? owner, string? currentEmail, bool donationPrompt)
    {
        try
        {
            var window = new DonationEmailWindow(currentEmail ?? string.Empty, donationPrompt);
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            window.ShowDialog();
            // Result keeps its initial (false, null) value unless Save or Skip replaced it.
            // Closing through the title bar therefore reports not saved.
            return window.Result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error showing the donation email dialog.");
            // Any failure, including one rethrown by the constructor, is reported to the caller as
            // not saved instead of as an exception.
            return new DonationEmailPromptResult(false, null);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string trimmed = EmailTextBox.Text.Trim();

            // An empty value removes the stored email; a non-empty value must parse as an address.
            if (trimmed.Length > 0 && !IsValidEmail(trimmed))
            {
                ValidationText.Visibility = Visibility.Visible;
                EmailTextBox.Focus();
                return;
            }

            // Setting DialogResult closes the dialog and returns control to ShowDialog in
            // ShowCore. A saved result with a null email means the user cleared the field.
            Result = new DonationEmailPromptResult(true, trimmed.Length == 0 ? null : trimmed);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving the donation email.");
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Result = new DonationEmailPromptResult(false, null);
            // A false DialogResult also closes the dialog, with the same not-saved result that
            // closing the window gives.
            DialogResult = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error closing the donation email dialog.");
        }
    }

    private static bool IsValidEmail(string email)
    {
        try
        {
            var address = new System.Net.Mail.MailAddress(email);
            return string.Equals(address.Address, email, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }
}
