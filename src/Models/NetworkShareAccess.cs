using System;

namespace WinLogAudit.Models
{
    /// <summary>
    /// Represents a network share access found in Event Log ID 5140 (share accessed) or 5145
    /// (access check on a share object).
    /// </summary>
    public class NetworkShareAccess
    {
        /// <summary>Event record ID inside the Event Log.</summary>
        public long? EventRecordId { get; set; }

        /// <summary>Event ID of the record (5140 or 5145).</summary>
        public int? EventId { get; set; }

        /// <summary>Timestamp when the access event was created.</summary>
        public DateTime? AccessTime { get; set; }

        /// <summary>Name of the account that accessed the share.</summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>Domain of the account that accessed the share.</summary>
        public string Domain { get; set; } = string.Empty;

        /// <summary>SID of the account that accessed the share.</summary>
        public string UserSid { get; set; } = string.Empty;

        /// <summary>Name of the share (for example \\*\C$).</summary>
        public string ShareName { get; set; } = string.Empty;

        /// <summary>Local path behind the share.</summary>
        public string ShareLocalPath { get; set; } = string.Empty;

        /// <summary>File or folder accessed, relative to the share (5145 only).</summary>
        public string RelativeTargetName { get; set; } = string.Empty;

        /// <summary>IP address the access came from.</summary>
        public string SourceIpAddress { get; set; } = string.Empty;

        /// <summary>Source port of the connection, as reported in the event.</summary>
        public string SourcePort { get; set; } = string.Empty;

        /// <summary>Access mask requested, as reported in the event.</summary>
        public string AccessMask { get; set; } = string.Empty;

        /// <summary>Reasons the access was granted or denied (5145 only).</summary>
        public string AccessReason { get; set; } = string.Empty;

        /// <summary>Type of the object accessed (for example File).</summary>
        public string ObjectType { get; set; } = string.Empty;

        /// <summary>Server that generated the event.</summary>
        public string ServerName { get; set; } = Environment.MachineName;

        /// <summary>Human readable description of the event kind.</summary>
        public string DisplayEventKind => EventId?.ToString() switch
        {
            "5140" => "Share accessed (5140)",
            "5145" => "Access check (5145)",
            _ => EventId.HasValue ? EventId.Value.ToString() : string.Empty
        };
    }
}
