using System.Net.Http;
using HDDAlert.Interfaces;
using HDDAlert.Models;

namespace HDDAlert.Services;

/// <summary>
/// Mails bug reports to the vendor's support address through the same mail API as the alerts.
/// </summary>
public sealed class BugReportService : IBugReportService, IDisposable
{
    private const string SupportAddress = "support@app-vendor.example";
    private readonly EmailService _emailService;
    private readonly HttpClient? _ownedHttpClient;

    public BugReportService(UnifiedSettings settings, HttpClient? httpClient = null)
    {
        _ownedHttpClient = httpClient == null ? VendorApiClient.CreateHttpClient() : null;
        _emailService = new EmailService(settings, httpClient ?? _ownedHttpClient);
    }

    public async Task<bool> SendAsync(BugReport report, CancellationToken cancellationToken = default)
    {
        // The message already holds the environment and the exception details.
        var body = report.Message + Environment.NewLine + "User: " + (report.UserInfo ?? "N/A");
        var result = await _emailService.SendAsync(
            SupportAddress,
            $"{report.ApplicationName} {report.Version} bug report",
            body,
            cancellationToken).ConfigureAwait(false);
        return result.Success;
    }

    public void Dispose()
    {
        _ownedHttpClient?.Dispose();
    }
}
