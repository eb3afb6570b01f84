using System.Diagnostics;

namespace QuadeLia.Services
{
    /// <summary>
    /// Tagged diagnostic lines: written to the debug output and kept as a crash-log breadcrumb,
    /// so the last ones ride along with a crash block on the device.
    /// </summary>
    public static class AppLogger
    {
        public static void Log(string category, string message)
        {
            Debug.WriteLine($"[{category}] {message}");
            CrashLog.Breadcrumb($"{category}: {message}");
        }
    }
}
