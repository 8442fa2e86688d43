using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace HDDAlert.Logging;

/// <summary>
/// Provides event data for debug log messages forwarded to the debug window.
/// </summary>
public sealed class DebugLogMessageEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DebugLogMessageEventArgs"/> class.
    /// </summary>
    /// <param name="message">The formatted debug log message.</param>
    public DebugLogMessageEventArgs(string message)
    {
        Message = message;
    }

    /// <summary>
    /// Gets the formatted debug log message.
    /// </summary>
    public string Message { get; }
}

/// <summary>
/// Forwards formatted Serilog events to the debug window listener when one is registered.
/// </summary>
public sealed class DebugWindowSink : ILogEventSink
{
    /// <summary>
    /// Occurs when a formatted debug message is available.
    /// </summary>
    public event EventHandler<DebugLogMessageEventArgs>? MessageLogged;

    /// <inheritdoc />
    public void Emit(LogEvent logEvent)
    {
        try
        {
            // A null event is caught below and goes to SelfLog instead of propagating into
            // Serilog.
            ArgumentNullException.ThrowIfNull(logEvent);

            // The handler is read once, so an unsubscribe after the null check cannot cause a null
            // invocation.
            var handler = MessageLogged;
            if (handler is null)
            {
                return;
            }

            // The time is shown in the event's own offset, for example "[14:03:07 WARNING]
            // message".
            var message = $"[{logEvent.Timestamp:HH:mm:ss} {logEvent.Level.ToString().ToUpperInvariant()}] {logEvent.RenderMessage()}";
            if (logEvent.Exception is not null)
            {
                message += Environment.NewLine + logEvent.Exception;
            }

            // The handler runs synchronously on whichever thread logged the event.
            handler(this, new DebugLogMessageEventArgs(message));
        }
        catch (Exception ex)
        {
            // A failing listener is swallowed here so that it cannot break logging.
            SelfLog.WriteLine("DebugWindowSink failed: {0}", ex);
        }
    }
}
