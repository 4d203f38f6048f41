using System;

/**
 * A comment on a topic of the model.
 */
[Serializable]
public class TopicComment
{
    public string ID { get; set; }
    public string TopicID { get; set; }
    public string Text { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
}
