using System;
using System.Collections.Generic;

/**
 * A list of IDs, e.g. of deleted elements.
 */
[Serializable]
public class IDList
{
    /// <summary>
    /// Starts empty rather than null, so an empty ID list needs no check.
    /// </summary>
    public List<string> IDs { get; set; } = new List<string>();
}
