using System;

/**
 * The summary of a daily report, as listed on the reports page.
 */
[Serializable]
public class AppReportInfo
{
    /// <summary>
    /// All fields start at their defaults; Number starts at zero until assigned.
    /// </summary>
    public string ID { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime Date { get; set; }
    public AppReportStatus Status { get; set; }
    public int Number { get; set; }
}
