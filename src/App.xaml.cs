using System.Windows;

namespace HDDAlert
{
    public partial class App
    {
        internal static bool IsShuttingDown { get; set; }

        internal static void ShutdownApplication()
        {
            // Set before Shutdown so Closing handlers that hide windows instead of closing them
            // (see DebugWindow) let them close.
            IsShuttingDown = true;
            Application.Current?.Shutdown();
        }
    }
}
