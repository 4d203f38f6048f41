/*
 * Fetches a project's BCF data from the server, fills four filter buttons from its value lists,
 * and rebuilds a list of topic entries sorted with the most recently modified first, keeping only
 * topics that match every filter that has options. LoadView must run first because it sets the
 * project that every network call uses. The fetched data is kept in a field that filtering,
 * opening and adding topics all read, so those need a completed fetch. New topics are built
 * locally with default values and handed to the topic view. BCF zip files are uploaded and
 * downloaded through native pickers on mobile or the app's file browser elsewhere.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;

/**
 * BCF topics list.
 */
public class BcfListView : MonoBehaviour
{
    // GUI components
    public FilterButtonScript filter_type;
    public FilterButtonScript filter_status;
    public FilterButtonScript filter_priority;
    public FilterButtonScript filter_stage;
    /// <summary>
    /// Every child of this transform is destroyed on each reload and filter change, so it should
    /// hold nothing but generated topic entries.
    /// </summary>
    public Transform content; // Used as parent of topic elements
    public GameObject prefab;
    public GameObject loader;
    public BcfTopicView topicView;

    // Current project
    private AppProject _project;

    // Current BCF data
    private BCF bcf;

    /// <summary>
    /// Entry point: stores the project before fetching, since the reload, upload and download
    /// handlers all read it.
    /// </summary>
    public void LoadView(AppProject project)
    {
        _project = project;
        ReloadList();
    }

    /// <summary>
    /// Clears the list and shows the loader; on success the data is stored and the list rebuilt,
    /// while on error the previously loaded data stays in the field and only a popup appears.
    /// </summary>
    public void ReloadList()
    {
        // remove current data
        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }
        loader.SetActive(true);

