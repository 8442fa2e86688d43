namespace HDDAlert.Models;

/// <summary>
/// Tells a caller whether a mail went out and, when it did not, whether trying again later can
/// help.
/// </summary>
public record EmailSendResult(bool Success, string Message, bool IsRetryable);
