using System;

/**
 * Describes an equipment in the construction site report.
 */
[Serializable]
public class AppReportEquipment
{
    public string Name { get; set; }
    /// <summary>
    /// Count and Hours are stored separately. Nothing here keeps them non-negative or combines
    /// them.
    /// </summary>
    public int Count { get; set; }
    public float Hours { get; set; }
    public string Company { get; set; }
}
