/*
 * Runs EmailService and DonationVerificationService against VendorApiHost, whose Client is
 * injected into each service, and reads back the mails it records in its outbox. Failure tests
 * cover a wrong key, a server error and an unreachable port, and the donation tests check that
 * only a readable answer yields Donated or NotDonated.
 */
using HDDAlert.Models;
using HDDAlert.Services;
using Xunit;

namespace HDDAlert.Tests;

public sealed class VendorApiTests
{
    /// <summary>
    /// Uses the host's own key unless a test passes another, such as "wrong" to get a rejection.
    /// </summary>
    private static UnifiedSettings SettingsFor(string userEmail, string apiKey = VendorApiHost.ApiKey) =>
        new() { EmailSettings = new EmailSettings { UserEmail = userEmail, ApiKey = apiKey } };

    [Fact]
    public async Task AlertMailLandsInTheOutbox()
    {
        using var api = new VendorApiHost();
        var service = new EmailService(SettingsFor("me@example.com"), api.Client);

        var result = await service.SendAlertEmailAsync("HDD Alert - CRITICAL Drive Alert", "Drive C: is hot.");

        Assert.True(result.Success);
        var mail = Assert.Single(api.OutboxMails());
        // Replace normalizes compact JSON so the check passes whether or not the mail has a space
        // after the colon.
        Assert.Contains("\"to\": \"me@example.com\"", mail.Replace("\":\"", "\": \""));
        Assert.Contains("HDD Alert - CRITICAL Drive Alert", mail);
    }

    [Fact]
    public async Task MailFailuresTellWhetherARetryCanHelp()
    {
        using var api = new VendorApiHost();

        var wrongKey = await new EmailService(SettingsFor("me@example.com", "wrong"), api.Client).SendAlertEmailAsync("s", "b");
        Assert.False(wrongKey.Success);
        Assert.False(wrongKey.IsRetryable);

        // Deleting the outbox folder makes the server fail while storing the mail, which the
        // service must classify as retryable.
        Directory.Delete(api.Server.OutboxDirectory);
        var serverError = await new EmailService(SettingsFor("me@example.com"), api.Client).SendAlertEmailAsync("s", "b");
        Assert.False(serverError.Success);
        Assert.True(serverError.IsRetryable);

        // A client aimed at a free port where nothing listens gives a connection failure.
        using var nobody = VendorApiHost.ClientFor(VendorApiHost.FreePort());
        var unreachable = await new EmailService(SettingsFor("me@example.com"), nobody).SendAlertEmailAsync("s", "b");
        Assert.False(unreachable.Success);
        Assert.True(unreachable.IsRetryable);
    }

    [Fact]
    public async Task ClearedAddressSendsNothing()
    {
        using var api = new VendorApiHost();
        var settings = SettingsFor("me@example.com");
        var service = new EmailService(settings, api.Client);
        // The service holds the settings object, so replacing EmailSettings after construction
        // takes effect; an empty address must send nothing.
        settings.EmailSettings = settings.EmailSettings with { UserEmail = string.Empty };

        var result = await service.SendAlertEmailAsync("s", "b");

        Assert.False(result.Success);
        Assert.Empty(api.OutboxMails());
    }

    [Fact]
    public async Task DonationCheckFollowsTheVendorsAnswer()
    {
        using var api = new VendorApiHost();
        using var service = new DonationVerificationService(VendorApiHost.ApiKey, api.Client);

        Assert.Equal(DonationVerificationStatus.NotDonated, (await service.VerifyAsync("donor+1@example.com")).Status);
        api.Server.RegisterDonation("donor+1@example.com");
        Assert.Equal(DonationVerificationStatus.Donated, (await service.VerifyAsync("donor+1@example.com")).Status);

        using var wrongKey = new DonationVerificationService("wrong", api.Client);
        Assert.Equal(DonationVerificationStatus.Unavailable, (await wrongKey.VerifyAsync("donor+1@example.com")).Status);
    }

    [Fact]
    public async Task DonationCheckWithTheServerDownIsUnavailable()
    {
        using var nobody = VendorApiHost.ClientFor(VendorApiHost.FreePort());
        using var service = new DonationVerificationService(VendorApiHost.ApiKey, nobody);

        Assert.Equal(DonationVerificationStatus.Unavailable, (await service.VerifyAsync("donor@example.com")).Status);
        // The enum's default value is Unavailable, so an unset status never reads as donated or
        // not donated.
        Assert.Equal(DonationVerificationStatus.Unavailable, default(DonationVerificationStatus));
    }
}
