using System;

/**
 * Describes a worker carrying out a task report at a construction site.
 */
[Serializable]
public class AppReportWorker
{
    public Qualification Qualification { get; set; }
    /// <summary>
    /// Count and Hours are stored as entered. No range check keeps them non-negative.
    /// </summary>
    public int Count { get; set; }
    public float Hours { get; set; }
    public string Company { get; set; }
}
