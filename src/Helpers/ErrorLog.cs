using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Appends timestamped error lines to a single file under the user's local application data
    /// (%LOCALAPPDATA%\WinLogAudit\errors.log). Writes are serialised by a lock, and a failure to
    /// write is swallowed: the logger is called from everywhere and must never throw.
    /// </summary>
    internal static class ErrorLog
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Full path of the error log file. If the local application data folder cannot be
        /// resolved, the temp folder is used instead.
        /// </summary>
        public static readonly string LogFilePath = BuildLogFilePath();

        /// <summary>Appends one line with the current local time.</summary>
        public static void Write(string message)
        {
            Append(message ?? string.Empty);
        }

        /// <summary>
        /// Appends the context message followed by the full exception text (type, message, inner
        /// exceptions and stack traces), so the file holds more than the one-line UI message.
        /// </summary>
        public static void WriteException(string context, Exception ex)
        {
            string text = string.IsNullOrWhiteSpace(context) ? "Exception" : context;
            if (ex != null)
            {
                text += Environment.NewLine + ex;
            }

            Append(text);
        }

        private static void Append(string text)
        {
            try
            {
                string line = string.Format(CultureInfo.InvariantCulture, "[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}{2}",
                    DateTime.Now, text, Environment.NewLine);

                lock (SyncRoot)
                {
                    string directory = Path.GetDirectoryName(LogFilePath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    File.AppendAllText(LogFilePath, line, Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never break the caller; a line that cannot be written is lost.
            }
        }

        private static string BuildLogFilePath()
        {
            // Runs in the static initializer, so nothing here may throw: a failure would surface
            // as a TypeInitializationException in every caller.
            string baseDirectory = null;
            try
            {
                baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    baseDirectory = Path.GetTempPath();
                }
            }
            catch
            {
            }

            return Path.Combine(baseDirectory ?? string.Empty, "WinLogAudit", "errors.log");
        }
    }
}
