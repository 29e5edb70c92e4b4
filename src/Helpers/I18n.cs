namespace WinLogAudit.Helpers
{
    /// <summary>
    /// User-facing texts for the query dialogs, kept in one place so wording stays consistent.
    /// </summary>
    internal static class I18n
    {
        public const string InvalidDateRange_Title = "Invalid Date Range";

        public const string InvalidDateRange_StartLaterThanEnd =
            "The 'From' date must be earlier than or equal to the 'To' date.\n\n" +
            "Please correct the date range and try again.";

        public const string InvalidDateRange_Future =
            "The 'From' date is in the future, so there are no events to query.\n\n" +
            "Please choose a start date that is not later than now.";

        public const string LargeRange_Title = "Large Date Range";

        public const string AdminRecommended_Title = "Administrator Privileges Recommended";

        public const string AdminRecommended_Message =
            "WinLogAudit is not running as Administrator.\n\n" +
            "The Security event log and some remote access logs can only be read with elevated " +
            "privileges, so results may be incomplete.\n\n" +
            "Continue without elevation?";

        /// <summary>Confirmation text for a range longer than a year; days is the span length.</summary>
        public static string LargeRange_Message(int days)
        {
            return "The selected range covers " + days + " days.\n\n" +
                "Querying such a large range can take a long time and use a lot of memory.\n\n" +
                "Continue anyway?";
        }
    }
}
