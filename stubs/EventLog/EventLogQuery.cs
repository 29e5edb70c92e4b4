// Stands in for the Windows event log (System.Diagnostics.Eventing.Reader) on machines that
// lack it. A query only names a channel and holds the XPath filter; EventLogReader finds the
// channel's data in $EVENTLOG_DIR/NAME.xml when it is constructed.
using System;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// How the path of a query is meant. Only channel names are supported.
    /// </summary>
    public enum PathType
    {
        LogName = 1,
    }

    /// <summary>
    /// A channel name plus an XPath filter. Like on Windows, the channel is not checked here.
    /// </summary>
    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            Path = path;
            Query = query;
        }

        /// <summary>
        /// When set, events are returned newest first.
        /// </summary>
        public bool ReverseDirection { get; set; }

        internal string Path { get; private set; }

        internal string Query { get; private set; }
    }
}
