/*
 * Shows log messages from a DebugWindowSink in a text box, adding each line as it arrives and
 * scrolling to the newest. The constructor subscribes to the sink's MessageLogged event. It also
 * turns a close request into a hide, so the window keeps its text and can be shown again; it
 * really closes only while App.IsShuttingDown is true. Messages raised on other threads are posted
 * to the dispatcher before they touch the text box.
 */
using System;
using HDDAlert.Logging;

namespace HDDAlert
{
    public partial class DebugWindow
    {
        public DebugWindow(DebugWindowSink debugSink)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(debugSink);
                InitializeComponent();
                debugSink.MessageLogged += DebugSink_MessageLogged;

                Closing += (_, e) =>
                {
                    if (App.IsShuttingDown)
                    {
                        return;
                    }

                    e.Cancel = true;
                    Hide();
                };
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in DebugWindow constructor.");
            }
        }

        private void DebugSink_MessageLogged(object? sender, DebugLogMessageEventArgs e)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // BeginInvoke queues the append without waiting, so the logging thread is not
                    // held up by the UI thread.
                    Dispatcher.BeginInvoke(new Action(() => AppendMessage(e.Message)));
                    return;
                }

                AppendMessage(e.Message);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error displaying a debug log message.");
            }
        }

        private void AppendMessage(string message)
        {
            LogTextBox.AppendText(message + Environment.NewLine);
            LogTextBox.ScrollToEnd();
        }
    }
}
