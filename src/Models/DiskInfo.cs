namespace HDDAlert.Models;

/// <summary>
/// One row of the main window's grid: a drive and what smartctl reported for it.
/// </summary>
public class DiskInfo
{
    /// <summary>
    /// Gets the drive as Windows names it, for example "C:".
    /// </summary>
    public string DriveLetter { get; init; } = string.Empty;

    /// <summary>
    /// Gets the device that smartctl read; empty when the drive could not be read.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the temperature in degrees celsius, or null when the drive reports none.
    /// </summary>
    public int? Temperature { get; init; }

    /// <summary>
    /// Gets the SMART verdict, one of the HddSmartModel statuses.
    /// </summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Gets the SMART verdict in plain language.
    /// </summary>
    public string InterpretedStatus { get; init; } = string.Empty;
}
