using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// How a grid search box interprets its text.
    /// </summary>
    internal enum GridFilterMode
    {
        /// <summary>Empty filter — matches everything.</summary>
        None,
        /// <summary>Plain text — matched as a case-insensitive substring.</summary>
        Contains,
        /// <summary>Text with the <c>re:</c> prefix — matched with a regular expression.</summary>
        Regex
    }

    /// <summary>
    /// Parses the value of a grid filter textbox: plain text is a substring
    /// search (<see cref="GridFilterMode.Contains"/>); a value prefixed with
    /// <c>re:</c> is a case-insensitive .NET regular expression
    /// (<see cref="GridFilterMode.Regex"/>).
    /// </summary>
    internal sealed class GridFilter
    {
        public const string RegexPrefix = "re:";

        /// <summary>
        /// A one-second match timeout bounds the cost of a slow user pattern per cell.
        /// </summary>
        private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromSeconds(1);

        private const RegexOptions FilterRegexOptions =
            RegexOptions.IgnoreCase
            | RegexOptions.CultureInvariant;

        private GridFilter(GridFilterMode mode, string term, string likeTerm, Regex regex, string error)
        {
            Mode = mode;
            Term = term ?? string.Empty;
            LikeTerm = likeTerm ?? string.Empty;
            Regex = regex;
            Error = error;
        }

        /// <summary>Parsed matching strategy.</summary>
        public GridFilterMode Mode { get; }

        /// <summary>Search text (substring term or regex body, prefix stripped); empty for <see cref="GridFilterMode.None"/>.</summary>
        public string Term { get; }

        /// <summary>
        /// The search text escaped for use inside a DataView LIKE pattern
        /// (<see cref="GridFilterMode.Contains"/> mode) — the LIKE
        /// metacharacters (<c>%</c>,<c>_</c>,<c>[</c>,<c>]</c>,<c>*</c>)
        /// and the single-quote string delimiter are neutralized so the
        /// value is treated literally.
        /// </summary>
        public string LikeTerm { get; }

        /// <summary>Compiled regex (<see cref="GridFilterMode.Regex"/> mode) or
        /// <c>null</c> (<see cref="GridFilterMode.None"/> and
        /// <see cref="GridFilterMode.Contains"/> modes).</summary>
        public Regex Regex { get; }

        /// <summary>Non-empty when <see cref="GridFilterMode.Regex"/> mode was requested but the pattern is invalid.</summary>
        public string Error { get; }

        /// <summary>
        /// Parses the raw textbox text. An empty (or whitespace-only) value
        /// returns <see cref="GridFilterMode.None"/>. A value longer than the
        /// <c>re:</c> prefix that starts with it (case-insensitive) is treated
        /// as a regex (error fallback to <see cref="GridFilterMode.None"/>);
        /// anything else is a plain contains filter.
        /// </summary>
        public static GridFilter Parse(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
                return new GridFilter(GridFilterMode.None, null, null, null, null);

            // The text must be longer than the prefix, so a bare "re:" counts as a plain contains
            // search for "re:" rather than an empty pattern.
            bool isRegexPrefixed = rawText.Length > RegexPrefix.Length &&
                                   string.Equals(rawText.Substring(0, RegexPrefix.Length), RegexPrefix,
                                                 StringComparison.OrdinalIgnoreCase);

            if (!isRegexPrefixed)
                return new GridFilter(GridFilterMode.Contains, rawText, EscapeLikeValue(rawText), null, null);

            // Any case of the prefix is accepted, e.g. "RE:^adm" gives the pattern "^adm".
            string pattern = rawText.Substring(RegexPrefix.Length);
            try
            {
                var compiled = new Regex(pattern, FilterRegexOptions, RegexMatchTimeout);
                return new GridFilter(GridFilterMode.Regex, pattern, null, compiled, null);
            }
            catch (ArgumentException ex)
            {
                // An invalid pattern falls back to None, so the grid shows everything while Error
                // carries the reason; Term keeps the pattern text.
                return new GridFilter(GridFilterMode.None, pattern, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Escapes a value for inclusion between single quotes in a DataView
        /// RowFilter LIKE pattern: the quote is doubled and the LIKE
        /// metacharacters are wrapped in single-character brackets.
        /// </summary>
        public static string EscapeLikeValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            // Capacity is doubled because most escapes at least double a character; "[" grows to
            // three.
            var sb = new StringBuilder(value.Length * 2);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\'':
                        // A doubled quote keeps the value inside the quoted RowFilter literal;
                        // e.g. O'Neil becomes O''Neil.
                        sb.Append("''");
                        break;
                    case '[':
                        // Brackets around a metacharacter make LIKE match it literally; e.g. "50%"
                        // becomes "50[%]".
                        sb.Append("[[]");
                        break;
                    case ']':
                        sb.Append("[]]");
                        break;
                    case '%':
                        sb.Append("[%]");
                        break;
                    case '*':
                        sb.Append("[*]");
                        break;
                    case '_':
                        sb.Append("[_]");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a whole-row LIKE filter over string columns and over date
        /// columns converted to text.
        /// </summary>
        public static string BuildLikeRowFilter(DataTable table, string likeTerm)
        {
            // An empty result means no filter; callers get an empty string rather than a LIKE
            // matching everything.
            if (table == null || string.IsNullOrEmpty(likeTerm)) return string.Empty;

            var sb = new StringBuilder();
            foreach (DataColumn col in table.Columns)
            {
                if (col.DataType == typeof(string))
                {
                    if (sb.Length > 0) sb.Append(" OR ");
                    // The term is inserted unescaped, so callers must pass LikeTerm, not the raw
                    // text.
                    sb.Append("[" + col.ColumnName + "] LIKE '%" + likeTerm + "%'");
                }
                else if (col.DataType == typeof(DateTime))
                {
                    if (sb.Length > 0) sb.Append(" OR ");
                    // Dates are matched as text through Convert, so the text the pattern sees
                    // depends on the DataView's string conversion, not the regex path's fixed
                    // format.
                    sb.Append("Convert([" + col.ColumnName + "], 'System.String') LIKE '%" + likeTerm + "%'");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when any string column, or any date column converted to text
        /// ('yyyy-MM-dd HH:mm:ss', invariant culture), of the row matches
        /// <paramref name="filter"/>'s compiled regex.
        /// </summary>
        public static bool MatchesRow(DataRow row, GridFilter filter)
        {
            // Without a compiled regex every row is reported as not matching.
            if (row == null || filter?.Regex == null) return false;

            foreach (DataColumn col in row.Table.Columns)
            {
                object raw = row[col];
                // Null and DBNull cells are skipped, and non-string, non-date columns are ignored.
                if (raw == null || raw is DBNull) continue;

                string text;
                if (col.DataType == typeof(string)) text = (string)raw;
                else if (col.DataType == typeof(DateTime))
                    text = ((DateTime)raw).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                else continue;

                // Empty strings are not tested, so a pattern like "^$" never matches on an empty
                // cell.
                if (text.Length > 0 && filter.Regex.IsMatch(text))
                    return true;
            }
            return false;
        }
    }
}
