using System;
using System.Collections.Generic;

/**
 * The comments of a topic.
 */
[Serializable]
public class TopicCommentList
{
    /// <summary>
    /// Starts empty rather than null, so a topic without comments needs no check.
    /// </summary>
    public List<TopicComment> TopicComments { get; set; } = new List<TopicComment>();
}
