using System;
using System.Collections.Generic;

/**
 * The photos and documents of a project.
 */
[Serializable]
public class AppAttachmentList
{
    public List<AppPicture> Pictures { get; set; } = new List<AppPicture>();
    public List<AppDocument> Documents { get; set; } = new List<AppDocument>();
}
