/*
 * Four log severities in declared order, from Verbose (0) to Error (3).
 */
namespace WinLogAudit.Helpers
{
    public enum LogLevel
    {
        Verbose,
        Info,
        Warning,
        Error
    }
}
