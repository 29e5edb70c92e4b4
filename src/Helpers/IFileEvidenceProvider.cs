/*
 * Contract for a source that returns remote-access sessions within a time window and reports
 * problems through onWarning.
 */
using System;
using System.Collections.Generic;
using WinLogAudit.Models;

namespace WinLogAudit.Helpers
{
    internal interface IFileEvidenceProvider
    {
        string SourceName { get; }
        List<RemoteAccessSession> GetSessions(DateTime start, DateTime end, Action<string> onWarning);
    }
}
