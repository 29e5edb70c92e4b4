using System;

namespace WinLogAudit.Models
{
    /// <summary>
    /// Represents a Remote Desktop session rebuilt from Security 4624 logons of type 10 or 12
    /// (or from a RemoteConnectionManager 1149 event alone), enriched with logoff, disconnect,
    /// reconnect and failed-logon data.
    /// </summary>
    public class RDPSession
    {
        /// <summary>Name of the user account that logged on.</summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>Domain of the user account that logged on.</summary>
        public string Domain { get; set; } = string.Empty;

        /// <summary>SID of the user account that logged on.</summary>
        public string UserSid { get; set; } = string.Empty;

        /// <summary>IP address of the RDP client.</summary>
        public string ClientIpAddress { get; set; } = string.Empty;

        /// <summary>Source port of the RDP client, when the event reports one.</summary>
        public int? ClientPort { get; set; }

        /// <summary>Computer name of the RDP client (never the server's own name).</summary>
        public string ClientComputerName { get; set; } = string.Empty;

        /// <summary>Unique logon identifier (TargetLogonId) from Event ID 4624.</summary>
        public string LogonId { get; set; } = string.Empty;

        /// <summary>Logon GUID from Event ID 4624; all zeroes means "no guid".</summary>
        public string LogonGuid { get; set; } = string.Empty;

        /// <summary>Logon type numeric code from Event ID 4624 (10 or 12).</summary>
        public int? LogonType { get; set; }

        /// <summary>Logon process reported in the event.</summary>
        public string LogonProcess { get; set; } = string.Empty;

        /// <summary>Authentication package used for the logon.</summary>
        public string AuthenticationPackage { get; set; } = string.Empty;

        /// <summary>Terminal Services session id from the LocalSessionManager events.</summary>
        public int? SessionId { get; set; }

        /// <summary>Timestamp of the Security 4624 logon event.</summary>
        public DateTime? LogonTime { get; set; }

        /// <summary>Timestamp of the RemoteConnectionManager 1149 network authentication.</summary>
        public DateTime? AuthenticationTime { get; set; }

        /// <summary>Start of the session (logon, 1149 authentication or session manager event 21).</summary>
        public DateTime? SessionStartTime { get; set; }

        /// <summary>Time the session was disconnected (4779 or session manager event 24).</summary>
        public DateTime? DisconnectTime { get; set; }

        /// <summary>Time the session was logged off (4634 or 4647).</summary>
        public DateTime? LogoffTime { get; set; }

        /// <summary>False once a disconnect or logoff was seen; a later reconnect sets it again.</summary>
        public bool IsActive { get; set; }

        /// <summary>True when a logoff event closed the session.</summary>
        public bool IsClosedProperly { get; set; }

        /// <summary>Number of reconnects (4778 and session manager event 25).</summary>
        public int ReconnectionCount { get; set; }

        /// <summary>Number of failed remote logon attempts (4625) around the logon.</summary>
        public int FailedLogonCount { get; set; }

        /// <summary>Timestamp of the most recent failed logon attempt (if any).</summary>
        public DateTime? LastFailedLogonTime { get; set; }

        /// <summary>Server that generated the event.</summary>
        public string ServerName { get; set; } = Environment.MachineName;

        /// <summary>
        /// Session state: a logoff wins over everything, then an inactive session is
        /// disconnected, and an active one that was disconnected before has been reconnected.
        /// "Active" only means no disconnect or logoff was found in the queried range.
        /// </summary>
        public string Status
        {
            get
            {
                if (IsClosedProperly || LogoffTime.HasValue)
                    return "Closed";

                if (!IsActive)
                    return "Disconnected";

                return DisconnectTime.HasValue ? "Reconnected" : "Active";
            }
        }

        /// <summary>
        /// Time from the session start (or logon, or 1149 authentication) to its end: the logoff
        /// when there is one, otherwise the disconnect of a session that is no longer active.
        /// A session still active (never ended, or reconnected) has no duration.
        /// </summary>
        public TimeSpan? Duration
        {
            get
            {
                DateTime? start = SessionStartTime ?? LogonTime ?? AuthenticationTime;
                DateTime? end = LogoffTime ?? (IsActive ? null : DisconnectTime);

                if (start.HasValue && end.HasValue && end.Value >= start.Value)
                    return end.Value - start.Value;

                return null;
            }
        }

        /// <summary>Human readable description of the logon type.</summary>
        public string DisplayLogonType => LocalLogon.FormatLogonType(LogonType);
    }
}
