/*
 * Collects local interactive logons from the Security log and counts the failed attempts around
 * each one. GetLogons walks 4624 records through EventLogReaderHelper.ForEachCachedEvent and keeps
 * only logon types 2, 7, 11 and 13 for accounts that are not technical. Each kept record becomes a
 * LocalLogon with its account type, category and token elevation classified. The finished list
 * goes to ApplyFailedLogons, which reads 4625 records over the same range with the same type and
 * account filters and updates FailedLogonCount and LastFailedLogonTime on matching logons in
 * place. Sorting newest first happens only after that enrichment.
 */
using System;
using System.Collections.Generic;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    /// <summary>
    ///  - GetLocalLogons: lê o Security log (ID 4624) para logons de utilizadores locais (interativos),
    ///    excluindo contas técnicas, e associa-lhes as tentativas falhadas (ID 4625).
    /// </summary>
    internal static class GetLocalLogons
    {
        /// <summary>
        /// Logon type codes accepted by IsLocalUserLogonType; they must be constants because
        /// ClassifyLogonCategory also uses them as switch case labels.
        /// </summary>
        private const int LogonTypeInteractive = 2;
        private const int LogonTypeUnlock = 7;
        private const int LogonTypeCachedInteractive = 11;
        private const int LogonTypeCachedUnlock = 13;

        /// <summary>
        /// Extrai os logons locais interativos (LogonType 2/7/11/13) para o período indicado
        /// do Security-Log. Exclui contas técnicas.
        /// </summary>
        public static List<LocalLogon> GetLogons(DateTime filterDateBegin, DateTime filterDateEnd, Action<string> onError = null)
        {
            var result = new List<LocalLogon>();
            // Read once per call and reused twice: ClassifyAccountType treats a domain equal to it
            // as Local, and it is appended to the Details text.
            string machineName = Environment.MachineName;

            EventLogReaderHelper.ForEachCachedEvent("Security", new[] { 4624 }, filterDateBegin, filterDateEnd, (record) =>
            {
                // The type is checked before any other field is read, so records of other types
                // are dropped cheaply; a null result is rejected by IsLocalUserLogonType.
                int? logonType = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValueFallback(record, "LogonType", "LogonTypeValue"));
                if (!IsLocalUserLogonType(logonType))
                    return;

                // Each field is looked up under several candidate EventData names, with target
                // names listed before subject names.
                string userName = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetUserName", "SubjectUserName", "AccountName");
                string domain = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetDomainName", "SubjectDomainName", "AccountDomain");
                string userSid = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetUserSid", "SubjectUserSid", "UserSid");
                if (TechnicalAccountFilter.IsTechnicalAccount(userName, domain, userSid))
                    return;

                // The raw token value is turned into a label first, and IsElevated is then derived
                // from that label, so both depend on the strings in ClassifyElevation.
                string elevation = ClassifyElevation(EventLogReaderHelper.GetEventDataValueFallback(record, "ElevatedToken", "Elevation"));
                string logonId = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetLogonId", "SubjectLogonId", "LogonId");
                string workstation = EventLogReaderHelper.GetEventDataValueFallback(record, "WorkstationName", "Workstation");
                string authPackage = EventLogReaderHelper.GetEventDataValueFallback(record, "AuthenticationPackageName", "AuthenticationPackage");
                string logonProcess = EventLogReaderHelper.GetEventDataValueFallback(record, "LogonProcessName", "LogonProcess");
                string process = EventLogReaderHelper.GetEventDataValueFallback(record, "ProcessName", "Process");
                string impersonation = EventLogReaderHelper.GetEventDataValueFallback(record, "ImpersonationLevel", "Impersonation");

                // Details repeats the captured fields in one pipe-separated line, with the
                // category computed a second time from the same logon type.
                result.Add(new LocalLogon
                {
                    LogonTime = record.TimeCreated, UserName = userName,
                    Domain = domain, AccountType = ClassifyAccountType(userName, domain, machineName),
                    LogonCategory = ClassifyLogonCategory(logonType), UserSid = userSid,
                    LogonType = logonType, LogonId = logonId, WorkstationName = workstation,
                    AuthenticationPackage = authPackage, LogonProcess = logonProcess,
                    ProcessName = process, ImpersonationLevel = impersonation,
                    EventRecordId = record.RecordId, Elevation = elevation,
                    IsElevated = IsElevatedToken(elevation),
                    Details = $"4624 {ClassifyLogonCategory(logonType)} (type {logonType}) | " +
                              $"user {domain}\\{userName} | SID {userSid} | logonId {logonId} | " +
                              $"workstation {workstation} | auth {authPackage} | " +
                              $"logonProcess {logonProcess} | process {process} | " +
                              $"impersonation {impersonation} | token {elevation} | machine {machineName}"
                });
            }, onError);

            // Enriquecer com eventos 4625 (failed logons) próximos de cada logon
            ApplyFailedLogons(filterDateBegin, filterDateEnd, result, onError);

            // Sorts in descending order of LogonTime; Nullable.Compare ranks null below any value,
            // so logons without a time end up last.
            result.Sort((left, right) => Nullable.Compare(right.LogonTime, left.LogonTime));
            return result;
        }

        /// <summary>
        /// Lê eventos 4625 (An account failed to log on) do Security Log e associa a cada 4624, por utilizador,
        /// as tentativas falhadas ocorridas entre 10 min antes e 5 min depois do logon, guardando a mais recente.
        /// </summary>
        private static void ApplyFailedLogons(DateTime begin, DateTime end, List<LocalLogon> logons, Action<string> onError)
        {
            // With no logons there is nothing to enrich, so the 4625 read is skipped entirely.
            if (logons == null || logons.Count == 0) return;

            var failures = new List<FailedLocalLogonInfo>();
            EventLogReaderHelper.ForEachCachedEvent("Security", new[] { 4625 }, begin, end, (record) =>
            {
                int? logonType = EventLogReaderHelper.ParseInt(EventLogReaderHelper.GetEventDataValueFallback(record, "LogonType", "LogonTypeValue"));
                if (!IsLocalUserLogonType(logonType))
                    return;

                string userName = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetUserName", "SubjectUserName", "AccountName");
                string domain = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetDomainName", "SubjectDomainName", "AccountDomain");
                string userSid = EventLogReaderHelper.GetEventDataValueFallback(record, "TargetUserSid", "SubjectUserSid", "UserSid");
                if (TechnicalAccountFilter.IsTechnicalAccount(userName, domain, userSid))
                    return;

                failures.Add(new FailedLocalLogonInfo { UserName = userName, Time = record.TimeCreated });
            }, onError);

            if (failures.Count == 0) return;

            // Para cada 4624, somar tentativas 4625 que aconteceram até 10 min antes (ou 5 min depois — clock skew).
            foreach (var logon in logons)
            {
                // A logon or failure without a timestamp cannot be placed in the window, so it is
                // never matched.
                if (!logon.LogonTime.HasValue) continue;
                foreach (var failure in failures)
                {
                    if (!failure.Time.HasValue) continue;
                    // delta is the failure time minus the logon time, so a negative value means
                    // the failure came first. Example: a logon at 10:00 and a failure at 09:52
                    // give -8 minutes, which is kept; a failure at 10:06 gives +6, which is
                    // skipped. Both bounds are inclusive.
                    TimeSpan delta = failure.Time.Value - logon.LogonTime.Value;
                    if (delta.TotalMinutes < -10 || delta.TotalMinutes > 5) continue;
                    // Users are compared without any prefix up to a backslash and ignoring case,
                    // so CORP\alice and ALICE match; the domain fields play no part.
                    if (!string.Equals(GetUserWithoutDomain(failure.UserName), GetUserWithoutDomain(logon.UserName), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A failure is counted for every logon whose window it falls into, so one
                    // failure can raise the count of several close logons by the same user;
                    // LastFailedLogonTime keeps only the latest.
                    logon.FailedLogonCount++;
                    if (logon.LastFailedLogonTime == null || failure.Time.Value > logon.LastFailedLogonTime.Value)
                        logon.LastFailedLogonTime = failure.Time;
                }
            }
        }

        /// <summary>
        /// Returns the text after the first backslash, or the input unchanged when there is no
        /// backslash; null and empty values pass through as they are.
        /// </summary>
        private static string GetUserWithoutDomain(string username)
        {
            if (string.IsNullOrEmpty(username)) return username;
            int slash = username.IndexOf('\\');
            return slash < 0 ? username : username.Substring(slash + 1);
        }

        /// <summary>
        /// Trims and removes every percent sign before comparing, so "%%1842" becomes "1842" and
        /// maps to "Elevated (Admin)". Blank input gives an empty string, and an unknown value is
        /// returned trimmed with its percent signs kept.
        /// </summary>
        private static string ClassifyElevation(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string trimmed = raw.Trim().Replace("%", string.Empty);
            if (trimmed == "1842") return "Elevated (Admin)";
            if (trimmed == "1843") return "Standard";
            if (trimmed == "1844") return "Limited";
            return raw.Trim();
        }

        private static bool IsElevatedToken(string elevation)
            => string.Equals(elevation, "Elevated (Admin)", StringComparison.OrdinalIgnoreCase);

        private static bool IsLocalUserLogonType(int? logonType)
            => logonType == LogonTypeInteractive ||
               logonType == LogonTypeUnlock ||
               logonType == LogonTypeCachedInteractive ||
               logonType == LogonTypeCachedUnlock;

        /// <summary>
        /// The checks run in order and the first match wins. An @ in the name, or a
        /// MicrosoftAccount or AzureAD domain, gives Microsoft even when the domain is the machine
        /// name. Empty, machine-name, ".", localhost or WORKGROUP domains give Local. NT AUTHORITY
        /// and BUILTIN give System, and anything else gives Domain.
        /// </summary>
        private static string ClassifyAccountType(string userName, string domain, string machineName)
        {
            string u = (userName ?? string.Empty).Trim();
            string d = (domain ?? string.Empty).Trim();

            if (u.IndexOf("@", StringComparison.OrdinalIgnoreCase) >= 0 ||
                string.Equals(d, "MicrosoftAccount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d, "AzureAD", StringComparison.OrdinalIgnoreCase))
                return "Microsoft";

            if (string.IsNullOrEmpty(d) ||
                string.Equals(d, machineName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d, ".", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d, "WORKGROUP", StringComparison.OrdinalIgnoreCase))
                return "Local";

            if (string.Equals(d, "NT AUTHORITY", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d, "BUILTIN", StringComparison.OrdinalIgnoreCase))
                return "System";

            return "Domain";
        }

        /// <summary>
        /// Any type not listed, including null, yields an empty string.
        /// </summary>
        private static string ClassifyLogonCategory(int? logonType)
        {
            switch (logonType)
            {
                case LogonTypeInteractive: return "Interactive";
                case LogonTypeUnlock: return "Unlock";
                case 10: return "RemoteInteractive";
                case LogonTypeCachedInteractive: return "CachedInteractive";
                case 12: return "CachedRemoteInteractive";
                case LogonTypeCachedUnlock: return "CachedUnlock";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Holds only the user name and time of a 4625 record, because the matching in
        /// ApplyFailedLogons uses nothing else.
        /// </summary>
        private class FailedLocalLogonInfo
        {
            public string UserName { get; set; }
            public DateTime? Time { get; set; }
        }
    }
}
