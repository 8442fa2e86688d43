namespace HDDAlert.Models;

/// <summary>
/// Unavailable is zero, so a result that nobody set reads as unavailable rather than as donated.
/// </summary>
public enum DonationVerificationStatus
{
    Unavailable = 0,
    Donated = 1,
    NotDonated = 2
}
