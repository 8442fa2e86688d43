using System.Collections.Concurrent;
using HDDAlert.Interfaces;
using HDDAlert.Models;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace HDDAlert.Logging;

/// <summary>
/// Serilog sink that forwards captured warnings and errors to the existing bug report service.
/// </summary>
public sealed class BugReportSink : ILogEventSink
{
    private readonly IBugReportService _bugReportService;
    private readonly string? _userInfo;
    /// <summary>
    /// This is used as a concurrent set of in-flight sends; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _pendingSends = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="BugReportSink"/> class.
    /// </summary>
    /// <param name="bugReportService">The bug report service used to send captured reports.</param>
    /// <param name="userInfo">The optional user-provided contact information.</param>
    public BugReportSink(IBugReportService bugReportService, string? userInfo)
    {
        _bugReportService = bugReportService ?? throw new ArgumentNullException(nameof(bugReportService));
        _userInfo = userInfo;
    }

    /// <inheritdoc />
    public void Emit(LogEvent logEvent)
    {
        // Only Warning, Error and Fatal events produce reports.
        if (logEvent.Level < LogEventLevel.Warning)
        {
            return;
        }

        try
        {
            var report = BugReportFactory.Create(logEvent, _userInfo);
            var sendTask = SendSafelyAsync(report);
            // The task is added before the removal continuation is attached. If the send has
            // already finished, the continuation still runs and removes it, so the entry cannot be
            // left behind.
            _pendingSends.TryAdd(sendTask, 0);
            _ = sendTask.ContinueWith(
                completedTask => _pendingSends.TryRemove(completedTask, out _),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            // Failures go to SelfLog rather than the logger, since logging them would feed this
            // sink again.
            SelfLog.WriteLine("BugReportSink failed to create a report: {0}", ex);
        }
    }

    /// <summary>
    /// Flushes any pending bug report submissions before the logger is disposed.
    /// </summary>
    /// <param name="timeout">The maximum amount of time to wait for pending submissions.</param>
    public void Flush(TimeSpan timeout)
    {
        try
        {
            // This takes a snapshot; sends started after it are not waited for.
            var pendingTasks = _pendingSends.Keys.ToArray();
            if (pendingTasks.Length > 0)
            {
                // When the timeout expires, WaitAll returns false and unfinished sends are
                // abandoned.
                Task.WaitAll(pendingTasks, timeout);
            }
        }
        catch (Exception ex)
        {
            SelfLog.WriteLine("BugReportSink failed to flush pending reports: {0}", ex);
        }
    }

    private async Task SendSafelyAsync(BugReport report)
    {
        try
        {
            // SendSafelyAsync catches everything, so tracked tasks never fault and Flush never
            // sees send exceptions.
            await _bugReportService.SendAsync(report).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SelfLog.WriteLine("BugReportSink failed to send a report: {0}", ex);
        }
    }
}
