/*
 * Persists the application's settings as one JSON document in settings.dat, written through
 * FileStorageHelper. On Windows the data is encrypted with DPAPI for the current user. Load first
 * pulls settings.dat forward from the legacy directory, then falls back to converting the older
 * settings.xml. Legacy files are deleted only after the converted settings have been saved. The
 * donation helpers change fields on the caller's settings object and save the whole object again.
 */
using HDDAlert.Models;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Serialization;
using Serilog;

namespace HDDAlert.Services;

public class UnifiedSettingsService
{
    /// <summary>
    /// Shared by Save and DecryptAndDeserialize so both directions use the same serializer options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const string SettingsFileName = "settings.dat";

    /// <summary>
    /// Loads settings from the local application data settings.dat file.
    /// Falls back to legacy settings.xml/license_cache.json migration when needed.
    /// </summary>
    public UnifiedSettings Load()
    {
        try
        {
            // Runs before the read so a settings.dat in the application directory is moved into
            // the data directory, or reconciled with the copy there, before TryRead picks a path.
            FileStorageHelper.MigrateLegacyFileToPrimary(SettingsFileName);

            var encryptedData = FileStorageHelper.TryRead(SettingsFileName);
            if (encryptedData != null)
            {
                // A null result covers both a DPAPI failure, such as a file protected by another
                // user, and invalid JSON. Either case falls through to the legacy files rather
                // than failing.
                var unifiedSettings = DecryptAndDeserialize(encryptedData);
                if (unifiedSettings != null)
                {
                    unifiedSettings.Normalize();
                    return unifiedSettings;
                }

                Log.Debug("settings.dat was corrupted or unreadable; trying legacy files.");
            }

            // Captured before migration, because the branch at the end must know whether legacy
            // data was present even when TryMigrateFromLegacyFiles returns null.
            var legacyFilesExist = File.Exists(FileStorageHelper.ResolveReadPath("settings.xml"))
                || File.Exists(FileStorageHelper.ResolveReadPath("license_cache.json"));

            var migratedSettings = TryMigrateFromLegacyFiles();
            if (migratedSettings != null)
            {
                migratedSettings.Normalize();
                // The legacy files are deleted only once settings.dat has been written.
                if (Save(migratedSettings))
                {
                    DeleteLegacyFiles();
                }
                return migratedSettings;
            }

            if (legacyFilesExist)
            {
                // Legacy data existed but could not be migrated. Keep the legacy
                // files in place so migration can be retried, and return defaults
                // without overwriting them.
                Log.Debug("Legacy settings files are present but could not be migrated; keeping them for a later attempt.");
                return new UnifiedSettings();
            }

            // No settings anywhere: create unified settings.dat with defaults.
            var defaultSettings = new UnifiedSettings();
            // The defaults are returned whether or not this write succeeds; if nothing was
            // written, the next Load takes this same path.
            Save(defaultSettings);
            return defaultSettings;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error loading unified settings.");
            // Any unexpected error also yields defaults with nothing saved, so existing files stay
            // untouched for the next attempt.
            return new UnifiedSettings();
        }
    }

    /// <summary>
    /// Saves settings to the local settings.dat file.
    /// </summary>
    public bool Save(UnifiedSettings settings)
    {
        try
        {
            if (settings == null)
            {
                Log.Debug("Unified settings were not saved because the settings instance was null.");
                return false;
            }

            // The whole object is serialized, so every public property of UnifiedSettings,
            // including EmailSettings, ends up in the file.
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            var plainData = Encoding.UTF8.GetBytes(json);

            byte[] dataToWrite;
            if (OperatingSystem.IsWindows())
            {
                // No extra entropy is passed, so any process running as the same Windows user can
                // decrypt the file, while another user cannot.
                dataToWrite = ProtectedData.Protect(plainData, null, DataProtectionScope.CurrentUser);
            }
            else
            {
                // ProtectedData is Windows-only; write plaintext elsewhere.
                Log.Debug("ProtectedData is not available on this platform; saving settings unencrypted.");
                dataToWrite = plainData;
            }

            // TryWrite writes a .tmp file and moves it over the target, so a failed write leaves
            // the previous settings.dat in place and returns false.
            return FileStorageHelper.TryWrite(SettingsFileName, dataToWrite);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving unified settings.");
            return false;
        }
    }

