using System.IO;
using HDDAlert.Models;

namespace HDDAlert.Services;

/// <summary>
/// A portable build carries its own smartctl.exe beside the executable instead of relying on an
/// installed smartmontools. It is marked by the build (PortableBuild=true), not guessed from where
/// it runs.
/// </summary>
public static class PortableRuntimeGuard
{
    private const string PortableBuildSwitch = "HDDAlert.PortableBuild";

    public static bool IsPortableBuild()
    {
        return AppContext.TryGetSwitch(PortableBuildSwitch, out var isPortable) && isPortable;
    }

    public static string GetBundledSmartctlPath(string exePath)
    {
        return Path.Combine(Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory, "smartctl.exe");
    }

    /// <summary>
    /// Runs before any service is built, so a portable build without its smartctl.exe stops with a
    /// message that names the missing file instead of finding no disks three times.
    /// </summary>
    public static void ValidateRequirements(UnifiedSettings settings, string? exePath = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!IsPortableBuild())
        {
            return;
        }

        var smartctlPath = GetBundledSmartctlPath(exePath ?? Environment.ProcessPath ?? AppContext.BaseDirectory);
        if (!File.Exists(smartctlPath))
        {
            throw new FileNotFoundException("This portable build needs smartctl.exe beside it, and it is missing: " + smartctlPath, smartctlPath);
        }
    }
}
