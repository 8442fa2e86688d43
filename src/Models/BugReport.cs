namespace HDDAlert.Models;

/// <summary>
/// A logged warning or error, with what the vendor needs to reproduce it.
/// </summary>
public class BugReport
{
    public string Message { get; init; } = string.Empty;

    public string? StackTrace { get; init; }

    public string ApplicationName { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public string? UserInfo { get; init; }

    public string Environment { get; init; } = string.Empty;
}
