/*
 * Reads successful logons of the network type from the Security log within a date range and
 * returns them newest first. Accounts that TechnicalAccountFilter treats as technical are dropped,
 * as are loopback or placeholder source addresses. GetLogons streams cached 4624 records through
 * MapEvent, which filters and maps one record at a time. If a single record fails, the error goes
 * to the optional onError callback and the scan carries on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    internal static class GetNetworkLogons
    {
        private const int LogonTypeNetwork = 3;

        /// <summary>
        /// An inverted range throws ArgumentException, while equal begin and end are accepted. When
        /// onError is null, per-record failures are skipped without any report.
        /// </summary>
        public static List<NetworkLogon> GetLogons(DateTime filterDateBegin, DateTime filterDateEnd, Action<string> onError = null)
        {
            if (filterDateEnd < filterDateBegin)
            {
                throw new ArgumentException("The end date cannot be earlier than the start date.", nameof(filterDateEnd));
            }

            List<NetworkLogon> result = new List<NetworkLogon>();

            // The same onError is handed to the reader so that it can report its own read
            // failures, separately from the per-record failures caught below.
            EventLogReaderHelper.ForEachCachedEvent("Security", new[] { 4624 }, filterDateBegin, filterDateEnd, record =>
            {
                try
                {
                    NetworkLogon logon = MapEvent(record);
                    if (logon != null)
                    {
                        result.Add(logon);
                    }
                }
                catch (Exception ex)
                {
                    onError?.Invoke($"[GetNetworkLogons] Failed to process EventRecordId={record?.RecordId}: {ex.Message}");
                }
            }, onError);

            // The arguments are swapped to get descending order, so 10:00 sorts before 09:00.
            // Nullable.Compare ranks null lowest, so records with no time end up last.
            result.Sort((left, right) => Nullable.Compare(right.LogonTime, left.LogonTime));
            return result;
        }

        private static NetworkLogon MapEvent(CachedEventRecord record)
        {
            // A missing or unparsable LogonType gives null, which is not equal to 3 and so rejects
            // the record.
            int? logonType = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValue(record, "LogonType"));
            if (logonType != LogonTypeNetwork)
            {
                return null;
            }

            string username = EventLogReaderHelper.GetEventDataValue(record, "TargetUserName");
            string domain = EventLogReaderHelper.GetEventDataValue(record, "TargetDomainName");
            string sid = EventLogReaderHelper.GetEventDataValue(record, "TargetUserSid");
            string sourceIp = EventLogReaderHelper.GetEventDataValue(record, "IpAddress");

            if (TechnicalAccountFilter.IsTechnicalAccount(username, domain, sid))
            {
                return null;
            }

            if (TechnicalAccountFilter.IsLoopbackOrPlaceholderAddress(sourceIp))
            {
                return null;
            }

            return new NetworkLogon
            {
                LogonTime = record.TimeCreated,
                UserName = username,
                Domain = domain,
                UserSid = sid,
                LogonType = logonType,
                LogonId = EventLogReaderHelper.GetEventDataValue(record, "TargetLogonId"),
                WorkstationName = CleanPlaceholder(EventLogReaderHelper.GetEventDataValue(record, "WorkstationName")),
                SourceIpAddress = sourceIp,
                SourcePort = EventLogReaderHelper.GetEventDataValue(record, "IpPort"),
                AuthenticationPackage = EventLogReaderHelper.GetEventDataValue(record, "AuthenticationPackageName"),
                LogonProcess = EventLogReaderHelper.GetEventDataValue(record, "LogonProcessName"),
                ProcessName = EventLogReaderHelper.GetEventDataValue(record, "ProcessName"),
                EventRecordId = record.RecordId
            };
        }

        /// <summary>
        /// Null, whitespace and a lone "-" (even with spaces around it) all become an empty string.
        /// Any other value comes back trimmed, so " PC01 " becomes "PC01".
        /// </summary>
        private static string CleanPlaceholder(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim() == "-")
            {
                return string.Empty;
            }

            return value.Trim();
        }
    }
}
