// Stand-in for the vendor's web API (https://api.app-vendor.example/), used by the tests and for trying
// the program on this machine: it serves the API contract on 127.0.0.1 from a local data directory,
// writes sent mail to an outbox folder and knows only the donations a test registers.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace VendorApi;

/// <summary>
/// Answers the way the vendor's API does, so HDD Alert can be tested end to end without the internet.
/// </summary>
public sealed class VendorApiServer : IDisposable
{
    // Relaxed escaping keeps non-ASCII mail text readable when a person opens an outbox file.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly HttpListener _listener = new();
    private readonly string _dataDirectory;
    private readonly string _apiKey;
    private readonly ConcurrentDictionary<string, bool> _donors = new(StringComparer.OrdinalIgnoreCase);

    public VendorApiServer(int port, string dataDirectory, string apiKey)
    {
        _dataDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDirectory));
        _apiKey = apiKey;
        OutboxDirectory = Path.Combine(_dataDirectory, "outbox");
        Directory.CreateDirectory(OutboxDirectory);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Where sent mail lands, so a test can read what the program would have mailed.
    /// </summary>
    public string OutboxDirectory { get; }

    /// <summary>
    /// Begins serving in the background, so the caller (a test or Program) keeps its own thread.
    /// </summary>
    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>
    /// Only a test decides who has donated, so each test controls the answer it checks.
    /// </summary>
    public void RegisterDonation(string email) => _donors[email] = true;

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return; // Dispose closed the listener; nobody is waiting for an error.
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    /// <summary>
    /// Runs one request on its own task, so a slow or failing client never holds up the others.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            await RouteAsync(context.Request, response);
        }
        catch (Exception)
        {
            try { response.StatusCode = 500; } catch (InvalidOperationException) { } // headers already sent
        }
        finally
        {
            try { response.Close(); } catch (Exception) { } // client may have gone away
        }
    }

    private async Task RouteAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.Headers["X-Api-Key"] != _apiKey)
        {
            response.StatusCode = 401;
            return;
        }

        var path = request.Url!.AbsolutePath;
        switch (request.HttpMethod, path)
        {
            case ("POST", "/email/send"):
                await SendEmailAsync(request, response);
                break;
            case ("GET", "/donations/verify"):
                var email = request.QueryString["email"];
                if (string.IsNullOrEmpty(email))
                    response.StatusCode = 400;
                else
                    await WriteJsonAsync(response, new { donated = _donors.ContainsKey(email) });
                break;
            case ("GET", "/updates/hdd-alert"):
                await ServeFileAsync(response, Path.Combine(_dataDirectory, "version.json"), "application/json");
                break;
            case ("GET", _):
                await ServeFileAsync(response, Path.Combine(_dataDirectory, Uri.UnescapeDataString(path).TrimStart('/')), "application/octet-stream");
                break;
            default:
                response.StatusCode = 404;
                break;
        }
    }

    private async Task SendEmailAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        Mail? mail;
        try
        {
            mail = await JsonSerializer.DeserializeAsync<Mail>(request.InputStream, Json);
        }
        catch (JsonException)
        {
            mail = null;
        }
        if (string.IsNullOrWhiteSpace(mail?.To))
        {
            response.StatusCode = 400;
            return;
        }

        var file = Path.Combine(OutboxDirectory, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(mail, Json));
        await WriteJsonAsync(response, new { sent = true });
    }

    /// <summary>
    /// Serves a file from the data directory only; a path that climbs out of it is treated as missing.
    /// </summary>
    private async Task ServeFileAsync(HttpListenerResponse response, string path, string contentType)
    {
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(_dataDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(fullPath))
        {
            response.StatusCode = 404;
            return;
        }

        await using var file = File.OpenRead(fullPath);
        response.ContentType = contentType;
        response.ContentLength64 = file.Length;
        await file.CopyToAsync(response.OutputStream);
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// The mail as the program posts it and as the outbox keeps it, so tests read back the same shape.
    /// </summary>
    private sealed record Mail(string? To, string? Subject, string? Body);
}
