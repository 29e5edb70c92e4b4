using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// One row in a stats breakdown list (top users / top source IPs /
    /// events per day / events per source).
    /// </summary>
    internal sealed class StatItem
    {
        public string Key { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Result of <see cref="StatsAggregator.Aggregate"/>: totals, breakdowns,
    /// and the active filter text.
    /// </summary>
    internal sealed class StatsSummary
    {
        public int TotalEvents { get; set; }
        public int SourcesWithData { get; set; }
        public DateTime? FirstEvent { get; set; }
        public DateTime? LastEvent { get; set; }
        public List<StatItem> BySource { get; set; } = new List<StatItem>();
        public List<StatItem> TopUsers { get; set; } = new List<StatItem>();
        public List<StatItem> TopIps { get; set; } = new List<StatItem>();
        public List<StatItem> ByDay { get; set; } = new List<StatItem>();
        public string ActiveFilter { get; set; }
    }

    /// <summary>
    /// One input table for <see cref="StatsAggregator"/>.
    /// </summary>
    internal sealed class StatsSource
    {
        public string Name { get; set; }
        public DataTable Table { get; set; }
        public IEnumerable<DataRow> Rows { get; set; }
    }

    /// <summary>
    /// Aggregates grid rows into counts by user, by source IP, and by
    /// calendar day. Column names are not uniform across grids, so each
    /// table is accepted generically via user/IP/timestamp column resolution
    /// (exact "User"/"Source IP"/"Remote IP"/"IP", then first-match
    /// "*user*"/"* IP" or known timestamp/date column).
    /// </summary>
    internal static class StatsAggregator
    {
        /// <summary>
        /// Order is priority: the first name present wins, and only then is any DateTime column
        /// used.
        /// </summary>
        private static readonly string[] TimestampColumnPreference =
        {
            "Session Start", "Start Time", "Logon Time", "Access Time", "Auth Time", "Event Time", "Timestamp"
        };

        /// <summary>
        /// Builds the summary across all <paramref name="sources"/>. The
        /// caller passes the already-resolved rows so this method never
        /// re-applies any filter. <paramref name="topN"/> caps the top-user
        /// and top-IP lists.
        /// </summary>
        public static StatsSummary Aggregate(IEnumerable<StatsSource> sources, string activeFilter, int topN = 10)
        {
            var result = new StatsSummary { ActiveFilter = activeFilter ?? string.Empty };
            if (sources == null) return result;

            var bySource = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byUser = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Keeps the first spelling seen per case-insensitive user; e.g. "Admin" then "ADMIN"
            // counts 2 under "Admin".
            var byUserDisplay = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var byIp = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Day keys are yyyy-MM-dd, so ordinal order is chronological order.
            var byDay = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var source in sources)
            {
                // A source without a table or rows is skipped and not counted among sources with
                // data.
                if (source?.Table == null || source.Rows == null) continue;

                var userCol = ResolveColumn(source.Table, "User", "user");
                var ipCol = ResolveIpColumn(source.Table);
                var timeCol = ResolveTimestampColumn(source.Table);

                int count = 0;
                foreach (var row in source.Rows)
                {
                    // Every row counts toward totals even when it has no user, IP or timestamp.
                    count++;

                    var user = ReadString(row, userCol);
                    if (!string.IsNullOrWhiteSpace(user))
                    {
                        byUser.TryGetValue(user, out int userCount);
                        byUser[user] = userCount + 1;
                        if (!byUserDisplay.ContainsKey(user)) byUserDisplay[user] = user;
                    }

                    var ip = ReadString(row, ipCol);
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        byIp.TryGetValue(ip, out int ipCount);
                        byIp[ip] = ipCount + 1;
                    }

                    if (timeCol != null)
                    {
                        object raw = row[timeCol];
                        // Only real DateTime values are counted; DBNull or text timestamps add no
                        // day and do not move the first or last event.
                        if (raw is DateTime when)
                        {
                            string day = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            byDay.TryGetValue(day, out int dayCount);
                            byDay[day] = dayCount + 1;

                            if (!result.FirstEvent.HasValue || when < result.FirstEvent.Value)
                                result.FirstEvent = when;
                            if (!result.LastEvent.HasValue || when > result.LastEvent.Value)
                                result.LastEvent = when;
                        }
                    }
                }

                // Sources with zero rows get no entry in BySource.
                if (count > 0)
                {
                    result.SourcesWithData++;
                    result.TotalEvents += count;
                    // A repeated source name adds to its earlier count, as TotalEvents does.
                    string sourceName = source.Name ?? "unknown";
                    bySource.TryGetValue(sourceName, out int sourceCount);
                    bySource[sourceName] = sourceCount + count;
                }
            }

            result.BySource = bySource
                .OrderByDescending(k => k.Value)
                .ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                .Select(k => new StatItem { Key = k.Key, Count = k.Value })
                .ToList();

            result.TopUsers = byUser
                .OrderByDescending(k => k.Value)
                .ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, topN))
                .Select(k => new StatItem
                {
                    Key = byUserDisplay.TryGetValue(k.Key, out string display) ? display : k.Key,
                    Count = k.Value
                })
                .ToList();

            result.TopIps = byIp
                .OrderByDescending(k => k.Value)
                .ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, topN))
                .Select(k => new StatItem { Key = k.Key, Count = k.Value })
                .ToList();

            result.ByDay = byDay
                .OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => new StatItem { Key = k.Key, Count = k.Value })
                .ToList();

            return result;
        }

        /// <summary>
        /// Exact name first, then the first column whose name contains the
        /// fragment (case-insensitive) — used for the user column fallback.
        /// </summary>
        private static DataColumn ResolveColumn(DataTable table, string exactName, string nameContains)
        {
            // The exact "User" column beats any other column containing "user".
            if (table.Columns.Contains(exactName)) return table.Columns[exactName];

            foreach (DataColumn col in table.Columns)
            {
                // With no exact match, the first column in table order containing the fragment
                // wins.
                if (col.ColumnName.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                    return col;
            }
            return null;
        }

        /// <summary>
        /// Known IP column names first, then any column ending in " IP"
        /// (e.g. "FTP Client IP").
        /// </summary>
        private static DataColumn ResolveIpColumn(DataTable table)
        {
            foreach (var name in new[] { "Source IP", "Remote IP", "IP" })
            {
                if (table.Columns.Contains(name)) return table.Columns[name];
            }
            foreach (DataColumn col in table.Columns)
            {
                if (col.ColumnName.EndsWith(" IP", StringComparison.OrdinalIgnoreCase))
                    return col;
            }
            return null;
        }

        private static DataColumn ResolveTimestampColumn(DataTable table)
        {
            foreach (var name in TimestampColumnPreference)
            {
                if (table.Columns.Contains(name)) return table.Columns[name];
            }
            foreach (DataColumn col in table.Columns)
            {
                // Falls back to the first DateTime column in table order.
                if (col.DataType == typeof(DateTime)) return col;
            }
            return null;
        }

        private static string ReadString(DataRow row, DataColumn column)
        {
            if (column == null) return null;
            object raw = row[column];
            if (raw == null || raw is DBNull) return null;
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            // Whitespace-only values become null and are not counted; others are trimmed, so " bob
            // " and "bob" count together.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
    }
}
