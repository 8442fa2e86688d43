namespace HDDAlert.Models;

/// <summary>
/// Donated is zero, so default(DonationVerificationStatus) reads as Donated.
/// </summary>
public enum DonationVerificationStatus
{
    Donated = 0,
    NotDonated = 1,
    Unavailable = 2
}
