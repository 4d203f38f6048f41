using System.Collections.Generic;

/**
 * This class is used to cache updated data that have not been uploaded yet
 */
public class AppOfflineCache
{
    public string ProjectID { get; set; }
    public List<Topic> Topics { get; set; } = new List<Topic>();
    public List<TopicComment> Comments { get; set; } = new List<TopicComment>();
    public List<AppPicture> Pictures { get; set; } = new List<AppPicture>();
    public List<AppDocument> Documents { get; set; } = new List<AppDocument>();
    public List<AppReport> Reports { get; set; } = new List<AppReport>();

    /// <summary>
    /// True when any list holds an entry. ProjectID is not checked, so a cache holding only an ID
    /// counts as empty.
    /// </summary>
    public bool HasContent()
    {
        return Topics.Count > 0 || Comments.Count > 0 || Pictures.Count > 0 || Documents.Count > 0 || Reports.Count > 0;
    }
}
