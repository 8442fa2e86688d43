using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Serilog;

namespace HDDAlert;

/// <summary>
/// Keeps one instance per user session: a named mutex held for the process's life, and a named
/// pipe on which a second start asks the first one to show its window.
/// </summary>
public sealed class SingleInstanceGuard
{
    public const string DefaultMutexName = @"Local\HDDAlert.SingleInstance";
    public const string DefaultActivationPipeName = "HDDAlert.Activation";
    private const string ActivationMessage = "activate";
    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
    }

    /// <summary>
    /// Returns null when another instance holds the mutex. That instance is asked over the pipe to
    /// come to the front; when none answers, onAlreadyRunning is called instead.
    /// </summary>
    public static SingleInstanceGuard? TryAcquire(string mutexName, string pipeName, Action onAlreadyRunning)
    {
        var mutex = new Mutex(true, mutexName, out var createdNew);
        if (createdNew)
        {
            return new SingleInstanceGuard(mutex);
        }

        mutex.Dispose();
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            client.Connect(TimeSpan.FromSeconds(2));
            using var writer = new StreamWriter(client);
            writer.WriteLine(ActivationMessage);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            Log.Debug(ex, "The running instance did not answer the activation request.");
            onAlreadyRunning();
        }

        return null;
    }

    /// <summary>
    /// Serves activation requests in the background for the rest of the process's life, one at a
    /// time.
    /// </summary>
    public void StartListening(string pipeName, Action onActivation)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    if (await reader.ReadLineAsync().ConfigureAwait(false) == ActivationMessage)
                    {
                        onActivation();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error serving an activation request.");
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
            }
        });
    }

    /// <summary>
    /// Windows lets a process take the foreground only in some cases; restoring the window first
    /// makes the request one of them.
    /// </summary>
    public void BringCurrentProcessWindowToFront()
    {
        var handle = Process.GetCurrentProcess().MainWindowHandle;
        if (handle != IntPtr.Zero)
        {
            ShowWindow(handle, RestoreWindow);
            SetForegroundWindow(handle);
        }
    }

    private const int RestoreWindow = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr windowHandle, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr windowHandle);
}
