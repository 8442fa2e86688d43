using System.Net.Http;

namespace HDDAlert.Services;

/// <summary>
/// The one place that names the vendor's API. Clients that are handed an HttpClient aimed
/// elsewhere (a test's stand-in on 127.0.0.1) send the same relative requests there.
/// </summary>
internal static class VendorApiClient
{
    private static readonly Uri BaseAddress = new("https://api.app-vendor.example/");

    internal static HttpClient CreateHttpClient()
    {
        return new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// The API refuses any request without its key, so every request is built here.
    /// </summary>
    internal static HttpRequestMessage CreateRequest(HttpMethod method, string path, string apiKey)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Api-Key", apiKey);
        return request;
    }
}
