namespace HDDAlert.Models;

/// <summary>
/// Defines the temperature thresholds for warning and critical states.
/// </summary>
public record TemperatureThresholds
{
    /// <summary>
    /// Gets the temperature, in degrees celsius, where a warning state should be triggered.
    /// </summary>
    public int Warning { get; init; } = 44;

    /// <summary>
    /// Gets the temperature, in degrees celsius, where a critical state should be triggered.
    /// </summary>
    public int Critical { get; init; } = 48;
}
