// Stand-in for the vendor's web API (https://api.app-vendor.example/), used by the tests and for trying
// the program on this machine: it serves the API contract on 127.0.0.1 from a local data directory.
// This file is the command line host; the contract itself lives in VendorApiServer.
namespace VendorApi;

/// <summary>
/// Lets a developer run the stand-in by hand, so HDD Alert can be pointed at it without the real vendor.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 3 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Usage: VendorApi <port> <dataDirectory> <apiKey>");
            return 2;
        }

        using var server = new VendorApiServer(port, args[1], args[2]);
        server.Start();
        Console.WriteLine($"Vendor API stand-in listening on http://127.0.0.1:{port}/ (data in {Path.GetFullPath(args[1])}); press Ctrl+C to stop.");

        // Wait on a signal rather than on stdin: under CI stdin is closed and ReadLine would return at once.
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
