using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Shared export schema and writers for the CSV, JSON and Excel XML exports, so every format
    /// has the same columns (including the UTC twin of each date column) and value formatting.
    /// </summary>
    internal static class TableExportHelper
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>One exported column: its header and the table column its values come from.</summary>
        public sealed class ExportColumn
        {
            /// <summary>Header text written to the export.</summary>
            public string Header { get; set; }

            /// <summary>Table column the values are read from (shared by a date column and its UTC twin).</summary>
            public DataColumn Column { get; set; }

            /// <summary>True for the "(UTC)" twin, whose values are converted to UTC.</summary>
            public bool IsUtc { get; set; }
        }

        /// <summary>
        /// Every table column in order, each DateTime column followed by its "&lt;name&gt; (UTC)"
        /// twin, as the HTML export lays them out. A null table gives no columns.
        /// </summary>
        public static List<ExportColumn> BuildExportColumns(DataTable dt)
        {
            List<ExportColumn> columns = new List<ExportColumn>();
            if (dt == null) return columns;

            foreach (DataColumn column in dt.Columns)
            {
                columns.Add(new ExportColumn { Header = column.ColumnName, Column = column, IsUtc = false });

                if (column.DataType == typeof(DateTime))
                {
                    columns.Add(new ExportColumn { Header = column.ColumnName + " (UTC)", Column = column, IsUtc = true });
                }
            }

            return columns;
        }

        /// <summary>
        /// Text for one cell: null (or DBNull) is empty, a DateTime is "yyyy-MM-dd HH:mm:ss"
        /// (converted to UTC first for a UTC twin), anything else is its invariant-culture text.
        /// </summary>
        public static string FormatExportValue(DataColumn column, object raw, bool isUtc)
        {
            if (raw == null || raw == DBNull.Value) return string.Empty;

            if (raw is DateTime value)
            {
                DateTime shown = isUtc ? EventLogReaderHelper.ToUtc(value) : value;
                return shown.ToString(DateFormat, CultureInfo.InvariantCulture);
            }

            return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Writes {"metadata": {...}, "rows": [{header: value, ...}, ...]}. Numbers are written as
        /// JSON numbers, booleans as true/false, DBNull as null, dates and everything else as
        /// strings formatted like the other exports. With no table the rows array is empty.
        /// </summary>
        public static void WriteJson(StringBuilder sb, DataTable dt, IEnumerable<DataRow> rows, TableExportMetadata metadata)
        {
            List<ExportColumn> columns = BuildExportColumns(dt);

            sb.Append("{\n");
            sb.Append("  \"metadata\": ");
            WriteJsonMetadata(sb, metadata);
            sb.Append(",\n");
            sb.Append("  \"rows\": [");

            bool firstRow = true;
            if (dt != null && rows != null)
            {
                foreach (DataRow row in rows)
                {
                    sb.Append(firstRow ? "\n    {" : ",\n    {");
                    firstRow = false;

                    for (int i = 0; i < columns.Count; i++)
                    {
                        ExportColumn column = columns[i];
                        if (i > 0) sb.Append(", ");
                        AppendJsonString(sb, column.Header);
                        sb.Append(": ");
                        AppendJsonValue(sb, column, row[column.Column]);
                    }

                    sb.Append('}');
                }
            }

            sb.Append(firstRow ? "]\n" : "\n  ]\n");
            sb.Append("}\n");
        }

        /// <summary>
        /// Writes an Excel 2003 XML Spreadsheet: a worksheet with the header row and the data rows
        /// (numbers as ss:Type="Number", everything else as String), then a "Metadata" worksheet
        /// with one field per row. With no table the data sheet is empty.
        /// </summary>
        public static void WriteExcelXml(StringBuilder sb, DataTable dt, IEnumerable<DataRow> rows, TableExportMetadata metadata)
        {
            List<ExportColumn> columns = BuildExportColumns(dt);

            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            sb.Append("<?mso-application progid=\"Excel.Sheet\"?>\n");
            sb.Append("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
            sb.Append(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
            sb.Append(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
            sb.Append(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">\n");
            sb.Append(" <Styles>\n");
            sb.Append("  <Style ss:ID=\"Header\"><Font ss:Bold=\"1\"/></Style>\n");
            sb.Append(" </Styles>\n");

            sb.Append(" <Worksheet ss:Name=\"").Append(EscapeXml(SheetName(metadata?.TabName))).Append("\">\n");
            sb.Append("  <Table>\n");

            if (columns.Count > 0)
            {
                sb.Append("   <Row>");
                foreach (ExportColumn column in columns)
                {
                    AppendExcelCell(sb, "String", column.Header, "Header");
                }
                sb.Append("</Row>\n");
            }

            if (dt != null && rows != null)
            {
                foreach (DataRow row in rows)
                {
                    sb.Append("   <Row>");
                    foreach (ExportColumn column in columns)
                    {
                        object raw = row[column.Column];
                        if (raw == DBNull.Value) raw = null;

                        if (TryFormatNumber(raw, out string number))
                        {
                            AppendExcelCell(sb, "Number", number, null);
                        }
                        else
                        {
                            AppendExcelCell(sb, "String", FormatExportValue(column.Column, raw, column.IsUtc), null);
                        }
                    }
                    sb.Append("</Row>\n");
                }
            }

            sb.Append("  </Table>\n");
            sb.Append(" </Worksheet>\n");

            sb.Append(" <Worksheet ss:Name=\"Metadata\">\n");
            sb.Append("  <Table>\n");
            foreach (KeyValuePair<string, string> field in MetadataFields(metadata))
            {
                sb.Append("   <Row>");
                AppendExcelCell(sb, "String", field.Key, "Header");
                AppendExcelCell(sb, "String", field.Value, null);
                sb.Append("</Row>\n");
            }
            sb.Append("  </Table>\n");
            sb.Append(" </Worksheet>\n");
            sb.Append("</Workbook>\n");
        }

        /// <summary>
        /// Metadata as ordered name/value pairs, shared by the JSON and Excel writers. Dates use
        /// the export date format; a missing metadata object gives empty values.
        /// </summary>
        private static List<KeyValuePair<string, string>> MetadataFields(TableExportMetadata metadata)
        {
            TableExportMetadata m = metadata ?? new TableExportMetadata();
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("tool", m.Tool),
                new KeyValuePair<string, string>("version", m.Version),
                new KeyValuePair<string, string>("host", m.Host),
                new KeyValuePair<string, string>("user", m.User),
                new KeyValuePair<string, string>("generatedLocal", m.GeneratedLocal.ToString(DateFormat, CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("generatedUtc", m.GeneratedUtc.ToString(DateFormat, CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("timeZoneId", m.TimeZoneId),
                new KeyValuePair<string, string>("utcOffset", m.UtcOffsetText),
                new KeyValuePair<string, string>("rangeFrom", m.RangeFrom.ToString(DateFormat, CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("rangeTo", m.RangeTo.ToString(DateFormat, CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("tabName", m.TabName),
                new KeyValuePair<string, string>("activeFilter", m.ActiveFilter)
            };
        }

        private static void WriteJsonMetadata(StringBuilder sb, TableExportMetadata metadata)
        {
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, string> field in MetadataFields(metadata))
            {
                sb.Append(first ? "\n    " : ",\n    ");
                first = false;
                AppendJsonString(sb, field.Key);
                sb.Append(": ");
                if (field.Value == null)
                {
                    sb.Append("null");
                }
                else
                {
                    AppendJsonString(sb, field.Value);
                }
            }
            sb.Append("\n  }");
        }

        private static void AppendJsonValue(StringBuilder sb, ExportColumn column, object raw)
        {
            if (raw == null || raw == DBNull.Value)
            {
                sb.Append("null");
            }
            else if (raw is bool flag)
            {
                sb.Append(flag ? "true" : "false");
            }
            else if (TryFormatNumber(raw, out string number))
            {
                sb.Append(number);
            }
            else
            {
                AppendJsonString(sb, FormatExportValue(column.Column, raw, column.IsUtc));
            }
        }

        /// <summary>
        /// Invariant text for integral and decimal numbers and finite floating-point values;
        /// NaN and infinities are not valid JSON or Excel numbers and are left to be strings.
        /// </summary>
        private static bool TryFormatNumber(object raw, out string text)
        {
            text = null;
            switch (raw)
            {
                case byte _:
                case sbyte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                case ulong _:
                case decimal _:
                    text = Convert.ToString(raw, CultureInfo.InvariantCulture);
                    return true;
                case double d when !double.IsNaN(d) && !double.IsInfinity(d):
                    text = d.ToString("R", CultureInfo.InvariantCulture);
                    return true;
                case float f when !float.IsNaN(f) && !float.IsInfinity(f):
                    text = f.ToString("R", CultureInfo.InvariantCulture);
                    return true;
                default:
                    return false;
            }
        }

        private static void AppendJsonString(StringBuilder sb, string value)
        {
            sb.Append('"');
            foreach (char c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        // Other control characters must be escaped; U+2028/U+2029 are escaped too
                        // so the output is also safe to embed as JavaScript.
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        private static void AppendExcelCell(StringBuilder sb, string type, string value, string styleId)
        {
            sb.Append("<Cell");
            if (styleId != null) sb.Append(" ss:StyleID=\"").Append(styleId).Append('"');
            sb.Append("><Data ss:Type=\"").Append(type).Append("\">");
            sb.Append(EscapeXml(value));
            sb.Append("</Data></Cell>");
        }

        /// <summary>
        /// Escapes markup characters and line breaks (as character references, so Excel keeps
        /// them inside the cell), and drops characters XML 1.0 cannot carry at all, such as
        /// control characters and unpaired surrogates found in raw event text.
        /// </summary>
        private static string EscapeXml(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            StringBuilder escaped = new StringBuilder(value.Length + 16);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '&': escaped.Append("&amp;"); break;
                    case '<': escaped.Append("&lt;"); break;
                    case '>': escaped.Append("&gt;"); break;
                    case '"': escaped.Append("&quot;"); break;
                    case '\'': escaped.Append("&apos;"); break;
                    case '\n': escaped.Append("&#10;"); break;
                    case '\r': escaped.Append("&#13;"); break;
                    case '\t': escaped.Append("&#9;"); break;
                    default:
                        if (char.IsHighSurrogate(c))
                        {
                            if (i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                            {
                                escaped.Append(c).Append(value[i + 1]);
                                i++;
                            }
                        }
                        else if (char.IsLowSurrogate(c) || c < 0x20 || c == '\uFFFE' || c == '\uFFFF')
                        {
                            // Not representable in XML 1.0; dropped.
                        }
                        else
                        {
                            escaped.Append(c);
                        }
                        break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Excel sheet names are at most 31 characters, without : \ / ? * [ ], and must differ
        /// from the "Metadata" sheet; "Data" is used when nothing usable remains.
        /// </summary>
        private static string SheetName(string tabName)
        {
            StringBuilder name = new StringBuilder();
            foreach (char c in tabName ?? string.Empty)
            {
                if (":\\/?*[]".IndexOf(c) >= 0 || char.IsControl(c)) continue;
                name.Append(c);
            }

            string result = name.ToString().Trim().Trim('\'');
            if (result.Length > 31) result = result.Substring(0, 31).TrimEnd();
            if (result.Length == 0 || result.Equals("Metadata", StringComparison.OrdinalIgnoreCase)) result = "Data";
            return result;
        }
    }
}
