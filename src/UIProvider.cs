/*
 * Holds the provider that the window polls, and appends timestamped lines to a log in the temp
 * folder, flushing each line at once.
 */
using System;
using System.IO;

namespace AOODownloader.UpdateUtils
{
    /// <summary>
    /// What the window shows, and the log file in the user's temp folder that every step writes to.
    /// </summary>
    public static class UIProvider
    {
        public const string LOG_FILE_NAME = "AOODownloader.log";

        private static readonly object _LOCK = new object();
        private static readonly StreamWriter _writer = OpenLog();

        public static IProcessProvider ProcessProvider { get; set; }
        public static bool LogAvailable => null != _writer;

        private static StreamWriter OpenLog()
        {
            try
            {
                return new StreamWriter(Path.Combine(Path.GetTempPath(), LOG_FILE_NAME), true) { AutoFlush = true };
            }
            catch
            {
                // If the log can't be opened, LogAvailable is false and Log does nothing instead
                // of throwing.
                return null;
            }
        }

        public static void Log(string message)
        {
            if (!LogAvailable)
            {
                return;
            }

            // Log is called from background tasks, such as the one FileCache.Init starts, so
            // writes are serialized.
            lock (_LOCK)
            {
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
            }
        }
    }
}
