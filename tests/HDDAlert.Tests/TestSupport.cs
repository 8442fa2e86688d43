using System.Net;
using System.Net.Sockets;
using VendorApi;
using Xunit;

// The program keeps process-wide state (Serilog's logger, the storage folders, the smartctl
// answer), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HDDAlert.Tests;

/// <summary>
/// A temporary folder that is removed after the test.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("hddalert-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>
/// The vendor API stand-in on a free port of 127.0.0.1, with a client aimed at it.
/// </summary>
public sealed class VendorApiHost : IDisposable
{
    public const string ApiKey = "hdd-alert-desktop";
    private readonly TempFolder _data = new();

    public VendorApiHost()
    {
        Port = FreePort();
        Server = new VendorApiServer(Port, _data.Path, ApiKey);
        Server.Start();
        Client = ClientFor(Port);
    }

    public int Port { get; }

    public VendorApiServer Server { get; }

    public HttpClient Client { get; }

    public string DataPath => _data.Path;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static HttpClient ClientFor(int port) => new() { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

    public string[] OutboxMails() => Directory.GetFiles(Server.OutboxDirectory).Select(File.ReadAllText).ToArray();

    public void Dispose()
    {
        Client.Dispose();
        Server.Dispose();
        _data.Dispose();
    }
}
