using System.Net.Http;
using System.Net.Http.Json;
using HDDAlert.Models;
using Serilog;

namespace HDDAlert.Services;

/// <summary>
/// Sends mail through the vendor's mail API. Failures come back as a result and are logged at
/// debug level only, because a logged error becomes a bug report that is mailed through here.
/// </summary>
public class EmailService
{
    private static readonly HttpClient SharedHttpClient = VendorApiClient.CreateHttpClient();
    private readonly UnifiedSettings _settings;
    private readonly HttpClient _httpClient;

    public EmailService(UnifiedSettings settings, HttpClient? httpClient = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _httpClient = httpClient ?? SharedHttpClient;
    }

    /// <summary>
    /// The address is read at send time, so an address cleared after this service was built
    /// sends nothing.
    /// </summary>
    public Task<EmailSendResult> SendAlertEmailAsync(string subject, string body)
    {
        var recipient = _settings.EmailSettings.UserEmail;
        if (string.IsNullOrWhiteSpace(recipient))
        {
            return Task.FromResult(new EmailSendResult(false, "No e-mail address is set.", false));
        }

        return SendAsync(recipient, subject, body, CancellationToken.None);
    }

    /// <summary>
    /// A refused request (4xx) will be refused again, so only server errors, time-outs and
    /// network failures are worth retrying.
    /// </summary>
    internal async Task<EmailSendResult> SendAsync(string to, string subject, string body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = VendorApiClient.CreateRequest(HttpMethod.Post, "email/send", _settings.EmailSettings.ApiKey);
            request.Content = JsonContent.Create(new { to, subject, body });
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return new EmailSendResult(true, "E-mail sent.", false);
            }

            var statusCode = (int)response.StatusCode;
            Log.Debug("The mail API answered {StatusCode}.", statusCode);
            return new EmailSendResult(false, $"The mail service answered {statusCode} ({response.ReasonPhrase}).", statusCode >= 500);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Debug(ex, "The mail API could not be reached.");
            return new EmailSendResult(false, "The mail service could not be reached: " + ex.Message, true);
        }
    }
}
