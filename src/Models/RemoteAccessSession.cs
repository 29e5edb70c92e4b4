using System;

namespace WinLogAudit.Models
{
    /// <summary>
    /// Represents a remote access session (e.g. from remote tools like ScreenConnect or RustDesk).
    /// </summary>
    public class RemoteAccessSession
    {
        /// <summary>Name of the remote access software (e.g. ScreenConnect, RustDesk).</summary>
        public string Software { get; set; }

        /// <summary>Name of the user who initiated or participated in the session.</summary>
        public string UserName { get; set; }

        /// <summary>Unique identifier of the remote peer (ID).</summary>
        public string RemoteId { get; set; }

        /// <summary>IP address of the remote peer.</summary>
        public string RemoteIpAddress { get; set; }

        /// <summary>Hostname of the remote peer, if detected.</summary>
        public string RemoteHostName { get; set; }

        /// <summary>The start date and time of the session.</summary>
        public DateTime? StartTime { get; set; }

        /// <summary>The end date and time of the session.</summary>
        public DateTime? EndTime { get; set; }

        /// <summary>Unique identification code of the session (GUID assigned locally).</summary>
        public string SessionId { get; set; }

        /// <summary>Type of connection (e.g. Inbound, Outbound, Relayed).</summary>
        public string ConnectionType { get; set; }

        /// <summary>Session status (e.g. Connected, Disconnected, Failed).</summary>
        public string Status { get; set; }

        /// <summary>The local user who received the remote connection.</summary>
        public string LocalUserName { get; set; }

        /// <summary>Additional notes or details about the event.</summary>
        public string Details { get; set; }

        /// <summary>Source port number of the remote connection.</summary>
        public string RemotePort { get; set; }

        /// <summary>Authentication method used (e.g. PIN, TOTP, Password).</summary>
        public string AuthenticationType { get; set; }

        /// <summary>Operating system of the remote peer.</summary>
        public string RemoteOS { get; set; }

        /// <summary>Software version of the remote peer.</summary>
        public string RemoteVersion { get; set; }

        /// <summary>Unique key identifying the session in the logs.</summary>
        public string SessionKey { get; set; }

        /// <summary>Indicates if this record represents a failed connection attempt.</summary>
        public bool IsFailedAttempt { get; set; }

        /// <summary>Data transferred during the session (if available).</summary>
        public string BytesTransferred { get; set; }

        /// <summary>Direction of the connection (e.g. Inbound/Outbound).</summary>
        public string Direction { get; set; }

        /// <summary>Source of the log.</summary>
        public string LogSource { get; set; }

        /// <summary>Event ID from Event Log if correlated.</summary>
        public int? EventId { get; set; }

        /// <summary>Machine name where the session occurred.</summary>
        public string MachineName { get; set; }

        /// <summary>The path of the log file where the evidence was found.</summary>
        public string EvidenceFilePath { get; set; }

        /// <summary>Calculated duration of the session if both start and end times are available.</summary>
        public TimeSpan? Duration
        {
            // Returns a value only when both times are present. Sessions holding just a connect or
            // just a disconnect, and registry presence entries, report null.
            get
            {
                // An end earlier than the start yields null rather than a negative span. For
                // example, start 10:00 and end 09:59 gives null. Equal times give zero.
                if (StartTime.HasValue && EndTime.HasValue && EndTime.Value >= StartTime.Value)
                    return EndTime.Value - StartTime.Value;

                // Callers must treat null as "not computable". It does not mean zero length,
                // because a zero-length session returns TimeSpan.Zero above.
                return null;
            }
        }
    }
}
