using System.Text.Json.Serialization;

namespace HDDAlert.Models;

/// <summary>
/// Represents the version metadata returned by the remote update endpoint.
/// </summary>
public class VersionInfo
{
    /// <summary>
    /// Gets the application identifier.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; init; }

    /// <summary>
    /// Gets the version string from the server.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// Gets the application name returned by the service.
    /// </summary>
    [JsonPropertyName("applicationName")]
    public string ApplicationName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the fallback download URL.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; init; } = string.Empty;

    /// <summary>
    /// Gets the Windows ARM64 download path.
    /// </summary>
    [JsonPropertyName("filePathWinArm64")]
    public string? FilePathWinArm64 { get; init; }

    /// <summary>
    /// Gets the Windows x86 download path.
    /// </summary>
    [JsonPropertyName("filePathWinX86")]
    public string? FilePathWinX86 { get; init; }

    /// <summary>
    /// Gets the Windows x64 download path.
    /// </summary>
    [JsonPropertyName("filePathWinX64")]
    public string? FilePathWinX64 { get; init; }

    /// <summary>
    /// Gets the Linux download path.
    /// </summary>
    [JsonPropertyName("filePathLinux")]
    public string? FilePathLinux { get; init; }

    /// <summary>
    /// Gets the macOS download path.
    /// </summary>
    [JsonPropertyName("filePathMac")]
    public string? FilePathMac { get; init; }

    /// <summary>
    /// Parses the server's version string, so that callers compare versions and not text.
    /// </summary>
    /// <returns>The version, or null when the server sent none or one that cannot be parsed.</returns>
    public Version? GetLatestVersion()
    {
        return System.Version.TryParse(Version, out var version) ? version : null;
    }
}
