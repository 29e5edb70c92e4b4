namespace WinLogAudit.Helpers
{
    /// <summary>
    /// How a grid filter compares text: off, substring match, or regular expression.
    /// </summary>
    internal enum GridFilterMode
    {
        None,
        Contains,
        Regex
    }
}
