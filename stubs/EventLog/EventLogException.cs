// Stands in for the Windows event log (System.Diagnostics.Eventing.Reader) on machines that
// lack it. The data comes from $EVENTLOG_DIR/NAME.xml files (see EventLogReader.cs); these
// exceptions report a missing channel file or one that cannot be read.
using System;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// Raised when a channel file or a query cannot be read.
    /// </summary>
    public class EventLogException : Exception
    {
        internal EventLogException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Raised by the EventLogReader constructor when the channel has no file, as Windows does
    /// for a channel that does not exist.
    /// </summary>
    public class EventLogNotFoundException : EventLogException
    {
        internal EventLogNotFoundException(string message)
            : base(message)
        {
        }
    }
}
