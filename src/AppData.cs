using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;

/**
 * The data the app keeps on the device: the logged-in user, the projects, the offline caches of content that has not
 * been uploaded yet, and the files kept for offline use. It is stored as XML in appdata.xml in the persistent data folder.
 */
[Serializable]
public class AppData
{
    /// <summary>
    /// It is set only by Load, so Load must run before any of the static helpers below.
    /// </summary>
    public static AppData current { get; private set; }

    public AppUser User { get; set; }
    public List<AppProject> Projects { get; set; } = new List<AppProject>();
    public List<AppOfflineCache> OfflineCaches { get; set; } = new List<AppOfflineCache>();

    private static string dataFile
    {
        get { return Path.Combine(Application.persistentDataPath, "appdata.xml"); }
    }

    /**
     * Loads the saved data, or starts with empty data when nothing was saved.
     */
    public static void Load()
    {
        // A missing file gives a new AppData with empty project and cache lists.
        current = loadXml<AppData>(dataFile);
    }

    public void Save()
    {
        saveXml(dataFile, this);
    }

    /**
     * Returns the SHA-256 hash of the text as lowercase hex; an empty text stays empty.
     */
    public static string ToSha256(string value)
    {
        // A null text comes back as null.
        if (string.IsNullOrEmpty(value))
            return value;

        // 32 hash bytes give 64 hex characters, two lowercase digits per byte.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return string.Concat(hash.Select(b => b.ToString("x2")));
    }

    /**
     * Returns the offline cache of a project, added when missing.
     */
    public static AppOfflineCache GetOfflineCache(string projectID)
    {
        // A new cache is only added in memory; it is written to disk the next time Save runs.
        AppOfflineCache cache = current.OfflineCaches.FirstOrDefault(c => c.ProjectID == projectID);
        if (cache == null)
        {
            cache = new AppOfflineCache { ProjectID = projectID };
            current.OfflineCaches.Add(cache);
        }
        return cache;
    }

    /**
     * Returns the permissions of the current user in a project: the owner may do everything,
     * a user the project is shared with has the share's permissions, anyone else has none.
     */
    public static AppProjectShare GetProjectPermissions(AppProject project)
    {
        // This needs a logged-in user, and the returned share carries the e-mail in lowercase.
        string email = current.User.EMail.ToLower();
        if (string.Equals(project.OwnerEMail, email, StringComparison.OrdinalIgnoreCase))
        {
            return new AppProjectShare
            {
                ProjectID = project.ID,
                EMail = email,
                ModelPermission = Permission.Write,
                CommentsPermission = Permission.Write,
                PhotosPermission = Permission.Write,
                ReportsPermission = Permission.Write,
                BcfPermission = Permission.Write,
                SettingsPermission = Permission.Write,
                UserRole = Role.OwnerOrSupervision
            };
        }

        AppProjectShare share = project.Shares.FirstOrDefault(s => string.Equals(s.EMail, email, StringComparison.OrdinalIgnoreCase));
        // A user with no share gets a new share that holds only the project and the e-mail.
        return share ?? new AppProjectShare { ProjectID = project.ID, EMail = email };
    }

    /**
     * Loads the photos and documents of a project from the service and keeps them for offline use;
     * without a connection the kept list is handed back.
     */
    public static void ReloadAttachments(string projectID, Action<AppAttachmentList> callback)
    {
        string file = Path.Combine(getProjectFolder(projectID), "attachments.xml");
        NetworkScript.current.SendRequest<AppAttachmentList>(projectID, "Attachments", new IDList(), result =>
        {
            // A successful answer overwrites the kept list before the caller sees it.
            saveXml(file, result);
            callback(result);
        }, error =>
        {
            // On any error the kept list is handed back, or an empty list when nothing was kept;
            // the caller gets no error.
            callback(loadXml<AppAttachmentList>(file));
        });
    }

