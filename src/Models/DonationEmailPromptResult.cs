namespace HDDAlert.Models;

/// <summary>
/// What the donation e-mail dialog returns; a confirmed result with a null address removes the
/// stored one.
/// </summary>
public record DonationEmailPromptResult(bool Confirmed, string? Email);
