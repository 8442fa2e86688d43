using System.IO;

namespace HDDAlert.Services;

/// <summary>
/// Keeps writable application data out of the application directory where possible.
/// Settings, logs and new writes prefer LocalApplicationData
/// (%LOCALAPPDATA%\HDDAlert); files from an older base-directory build are
/// migrated forward.
/// </summary>
internal static class FileStorageHelper
{
    private const string ApplicationFolderName = "HDDAlert";

    /// <summary>
    /// Explicit directory override. Null means the default
    /// LocalApplicationData\HDDAlert folder.
    /// </summary>
    internal static string? DataDirectoryOverride { get; set; }

    /// <summary>
    /// Explicit legacy directory override. Null means the application base directory.
    /// </summary>
    internal static string? LegacyDirectoryOverride { get; set; }

    /// <summary>
    /// Recomputed on every access, so setting DataDirectoryOverride takes effect immediately.
    /// </summary>
    private static string DataDirectory =>
        DataDirectoryOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationFolderName);

    private static string LegacyDirectory => LegacyDirectoryOverride ?? AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Determines the best path to read from, checking both LocalAppData and the application directory.
    /// When both copies exist the most recently written one wins; otherwise whichever exists is used,
    /// defaulting to LocalAppData.
    /// </summary>
    internal static string ResolveReadPath(string fileName)
    {
        try
        {
            var primaryPath = Path.Combine(DataDirectory, fileName);
            var legacyPath = Path.Combine(LegacyDirectory, fileName);

            var primaryExists = File.Exists(primaryPath);
            var legacyExists = File.Exists(legacyPath);

            // Both snapshots exist (a downgrade wrote a newer legacy copy, or a
            // previous migration was interrupted): read whichever was written last.
            if (primaryExists && legacyExists)
            {
                var primaryWriteTime = File.GetLastWriteTimeUtc(primaryPath);
                var legacyWriteTime = File.GetLastWriteTimeUtc(legacyPath);
                // Ties go to the LocalAppData copy. With equal write times, the primary path is
                // returned.
                return primaryWriteTime >= legacyWriteTime ? primaryPath : legacyPath;
            }

            if (primaryExists)
            {
                return primaryPath;
            }

            if (legacyExists)
            {
                return legacyPath;
            }

            // No file exists yet; return LocalAppData path as the default for new files.
            return primaryPath;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error resolving the read path for {FileName}.", fileName);
            // On error the LocalAppData path is returned, even if only the legacy copy exists.
            return Path.Combine(DataDirectory, fileName);
        }
    }

    /// <summary>
    /// Moves a legacy file from the application directory to LocalAppData if not already migrated.
    /// </summary>
    internal static void MigrateLegacyFileToPrimary(string fileName)
    {
        try
        {
            var primaryPath = Path.Combine(DataDirectory, fileName);
            var legacyPath = Path.Combine(LegacyDirectory, fileName);

            // When overrides make both paths the same file, it is left alone. Otherwise the tie
            // branch below would delete the only copy.
            if (!File.Exists(legacyPath) || string.Equals(primaryPath, legacyPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The target folder must exist before File.Move. CreateDirectory does nothing if it
            // already exists.
            Directory.CreateDirectory(DataDirectory);

            if (!File.Exists(primaryPath))
            {
                File.Move(legacyPath, primaryPath);
                Serilog.Log.Information("Migrated {FileName} to {Path}.", fileName, primaryPath);
                return;
            }

            // Both copies exist (e.g. an old build wrote a newer legacy copy on
            // downgrade): keep the newer copy and remove the stale one.
            if (File.GetLastWriteTimeUtc(legacyPath) > File.GetLastWriteTimeUtc(primaryPath))
            {
                File.Move(legacyPath, primaryPath, true);
                Serilog.Log.Information("Replaced {FileName} with the newer legacy copy at {Path}.", fileName, primaryPath);
            }
            else
            {
                File.Delete(legacyPath);
                Serilog.Log.Debug("Removed the older legacy copy of {FileName} at {Path}.", fileName, legacyPath);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error migrating {FileName} to LocalApplicationData.", fileName);
        }
    }

    /// <summary>
    /// Deletes every known copy of a file: the LocalAppData snapshot and the
    /// legacy application-directory file.
    /// </summary>
    internal static void DeleteFileCopies(string fileName)
    {
        // Each path has its own try block, so a failure on one path still lets the other be
        // deleted.
        foreach (var path in new[] { Path.Combine(DataDirectory, fileName), Path.Combine(LegacyDirectory, fileName) })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error deleting file {FilePath}.", path);
            }
        }
    }

    /// <summary>
    /// Determines the log directory path and creates it if it doesn't exist.
    /// Prefers LocalAppData; falls back to the application directory if LocalAppData is not accessible.
    /// </summary>
    internal static string ResolveLogDirectory()
    {
        try
        {
            var preferred = Path.Combine(DataDirectory, "logs");
            Directory.CreateDirectory(preferred);
            // Logs migrate only when the LocalAppData folder could be created. On the fallback
            // path, logs stay where they are.
            MigrateLegacyLogs(preferred);
            return preferred;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Could not create the log directory in LocalApplicationData; using the application directory.");
            var fallback = Path.Combine(LegacyDirectory, "logs");
            // Not wrapped: if the fallback folder cannot be created either, the exception reaches
            // the caller.
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    /// <summary>
    /// Moves log files from the previous application-directory location to LocalAppData.
    /// </summary>
    private static void MigrateLegacyLogs(string logDirectory)
    {
        try
        {
            var legacyLogDirectory = Path.Combine(LegacyDirectory, "logs");
            // Same-folder guard as in MigrateLegacyFileToPrimary, so an override pointing both
            // locations at one folder does not delete logs.
            if (string.Equals(logDirectory, legacyLogDirectory, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(legacyLogDirectory))
            {
                return;
            }

            // Top-level files only. Subfolders are not moved, and their presence keeps the legacy
            // folder from being deleted.
            foreach (var logFilePath in Directory.EnumerateFiles(legacyLogDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var destination = Path.Combine(logDirectory, Path.GetFileName(logFilePath));
                    if (!File.Exists(destination))
                    {
                        File.Move(logFilePath, destination);
                        continue;
                    }

                    // Both copies exist (e.g. an old build wrote a newer legacy log on
                    // downgrade): keep the newer copy and remove the stale one.
                    if (File.GetLastWriteTimeUtc(logFilePath) > File.GetLastWriteTimeUtc(destination))
                    {
                        File.Move(logFilePath, destination, true);
                    }
                    else
                    {
                        File.Delete(logFilePath);
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "Could not migrate legacy log file {LogFile}.", logFilePath);
                }
            }

            // Remove an emptied legacy folder so logs are not split across two
            // locations; leave it in place if anything could not be moved.
            try
            {
                // Non-recursive delete, attempted only when the folder is empty, so nothing left
                // behind is lost.
                if (!Directory.EnumerateFileSystemEntries(legacyLogDirectory).Any())
                {
                    Directory.Delete(legacyLogDirectory);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Could not remove the legacy log directory {LogDirectory}.", legacyLogDirectory);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Could not migrate legacy logs to LocalApplicationData.");
        }
    }

    /// <summary>
    /// Determines the best path to write to. Prefers LocalApplicationData;
    /// falls back to the application directory if LocalAppData is not writable.
    /// </summary>
    internal static string ResolveWritePath(string fileName)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);

            // CreateDirectory succeeds on an existing folder the user cannot write to, so an
            // explicit probe file is needed.
            if (CanWriteToDirectory(DataDirectory))
            {
                return Path.Combine(DataDirectory, fileName);
            }

            Serilog.Log.Debug("The LocalApplicationData directory {DirectoryPath} is not writable; using the application directory.", DataDirectory);
            // Writes then land in the application directory. ResolveReadPath finds this copy by
            // its write time.
            return Path.Combine(LegacyDirectory, fileName);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error resolving the write path for {FileName}.", fileName);
            return Path.Combine(LegacyDirectory, fileName);
        }
    }

    internal static bool TryWrite(string fileName, byte[] data)
    {
        // Data is written to a .tmp file beside the target and then moved over it. A crash
        // mid-write leaves the previous file intact. For example, settings.dat is staged as
        // settings.dat.tmp.
        var path = ResolveWritePath(fileName);
        var tempPath = path + ".tmp";

        try
        {
            File.WriteAllBytes(tempPath, data);
            File.Move(tempPath, path, true);
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error writing file {FileName}.", fileName);

            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception cleanupEx)
            {
                Serilog.Log.Debug(cleanupEx, "Failed to clean up the temporary file {TempPath}.", tempPath);
            }

            return false;
        }
    }

    /// <summary>
    /// Tries to read a file using the best available path (LocalAppData first, then application directory).
    /// </summary>
    internal static byte[]? TryRead(string fileName)
    {
        var path = ResolveReadPath(fileName);

        try
        {
            // ReadWrite sharing lets the read proceed while another handle has the file open for
            // writing.
            using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var memory = new MemoryStream();
            fileStream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error reading file {FileName}.", fileName);
            return null;
        }
    }

    /// <summary>
    /// Returns false for a missing folder instead of creating it.
    /// </summary>
    private static bool CanWriteToDirectory(string directoryPath)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return false;
            }

            // A unique name per probe keeps concurrent checks from colliding. The finally block
            // removes the probe whether or not the write succeeded.
            var testFile = Path.Combine(directoryPath, $".write_test_{Guid.NewGuid():N}");
            try
            {
                File.WriteAllBytes(testFile, ReadOnlySpan<byte>.Empty);
                return true;
            }
            finally
            {
                try
                {
                    if (File.Exists(testFile))
                    {
                        File.Delete(testFile);
                    }
                }
                catch (Exception cleanupEx)
                {
                    Serilog.Log.Debug(cleanupEx, "Failed to clean up the write test file {TestFile}.", testFile);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Directory {DirectoryPath} is not writable.", directoryPath);
            return false;
        }
    }
}
