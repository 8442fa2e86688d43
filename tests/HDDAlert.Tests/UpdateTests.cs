/*
 * Checks that GetLatestVersion parses a plain dotted version and returns null, without throwing,
 * for an empty or suffixed string.
 */
using HDDAlert.Models;
using Xunit;

namespace HDDAlert.Tests;

public sealed class UpdateTests
{
    [Theory]
    [InlineData("1.4.2", "1.4.2")]
    [InlineData("", null)]
    [InlineData("1.4-beta", null)]
    public void LatestVersionIsParsedOrNull(string serverVersion, string? expected)
    {
        var version = new VersionInfo { Version = serverVersion }.GetLatestVersion();

        Assert.Equal(expected == null ? null : Version.Parse(expected), version);
    }
}
