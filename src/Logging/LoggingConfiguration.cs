/*
 * Builds and replaces the global Serilog logger under one lock. The logger writes to the debugger,
 * an in-app debug window sink, and a daily shared log file. Warnings and above also go to a sink
 * that hands events to the bug report service. Each reconfiguration first flushes and tears down
 * the previous service and sink pair, and Shutdown does the same at exit.
 */
using System.IO;
using HDDAlert.Models;
using HDDAlert.Services;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace HDDAlert.Logging;

public static class LoggingConfiguration
{
    /// <summary>
    /// Every read and write of the static logger and bug-report fields happens inside this lock.
    /// </summary>
    private static readonly Lock SyncRoot = new();
    /// <summary>
    /// Created once and added to every configuration, so an attached debug window keeps receiving
    /// events after reconfiguring.
    /// </summary>
    public static DebugWindowSink DebugSink { get; } = new DebugWindowSink();
    private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
    private static BugReportService? _bugReportService;
    private static BugReportSink? _bugReportSink;

    public static void ConfigureBootstrap(bool debugMode)
    {
        // Passes default UnifiedSettings, so the bug-report sink is built from default values,
        // including the user email.
        ConfigureCore(debugMode, new UnifiedSettings());
    }

    public static void Configure(bool debugMode, UnifiedSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ConfigureCore(debugMode, settings);
    }

    public static void Shutdown()
    {
        using (SyncRoot.EnterScope())
        {
            try
            {
                // Pending reports are flushed while the service is still alive, waiting up to five
                // seconds.
                _bugReportSink?.Flush(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Could not flush pending bug reports: {0}", ex);
            }

            try
            {
                Log.CloseAndFlush();
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Could not shut down Serilog: {0}", ex);
            }

            try
            {
                // Disposed only after Serilog is closed, so the bug-report sink no longer receives
                // events.
                _bugReportService?.Dispose();
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Could not dispose the bug report service: {0}", ex);
            }
            finally
            {
                // Cleared even if Dispose threw, so a later call never reuses the disposed
                // instance.
                _bugReportService = null;
                _bugReportSink = null;
            }
        }
    }

    private static void ResetExistingLogger()
    {
        // This flush has no try, so if it throws, ConfigureCore skips the rest and installs its
        // fallback logger.
        _bugReportSink?.Flush(TimeSpan.FromSeconds(2));

        try
        {
            Log.CloseAndFlush();
        }
        catch (Exception ex)
        {
            SelfLog.WriteLine("Could not close the previous Serilog logger: {0}", ex);
        }

        try
        {
            _bugReportService?.Dispose();
        }
        catch (Exception ex)
        {
            SelfLog.WriteLine("Could not dispose the previous bug report service: {0}", ex);
        }

        _bugReportService = null;
        _bugReportSink = null;
    }

    private static void ConfigureCore(bool debugMode, UnifiedSettings? settings)
    {
        using (SyncRoot.EnterScope())
        {
            SelfLog.Enable(_ =>
            {
                // Swallow sink diagnostics. Serilog can still report recoverable
                // file-sink rollover failures through SelfLog, but those must not
                // execute WPF UI code from a logging/background thread.
            });

            try
            {
                ResetExistingLogger();

                // Debug level only in debug mode; every sink below inherits this minimum.
                LoggerConfiguration configuration = new LoggerConfiguration()
                    .MinimumLevel.Is(debugMode ? LogEventLevel.Debug : LogEventLevel.Information)
                    .Enrich.FromLogContext()
                    .Enrich.WithProperty("Application", "HDD Alert")
                    .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.Sink(DebugSink);

                string logPath = Path.Combine(FileStorageHelper.ResolveLogDirectory(), "hddalert-.log");
                // Shared mode lets several processes write one file. Because rollOnFileSizeLimit
                // is false, once a day's file reaches 1 GiB, further events are dropped until the
                // next day. Fourteen files are retained.
                configuration = configuration.WriteTo.File(
                    logPath,
                    rollingInterval: RollingInterval.Day,
                    outputTemplate: OutputTemplate,
                    fileSizeLimitBytes: 1024L * 1024L * 1024L,
                    rollOnFileSizeLimit: false,
                    retainedFileCountLimit: 14,
                    shared: true,
                    flushToDiskInterval: TimeSpan.FromSeconds(2));

                if (settings is not null)
                {
                    settings.Normalize();
                    _bugReportService = new BugReportService(settings);
                    _bugReportSink = new BugReportSink(_bugReportService, settings.EmailSettings.UserEmail);
                    // Only Warning and above reach the bug-report sink, so Information and Debug
                    // events never produce reports.
                    configuration = configuration.WriteTo.Sink(_bugReportSink, restrictedToMinimumLevel: LogEventLevel.Warning);
                }

                Log.Logger = configuration.CreateLogger();
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Could not configure Serilog: {0}", ex);
                // Keeps logging alive through the debug window sink alone, with no file output.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Is(debugMode ? LogEventLevel.Debug : LogEventLevel.Information)
                    .WriteTo.Sink(DebugSink)
                    .CreateLogger();
            }
        }
    }
}