        // connect to server and fetch data
        NetworkScript.current.SendRequest<BCF>(_project.ID, "GetBcf", _project, (BCF _bcf) =>
        {
            bcf = _bcf;
            loader.SetActive(false);
            loadBcf();
        }, (string error) =>
        {
            loader.SetActive(false);
            AppCanvas.current.ShowInfoPopup("ERROR", error);
        }, false);
    }

    /**
     * Load BCF data
     */
    void loadBcf()
    {
        // 1. Populate menus
        filter_type.SetOptions(bcf.Types.Select(item => item.Value).ToArray(), true);
        filter_status.SetOptions(bcf.Status.Select(item => item.Value).ToArray(), true);
        filter_priority.SetOptions(bcf.Priorities.Select(item => item.Value).ToArray(), true);
        filter_stage.SetOptions(bcf.Stages.Select(item => item.Value).ToArray(), true);

        // 2. Add objects to list
        OnFilterChanged();
    }

    /**
     * A filter has been changed
     */
    public void OnFilterChanged()
    {
        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }

        // Order by date and apply filters
        var orderedTopics = bcf.Topics.OrderBy((t) => t.ModifiedDate).Reverse();
        // Sorting ascending and then reversing puts the newest ModifiedDate first.
        foreach (var topic in orderedTopics)
        {
            // 1. Check filters
            if (filter_type.options.Length > 0 && !filter_type.selectedOptions.Contains(topic.TopicType))
                continue;
            // Each check is skipped when its filter has no options, so an empty value list never
            // hides topics; otherwise the topic's value must be selected, e.g. with options Open
            // and Closed and only Open selected, a Closed topic is dropped.
            if (filter_status.options.Length > 0 && !filter_status.selectedOptions.Contains(topic.TopicStatus))
                continue;
            if (filter_priority.options.Length > 0 && !filter_priority.selectedOptions.Contains(topic.Priority))
                continue;
            if (filter_stage.options.Length > 0 && !filter_stage.selectedOptions.Contains(topic.Stage))
                continue;

            // 2. Create item
            var desc = string.Format("Author: <b>{0}</b>, {1}\nAssigned to: <b>{2}</b>\nType: <b>{3}</b>, Status: <b>{4}</b>, Priority: <b>{5}</b>, Stage: <b>{6}</b>",
                topic.ModifiedAuthor, topic.ModifiedDate.ToShortDateString(), topic.AssignedTo, topic.TopicType, topic.TopicStatus, topic.Priority, topic.Stage);

            // The prefab must have children named Title and Details carrying Text components and a
            // Button on its root, or the lookups below fail.
            var entry = Instantiate(prefab, content);
            entry.transform.Find("Title").GetComponent<Text>().text = topic.Title;
            entry.transform.Find("Details").GetComponent<Text>().text = desc;
            // The foreach variable is fresh on each iteration, so every button opens its own
            // topic.
            entry.GetComponent<Button>().onClick.AddListener(() => openTopic(topic));
        }
    }

    void openTopic(BcfTopic topic)
    {
        // The view is activated before it is filled with the topic.
        topicView.gameObject.SetActive(true);
        topicView.LoadTopic(_project, bcf, topic, false);
    }

    /**
     * Add a BCF Topic (no network access)
     */
    public void OnClick_AddTopic()
    {
        // Only Write permission may create topics; any other level shows a popup and stops.
        if (BimApp.current.projectPage.projectPermissions.BcfPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        var topic = new BcfTopic();
        topic.ID = Guid.NewGuid().ToString();
        // Guid and ServerAssignedId reuse the same new ID, so the three values match.
        topic.Guid = topic.ID; //Must be unique
        topic.CreationAuthor = AppData.current.User.EMail;
        topic.CreationDate = DateTime.Now;
        topic.ModifiedAuthor = topic.CreationAuthor;
        topic.ModifiedDate = topic.CreationDate;
        // Each field takes the first value of its list when one exists; otherwise TopicType and
        // TopicStatus stay empty strings while Priority and Stage stay null.
        if (bcf.Types.Count > 0)
        {
            topic.TopicType = bcf.Types.First().Value;
        }
        if (bcf.Status.Count > 0)
        {
            topic.TopicStatus = bcf.Status.First().Value;
        }
        if (bcf.Priorities.Count > 0)
        {
            topic.Priority = bcf.Priorities.First().Value;
        }
        if (bcf.Stages.Count > 0)
        {
            topic.Stage = bcf.Stages.First().Value;
        }
        topic.ServerAssignedId = topic.ID;

        // The topic is not added to the loaded BCF data here; it is only handed to the topic view.
        topicView.LoadTopic(_project, bcf, topic, false);
        topicView.gameObject.SetActive(true);

        // add an initial viewpoint
        topicView.AddViewpoint();
    }

    /**
     * Upload BCF file to project using the selected file
     */
    public void OnClick_Upload()
    {
        if (BimApp.current.projectPage.projectPermissions.BcfPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        // The mobile path uses the native picker; all other platforms use the app's file browser.
        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // Permission is requested only when not already granted; if it is still refused, the
            // method returns without a message.
            if (NativeFilePicker.CheckPermission(false) != NativeFilePicker.Permission.Granted &&
                NativeFilePicker.RequestPermission(false) != NativeFilePicker.Permission.Granted)
                return;

            string[] types = new string[] { "*/*" };
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // On iOS the picker filters by the BCF zip type identifier instead of accepting
                // any file.
                types = new string[] { "com.buildingsmart.bcfzip" };
            }

            NativeFilePicker.PickFile((string file) =>
            {
                // An empty path means the user cancelled the picker.
                if (string.IsNullOrEmpty(file))
                    // Operation cancelled
                    return;

                BimApp.current.loader.SetActive(true);
                NetworkScript.current.UploadFile("UploadBcf", _project, file, () =>
                {
                    BimApp.current.loader.SetActive(false);
                    ReloadList();
                }, (string error) =>
                {
                    BimApp.current.loader.SetActive(false);
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
                });
            }, types);
        }
        else
        {
            BimApp.current.fileBrowser.Browse("*.bcfzip", file =>
            {
                BimApp.current.loader.SetActive(true);
                NetworkScript.current.UploadFile("UploadBcf", _project, file, () =>
                {
                    BimApp.current.loader.SetActive(false);
                    ReloadList();
                }, (string error) =>
                {
                    BimApp.current.loader.SetActive(false);
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
                });
            });
        }
    }

    /**
     * Download BCF data as zip file
     */
    public void OnClick_Download()
    {
        // Remove unsupported characters from file name
        string altName = "";
        // Spaces become underscores, and every character outside the allowed set is dropped, e.g.
        // "Site A-1" becomes "Site_A-1" and then "Site_A1".
        string fileName = _project.Name.Replace(' ', '_');
        for (int i = 0; i < fileName.Length; i++)
        {
            char c = fileName[i];
            if ("abcdefghijklmnopqrstuvwxyzäöüABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÜ0123456789_".Contains(c.ToString()))
            {
                altName += c.ToString();
            }
        }
            
        // The suggested name is the sanitized project name plus the current date in _yyyy_MM_dd
        // form and the .bcfzip extension.
        BimApp.current.fileBrowser.SaveFileDialog(altName + DateTime.Now.ToString("_yyyy_MM_dd") + ".bcfzip", filepath =>
        {
            var directory = System.IO.Path.GetDirectoryName(filepath);
            // The target folder is created when missing so the download can write the file.
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            BimApp.current.loader.SetActive(true);
            BimApp.current.network.DownloadFile("DownloadBcf", _project.ID, filepath, () =>
            {
                BimApp.current.loader.SetActive(false);
                // On Android the saved file is passed to the native exporter; other platforms only
                // report the path.
                if (Application.platform == RuntimePlatform.Android)
                {
                    NativeFilePicker.ExportFile(filepath);
                }
                else
                {
                    // Just show a popup
                    AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", filepath);
                }
            }, (string error) =>
            {
                BimApp.current.loader.SetActive(false);
                AppCanvas.current.ShowInfoPopup("ERROR", error);
            });
        });
    }

}
