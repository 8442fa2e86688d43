using System.Diagnostics;

namespace HDDAlert.Services;

/// <summary>
/// The running executable cannot overwrite itself, so an elevated helper replaces it once this
/// process has ended.
/// </summary>
public static class ExternalProcessLauncher
{
    /// <summary>
    /// Where a downloaded update waits beside the executable until the helper moves it in.
    /// </summary>
    public static string GetStagingPath(string executablePath)
    {
        return executablePath + ".update";
    }

    /// <summary>
    /// The helper keeps the old executable as a backup named with the version it replaces
    /// (HDDAlert.exe becomes HDDAlert.exe.1.0.0.0.bak), then starts the new one.
    /// </summary>
    public static void StartElevatedUpdateReplace(string executablePath, string version)
    {
        static string Quote(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

        var script = string.Join("; ",
            $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue",
            $"Move-Item -Force -LiteralPath {Quote(executablePath)} -Destination {Quote(executablePath + "." + version + ".bak")}",
            $"Move-Item -Force -LiteralPath {Quote(GetStagingPath(executablePath))} -Destination {Quote(executablePath)}",
            $"Start-Process -FilePath {Quote(executablePath)}");

        // The runas verb needs the shell, which asks the user to allow the elevation.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + script + "\"",
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }
}
