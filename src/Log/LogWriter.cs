/*
 * Appends timestamped lines to DataProvider.log in the application's base directory through one
 * shared instance.
 */
using System;
using System.IO;

namespace MelviRix.Log
{
    /// <summary>
    /// Appends one timestamped line per entry to a log file beside the application.
    /// </summary>
    public class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter();
        private readonly object _lockObj = new object();
        private readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataProvider.log");

        private LogWriter()
        {
        }

        public static LogWriter Instance
        {
            get { return instance; }
        }

        public void WriteToLog(EventLogEntryType type, string message)
        {
            // The lock keeps writes made through this instance from interleaving between threads.
            lock (_lockObj)
            {
                // Each entry is one line: a timestamp to the millisecond, then the type, e.g.
                // "Error: ", then the message.
                File.AppendAllText(logPath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}{3}", DateTime.Now, type, message, Environment.NewLine));
            }
        }
    }
}
