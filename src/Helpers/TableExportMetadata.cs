using System;

namespace WinLogAudit.Helpers
{
    /// <summary>
    /// Run/view context for exports: which tool and version produced the
    /// data, where it ran, as which account, when, for what reporting range,
    /// timezone, open tab, and any active filter term.
    /// </summary>
    internal sealed class TableExportMetadata
    {
        /// <summary>Tool name.</summary>
        public string Tool { get; set; }
        public string Version { get; set; }
        /// <summary>Machine name the data was collected on.</summary>
        public string Host { get; set; }
        /// <summary>Account/principal the tool ran as.</summary>
        public string User { get; set; }
        /// <summary>Export generation time, local kind.</summary>
        public DateTime GeneratedLocal { get; set; }
        /// <summary>Export generation time as UTC.</summary>
        public DateTime GeneratedUtc { get; set; }
        /// <summary>
        /// Paired with UtcOffsetText so readers can turn the local times in the export back into
        /// UTC.
        /// </summary>
        public string TimeZoneId { get; set; }
        public string UtcOffsetText { get; set; }
        /// <summary>
        /// The reporting range chosen for the run, distinct from the generation times above.
        /// </summary>
        public DateTime RangeFrom { get; set; }
        public DateTime RangeTo { get; set; }
        public string TabName { get; set; }
        public string ActiveFilter { get; set; }
    }
}
