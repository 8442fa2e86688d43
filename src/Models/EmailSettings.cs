namespace HDDAlert.Models;

/// <summary>
/// Mail goes out through the vendor's API, so the program needs only the recipient and the key
/// that the API asks for.
/// </summary>
public record EmailSettings
{
    /// <summary>
    /// Gets the address that alert e-mails are sent to.
    /// </summary>
    public string UserEmail { get; init; } = string.Empty;

    /// <summary>
    /// Gets the key sent with every request to the vendor's API; the built-in key unless the
    /// settings hold another.
    /// </summary>
    public string ApiKey { get; init; } = "hdd-alert-desktop";
}