    /**
     * Hands back the file of a photo: the cached one, else it is downloaded into the cache first.
     */
    public static void GetPictureContent(string projectID, string pictureID, Action<string> callback)
    {
        string file = GetPictureContentFile(pictureID);
        if (File.Exists(file))
        {
            callback(file);
            return;
        }

        // The loader is only shown while a download runs; a cached file is handed back at once.
        BimApp.current.loader.SetActive(true);
        NetworkScript.current.DownloadPictureContent(projectID, pictureID, file, () =>
        {
            BimApp.current.loader.SetActive(false);
            callback(file);
        }, error =>
        {
            BimApp.current.loader.SetActive(false);
            // A partial file is removed, so the File.Exists check above will not later hand it out
            // as cached; on error the callback is never called.
            if (File.Exists(file))
                File.Delete(file);
            AppCanvas.current.ShowInfoPopup("ERROR", error);
        });
    }

    public static string GetPictureContentFile(string pictureID)
    {
        return getContentFile("pictures", pictureID);
    }

    public static void CachePictureContent(string projectID, string pictureID, byte[] content)
    {
        File.WriteAllBytes(GetPictureContentFile(pictureID), content);
    }

    public static void DeletePictureFromCache(string projectID, string pictureID)
    {
        File.Delete(GetPictureContentFile(pictureID));
        // The file is deleted first, then the entry leaves the offline cache and the data is
        // saved.
        GetOfflineCache(projectID).Pictures.RemoveAll(p => p.ID == pictureID);
        current.Save();
    }

    public static string GetDocumentContentFile(string documentID)
    {
        return getContentFile("documents", documentID);
    }

    public static void CacheDocumentContent(string projectID, string documentID, byte[] content)
    {
        File.WriteAllBytes(GetDocumentContentFile(documentID), content);
    }

    public static void DeleteDocumentFromCache(string projectID, string documentID)
    {
        File.Delete(GetDocumentContentFile(documentID));
        GetOfflineCache(projectID).Documents.RemoveAll(d => d.ID == documentID);
        current.Save();
    }

    public static void SaveTopicsCache(string projectID, TopicList list)
    {
        saveXml(Path.Combine(getProjectFolder(projectID), "topics.xml"), list);
    }

    public static TopicList GetTopicsCache(string projectID)
    {
        return loadXml<TopicList>(Path.Combine(getProjectFolder(projectID), "topics.xml"));
    }

    public static void SaveCommentsCache(string projectID, string topicID, TopicCommentList list)
    {
        // Each topic keeps its comments in a file of its own named after the topic ID.
        saveXml(Path.Combine(getProjectFolder(projectID), "comments_" + topicID + ".xml"), list);
    }

    public static TopicCommentList GetCommentsCache(string projectID, string topicID)
    {
        return loadXml<TopicCommentList>(Path.Combine(getProjectFolder(projectID), "comments_" + topicID + ".xml"));
    }

    /**
     * Loads a schedule file (schedule.bin holds the XML of the schedule); a project without one has an empty schedule.
     */
    public static AppSchedule LoadSchedule(string file)
    {
        // A missing file gives an empty schedule.
        return loadXml<AppSchedule>(file);
    }

    public static AppSchedule LoadSchedule(AppProject project)
    {
        return LoadSchedule(Path.Combine(project.GetFolder(), "schedule.bin"));
    }

    private static string getProjectFolder(string projectID)
    {
        // This throwaway project only has its ID set, so GetFolder works from the ID alone.
        return new AppProject { ID = projectID }.GetFolder();
    }

    private static string getContentFile(string folder, string id)
    {
        string dir = Path.Combine(Application.persistentDataPath, folder);
        // The folder is created on first use, and the ID is used as the file name as it is.
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        return Path.Combine(dir, id);
    }

    private static T loadXml<T>(string file) where T : new()
    {
        // A missing file gives a new, empty object; a file that cannot be read as XML throws.
        if (!File.Exists(file))
            return new T();

        using (FileStream stream = File.OpenRead(file))
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }

    private static void saveXml<T>(string file, T obj)
    {
        // File.Create replaces any earlier file with the same name.
        using (FileStream stream = File.Create(file))
            new XmlSerializer(typeof(T)).Serialize(stream, obj);
    }
}
