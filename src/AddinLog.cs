/*
 * Appends timestamped, level-tagged lines to a fixed log file in the user's temp folder, with one
 * lock serializing writes across threads. Error puts the exception's full text on the same line
 * after a " | " separator. Any failure while formatting or writing is swallowed, so logging never
 * throws into its callers.
 */
using System;
using System.IO;

namespace IxnoVia
{
    internal static class AddinLog
    {
        private static readonly object Gate = new object();

        private static readonly string LogPath = Path.Combine(
            Path.GetTempPath(),
            "ZenneVel-addin.log");

        internal static string LogFilePath
        {
            get { return LogPath; }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", ex == null ? message : string.Format("{0} | {1}", message, ex));
        }

        private static void Write(string level, string message)
        {
            try
            {
                string line = string.Format(
                    "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}",
                    DateTime.Now,
                    level,
                    message);
                // Only the file append is inside the lock; the line is formatted before it is
                // taken.
                lock (Gate)
                {
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
