using System;

namespace WinLogAudit.Models
{
    /// <summary>
    /// Represents an interactive or unlock logon found in Event Log ID 4624.
    /// </summary>
    public class LocalLogon
    {
        /// <summary>Unique identifier for this record.</summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>Event record ID inside the Event Log.</summary>
        public long? EventRecordId { get; set; }

        /// <summary>Timestamp when the logon event was created.</summary>
        public DateTime? LogonTime { get; set; }

        /// <summary>Name of the user account that logged on.</summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>Domain of the user account that logged on.</summary>
        public string Domain { get; set; } = string.Empty;

        /// <summary>Account type (for example: User or Service).</summary>
        public string AccountType { get; set; } = string.Empty;

        /// <summary>Logon type numeric code from Event ID 4624.</summary>
        public int? LogonType { get; set; }

        /// <summary>SID of the user account that logged on.</summary>
        public string UserSid { get; set; } = string.Empty;

        /// <summary>Normalized categorization of the logon (Interactive, Remote, Batch, etc.).</summary>
        public string LogonCategory { get; set; } = string.Empty;

        /// <summary>Unique logon identifier assigned by the authentication package.</summary>
        public string LogonId { get; set; } = string.Empty;

        /// <summary>Name of the source workstation that requested the logon.</summary>
        public string WorkstationName { get; set; } = string.Empty;

        /// <summary>Authentication package used for the logon.</summary>
        public string AuthenticationPackage { get; set; } = string.Empty;

        /// <summary>Logon process reported in the event.</summary>
        public string LogonProcess { get; set; } = string.Empty;

        /// <summary>Process name responsible for the logon as reported by the event.</summary>
        public string ProcessName { get; set; } = string.Empty;

        /// <summary>Impersonation level for the logon session.</summary>
        public string ImpersonationLevel { get; set; } = string.Empty;

        /// <summary>Server that generated the event.</summary>
        public string ServerName { get; set; } = Environment.MachineName;

        /// <summary>Indicates whether the logon was elevated (if available).</summary>
        public bool IsElevated { get; set; }

        /// <summary>Elevation string reported in the event.</summary>
        public string Elevation { get; set; } = string.Empty;

        /// <summary>Human readable description of the logon type.</summary>
        public string DisplayLogonType => FormatLogonType(LogonType);

        /// <summary>Human readable description of a 4624 logon type code, shared by the logon models.</summary>
        internal static string FormatLogonType(int? logonType) => logonType?.ToString() switch
        {
            "2" => "Interactive (2)",
            "3" => "Network (3)",
            "4" => "Batch (4)",
            "5" => "Service (5)",
            "7" => "Unlock (7)",
            "8" => "NetworkCleartext (8)",
            "9" => "NewCredentials (9)",
            "10" => "RemoteInteractive (10)",
            "11" => "CachedInteractive (11)",
            "12" => "CachedRemoteInteractive (12)",
            "13" => "CachedUnlock (13)",
            _ => logonType.HasValue ? $"Type {logonType.Value}" : string.Empty
        };

        /// <summary>Friendly category (normalized) for logon type.</summary>
        public string DisplayLogonCategory => !string.IsNullOrWhiteSpace(LogonCategory)
            ? LogonCategory
            : LogonType?.ToString() switch
            {
                "2" => "Interactive",
                "7" => "Unlock",
                "10" => "RemoteInteractive",
                "11" => "CachedInteractive",
                "12" => "CachedRemoteInteractive",
                "13" => "CachedUnlock",
                _ => string.Empty
            };

        /// <summary>Additional notes or concatenated details from the event.</summary>
        public string Details { get; set; } = string.Empty;

        /// <summary>Number of failed logon attempts associated with the same account.</summary>
        public int FailedLogonCount { get; set; }

        /// <summary>Timestamp of the most recent failed logon attempt (if any).</summary>
        public DateTime? LastFailedLogonTime { get; set; }
    }
}