    public void SaveDonationEmail(UnifiedSettings settings, string? email)
    {
        try
        {
            // The comparison ignores case, so a change only in capitalization keeps the donation
            // state. Any other change, including to or from null, clears HasDonated and the
            // last-check time.
            if (!string.Equals(settings.DonationEmail, email, StringComparison.OrdinalIgnoreCase))
            {
                settings.HasDonated = false;
                settings.DonationLastCheckedUtc = null;
            }

            settings.DonationEmail = email;
            Save(settings);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving the donation email.");
        }
    }

    /// <summary>
    /// Both values are overwritten as given; passing null clears the last-check time.
    /// </summary>
    public void SaveDonationState(UnifiedSettings settings, bool hasDonated, DateTime? lastCheckedAtUtc)
    {
        try
        {
            settings.HasDonated = hasDonated;
            settings.DonationLastCheckedUtc = lastCheckedAtUtc;
            Save(settings);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error saving the donation state.");
        }
    }

    /// <summary>
    /// Decrypts and deserializes the settings from encrypted data.
    /// </summary>
    private static UnifiedSettings? DecryptAndDeserialize(byte[] encryptedData)
    {
        try
        {
            // Mirrors Save: on Windows the bytes must be DPAPI-protected, so a plaintext
            // settings.dat fails here and Load treats it as unreadable.
            var decryptedData = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser)
                : encryptedData;
            var json = Encoding.UTF8.GetString(decryptedData);
            return JsonSerializer.Deserialize<UnifiedSettings>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error decrypting or deserializing settings.");
            return null;
        }
    }

    /// <summary>
    /// Attempts to migrate from legacy settings.xml and license_cache.json files.
    /// </summary>
    private static UnifiedSettings? TryMigrateFromLegacyFiles()
    {
        var settingsXmlPath = FileStorageHelper.ResolveReadPath("settings.xml");
        var donationCachePath = FileStorageHelper.ResolveReadPath("license_cache.json");

        var settingsXmlExists = File.Exists(settingsXmlPath);
        var donationCacheExists = File.Exists(donationCachePath);

        // Null means there is nothing to migrate. When only license_cache.json exists, migration
        // still goes ahead and produces default settings.
        if (!settingsXmlExists && !donationCacheExists)
        {
            return null;
        }

        var migratedSettings = new UnifiedSettings();

        // A settings.xml that cannot be read aborts the whole migration, so Load keeps both legacy
        // files and returns unsaved defaults.
        if (settingsXmlExists && !MigrateLegacySettings(settingsXmlPath, migratedSettings))
        {
            Log.Debug("Legacy settings.xml could not be migrated; leaving it in place.");
            return null;
        }

        return migratedSettings;
    }

    private static bool MigrateLegacySettings(string settingsXmlPath, UnifiedSettings settings)
    {
        try
        {
            var serializer = new XmlSerializer(typeof(LegacyAppSettings));
            using var fileStream = new FileStream(settingsXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // DTD processing is prohibited and no resolver is set, so the reader fails on a
            // DOCTYPE instead of fetching or expanding external content.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                ValidationType = ValidationType.None
            };
            using var reader = XmlReader.Create(fileStream, readerSettings);
            // When deserialization throws or yields no LegacyAppSettings, the method returns false
            // and Load abandons the migration.
            if (serializer.Deserialize(reader) is LegacyAppSettings legacySettings)
            {
                settings.EmailEnabled = legacySettings.EmailEnabled;
                settings.TimerIntervalMinutes = legacySettings.TimerIntervalMinutes;
                settings.TemperatureThresholds = legacySettings.TemperatureThresholds;
                settings.IconPaths = legacySettings.IconPaths;
                settings.TaskName = legacySettings.TaskName;
                settings.TestingModeTimeoutSeconds = legacySettings.TestingModeTimeoutSeconds;
                // A null EmailSettings on the legacy object keeps the UnifiedSettings default
                // instead of storing null.
                if (legacySettings.EmailSettings != null)
                {
                    settings.EmailSettings = legacySettings.EmailSettings;
                }

                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error migrating legacy settings.xml.");
        }

        return false;
    }

    private static void DeleteLegacyFiles()
    {
        try
        {
            // Delete every copy (legacy base directory and any LocalAppData
            // copy) so a deleted file cannot be resurrected by the next
            // ResolveReadPath comparison.
            FileStorageHelper.DeleteFileCopies("settings.xml");
            FileStorageHelper.DeleteFileCopies("license_cache.json");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error deleting legacy settings files.");
        }
    }
}
