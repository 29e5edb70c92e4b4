// Stands in for the Windows event log (System.Diagnostics.Eventing.Reader) on machines that
// lack it. Channel NAME is read from $EVENTLOG_DIR/NAME.xml ("/" in the name written "%4", as in
// Windows .evtx file names). The file holds <Event> elements as "wevtutil qe CHANNEL
// /f:RenderedXml" prints them, either one after another or inside one root element.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// Reads the events of one channel file that match a query's XPath filter.
    /// </summary>
    public class EventLogReader : IDisposable
    {
        // "@SystemTime OP 'ISO time'" in a query. XPath 1.0 would compare these as numbers (NaN),
        // so each one is rewritten into a comparison on a per-event attribute (see Matches).
        private static readonly Regex TimeComparison =
            new Regex(@"@SystemTime\s*(<=|>=|!=|<|>|=)\s*(?:'([^']*)'|""([^""]*)"")");

        private const string CompareAttributePrefix = "SystemTimeVs";

        private List<EventRecord> events;
        private int next;

        public EventLogReader(EventLogQuery eventQuery)
        {
            if (eventQuery == null)
            {
                throw new ArgumentNullException("eventQuery");
            }

            string file = FindChannelFile(eventQuery.Path);
            List<DateTime> instants = new List<DateTime>();
            XPathExpression filter = CompileQuery(eventQuery.Query, instants);

            events = new List<EventRecord>();
            foreach (XElement original in LoadEvents(file))
            {
                XElement plain = StripNamespaces(original);
                if (filter == null || Matches(plain, filter, instants))
                {
                    events.Add(new EventRecord(original, plain, eventQuery.Path));
                }
            }

            if (eventQuery.ReverseDirection)
            {
                // Newest first; equal times keep reverse file order and events without a time
                // come last. OrderByDescending is a stable sort.
                events.Reverse();
                events = events.OrderByDescending(e => e.TimeCreated ?? DateTime.MinValue).ToList();
            }
        }

        /// <summary>
        /// The next matching event, or null once all have been read.
        /// </summary>
        public EventRecord ReadEvent()
        {
            if (events == null)
            {
                throw new ObjectDisposedException("EventLogReader");
            }
            return next < events.Count ? events[next++] : null;
        }

        public void Dispose()
        {
            events = null;
        }

        private static string FindChannelFile(string channel)
        {
            string dir = Environment.GetEnvironmentVariable("EVENTLOG_DIR");
            if (!string.IsNullOrEmpty(dir))
            {
                string file = Path.Combine(dir, channel.Replace("/", "%4") + ".xml");
                if (File.Exists(file))
                {
                    return file;
                }
            }
            throw new EventLogNotFoundException("The specified channel could not be found: " + channel);
        }

        /// <summary>
        /// Reads every Event element of the file, whether they stand at top level as a fragment
        /// or inside one root element.
        /// </summary>
        private static List<XElement> LoadEvents(string file)
        {
            List<XElement> list = new List<XElement>();
            XmlReaderSettings settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            };

            try
            {
                // Opened as a file, not handed over as a URI, which would unescape "%4A" in
                // "OpenSSH%4Admin.xml".
                using (FileStream stream = File.OpenRead(file))
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    reader.Read();
                    while (!reader.EOF)
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            reader.Read();
                            continue;
                        }

                        // ReadFrom leaves the reader on the node after the element.
                        XElement top = (XElement)XNode.ReadFrom(reader);
                        if (top.Name.LocalName == "Event")
                        {
                            list.Add(top);
                        }
                        else
                        {
                            list.AddRange(top.Elements().Where(e => e.Name.LocalName == "Event"));
                        }
                    }
                }
            }
            catch (XmlException ex)
            {
                throw new EventLogException("The channel file '" + file + "' is not valid XML: " + ex.Message, ex);
            }
            catch (IOException ex)
            {
                throw new EventLogException("The channel file '" + file + "' could not be read: " + ex.Message, ex);
            }
            return list;
        }

        /// <summary>
        /// Compiles the query, rewriting each "@SystemTime OP 'time'" into
        /// "@SystemTimeVsN OP 0", where instants[N] is the time. Null for an empty query,
        /// which matches every event.
        /// </summary>
        private static XPathExpression CompileQuery(string query, List<DateTime> instants)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return null;
            }

            string rewritten = TimeComparison.Replace(query, delegate (Match m)
            {
                string literal = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                DateTime? instant = EventRecord.ParseUtc(literal);
                if (!instant.HasValue)
                {
                    throw new EventLogException("The specified query is invalid: bad time '" + literal + "'.");
                }
                instants.Add(instant.Value);
                return "@" + CompareAttributePrefix +
                    (instants.Count - 1).ToString(CultureInfo.InvariantCulture) + m.Groups[1].Value + "0";
            });

            try
            {
                return XPathExpression.Compile(rewritten);
            }
            catch (XPathException ex)
            {
                throw new EventLogException("The specified query is invalid: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Evaluates the filter against a document whose root is the (namespace-free) event, so
        /// "*[System[...]]" selects the Event. Every element with a SystemTime first gets, for
        /// each time N of the query, an attribute SystemTimeVsN holding -1, 0 or 1 as its time is
        /// before, at or after that time; comparing it with 0 compares the instants exactly.
        /// </summary>
        private static bool Matches(XElement plain, XPathExpression filter, List<DateTime> instants)
        {
            if (instants.Count > 0)
            {
                foreach (XElement element in plain.DescendantsAndSelf())
                {
                    DateTime? time = EventRecord.ParseUtc((string)element.Attribute("SystemTime"));
                    if (!time.HasValue)
                    {
                        continue;
                    }
                    for (int i = 0; i < instants.Count; i++)
                    {
                        element.SetAttributeValue(CompareAttributePrefix + i.ToString(CultureInfo.InvariantCulture),
                            Math.Sign(time.Value.CompareTo(instants[i])));
                    }
                }
            }

            XPathNavigator navigator = new XDocument(plain).CreateNavigator();
            object result;
            try
            {
                result = navigator.Evaluate(filter);
            }
            catch (XPathException ex)
            {
                throw new EventLogException("The specified query is invalid: " + ex.Message, ex);
            }

            XPathNodeIterator nodes = result as XPathNodeIterator;
            if (nodes != null)
            {
                return nodes.MoveNext();
            }
            if (result is bool)
            {
                return (bool)result;
            }
            if (result is double)
            {
                double number = (double)result;
                return number != 0 && !double.IsNaN(number);
            }
            return !string.IsNullOrEmpty(result as string);
        }

        /// <summary>
        /// A copy of the event with every element and attribute in no namespace.
        /// </summary>
        private static XElement StripNamespaces(XElement source)
        {
            XElement copy = new XElement(source.Name.LocalName);
            foreach (XAttribute attribute in source.Attributes())
            {
                if (!attribute.IsNamespaceDeclaration)
                {
                    copy.SetAttributeValue(attribute.Name.LocalName, attribute.Value);
                }
            }
            foreach (XNode node in source.Nodes())
            {
                XElement child = node as XElement;
                XText text = node as XText;
                if (child != null)
                {
                    copy.Add(StripNamespaces(child));
                }
                else if (text != null)
                {
                    copy.Add(new XText(text.Value));
                }
            }
            return copy;
        }
    }
}
