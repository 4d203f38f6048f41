/**
 * The state of a daily report.
 */
public enum AppReportStatus
{
    /// <summary>
    /// Open is the zero value, so a new report starts open.
    /// </summary>
    Open,
    Rejected,
    Confirmed
}
