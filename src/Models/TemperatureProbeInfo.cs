namespace HDDAlert.Models;

/// <summary>
/// Contains the temperature and device identifier reported by a storage monitoring probe.
/// </summary>
public class TemperatureProbeInfo
{
    /// <summary>
    /// Gets the temperature value in degrees celsius reported by the device probe.
    /// </summary>
    public int? Temperature { get; init; }

    /// <summary>
    /// Gets the normalized device identifier associated with the temperature value.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
}
