using System;
using System.Collections.Generic;

/**
 * The daily reports of a project.
 */
[Serializable]
public class AppReportInfoList
{
    /// <summary>
    /// Starts empty rather than null, so an empty report list needs no check.
    /// </summary>
    public List<AppReportInfo> ReportInfos { get; set; } = new List<AppReportInfo>();
}
