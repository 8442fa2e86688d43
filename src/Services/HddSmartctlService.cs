using System.Diagnostics;
using System.IO;
using System.Text.Json;
using HDDAlert.Models;
using Serilog;

namespace HDDAlert.Services;

/// <summary>
/// Reads one drive's temperature, device and SMART verdict from smartctl's JSON output.
/// </summary>
public class HddSmartctlService
{
    /// <summary>
    /// Whether smartctl is there is asked once, not on every drive and tick, until
    /// ResetInstallationStatus forgets the answer.
    /// </summary>
    private static bool? _isInstalled;
    private readonly string _smartctlPath;

    public HddSmartctlService(string smartctlPath)
    {
        _smartctlPath = smartctlPath;
    }

    public static void ResetInstallationStatus()
    {
        _isInstalled = null;
    }

    private bool IsInstalled()
    {
        if (_isInstalled == null)
        {
            _isInstalled = File.Exists(_smartctlPath);
            if (_isInstalled == false)
            {
                Log.Warning("smartctl was not found at {SmartctlPath}; no drive can be read.", _smartctlPath);
            }
        }

        return _isInstalled.Value;
    }

    /// <summary>
    /// Returns null when smartctl is missing or cannot open the drive.
    /// </summary>
    public async Task<(TemperatureProbeInfo Probe, string SmartStatus)?> ReadDriveAsync(string drive)
    {
        if (!IsInstalled())
        {
            return null;
        }

        try
        {
            var startInfo = new ProcessStartInfo(_smartctlPath)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var argument in new[] { "-j", "-i", "-H", "-A", drive })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo)!;
            var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);

            // smartctl's exit status is a bit mask. Bits 0 and 1 mean the command line or the
            // device could not be used; the higher bits report disk problems alongside valid
            // output, such as 8 for a failing SMART verdict.
            if ((process.ExitCode & 3) != 0)
            {
                Log.Debug("smartctl could not read {Drive} (exit status {ExitCode}).", drive, process.ExitCode);
                return null;
            }

            using var json = JsonDocument.Parse(output);
            var root = json.RootElement;
            var deviceId = root.TryGetProperty("device", out var device) && device.TryGetProperty("name", out var name)
                ? name.GetString()?.Trim() ?? string.Empty
                : string.Empty;
            int? temperature = root.TryGetProperty("temperature", out var temperatureElement)
                && temperatureElement.TryGetProperty("current", out var current)
                ? current.GetInt32()
                : null;
            var smartStatus = root.TryGetProperty("smart_status", out var smartStatusElement)
                && smartStatusElement.TryGetProperty("passed", out var passed)
                ? passed.GetBoolean() ? HddSmartModel.Passed : HddSmartModel.Failed
                : HddSmartModel.Unknown;

            return (new TemperatureProbeInfo { DeviceId = deviceId, Temperature = temperature }, smartStatus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error reading drive {Drive} through smartctl.", drive);
            return null;
        }
    }
}
