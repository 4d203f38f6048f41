using System;
using System.Collections.Generic;

/**
 * The comment topics of a project.
 */
[Serializable]
public class TopicList
{
    /// <summary>
    /// Starts empty rather than null, so a project without topics needs no check.
    /// </summary>
    public List<Topic> Topics { get; set; } = new List<Topic>();
}
