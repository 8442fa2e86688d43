/*
 * Turns a captured Serilog event into a BugReport. Create calls CreateCore, which reads the
 * environment once and writes three text sections in a fixed order: environment, error and
 * exception. The exception section walks the inner-exception chain. If building the report throws,
 * the failure goes to Serilog's SelfLog and CreateFallback builds a report of the same shape about
 * that failure, using the current time instead of the event's.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using HDDAlert.Models;
using Serilog.Debugging;
using Serilog.Events;

namespace HDDAlert.Logging;

/// <summary>
/// Builds structured bug reports from captured log events.
/// </summary>
public static class BugReportFactory
{
    /// <summary>
    /// Creates a bug report from a log event captured by the application logging pipeline.
    /// </summary>
    /// <param name="logEvent">The captured log event.</param>
    /// <param name="userInfo">The optional user-provided contact information.</param>
    /// <returns>A populated bug report instance.</returns>
    public static BugReport Create(LogEvent logEvent, string? userInfo)
    {
        // This check is outside the try block, so a null event throws to the caller instead of
        // producing a fallback report.
        ArgumentNullException.ThrowIfNull(logEvent);

        try
        {
            return CreateCore(logEvent, userInfo);
        }
        catch (Exception ex)
        {
            SelfLog.WriteLine("BugReportFactory failed to build a report: {0}", ex);
            // CreateFallback is not wrapped in its own try, so anything it throws reaches the
            // caller of Create.
            return CreateFallback(ex, userInfo);
        }
    }

    private static BugReport CreateCore(LogEvent logEvent, string? userInfo)
    {
        // This is the version of the assembly that holds this class. A missing version becomes the
        // text "Unknown".
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
        var osDescription = RuntimeInformation.OSDescription;
        var osArchitecture = RuntimeInformation.OSArchitecture.ToString();
        var bitness = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        var osPlatform = GetPlatformName();
        var osVersion = Environment.OSVersion.VersionString;
        // This may be null for events logged without an exception. The report's StackTrace is then
        // null and the exception section prints N/A lines.
        var exception = logEvent.Exception;

        var messageBuilder = new StringBuilder();
        // The order of the sections follows the order of the calls: environment, then error, then
        // exception.
        AppendEnvironmentDetails(messageBuilder, logEvent, version, osDescription, osArchitecture, bitness, osPlatform, osVersion);

        messageBuilder.AppendLine("=== Error Details ===");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Error message: {BuildErrorMessage(logEvent)}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Log level: {logEvent.Level}");
        messageBuilder.AppendLine();
        messageBuilder.AppendLine("=== Exception Details ===");
        AppendExceptionDetails(messageBuilder, exception);

        return new BugReport
        {
            Message = messageBuilder.ToString(),
            StackTrace = exception?.StackTrace,
            ApplicationName = "HDD Alert",
            Version = version,
            UserInfo = userInfo,
            Environment = $"{osPlatform} {osVersion} | {osDescription} | {osArchitecture} | {bitness}"
        };
    }

    private static void AppendEnvironmentDetails(
        StringBuilder builder,
        LogEvent logEvent,
        string version,
        string osDescription,
        string osArchitecture,
        string bitness,
        string osPlatform,
        string osVersion)
    {
        builder.AppendLine("=== Environment Details ===");
        // The event's own timestamp is converted to UTC and written in the round-trip "O" format,
        // so the date does not depend on the machine's time zone or culture.
        builder.AppendLine(CultureInfo.InvariantCulture, $"Date: {logEvent.Timestamp.UtcDateTime:O}");
        builder.AppendLine("Application Name: HDD Alert");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Application Version: {version}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"OS Version: {osDescription}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Architecture: {osArchitecture}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Bitness: {bitness}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Windows, Linux or MacOsX Version: {osPlatform} {osVersion}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Processor Count: {Environment.ProcessorCount}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Base Directory: {AppDomain.CurrentDomain.BaseDirectory}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Temp Path: {Path.GetTempPath()}");
        builder.AppendLine();
    }

    private static void AppendExceptionDetails(StringBuilder builder, Exception? exception)
    {
        // The placeholders keep the same four labelled lines that AppendException writes, so every
        // report has the same layout.
        if (exception is null)
        {
            builder.AppendLine("Type: N/A");
            builder.AppendLine("Message: N/A");
            builder.AppendLine("Source: N/A");
            builder.AppendLine("StackTrace: N/A");
            return;
        }

        AppendException(builder, exception);
    }

    /// <summary>
    /// This method is only reached when CreateCore has thrown, so there is no log event. It
    /// rebuilds the environment section by hand and uses the current UTC time.
    /// </summary>
    private static BugReport CreateFallback(Exception ex, string? userInfo)
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
        var osDescription = RuntimeInformation.OSDescription;
        var osArchitecture = RuntimeInformation.OSArchitecture.ToString();
        var bitness = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        var osPlatform = GetPlatformName();
        var osVersion = Environment.OSVersion.VersionString;
        var messageBuilder = new StringBuilder();

        messageBuilder.AppendLine("=== Environment Details ===");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Date: {DateTimeOffset.UtcNow.UtcDateTime:O}");
        messageBuilder.AppendLine("Application Name: HDD Alert");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Application Version: {version}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"OS Version: {osDescription}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Architecture: {osArchitecture}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Bitness: {bitness}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Windows, Linux or MacOsX Version: {osPlatform} {osVersion}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Processor Count: {Environment.ProcessorCount}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Base Directory: {AppDomain.CurrentDomain.BaseDirectory}");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Temp Path: {Path.GetTempPath()}");
        messageBuilder.AppendLine();
        messageBuilder.AppendLine("=== Error Details ===");
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Error message: Failed to build bug report: {ex.Message}");
        // In this case the "Log level" line holds the full type name of the failure instead of a
        // Serilog level.
        messageBuilder.AppendLine(CultureInfo.InvariantCulture, $"Log level: {ex.GetType().FullName}");
        messageBuilder.AppendLine();
        messageBuilder.AppendLine("=== Exception Details ===");
        AppendException(messageBuilder, ex);

        return new BugReport
        {
            Message = messageBuilder.ToString(),
            StackTrace = ex.StackTrace,
            ApplicationName = "HDD Alert",
            Version = version,
            UserInfo = userInfo,
            Environment = $"{osPlatform} {osVersion} | {osDescription} | {osArchitecture} | {bitness}"
        };
    }

    private static string BuildErrorMessage(LogEvent logEvent)
    {
        // RenderMessage fills the message template with the event's property values.
        var message = logEvent.RenderMessage();
        if (string.IsNullOrWhiteSpace(message))
        {
            // A blank rendered message falls back to the exception's message. With no exception
            // either, the fixed sentence is used.
            message = logEvent.Exception?.Message ?? "No error message was provided.";
        }

        // Serilog attaches SourceContext to loggers created with ForContext. Only a string scalar
        // is shown; any other value type prints "Unknown". For example, "Disk read failed" from a
        // context named Monitor becomes "Disk read failed (Source: Monitor)".
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContextValue))
        {
            var sourceContext = sourceContextValue is ScalarValue { Value: string text } ? text : "Unknown";
            message += $" (Source: {sourceContext})";
        }

        return message;
    }

    private static void AppendException(StringBuilder builder, Exception? exception, string? prefix = null)
    {
        // A prefix gets a trailing space, so "Inner Exception" yields lines like "Inner Exception
        // Type: ...". With no prefix, the lines start with the bare label.
        var effectivePrefix = string.IsNullOrEmpty(prefix) ? string.Empty : $"{prefix} ";
        // The null-forgiving operator relies on both callers passing a non-null exception.
        // AppendExceptionDetails checks for null first, and CreateFallback passes the caught
        // exception.
        builder.AppendLine(CultureInfo.InvariantCulture, $"{effectivePrefix}Type: {exception!.GetType().FullName}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"{effectivePrefix}Message: {exception.Message}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"{effectivePrefix}Source: {exception.Source ?? "N/A"}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"{effectivePrefix}StackTrace: {exception.StackTrace ?? "N/A"}");

        // The recursion walks the whole chain, one level per call. Every inner level gets the same
        // "Inner Exception" prefix, with no depth number, and a blank line separates it from the
        // level above.
        if (exception.InnerException is not null)
        {
            builder.AppendLine();
            AppendException(builder, exception.InnerException, "Inner Exception");
        }
    }

    private static string GetPlatformName()
    {
        // The checks run in this order, and any platform other than these three is reported as
        // "Unknown".
        if (OperatingSystem.IsWindows())
        {
            return "Windows";
        }

        if (OperatingSystem.IsLinux())
        {
            return "Linux";
        }

        return OperatingSystem.IsMacOS() ? "macOS" : "Unknown";
    }
}
