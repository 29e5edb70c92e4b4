using System;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Central logger: forwards messages to its subscribers and writes
    /// errors, warnings and exceptions to the error log.
    /// </summary>
    internal static class AppLogger
    {
        /// <summary>
        /// Off until Configure is called, so verbose messages are dropped by default.
        /// </summary>
        private static bool _verboseEnabled;

        /// <summary>
        /// Raised for each formatted log line and its level.
        /// </summary>
        public static event Action<string, LogLevel> LogEmitted;

        /// <summary>
        /// Enables or disables high-volume per-source verbose messages.
        /// </summary>
        public static void Configure(bool verboseEnabled)
        {
            _verboseEnabled = verboseEnabled;
        }

        /// <summary>True when per-source verbose messages are enabled.</summary>
        public static bool IsVerboseEnabled => _verboseEnabled;

        public static void Verbose(string message)
        {
            Log(message, LogLevel.Verbose);
        }

        public static void Info(string message)
        {
            Log(message, LogLevel.Info);
        }

        public static void Warning(string message)
        {
            Log(message, LogLevel.Warning);
        }

        public static void Error(string message, Exception ex = null)
        {
            if (ex != null)
            {
                // With an exception the full exception goes to the error log, while subscribers
                // get only the message plus ex.Message.
                ErrorLog.WriteException(message, ex);
                Log(message + ": " + ex.Message, LogLevel.Error);
            }
            else
            {
                // The error log receives the message here; Log leaves errors to this method.
                ErrorLog.Write(message);
                Log(message, LogLevel.Error);
            }
        }

        private static void Log(string message, LogLevel level)
        {
            // Blank messages are dropped before any logging or event.
            if (string.IsNullOrWhiteSpace(message)) return;
            // Verbose messages are discarded here when verbose output is off, so callers need not
            // check the flag.
            if (level == LogLevel.Verbose && !_verboseEnabled) return;

            string line = string.Format("[{0:HH:mm:ss.fff}] {1}{2}",
                DateTime.Now, Prefix(level), message);

            // Only warnings are written to the error log here, since Error writes its own entry; a
            // failure writing it is swallowed so logging never throws into the caller.
            if (level == LogLevel.Warning)
            {
                try
                {
                    ErrorLog.Write(Prefix(level) + message);
                }
                catch
                {
                }
            }

            // Subscriber exceptions are swallowed so one failing handler cannot break the code
            // that logged.
            try
            {
                LogEmitted?.Invoke(line, level);
            }
            catch
            {
            }
        }

        private static string Prefix(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Verbose:
                    return "[V] ";
                case LogLevel.Warning:
                    return "⚠ ";
                case LogLevel.Error:
                    return "❌ ";
                default:
                    return string.Empty;
            }
        }
    }
}
