namespace HDDAlert.Models;

/// <summary>
/// Holds the icon paths used for different tray states.
/// </summary>
public record IconPaths
{
    /// <summary>
    /// Gets the icon path used when no warning or critical temperature is detected.
    /// </summary>
    public string Normal { get; init; } = "icon/hddgreen.ico";

    /// <summary>
    /// Gets the icon path used when a warning temperature is detected.
    /// </summary>
    public string Warning { get; init; } = "icon/hddyellow.ico";

    /// <summary>
    /// Gets the icon path used when a critical temperature is detected.
    /// </summary>
    public string Critical { get; init; } = "icon/hddred.ico";

    /// <summary>
    /// Gets the fallback icon path used when no temperature data is available.
    /// </summary>
    public string Default { get; init; } = "icon/hddgray.ico";
}
