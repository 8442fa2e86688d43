namespace HDDAlert.Models;

/// <summary>
/// Turns smartctl's overall health verdict into the status shown in the grid and the text that
/// explains it.
/// </summary>
public class HddSmartModel
{
    public const string Passed = "PASSED";
    public const string Failed = "FAILED";
    public const string Unknown = "UNKNOWN";

    /// <summary>
    /// Gets or sets the SMART verdict: Passed, Failed or Unknown.
    /// </summary>
    public string Status { get; set; } = Unknown;

    /// <summary>
    /// Only a failing verdict is a problem; an unknown one says nothing about the drive's health.
    /// </summary>
    public static bool IsProblemStatus(string? status)
    {
        return string.Equals(status, Failed, StringComparison.OrdinalIgnoreCase);
    }

    public string InterpretSmartStatus()
    {
        if (IsProblemStatus(Status))
        {
            return "The drive reports that it is failing. Back up your data and replace the drive.";
        }

        return string.Equals(Status, Passed, StringComparison.OrdinalIgnoreCase)
            ? "The drive reports good health."
            : "The drive's SMART health could not be read.";
    }
}
