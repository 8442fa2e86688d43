/*
 * Sends one GET per check to the vendor's donations/verify endpoint, with the address escaped into
 * the query and the API key attached, and maps the reply onto a three-way status. The HttpClient
 * is either injected, in which case the caller keeps ownership, or created here and released by
 * Dispose.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using HDDAlert.Models;
using Serilog;

namespace HDDAlert.Services;

/// <summary>
/// Asks the vendor's API whether an address has donated. Any answer other than a readable 200 is
/// Unavailable, so a network problem never reads as "not donated".
/// </summary>
public sealed class DonationVerificationService : IDisposable
{
    private readonly string _apiKey;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Non-null only when the constructor created the client itself; Dispose releases just this
    /// one, so an injected client stays usable by its owner.
    /// </summary>
    private readonly HttpClient? _ownedHttpClient;

    public DonationVerificationService(string apiKey, HttpClient? httpClient = null)
    {
        _apiKey = apiKey;
        _ownedHttpClient = httpClient == null ? VendorApiClient.CreateHttpClient() : null;
        _httpClient = httpClient ?? _ownedHttpClient!;
    }

    public async Task<DonationVerificationResult> VerifyAsync(string email)
    {
        try
        {
            using var request = VendorApiClient.CreateRequest(HttpMethod.Get, "donations/verify?email=" + Uri.EscapeDataString(email), _apiKey);
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            // Any other status, including a rejected key, counts as Unavailable rather than
            // NotDonated.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.Debug("The donation check answered {StatusCode}.", (int)response.StatusCode);
                return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
            }

            // A body without a boolean donated property throws, and the catch below turns that
            // into Unavailable as well.
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return new DonationVerificationResult(json.RootElement.GetProperty("donated").GetBoolean()
                ? DonationVerificationStatus.Donated
                : DonationVerificationStatus.NotDonated);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "The donation status could not be checked.");
            return new DonationVerificationResult(DonationVerificationStatus.Unavailable);
        }
    }

    public void Dispose()
    {
        _ownedHttpClient?.Dispose();
    }
}
