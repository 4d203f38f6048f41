using System;

/**
 * Describes a task in the construction site report.
 */
[Serializable]
public class AppReportActivity
{
    /// <summary>
    /// Both values may be null. Nothing here checks that TaskID refers to an existing task.
    /// </summary>
    public string TaskID { get; set; }
    public string Comment { get; set; }
}
