/*
 * Talks to the vendor's update endpoint in two steps: CheckForUpdatesAsync fetches the version
 * information, compares it with the running assembly and reports the result through IUpdatePrompt,
 * and AutoUpdatePortableAsync takes that same VersionInfo to download the matching build into a
 * staging file. Both send the API key of a newly constructed EmailSettings. Neither method throws;
 * failures are logged and become null or false.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using HDDAlert.Interfaces;
using HDDAlert.Models;
using Serilog;

namespace HDDAlert.Services;

/// <summary>
/// Compares the vendor's latest version with the running assembly's, and fetches a portable
/// build's replacement.
/// </summary>
public class UpdateChecker
{
    private readonly IUpdatePrompt _prompt;
    private readonly HttpClient _httpClient;

    public UpdateChecker(IUpdatePrompt? prompt = null, HttpClient? httpClient = null)
    {
        // Injecting a prompt and a client lets the whole flow run without dialogs or the real
        // server.
        _prompt = prompt ?? new MessageBoxUpdatePrompt();
        _httpClient = httpClient ?? VendorApiClient.CreateHttpClient();
    }

    /// <summary>
    /// Tells the user the outcome and, on a newer version, offers its download page.
    /// </summary>
    /// <returns>The server's version information, or null when the check failed.</returns>
    public async Task<VersionInfo?> CheckForUpdatesAsync()
    {
        // Failed until proven otherwise: the enum's default would read as UpToDate.
        var outcome = UpdateCheckOutcome.Failed;
        VersionInfo? info = null;
        try
        {
            using var request = VendorApiClient.CreateRequest(HttpMethod.Get, "updates/hdd-alert", new EmailSettings().ApiKey);
            // ConfigureAwait(true) keeps the continuation on the caller's context, which the WPF
            // message boxes shown below rely on.
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(true);
            response.EnsureSuccessStatusCode();
            info = await response.Content.ReadFromJsonAsync<VersionInfo>().ConfigureAwait(true);
            // A version string that does not parse, such as "1.4-beta", gives null, so outcome
            // stays Failed and the user sees the failure message.
            var latestVersion = info?.GetLatestVersion();
            if (latestVersion != null)
            {
                // An assembly without a version compares as 0.0, so any parsed server version such
                // as 1.4.2 counts as newer.
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
                outcome = latestVersion > currentVersion ? UpdateCheckOutcome.UpdateAvailable : UpdateCheckOutcome.UpToDate;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "The update check failed.");
        }

        switch (outcome)
        {
            case UpdateCheckOutcome.UpdateAvailable:
                // info is non-null here because UpdateAvailable is only set after info produced a
                // version.
                if (_prompt.ConfirmUpdate(info!.Version))
                {
                    _prompt.OpenUrl(info.DownloadUrl);
                }
                break;
            case UpdateCheckOutcome.UpToDate:
                _prompt.ShowMessage("You are running the latest version of HDD Alert.", "No Update", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            default:
                _prompt.ShowMessage("Could not check for updates. Please try again later.", "Update Check Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Only a failed check returns null; a user who declines the update still gets the
                // info back.
                return null;
        }

        return info;
    }

    /// <summary>
    /// Downloads the build for this machine's architecture to the staging file that
    /// ExternalProcessLauncher moves into place.
    /// </summary>
    /// <returns>True only when the whole file arrived.</returns>
    public async Task<bool> AutoUpdatePortableAsync(VersionInfo info)
    {
        // Falls back to HDDAlert.exe in the base directory when the process path is unknown.
        var stagingPath = ExternalProcessLauncher.GetStagingPath(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "HDDAlert.exe"));
        try
        {
            var filePath = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => info.FilePathWinX64,
                Architecture.Arm64 => info.FilePathWinArm64,
                Architecture.X86 => info.FilePathWinX86,
                _ => null
            };
            // An unknown architecture or a blank per-architecture entry falls back to the general
            // download URL.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                filePath = info.DownloadUrl;
            }

            using var request = VendorApiClient.CreateRequest(HttpMethod.Get, filePath, new EmailSettings().ApiKey);
            // ResponseHeadersRead streams the body into the file instead of buffering it all in
            // memory first.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(true);
            response.EnsureSuccessStatusCode();
            long written;
            await using (var file = File.Create(stagingPath))
            {
                await response.Content.CopyToAsync(file).ConfigureAwait(true);
                written = file.Length;
            }

            var expected = response.Content.Headers.ContentLength;
            // Without a Content-Length any non-empty file is accepted; with one the sizes must
            // match exactly, so 999 of 1000 bytes fails.
            if (written > 0 && (expected == null || expected == written))
            {
                return true;
            }

            Log.Debug("The update download was incomplete: {Written} of {Expected} bytes.", written, expected);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error downloading the portable update.");
        }

        // Reached on every failure, so a partial or empty staging file is removed rather than left
        // for ExternalProcessLauncher to move into place.
        File.Delete(stagingPath);
        return false;
    }
}
