// Stands in for the Windows event log (System.Diagnostics.Eventing.Reader) on machines that
// lack it. A record wraps one <Event> element read by EventLogReader from $EVENTLOG_DIR/NAME.xml
// (wevtutil RenderedXml form) and answers from its System and RenderingInfo parts.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// One event of a channel file.
    /// </summary>
    public class EventRecord : IDisposable
    {
        // Windows may write 9 fractional digits; DateTime takes at most 7.
        private static readonly Regex LongFraction = new Regex(@"(\.\d{7})\d+");

        private readonly XElement xml;
        private readonly string message;

        /// <param name="original">The event as in the file, with its namespace.</param>
        /// <param name="plain">A namespace-free copy of the same event.</param>
        /// <param name="channel">The channel queried, used when System/Channel is absent.</param>
        internal EventRecord(XElement original, XElement plain, string channel)
        {
            xml = original;
            XElement system = plain.Element("System");
            XElement provider = system?.Element("Provider");

            int id;
            Id = int.TryParse(ChildText(system, "EventID"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out id) ? id : 0;

            long recordId;
            RecordId = long.TryParse(ChildText(system, "EventRecordID"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out recordId) ? recordId : (long?)null;

            // Windows hands out TimeCreated in local time.
            DateTime? utc = ParseUtc((string)system?.Element("TimeCreated")?.Attribute("SystemTime"));
            TimeCreated = utc.HasValue ? utc.Value.ToLocalTime() : (DateTime?)null;

            LogName = ChildText(system, "Channel") ?? channel;
            ProviderName = (string)provider?.Attribute("Name");
            MachineName = ChildText(system, "Computer");

            XElement rendered = plain.Element("RenderingInfo")?.Element("Message");
            message = rendered?.Value;
        }

        public int Id { get; }

        public long? RecordId { get; }

        public DateTime? TimeCreated { get; }

        public string LogName { get; }

        public string ProviderName { get; }

        public string MachineName { get; }

        /// <summary>
        /// The event's XML as it stands in the file.
        /// </summary>
        public string ToXml()
        {
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The rendered message (RenderingInfo/Message), or null when the event has none.
        /// </summary>
        public string FormatDescription()
        {
            return message;
        }

        public void Dispose()
        {
            // Nothing is held open: the file was read when the reader was built.
        }

        /// <summary>
        /// Parses an ISO 8601 time such as SystemTime into UTC; null when it is not one.
        /// </summary>
        internal static DateTime? ParseUtc(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            DateTime value;
            if (DateTime.TryParse(LongFraction.Replace(text.Trim(), "$1"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
            {
                return value;
            }
            return null;
        }

        private static string ChildText(XElement parent, string name)
        {
            XElement child = parent?.Element(name);
            return child == null ? null : child.Value.Trim();
        }
    }
}
