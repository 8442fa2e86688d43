namespace HDDAlert.Models;

/// <summary>
/// The answer of the vendor's donation check for one address.
/// </summary>
public record DonationVerificationResult(DonationVerificationStatus Status);
