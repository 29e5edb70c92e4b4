using System;

namespace WinLogAudit.Models
{
    /// <summary>
    /// Represents a network logon (type 3) by a real user found in Event Log ID 4624.
    /// </summary>
    public class NetworkLogon
    {
        /// <summary>Event record ID inside the Event Log.</summary>
        public long? EventRecordId { get; set; }

        /// <summary>Timestamp when the logon event was created.</summary>
        public DateTime? LogonTime { get; set; }

        /// <summary>Name of the user account that logged on.</summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>Domain of the user account that logged on.</summary>
        public string Domain { get; set; } = string.Empty;

        /// <summary>SID of the user account that logged on.</summary>
        public string UserSid { get; set; } = string.Empty;

        /// <summary>Logon type numeric code from Event ID 4624.</summary>
        public int? LogonType { get; set; }

        /// <summary>Unique logon identifier assigned by the authentication package.</summary>
        public string LogonId { get; set; } = string.Empty;

        /// <summary>Name of the source workstation that requested the logon.</summary>
        public string WorkstationName { get; set; } = string.Empty;

        /// <summary>IP address the logon came from.</summary>
        public string SourceIpAddress { get; set; } = string.Empty;

        /// <summary>Source port of the connection, as reported in the event.</summary>
        public string SourcePort { get; set; } = string.Empty;

        /// <summary>Authentication package used for the logon.</summary>
        public string AuthenticationPackage { get; set; } = string.Empty;

        /// <summary>Logon process reported in the event.</summary>
        public string LogonProcess { get; set; } = string.Empty;

        /// <summary>Process name responsible for the logon as reported by the event.</summary>
        public string ProcessName { get; set; } = string.Empty;

        /// <summary>Server that generated the event.</summary>
        public string ServerName { get; set; } = Environment.MachineName;

        /// <summary>Human readable description of the logon type.</summary>
        public string DisplayLogonType => LocalLogon.FormatLogonType(LogonType);
    }
}
