// Stand-in for the BIM web service: comment topics and their comments, photos and documents of a project.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

public partial class BimService
{
    private TopicList loadTopics(AppProject project) => load<TopicList>(projectFile(project, "topics.xml"));

    private TopicCommentList loadComments(AppProject project) => load<TopicCommentList>(projectFile(project, "comments.xml"));

    private AppAttachmentList loadAttachments(AppProject project) => load<AppAttachmentList>(projectFile(project, "attachments.xml"));

    private string attachmentFile(AppProject project, string id)
    {
        if (string.IsNullOrEmpty(id) || !id.All(c => char.IsLetterOrDigit(c) || c == '-'))
            throw new ServiceException(404, "Not Found: unknown attachment");
        return Path.Combine(projectDir(project.ID), "files", id);
    }

    private object topics(Call call)
    {
        return loadTopics(call.Project);
    }

    private object saveTopic(Call call)
    {
        requireWrite(call.Project, call.User, s => s.CommentsPermission);
        var topic = call.Read<Topic>();
        if (string.IsNullOrEmpty(topic.ID))
            topic.ID = Guid.NewGuid().ToString();
        if (string.IsNullOrEmpty(topic.CreatedBy))
            topic.CreatedBy = call.User.EMail;
        var list = loadTopics(call.Project);
        replaceByID(list.Topics, new[] { topic }, t => t.ID);
        save(projectFile(call.Project, "topics.xml"), list);
        return topic;
    }

    private object deleteTopic(Call call)
    {
        requireWrite(call.Project, call.User, s => s.CommentsPermission);
        var topic = call.Read<Topic>();
        var list = loadTopics(call.Project);
        if (list.Topics.RemoveAll(t => t.ID == topic.ID) == 0)
            throw new ServiceException(404, "Not Found: unknown topic");
        var comments = loadComments(call.Project);
        comments.TopicComments.RemoveAll(c => c.TopicID == topic.ID);
        save(projectFile(call.Project, "topics.xml"), list);
        save(projectFile(call.Project, "comments.xml"), comments);
        return topic;
    }

    private object topicComments(Call call)
    {
        var topic = call.Read<Topic>();
        var result = new TopicCommentList();
        result.TopicComments = loadComments(call.Project).TopicComments.Where(c => c.TopicID == topic.ID).OrderBy(c => c.CreatedDate).ToList();
        return result;
    }

    private object saveTopicComment(Call call)
    {
        requireWrite(call.Project, call.User, s => s.CommentsPermission);
        var comment = call.Read<TopicComment>();
        if (string.IsNullOrEmpty(comment.ID))
            comment.ID = Guid.NewGuid().ToString();
        if (string.IsNullOrEmpty(comment.CreatedBy))
            comment.CreatedBy = call.User.EMail;
        var list = loadComments(call.Project);
        replaceByID(list.TopicComments, new[] { comment }, c => c.ID);
        save(projectFile(call.Project, "comments.xml"), list);
        return comment;
    }

    private object attachments(Call call)
    {
        var list = loadAttachments(call.Project);
        foreach (var picture in list.Pictures)
        {
            string file = attachmentFile(call.Project, picture.ID);
            picture.Thumbnail = File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        return list;
    }

    /** Reads the headers of an upload: X-Filename, X-Description, X-Date (ticks), X-LocationType, X-Location "x;y;z". */
    private void readUploadHeaders(Call call, out string filename, out string description, out DateTime date, out string locationType, out double[] location)
    {
        filename = call.Header("X-Filename") ?? "";
        description = call.Header("X-Description") ?? "";
        date = long.TryParse(call.Header("X-Date"), out long ticks) && ticks >= 0 && ticks <= DateTime.MaxValue.Ticks ? new DateTime(ticks) : DateTime.Now;
        locationType = call.Header("X-LocationType") ?? "None";
        location = new double[3];
        var parts = (call.Header("X-Location") ?? "").Split(';');
        for (int i = 0; i < 3 && i < parts.Length; i++)
            double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out location[i]);
    }

    private string storeAttachment(Call call)
    {
        string id = Guid.NewGuid().ToString();
        string file = attachmentFile(call.Project, id);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, call.Body);
        return id;
    }

    private object uploadPicture(Call call)
    {
        requireWrite(call.Project, call.User, s => s.PhotosPermission);
        readUploadHeaders(call, out string filename, out string description, out DateTime date, out string locationType, out double[] location);
        Enum.TryParse(locationType, out PictureLocationType type);
        var picture = new AppPicture
        {
            ID = storeAttachment(call), Filename = filename, Description = description, CreatedBy = call.User.EMail, CreatedDate = date,
            LocationType = type, PosX = location[0], PosY = location[1], PosZ = location[2]
        };
        var list = loadAttachments(call.Project);
        list.Pictures.Add(picture);
        save(projectFile(call.Project, "attachments.xml"), list);
        picture.Thumbnail = call.Body;
        return picture;
    }

    private object uploadDocument(Call call)
    {
        requireWrite(call.Project, call.User, s => s.PhotosPermission);
        readUploadHeaders(call, out string filename, out string description, out DateTime date, out string locationType, out double[] location);
        Enum.TryParse(locationType, out DocumentLocationType type);
        var document = new AppDocument
        {
            ID = storeAttachment(call), Filename = filename, Description = description, CreatedBy = call.User.EMail, CreatedDate = date,
            LocationType = type, PosX = location[0], PosY = location[1], PosZ = location[2]
        };
        var list = loadAttachments(call.Project);
        list.Documents.Add(document);
        save(projectFile(call.Project, "attachments.xml"), list);
        return document;
    }

    private object pictureContent(Call call)
    {
        string id = call.Header("X-Picture");
        if (!loadAttachments(call.Project).Pictures.Any(p => p.ID == id))
            throw new ServiceException(404, "Not Found: unknown picture");
        return File.ReadAllBytes(attachmentFile(call.Project, id));
    }

    private object documentContent(Call call)
    {
        string id = call.Header("X-Document");
        if (id == "picturesPDF")
            return picturesPdf(call.Project);
        if (!loadAttachments(call.Project).Documents.Any(d => d.ID == id))
            throw new ServiceException(404, "Not Found: unknown document");
        return File.ReadAllBytes(attachmentFile(call.Project, id));
    }

    private object deletePicture(Call call)
    {
        requireWrite(call.Project, call.User, s => s.PhotosPermission);
        string id = call.Read<AppPicture>().ID;
        var list = loadAttachments(call.Project);
        if (list.Pictures.RemoveAll(p => p.ID == id) == 0)
            throw new ServiceException(404, "Not Found: unknown picture");
        return deleteAttachment(call, list, id);
    }

    private object deleteDocument(Call call)
    {
        requireWrite(call.Project, call.User, s => s.PhotosPermission);
        string id = call.Read<AppDocument>().ID;
        var list = loadAttachments(call.Project);
        if (list.Documents.RemoveAll(d => d.ID == id) == 0)
            throw new ServiceException(404, "Not Found: unknown document");
        return deleteAttachment(call, list, id);
    }

    private IDList deleteAttachment(Call call, AppAttachmentList list, string id)
    {
        save(projectFile(call.Project, "attachments.xml"), list);
        File.Delete(attachmentFile(call.Project, id));
        var result = new IDList();
        result.IDs.Add(id);
        return result;
    }
}
