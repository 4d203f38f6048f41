/*
 * Shows and edits one BCF topic in a Unity panel, filling the form fields and building one prefab
 * row per comment and viewpoint under content. LoadTopic must run first, because every other
 * method reads the project, bcf and topic it stores. Comments and viewpoints created here are held
 * in newComments and newViewpoints, and they are drawn whenever LoadTopic runs with isReload set.
 * OnClick_Apply writes the form back into the topic and sends it, with those unsaved items, in a
 * new BCF. AddViewpoint records the camera, clip plane, visibility and a snapshot in model-local
 * space, and setViewpoint turns that record back into world space.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class BcfTopicView : MonoBehaviour
{
    public Transform content;

    public SelectButtonScript select_type;
    public SelectButtonScript select_status;
    public SelectButtonScript select_priority;
    public SelectButtonScript select_stage;
    public FilterButtonScript select_labels;
    public InputField input_AssignedTo;
    public InputField input_Title;
    public InputField input_Description;

    public GameObject commentPrefab;

    public GameObject viewpointPrefab;

    [Header("Comments")]
    public GameObject commentsView;
    public InputField input_Comment;

    private AppProject project;
    private BcfTopic topic;
    private BCF bcf;

    /// <summary>
    /// Every row LoadTopic instantiates; the next LoadTopic destroys and clears them so rows never
    /// pile up.
    /// </summary>
    List<GameObject> tempObjects = new List<GameObject>();
    /// <summary>
    /// Items made in this panel and not yet saved; kept across reloads, cleared on a fresh load,
    /// and sent by OnClick_Apply.
    /// </summary>
    List<BcfComment> newComments = new List<BcfComment>();
    List<BcfViewpoint> newViewpoints = new List<BcfViewpoint>();

    public void LoadTopic(AppProject _project, BCF _bcf, BcfTopic _topic, bool isReload = false)
    {
        project = _project;
        bcf = _bcf;
        topic = _topic;

        foreach (var g in tempObjects)
            Destroy(g);
        tempObjects.Clear();

        // On a reload the form keeps whatever the user has typed; only a fresh load overwrites it
        // from the topic.
        if (!isReload)
        {
            select_type.SetOptions(bcf.Types.Select(item => item.Value).ToArray(), topic.TopicType);
            select_status.SetOptions(bcf.Status.Select(item => item.Value).ToArray(), topic.TopicStatus);
            select_priority.SetOptions(bcf.Priorities.Select(item => item.Value).ToArray(), topic.Priority);
            select_stage.SetOptions(bcf.Stages.Select(item => item.Value).ToArray(), topic.Stage);
            select_labels.SetOptions(bcf.Labels.Select(item => item.Value).ToArray(), topic.GetLabels());

            input_AssignedTo.text = topic.AssignedTo;
            input_Title.text = topic.Title;
            input_Description.text = topic.Description;
        }

        // Stored comments are matched by topic ID and sorted oldest first, and unsaved ones are
        // drawn after them in the order they were added.
        var comments = bcf.Comments.Where(c => c.TopidID == topic.ID).OrderBy(c => c.Date);
        foreach (var comment in comments)
        {
            GameObject g = Instantiate(commentPrefab, content);
            tempObjects.Add(g);
            // Row text is the author in bold, the comment, then the date in the short general "g"
            // format, each on its own line.
            g.GetComponentInChildren<Text>().text = String.Format("<b>{0}:</b>\n{1}\n{2}", comment.Author, comment.Comment, comment.Date.ToString("g"));
        }
        if (isReload)
        {
            foreach (var comment in newComments)
            {
                GameObject g = Instantiate(commentPrefab, content);
                tempObjects.Add(g);
                g.GetComponentInChildren<Text>().text = String.Format("<b>{0}:</b>\n{1}\n{2}", comment.Author, comment.Comment, comment.Date.ToString("g"));
            }
        }
        else
            newComments.Clear();

        var viewpoints = bcf.Viewpoints.Where(v => v.TopidID == topic.ID);
        foreach (var viewpoint in viewpoints)
        {
            GameObject g = Instantiate(viewpointPrefab, content);
            tempObjects.Add(g);
            // Any exception while setting the snapshot is swallowed, so the row keeps the prefab's
            // own image.
            try { g.GetComponentInChildren<Image>().sprite = PagePhotos.loadSprite(viewpoint.Snapshot); } catch { }
            // The lambda captures the foreach variable, which in C# 5 and later is new on each
            // pass, so each button restores its own viewpoint.
            g.AddComponent<Button>().onClick.AddListener(() => { setViewpoint(viewpoint);});
        }
        if (isReload)
        {
            foreach (var viewpoint in newViewpoints)
            {
                GameObject g = Instantiate(viewpointPrefab, content);
                tempObjects.Add(g);
                try { g.GetComponentInChildren<Image>().sprite = PagePhotos.loadSprite(viewpoint.Snapshot); } catch { }
                g.AddComponent<Button>().onClick.AddListener(() => { setViewpoint(viewpoint); });
            }
        }
        else
            newViewpoints.Clear();
    }

    public void OnClick_NewComment()
    {
        input_Comment.text = "";
        commentsView.SetActive(true);
    }

    public void OnClick_ApplyComment()
    {
        // The new comment gets one fresh GUID as both ID and Guid and the current user's email as
        // author; it is only stored locally, and the reload redraws rows without touching the
        // form.
        commentsView.SetActive(false);

        BcfComment comment = new BcfComment();
        comment.ID = Guid.NewGuid().ToString();
        comment.TopidID = topic.ID;
        comment.Guid = comment.ID;
        comment.Author = AppData.current.User.EMail;
        comment.Comment = input_Comment.text;
        comment.Date = DateTime.Now;
        newComments.Add(comment);
        LoadTopic(project, bcf, topic, true);
    }

    public void OnClick_Apply()
    {
        // These writes change the topic instance itself, the same object the caller passed to
        // LoadTopic.
        topic.TopicType = select_type.selectedOption;
        topic.TopicStatus = select_status.selectedOption;
        topic.Priority = select_priority.selectedOption;
        topic.Stage = select_stage.selectedOption;
        topic.SetLabels(select_labels.selectedOptions.ToList());

        topic.AssignedTo = input_AssignedTo.text;
        topic.Title = input_Title.text;
        topic.Description = input_Description.text;
        topic.ModifiedAuthor = AppData.current.User.EMail;
        topic.ModifiedDate = DateTime.Now;

        // Only this topic and the unsaved comments and viewpoints are sent, not the whole loaded
        // BCF.
        BCF updatedBCF = new BCF();
        updatedBCF.Topics.Add(topic);
        foreach (var comment in newComments)
            updatedBCF.Comments.Add(comment);
        foreach (var viewpoint in newViewpoints)
            updatedBCF.Viewpoints.Add(viewpoint);

        // On success the panel hides, the parent BcfListView reloads and the project page is
        // notified; on error a popup shows and the panel stays open with its edits.
        NetworkScript.current.SendRequest<AppProject>(project.ID, "SaveBcf", updatedBCF, (p) =>
        {
            gameObject.SetActive(false);
            transform.parent.GetComponent<BcfListView>().ReloadList();
            BimApp.current.projectPage.OnProjectAddedContent();
        }, (error) =>
        {
            AppCanvas.current.ShowInfoPopup("ERROR", error, null);
        }, false);
    }

    public void AddViewpoint()
    {
        ModelViewer modelViewer = BimApp.current.projectPage.viewer;
        ModelScript modelScript = modelViewer.bimModel;
        var viewerCamera = modelViewer.viewerCamera;

        BcfViewpoint viewpoint = new BcfViewpoint();
        viewpoint.ID = Guid.NewGuid().ToString();
        viewpoint.Guid = viewpoint.ID;
        viewpoint.TopidID = topic.ID;
        // A camera with orthographic off is stored as perspective.
        viewpoint.Perspective = !viewerCamera.orthographic;

        // Pose is stored in the model's local space so it still fits after the model is moved,
        // rotated or scaled; MultiplyPoint applies translation, MultiplyVector does not.
        Vector3 pos = modelScript.transform.worldToLocalMatrix.MultiplyPoint(viewerCamera.transform.position);
        Vector3 dir = modelScript.transform.worldToLocalMatrix.MultiplyVector(viewerCamera.transform.forward);
        Vector3 up = modelScript.transform.worldToLocalMatrix.MultiplyVector(viewerCamera.transform.up);
        viewpoint.CameraViewPoint_X = pos.x;
        viewpoint.CameraViewPoint_Y = pos.y;
        viewpoint.CameraViewPoint_Z = pos.z;
        viewpoint.CameraDirection_X = dir.x;
        viewpoint.CameraDirection_Y = dir.y;
        viewpoint.CameraDirection_Z = dir.z;
        viewpoint.CameraUpVector_X = up.x;
        viewpoint.CameraUpVector_Y = up.y;
        viewpoint.CameraUpVector_Z = up.z;

        // The float cast avoids integer division: a 1920x1080 target gives about 1.78 rather than
        // 1.
        viewpoint.AspectRatio = (float)viewerCamera.targetTexture.width / viewerCamera.targetTexture.height;
        viewpoint.Perspective_FieldOfView = viewerCamera.fieldOfView;
        // Field of view and orthographic size are both stored whichever projection is active.
        viewpoint.Orthogonal_ViewToWorldScale = viewerCamera.orthographicSize;

        viewpoint.ClippingPlane = modelViewer.clipPlane.gameObject.activeSelf;
        // Clip plane location and direction are written only when the plane object is active.
        if (viewpoint.ClippingPlane)
        {
            pos = modelScript.transform.worldToLocalMatrix.MultiplyPoint(modelViewer.clipPlane.position);
            dir = modelScript.transform.worldToLocalMatrix.MultiplyVector(modelViewer.clipPlane.forward);
            viewpoint.ClippingPlaneLocation_X = pos.x;
            viewpoint.ClippingPlaneLocation_Y = pos.y;
            viewpoint.ClippingPlaneLocation_Z = pos.z;
            viewpoint.ClippingPlaneDirection_X = dir.x;
            viewpoint.ClippingPlaneDirection_Y = dir.y;
            viewpoint.ClippingPlaneDirection_Z = dir.z;
        }

        // DefaultVisibility is the majority state of the model's direct children, ties counting as
        // visible: 7 shown and 3 hidden gives true, so only the 3 hidden ones go into the
        // exception list.
        int activeCount = 0;
        int inactiveCount = 0;
        foreach (Transform child in modelScript.transform)
            if (child.gameObject.activeSelf)
                activeCount++;
            else
                inactiveCount++;
        viewpoint.DefaultVisibility = (activeCount >= inactiveCount);

        List<string> exceptions = new List<string>();
        foreach (Transform child in modelScript.transform)
        {
            // Each child whose state differs from the default is named by product ID; that ID is
            // looked up by value in the product table to get its key code, parse failures are
            // skipped by the catch, and each code is added once.
            if(child.gameObject.activeSelf != viewpoint.DefaultVisibility)
                try
                {
                    int productID = int.Parse(child.gameObject.name);
                    var entry = project.GetProductIdTable().Where(item => item.Value == productID).FirstOrDefault();
                    if (!exceptions.Contains(entry.Key))
                        exceptions.Add(entry.Key);
                }
                catch { }
        }
        viewpoint.SetVisibilityExceptions(exceptions);

        Texture2D snapshot = new Texture2D(viewerCamera.targetTexture.width, viewerCamera.targetTexture.height, TextureFormat.RGB24, false);
        // ReadPixels copies from RenderTexture.active, so the camera's target must be made active
        // first; Apply uploads the pixels, the result is encoded as JPG at quality 80, and the
        // temporary texture is then destroyed.
        RenderTexture.active = viewerCamera.targetTexture;
        snapshot.ReadPixels(new Rect(0, 0, viewerCamera.targetTexture.width, viewerCamera.targetTexture.height), 0, 0);
        snapshot.Apply();
        viewpoint.Snapshot = snapshot.EncodeToJPG(80);
        Destroy(snapshot);

        // The viewpoint is only queued here; it is drawn on the next reload and saved by
        // OnClick_Apply.
        newViewpoints.Add(viewpoint);
    }

    void setViewpoint(BcfViewpoint viewpoint)
    {
        ModelViewer modelViewer = BimApp.current.projectPage.viewer;
        ModelScript modelScript = modelViewer.bimModel;
        var viewerCamera = modelViewer.viewerCamera;

        Vector3 pos = new Vector3((float)viewpoint.CameraViewPoint_X, (float)viewpoint.CameraViewPoint_Y, (float)viewpoint.CameraViewPoint_Z);
        Vector3 dir = new Vector3((float)viewpoint.CameraDirection_X, (float)viewpoint.CameraDirection_Y, (float)viewpoint.CameraDirection_Z);
        Vector3 up = new Vector3((float)viewpoint.CameraUpVector_X, (float)viewpoint.CameraUpVector_Y, (float)viewpoint.CameraUpVector_Z);
        // Stored local values are cast to float and turned back into world space with the model's
        // current transform, the inverse of AddViewpoint.
        pos = modelScript.transform.localToWorldMatrix.MultiplyPoint(pos);
        dir = modelScript.transform.localToWorldMatrix.MultiplyVector(dir);
        up = modelScript.transform.localToWorldMatrix.MultiplyVector(up);
        viewerCamera.transform.position = pos;
        // LookRotation points the camera along dir and uses up to fix its roll.
        viewerCamera.transform.rotation = Quaternion.LookRotation(dir, up);

        if (viewpoint.ClippingPlane)
        {
            pos = new Vector3((float)viewpoint.ClippingPlaneLocation_X, (float)viewpoint.ClippingPlaneLocation_Y, (float)viewpoint.ClippingPlaneLocation_Z);
            dir = new Vector3((float)viewpoint.ClippingPlaneDirection_X, (float)viewpoint.ClippingPlaneDirection_Y, (float)viewpoint.ClippingPlaneDirection_Z);
            pos = modelScript.transform.localToWorldMatrix.MultiplyPoint(pos);
            dir = modelScript.transform.localToWorldMatrix.MultiplyVector(dir);
            modelViewer.clipPlane.position = pos;
            // The up hint becomes right when the direction is exactly Vector3.up, because
            // LookRotation has no defined roll when forward and up are parallel; only exact
            // equality is checked.
            modelViewer.clipPlane.rotation = Quaternion.LookRotation(dir, (dir == Vector3.up ? Vector3.right : Vector3.up));
            modelViewer.clipPlane.gameObject.SetActive(true);
        }
        else
        {
            modelViewer.clipPlane.gameObject.SetActive(false);
        }

        // Every child is first set to the default, then the product instances of each exception
        // code are set the other way; codes missing from the table are skipped, and this order
        // matters.
        foreach (Transform child in modelScript.transform)
            child.gameObject.SetActive(viewpoint.DefaultVisibility);

        foreach (string code in viewpoint.GetVisibilityExceptions())
        {
            int productID;
            if (project.GetProductIdTable().TryGetValue(code, out productID))
                foreach (GameObject g in modelScript.GetProductInstances(productID))
                    g.SetActive(!viewpoint.DefaultVisibility);
        }

        // The viewer is redrawn once, after the camera, clip plane and visibility have all
        // changed.
        modelViewer.Redraw();
    }
}
