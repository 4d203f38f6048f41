using System;
using System.Collections.Generic;

/**
 * A task of the construction schedule and the products it builds.
 */
[Serializable]
public class AppTask
{
    public string ID { get; set; }
    public string Name { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public List<int> Products { get; set; } = new List<int>();
}
