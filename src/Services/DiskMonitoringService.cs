using System.IO;
using HDDAlert.Models;

namespace HDDAlert.Services;

/// <summary>
/// Lists every ready fixed drive with what smartctl reports for it. A drive that cannot be read
/// keeps an empty DeviceId, which MainWindow counts as no usable disk.
/// </summary>
public class DiskMonitoringService
{
    private readonly HddSmartctlService _smartctlService;

    /// <summary>
    /// A portable build uses the smartctl.exe beside exePath; an installed one uses smartmontools'
    /// own install folder.
    /// </summary>
    public DiskMonitoringService(bool isPortable, string exePath)
    {
        var smartctlPath = isPortable
            ? PortableRuntimeGuard.GetBundledSmartctlPath(exePath)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "smartmontools", "bin", "smartctl.exe");
        _smartctlService = new HddSmartctlService(smartctlPath);
    }

    public async Task<IReadOnlyList<DiskInfo>> GetAllDiskInfoAsync()
    {
        var disks = new List<DiskInfo>();
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady))
        {
            // "C:\" becomes "C:", the form smartctl takes and the grid shows.
            var driveLetter = drive.Name.TrimEnd('\\');
            var reading = await _smartctlService.ReadDriveAsync(driveLetter).ConfigureAwait(false);
            var status = reading?.SmartStatus ?? HddSmartModel.Unknown;
            disks.Add(new DiskInfo
            {
                DriveLetter = driveLetter,
                DeviceId = reading?.Probe.DeviceId ?? string.Empty,
                Temperature = reading?.Probe.Temperature,
                Status = status,
                InterpretedStatus = new HddSmartModel { Status = status }.InterpretSmartStatus()
            });
        }

        return disks;
    }
}
