namespace HDDAlert.Models;

/// <summary>
/// Represents the legacy settings payload.
/// </summary>
public record LegacyAppSettings
{
    /// <summary>
    /// Gets a value indicating whether email notifications are enabled.
    /// </summary>
    public bool EmailEnabled { get; init; } = true;

    /// <summary>
    /// Gets the monitoring interval in minutes.
    /// </summary>
    public int TimerIntervalMinutes { get; init; } = 10;

    /// <summary>
    /// Gets the configured temperature thresholds.
    /// </summary>
    public TemperatureThresholds TemperatureThresholds { get; init; } = new()
    {
        Warning = 44,
        Critical = 48
    };

    /// <summary>
    /// Gets the configured tray icon paths.
    /// </summary>
    public IconPaths IconPaths { get; init; } = new();

    /// <summary>
    /// Gets the Windows Task Scheduler task name used for startup.
    /// </summary>
    public string TaskName { get; init; } = "HDDAlertStartupTask";

    /// <summary>
    /// Gets the duration in seconds for each testing mode probe.
    /// </summary>
    public int TestingModeTimeoutSeconds { get; init; } = 10;

    /// <summary>
    /// Gets the email delivery settings.
    /// </summary>
    public EmailSettings? EmailSettings { get; init; }
}
