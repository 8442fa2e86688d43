/*
 * Points FileStorageHelper's data and legacy folders at two fresh temporary folders for each test,
 * then checks UnifiedSettingsService's round trip through settings.dat, its fallback to defaults,
 * the one-time migration of a legacy settings.xml and the rules that choose between a file's two
 * locations. Both overrides are static, so Dispose clears them before the folders are deleted.
 */
using System.Text;
using HDDAlert.Models;
using HDDAlert.Services;
using Xunit;

namespace HDDAlert.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly TempFolder _data = new();
    private readonly TempFolder _legacy = new();

    public SettingsTests()
    {
        FileStorageHelper.DataDirectoryOverride = _data.Path;
        FileStorageHelper.LegacyDirectoryOverride = _legacy.Path;
    }

    public void Dispose()
    {
        FileStorageHelper.DataDirectoryOverride = null;
        FileStorageHelper.LegacyDirectoryOverride = null;
        _data.Dispose();
        _legacy.Dispose();
    }

    [Fact]
    public void SavedSettingsLoadBackFromSettingsDat()
    {
        var service = new UnifiedSettingsService();
        var settings = new UnifiedSettings
        {
            TimerIntervalMinutes = 25,
            TemperatureThresholds = new TemperatureThresholds { Warning = 50, Critical = 60 },
            EmailSettings = new EmailSettings { UserEmail = "me@example.com" },
            SelectedTheme = "Light",
            StartMinimizedToTray = true
        };

        // Save returns true on success and Load reads the same file back, so every field set above
        // must survive; TemperatureThresholds is compared by value.
        Assert.True(service.Save(settings));
        var loaded = service.Load();

        Assert.True(File.Exists(Path.Combine(_data.Path, "settings.dat")));
        Assert.Equal(25, loaded.TimerIntervalMinutes);
        Assert.Equal(new TemperatureThresholds { Warning = 50, Critical = 60 }, loaded.TemperatureThresholds);
        Assert.Equal("me@example.com", loaded.EmailSettings.UserEmail);
        Assert.Equal("Light", loaded.SelectedTheme);
        Assert.True(loaded.StartMinimizedToTray);
    }

    [Fact]
    public void NothingStoredGivesDefaultsAndWritesThem()
    {
        // With neither folder holding settings, Load returns defaults, such as a ten-minute
        // interval and the Dark theme, and saves them, so settings.dat exists afterwards.
        var loaded = new UnifiedSettingsService().Load();

        Assert.Equal(10, loaded.TimerIntervalMinutes);
        Assert.Equal(new TemperatureThresholds(), loaded.TemperatureThresholds);
        Assert.Equal("Dark", loaded.SelectedTheme);
        Assert.False(loaded.AutoUpdateOnStartup);
        Assert.True(File.Exists(Path.Combine(_data.Path, "settings.dat")));
    }

    [Fact]
    public void UnreadableSettingsDatIsReplacedByDefaults()
    {
        // Text that is not JSON is treated like no settings: defaults are loaded and settings.dat
        // is overwritten with JSON, hence the check for a leading brace.
        File.WriteAllText(Path.Combine(_data.Path, "settings.dat"), "not json");

        var loaded = new UnifiedSettingsService().Load();

        Assert.Equal(10, loaded.TimerIntervalMinutes);
        Assert.StartsWith("{", File.ReadAllText(Path.Combine(_data.Path, "settings.dat")));
    }

    [Fact]
    public void LegacySettingsXmlIsMigratedAndRemoved()
    {
        var legacyPath = Path.Combine(_legacy.Path, "settings.xml");
        // The legacy folder alone holds settings, with values unlike the defaults so that their
        // migration shows.
        File.WriteAllText(legacyPath, """
            <?xml version="1.0" encoding="utf-8"?>
            <LegacyAppSettings>
              <EmailEnabled>false</EmailEnabled>
              <TimerIntervalMinutes>7</TimerIntervalMinutes>
              <TemperatureThresholds><Warning>41</Warning><Critical>47</Critical></TemperatureThresholds>
              <TaskName>OldTask</TaskName>
              <EmailSettings><UserEmail>old@example.com</UserEmail></EmailSettings>
            </LegacyAppSettings>
            """, Encoding.UTF8);

        var loaded = new UnifiedSettingsService().Load();

        Assert.False(loaded.EmailEnabled);
        Assert.Equal(7, loaded.TimerIntervalMinutes);
        Assert.Equal(47, loaded.TemperatureThresholds.Critical);
        Assert.Equal("OldTask", loaded.TaskName);
        Assert.Equal("old@example.com", loaded.EmailSettings.UserEmail);
        // The API key is not taken from the legacy file; it keeps the default of a new
        // EmailSettings.
        Assert.Equal(new EmailSettings().ApiKey, loaded.EmailSettings.ApiKey);
        Assert.False(File.Exists(legacyPath));
        // A second Load, with the XML gone, must find the migrated values in settings.dat.
        Assert.Equal("old@example.com", new UnifiedSettingsService().Load().EmailSettings.UserEmail);
    }

    [Fact]
    public void LegacySettingsXmlIsKeptWhenSettingsDatCannotBeWritten()
    {
        var legacyPath = Path.Combine(_legacy.Path, "settings.xml");
        File.WriteAllText(legacyPath, "<LegacyAppSettings><TimerIntervalMinutes>7</TimerIntervalMinutes></LegacyAppSettings>");
        // A folder in settings.dat's place makes the write fail.
        Directory.CreateDirectory(Path.Combine(_data.Path, "settings.dat"));

        // Load still returns the legacy values, but because the save failed it leaves settings.xml
        // in place so nothing is lost.
        var loaded = new UnifiedSettingsService().Load();

        Assert.Equal(7, loaded.TimerIntervalMinutes);
        Assert.True(File.Exists(legacyPath));
    }

    [Fact]
    public void UnreadableLegacySettingsXmlIsKeptForALaterAttempt()
    {
        var legacyPath = Path.Combine(_legacy.Path, "settings.xml");
        File.WriteAllText(legacyPath, "<broken");

        // Broken XML yields defaults, while the XML is neither deleted nor turned into
        // settings.dat, so migration can be tried again later.
        var loaded = new UnifiedSettingsService().Load();

        Assert.Equal(10, loaded.TimerIntervalMinutes);
        Assert.True(File.Exists(legacyPath));
        Assert.False(File.Exists(Path.Combine(_data.Path, "settings.dat")));
    }

    [Fact]
    public void StorageFoldersFollowLocalAppDataAndLegacyRules()
    {
        // The two candidate locations for the same file name, one in each overridden folder.
        var primary = Path.Combine(_data.Path, "a.dat");
        var legacy = Path.Combine(_legacy.Path, "a.dat");

        // Nothing yet: new files go to the data folder.
        Assert.Equal(primary, FileStorageHelper.ResolveReadPath("a.dat"));
        Assert.Equal(primary, FileStorageHelper.ResolveWritePath("a.dat"));

        // A copy only in the application folder is read there, then moved forward.
        File.WriteAllText(legacy, "old");
        Assert.Equal(legacy, FileStorageHelper.ResolveReadPath("a.dat"));
        // Migration moves the file: the legacy copy is deleted and its content appears in the data
        // folder.
        FileStorageHelper.MigrateLegacyFileToPrimary("a.dat");
        Assert.False(File.Exists(legacy));
        Assert.Equal("old", File.ReadAllText(primary));

        // With both copies, the newer one wins, both for reading and for migration.
        File.WriteAllText(legacy, "newer");
        // Backdating the primary copy by an hour makes the legacy copy the newer one.
        File.SetLastWriteTimeUtc(primary, DateTime.UtcNow.AddHours(-1));
        Assert.Equal(legacy, FileStorageHelper.ResolveReadPath("a.dat"));
        FileStorageHelper.MigrateLegacyFileToPrimary("a.dat");
        Assert.Equal("newer", File.ReadAllText(primary));

        // Now the legacy copy is older, so migration discards it without overwriting the primary
        // copy.
        File.WriteAllText(legacy, "stale");
        File.SetLastWriteTimeUtc(legacy, DateTime.UtcNow.AddHours(-1));
        FileStorageHelper.MigrateLegacyFileToPrimary("a.dat");
        Assert.False(File.Exists(legacy));
        Assert.Equal("newer", File.ReadAllText(primary));
    }
}
