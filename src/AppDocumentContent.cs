using System;

/**
 * A named block of content, e.g. the text of a feedback.
 */
[Serializable]
public class AppDocumentContent
{
    public string ID { get; set; }
    /// <summary>
    /// Null until assigned, so readers have to handle a block without bytes.
    /// </summary>
    public byte[] Content { get; set; }
}
