/*
 * Exercises the logging pipeline piece by piece: the bootstrap file logger, BugReportFactory's
 * text layout, BugReportSink's level filter and DebugWindowSink's line format, plus one end-to-end
 * run from a Serilog error to a mail in the vendor API host's outbox. Event builds log events
 * directly so sinks can be fed without a logger.
 */
using HDDAlert.Interfaces;
using HDDAlert.Logging;
using HDDAlert.Models;
using HDDAlert.Services;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace HDDAlert.Tests;

public sealed class LoggingTests
{
    /// <summary>
    /// The empty property list makes templates render literally, and the fixed timestamp's time of
    /// day is what DebugWindowSink prints in the expected lines.
    /// </summary>
    private static LogEvent Event(LogEventLevel level, string text, Exception? exception = null) =>
        new(new DateTimeOffset(2026, 1, 2, 14, 3, 7, TimeSpan.Zero), level, exception,
            new MessageTemplateParser().Parse(text), []);

    [Fact]
    public void LogFileIsWrittenIntoTheDataFolder()
    {
        using var data = new TempFolder();
        // Redirects the data folder for the logger; reset in finally because the override is
        // static and would otherwise leak into other tests.
        FileStorageHelper.DataDirectoryOverride = data.Path;
        try
        {
            LoggingConfiguration.ConfigureBootstrap(debugMode: true);
            Log.Debug("{Message}", "written to the log file");
            // Shutdown runs before the file is read so the file sink has flushed and let go of the
            // log file.
            LoggingConfiguration.Shutdown();
        }
        finally
        {
            FileStorageHelper.DataDirectoryOverride = null;
        }

        // The file lands in a logs subfolder with a name matching hddalert-*.log; Single fails on
        // none or on more than one.
        var logFile = Assert.Single(Directory.GetFiles(Path.Combine(data.Path, "logs"), "hddalert-*.log"));
        Assert.Contains("written to the log file", File.ReadAllText(logFile));
    }

    [Fact]
    public void BugReportDescribesTheEventAndItsExceptions()
    {
        Exception exception;
        try
        {
            // Thrown and caught so the exception carries a real stack trace for report.StackTrace
            // to be compared with.
            throw new InvalidOperationException("outer", new IOException("inner"));
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        var report = BugReportFactory.Create(Event(LogEventLevel.Error, "Read failed", exception), "me@example.com");

        Assert.Contains("Error message: Read failed", report.Message);
        Assert.Contains("Log level: Error", report.Message);
        Assert.Contains("Type: System.InvalidOperationException", report.Message);
        Assert.Contains("Inner Exception Message: inner", report.Message);
        Assert.Equal(exception.StackTrace, report.StackTrace);
        Assert.Equal("HDD Alert", report.ApplicationName);
        Assert.Equal("me@example.com", report.UserInfo);
        // The environment text has four fields joined by " | ".
        Assert.Equal(4, report.Environment.Split(" | ").Length);
    }

    [Fact]
    public void BugReportWithoutExceptionKeepsItsLayout()
    {
        var report = BugReportFactory.Create(Event(LogEventLevel.Warning, "Disk missing"), null);

        Assert.Contains("Error message: Disk missing", report.Message);
        Assert.Contains("Type: N/A", report.Message);
        Assert.Contains("StackTrace: N/A", report.Message);
        Assert.Null(report.StackTrace);
    }

    [Fact]
    public void BugReportSinkPassesOnWarningsAndAboveOnly()
    {
        var service = new RecordingBugReportService();
        var sink = new BugReportSink(service, null);

        sink.Emit(Event(LogEventLevel.Information, "info"));
        sink.Emit(Event(LogEventLevel.Warning, "warning"));
        sink.Emit(Event(LogEventLevel.Error, "error"));
        // Flush waits up to five seconds for pending reports; Information is dropped, leaving the
        // Warning and the Error.
        sink.Flush(TimeSpan.FromSeconds(5));

        Assert.Equal(2, service.Reports.Count);
        Assert.DoesNotContain(service.Reports, report => report.Message.Contains("Error message: info"));
    }

    [Fact]
    public void LoggedErrorReachesTheOutboxAsABugReport()
    {
        using var api = new VendorApiHost();
        var settings = new UnifiedSettings { EmailSettings = new EmailSettings { UserEmail = "me@example.com" } };
        using var service = new BugReportService(settings, api.Client);
        var sink = new BugReportSink(service, settings.EmailSettings.UserEmail);
        // The logger lives only for one error, and the sink is flushed afterwards so the report
        // has been sent before the outbox is read.
        using (var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger())
        {
            logger.Error(new TimeoutException("drive timed out"), "Error reading drive {Drive}.", "C:");
        }

        sink.Flush(TimeSpan.FromSeconds(10));

        var mail = Assert.Single(api.OutboxMails());
        Assert.Contains("support@app-vendor.example", mail);
        Assert.Contains("bug report", mail);
        Assert.Contains("drive timed out", mail);
        Assert.Contains("me@example.com", mail);
    }

    [Fact]
    public void DebugWindowSinkFormatsLinesWithTimeLevelAndException()
    {
        var sink = new DebugWindowSink();
        var lines = new List<string>();
        sink.MessageLogged += (_, e) => lines.Add(e.Message);

        sink.Emit(Event(LogEventLevel.Warning, "disk warm"));
        sink.Emit(Event(LogEventLevel.Error, "failed", new InvalidOperationException("boom")));

        Assert.Equal("[14:03:07 WARNING] disk warm", lines[0]);
        // StartsWith because the exception's stack lines after its first line vary; the exception
        // follows the message on a new line.
        Assert.StartsWith("[14:03:07 ERROR] failed" + Environment.NewLine + "System.InvalidOperationException: boom", lines[1]);
    }

    /// <summary>
    /// Records each report instead of sending it; the lock guards the list in case the sink calls
    /// SendAsync from another thread.
    /// </summary>
    private sealed class RecordingBugReportService : IBugReportService
    {
        public List<BugReport> Reports { get; } = [];

        public Task<bool> SendAsync(BugReport report, CancellationToken cancellationToken = default)
        {
            lock (Reports)
            {
                Reports.Add(report);
            }

            return Task.FromResult(true);
        }
    }
}
