namespace HDDAlert.Models;

/// <summary>
/// Represents the unified application settings.
/// </summary>
public class UnifiedSettings
{
    /// <summary>
    /// Gets or sets a value indicating whether email notifications are enabled.
    /// </summary>
    public bool EmailEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the monitoring interval in minutes.
    /// </summary>
    public int TimerIntervalMinutes { get; set; } = 10;

    /// <summary>
    /// Gets or sets the configured temperature thresholds.
    /// </summary>
    public TemperatureThresholds TemperatureThresholds { get; set; } = new()
    {
        Warning = 44,
        Critical = 48
    };

    /// <summary>
    /// Gets or sets the configured tray icon paths.
    /// </summary>
    public IconPaths IconPaths { get; set; } = new()
    {
        Normal = "icon/hddgreen.ico",
        Warning = "icon/hddyellow.ico",
        Critical = "icon/hddred.ico",
        Default = "icon/hddgray.ico"
    };

    /// <summary>
    /// Gets or sets the Windows Task Scheduler task name used for startup.
    /// </summary>
    public string TaskName { get; set; } = "HDDAlertStartupTask";

    /// <summary>
    /// Gets or sets the duration in seconds for each testing mode probe.
    /// </summary>
    public int TestingModeTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Gets or sets the email delivery settings.
    /// </summary>
    public EmailSettings EmailSettings { get; set; } = new();

    /// <summary>
    /// Gets or sets the donor email associated with this installation.
    /// </summary>
    public string DonationEmail { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether a donation has been confirmed.
    /// </summary>
    public bool HasDonated { get; set; }

    /// <summary>
    /// Gets or sets the UTC time of the last donation status check.
    /// </summary>
    public DateTime? DonationLastCheckedUtc { get; set; }

    /// <summary>
    /// Gets or sets the name of the theme file under Themes that is applied at start.
    /// </summary>
    public string SelectedTheme { get; set; } = "Dark";

    /// <summary>
    /// Gets or sets a value indicating whether a portable build installs a newer version at start.
    /// </summary>
    public bool AutoUpdateOnStartup { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the main window starts hidden in the tray.
    /// </summary>
    public bool StartMinimizedToTray { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the main window loads once before it is hidden.
    /// </summary>
    public bool HideUntilWindowLoaded { get; set; }

    /// <summary>
    /// Creates a copy of these settings with copied nested values.
    /// </summary>
    /// <returns>The copied settings.</returns>
    public UnifiedSettings Clone()
    {
        // Nested records are duplicated with a with-expression, so the copy and this instance
        // never share a TemperatureThresholds, IconPaths or EmailSettings object.
        return new UnifiedSettings
        {
            EmailEnabled = EmailEnabled,
            TimerIntervalMinutes = TimerIntervalMinutes,
            TemperatureThresholds = TemperatureThresholds with { },
            IconPaths = IconPaths with { },
            TaskName = TaskName,
            TestingModeTimeoutSeconds = TestingModeTimeoutSeconds,
            EmailSettings = EmailSettings with { },
            DonationEmail = DonationEmail,
            HasDonated = HasDonated,
            DonationLastCheckedUtc = DonationLastCheckedUtc,
            SelectedTheme = SelectedTheme,
            AutoUpdateOnStartup = AutoUpdateOnStartup,
            StartMinimizedToTray = StartMinimizedToTray,
            HideUntilWindowLoaded = HideUntilWindowLoaded
        };
    }

    /// <summary>
    /// Copies all values from another settings instance.
    /// </summary>
    /// <param name="source">The settings to copy from.</param>
    public void CopyFrom(UnifiedSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);

        EmailEnabled = source.EmailEnabled;
        TimerIntervalMinutes = source.TimerIntervalMinutes;
        // Copies are taken here too, so later changes to the source's nested values cannot reach
        // this instance.
        TemperatureThresholds = source.TemperatureThresholds with { };
        IconPaths = source.IconPaths with { };
        TaskName = source.TaskName;
        TestingModeTimeoutSeconds = source.TestingModeTimeoutSeconds;
        EmailSettings = source.EmailSettings with { };
        DonationEmail = source.DonationEmail;
        HasDonated = source.HasDonated;
        DonationLastCheckedUtc = source.DonationLastCheckedUtc;
        SelectedTheme = source.SelectedTheme;
        AutoUpdateOnStartup = source.AutoUpdateOnStartup;
        StartMinimizedToTray = source.StartMinimizedToTray;
        HideUntilWindowLoaded = source.HideUntilWindowLoaded;
    }

    /// <summary>
    /// Normalizes missing or invalid values after loading settings from disk.
    /// </summary>
    public void Normalize()
    {
        // A settings file with an explicit null for a property overrides the initializer, so
        // nested objects are rebuilt with their defaults here.
        TemperatureThresholds ??= new TemperatureThresholds();
        IconPaths ??= new IconPaths();
        EmailSettings ??= new EmailSettings();
        // A blank or whitespace task name falls back to the default startup task name.
        TaskName = string.IsNullOrWhiteSpace(TaskName) ? "HDDAlertStartupTask" : TaskName;
        DonationEmail ??= string.Empty;
        // A zero or negative interval becomes 10; for example, 0 or -5 yields 10 and 15 stays 15.
        // The timeout on the next line follows the same rule.
        TimerIntervalMinutes = TimerIntervalMinutes <= 0 ? 10 : TimerIntervalMinutes;
        TestingModeTimeoutSeconds = TestingModeTimeoutSeconds <= 0 ? 10 : TestingModeTimeoutSeconds;
    }
}
