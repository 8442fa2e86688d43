/*
 * Builds a temporary application folder holding the test's smartctl.exe and a disks.json
 * describing what it should report, then reads drives through DiskMonitoringService in portable
 * mode with that folder's HDDAlert.exe as executable path. The constructor resets
 * HddSmartctlService's installation status so one test's smartctl lookup does not carry into the
 * next, and Dispose turns the portable switch back off because AppContext switches are
 * process-wide.
 */
using HDDAlert.Models;
using HDDAlert.Services;
using Xunit;

namespace HDDAlert.Tests;

/// <summary>
/// Runs the smartctl stand-in as a portable build's bundled smartctl.exe, for the drive "/" that
/// this machine reports as its ready fixed drive.
/// </summary>
public sealed class DiskMonitoringTests : IDisposable
{
    /// <summary>
    /// Owned by this test instance and deleted in Dispose; ExePath points into it, although no
    /// HDDAlert.exe is ever written there.
    /// </summary>
    private readonly TempFolder _appFolder = new();

    public DiskMonitoringTests()
    {
        HddSmartctlService.ResetInstallationStatus();
    }

    public void Dispose()
    {
        AppContext.SetSwitch("HDDAlert.PortableBuild", false);
        _appFolder.Dispose();
    }

    private string ExePath => Path.Combine(_appFolder.Path, "HDDAlert.exe");

    /// <summary>
    /// A null disksJson copies nothing, so the folder lacks smartctl.exe; Assert.Single then still
    /// requires exactly one drive reported as "/".
    /// </summary>
    private async Task<DiskInfo> ReadRootDriveAsync(string? disksJson)
    {
        if (disksJson != null)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "smartctl", "smartctl.exe"), Path.Combine(_appFolder.Path, "smartctl.exe"));
            File.WriteAllText(Path.Combine(_appFolder.Path, "disks.json"), disksJson);
        }

        var disks = await new DiskMonitoringService(isPortable: true, ExePath).GetAllDiskInfoAsync();
        return Assert.Single(disks, disk => disk.DriveLetter == "/");
    }

    [Fact]
    public async Task NormalDriveIsReadWithTemperatureAndVerdict()
    {
        var disk = await ReadRootDriveAsync("""{"/": {"name": "/dev/sda", "temperature": 36, "passed": true}}""");

        Assert.Equal("/dev/sda", disk.DeviceId);
        Assert.Equal(36, disk.Temperature);
        Assert.Equal(HddSmartModel.Passed, disk.Status);
        Assert.False(HddSmartModel.IsProblemStatus(disk.Status));
    }

    [Fact]
    public async Task FailingDriveIsStillReadAndIsAProblem()
    {
        // passed false marks a SMART failure; the temperature is still read, and the interpreted
        // text equals what HddSmartModel gives for Failed.
        var disk = await ReadRootDriveAsync("""{"/": {"name": "/dev/sdb", "temperature": 61, "passed": false}}""");

        Assert.Equal("/dev/sdb", disk.DeviceId);
        Assert.Equal(61, disk.Temperature);
        Assert.True(HddSmartModel.IsProblemStatus(disk.Status));
        Assert.Equal(new HddSmartModel { Status = HddSmartModel.Failed }.InterpretSmartStatus(), disk.InterpretedStatus);
    }

    [Fact]
    public async Task DriveWithoutTemperatureOrVerdictKeepsItsDevice()
    {
        // Missing temperature and passed fields give null and Unknown while the device name is
        // kept.
        var disk = await ReadRootDriveAsync("""{"/": {"name": "/dev/nvme0"}}""");

        Assert.Equal("/dev/nvme0", disk.DeviceId);
        Assert.Null(disk.Temperature);
        Assert.Equal(HddSmartModel.Unknown, disk.Status);
    }

    [Fact]
    public async Task UnreadableDriveHasNoDeviceId()
    {
        // The JSON only describes C:, so "/" gets no device, temperature or verdict.
        var disk = await ReadRootDriveAsync("""{"C:": {"name": "/dev/sda", "temperature": 36, "passed": true}}""");

        Assert.Equal(string.Empty, disk.DeviceId);
        Assert.Null(disk.Temperature);
        Assert.Equal(HddSmartModel.Unknown, disk.Status);
    }

    [Fact]
    public async Task MissingSmartctlLeavesEveryDriveWithoutDeviceId()
    {
        // The first read runs with no smartctl.exe copied and still finds "/"; the second read
        // checks that every drive lacks a device.
        await ReadRootDriveAsync(disksJson: null);

        var disks = await new DiskMonitoringService(isPortable: true, ExePath).GetAllDiskInfoAsync();

        Assert.NotEmpty(disks);
        Assert.All(disks, disk => Assert.Equal(string.Empty, disk.DeviceId));
    }

    [Theory]
    [InlineData(HddSmartModel.Passed, false, "good health")]
    [InlineData(HddSmartModel.Failed, true, "failing")]
    [InlineData("failed", true, "failing")]
    [InlineData(HddSmartModel.Unknown, false, "could not be read")]
    public void SmartStatusIsJudgedAndExplained(string status, bool isProblem, string explanation)
    {
        Assert.Equal(isProblem, HddSmartModel.IsProblemStatus(status));
        Assert.Contains(explanation, new HddSmartModel { Status = status }.InterpretSmartStatus());
    }

    [Fact]
    public void PortableBuildNeedsItsBundledSmartctl()
    {
        var settings = new UnifiedSettings();
        // With the switch off the missing smartctl.exe is not checked, so this call must not
        // throw.
        AppContext.SetSwitch("HDDAlert.PortableBuild", false);
        PortableRuntimeGuard.ValidateRequirements(settings, ExePath);

        AppContext.SetSwitch("HDDAlert.PortableBuild", true);
        Assert.True(PortableRuntimeGuard.IsPortableBuild());
        var error = Assert.Throws<FileNotFoundException>(() => PortableRuntimeGuard.ValidateRequirements(settings, ExePath));
        Assert.Contains(Path.Combine(_appFolder.Path, "smartctl.exe"), error.Message);

        // An empty file is enough, because only its presence is checked.
        File.WriteAllText(Path.Combine(_appFolder.Path, "smartctl.exe"), string.Empty);
        PortableRuntimeGuard.ValidateRequirements(settings, ExePath);
    }
}
