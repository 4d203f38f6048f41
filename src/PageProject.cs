/*
 * Runs the project screen around a 3D model viewer: four side panels that slide in and out (model
 * tree, comments, properties, BCF), a node options dialog, a topic popup, picture and document
 * uploads, and a 4D schedule simulation. Start hooks the viewer's marker and product click
 * callbacks into this page. Tree and viewer clicks both end in OnTreeNodeClick, which stores the
 * selected node, pointer position and product IDs that the option buttons later act on. Topics and
 * comments come from BimApp.current.network, fall back to AppData caches when a request fails, and
 * are merged with the per-project offline cache. Items created while a request fails with
 * "CONNECTION_ERROR" are stored in that offline cache under temporary IDs.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Panel visibility is split into a target flag (xxxVisible) and an animation progress (xxxScale, 0
/// to 1) that Update moves toward the flag each frame. Any method that changes a flag only starts
/// an animation; Update finishes it.
/// </summary>
public class PageProject : PageScript
{
    /// <summary>
    /// Path of the properties file that PropertiesFileReader scans in
    /// OnClick_NodeOptions_Properties.
    /// </summary>
    public string dataFile;
    public ModelViewer viewer;
    public AppProject project;
    /// <summary>
    /// Per-user rights for this project: CommentsPermission gates topic send and delete,
    /// PhotosPermission gates pictures and also document upload and delete.
    /// </summary>
    public AppProjectShare projectPermissions;

    public GameObject toolsPanel;

    [Header("tree")]
    public RectTransform tree;
    public Transform treeContent;
    public GameObject treeNodePrefab;
    public Sprite treeNodeIconGroup;
    public Sprite treeNodeIconElement;

    [Header("comments")]
    public RectTransform comm;
    public Transform commContent;
    public GameObject commNodePrefab;
    public Toggle commToggleRed;
    public Toggle commToggleYellow;
    public Toggle commToggleGreen;

    [Header("bcf")]
    public RectTransform bcf;
    public Transform bcfContent;
    public GameObject bcfButton;

    [Header("node options")]
    public Text title;

    public FadePanel nodeOptionsDialog;
    public Text nodeOptionsDialog_Title;
    public GameObject nodeOptionsDialog_PropsBtn;
    public GameObject nodeOptionsDialog_CommentsBtn;
    public GameObject nodeOptionsDialog_PhotosBtn;
    public GameObject nodeOptionsDialog_DocumentsBtn;

    /// <summary>
    /// Target state of the tree panel; treeScale is its animation progress, 0 fully hidden and 1
    /// fully shown.
    /// </summary>
    public bool treeVisible = false;
    private float treeScale = 0;

    public bool commVisible = false;
    private float commScale = 0;

    public bool bcfVisible = false;
    private float bcfScale = 0;

    public RectTransform props;
    public Text props_Title;
    public Transform propsContent;
    public bool propsVisible = false;
    private float propsScale = 0;

    public GameObject propertySetPrefab;
    public GameObject propertyPrefab;

    [Header("Topic Popup")]
    public FadePanel topicPopup;
    public InputField topicPopup_title;
    public InputField topicPopup_comment;
    public Dropdown topicPopup_status;
    public Transform topicPopup_commentList;
    public GameObject topicPopup_commentPrefab;

    [Header("4D")]
    public FadePanel panel4D;
    public GameObject button_4D;
    public Text panel4D_label;
    public Text panel4D_list;

    /// <summary>
    /// Each viewer callback is assigned only when it is still null, so a handler set elsewhere is
    /// kept.
    /// </summary>
    void Start()
    {
        if (viewer.onProductClick == null)
            viewer.onProductClick = OnProductClick;

        if (viewer.onTopicMarkerClick == null)
            viewer.onTopicMarkerClick = onTopicSelected;

        if (viewer.onPictureMarkerClick == null)
            viewer.onPictureMarkerClick = onPictureClick;

        if (viewer.onDocumentMarkerClick == null)
            viewer.onDocumentMarkerClick = onDocumentClick;
    }

    /// <summary>
    /// Each panel's scale moves toward 1 or 0 at 3 units per second of unscaled time, so a full
    /// slide takes about a third of a second and still runs when Time.timeScale is 0.
    /// </summary>
    void Update()
    {
        //Tree animation
        if (treeVisible)
            treeScale = Mathf.Clamp(treeScale + Time.unscaledDeltaTime * 3, 0, 1);
        else
            treeScale = Mathf.Clamp(treeScale - Time.unscaledDeltaTime * 3, 0, 1);

        // The fourth root eases the motion so the panel moves fast at first and then slows: scale
        // 0.0625 already gives t = 0.5, and scale 0.5 gives about 0.84. The pivot's x moves from 0
        // to 1, which shifts the panel across its own width.
        float t = Mathf.Pow(Mathf.Pow(treeScale, 0.5f), 0.5f);
        tree.pivot = new Vector2(t, 0.5f);

        // The object is deactivated only when the hide animation has reached exactly 0, which the
        // clamp guarantees. Deactivating earlier would cut the slide-out short.
        if (!treeVisible && treeScale == 0)
            tree.gameObject.SetActive(false);

        //Comments animation
        if (commVisible)
            commScale = Mathf.Clamp(commScale + Time.unscaledDeltaTime * 3, 0, 1);
        else
            commScale = Mathf.Clamp(commScale - Time.unscaledDeltaTime * 3, 0, 1);

        t = Mathf.Pow(Mathf.Pow(commScale, 0.5f), 0.5f);
        comm.pivot = new Vector2(t, 0.5f);

        if (!commVisible && commScale == 0)
            comm.gameObject.SetActive(false);

        //Properties animation
        if (propsVisible)
            propsScale = Mathf.Clamp(propsScale + Time.unscaledDeltaTime * 3, 0, 1);
        else
            propsScale = Mathf.Clamp(propsScale - Time.unscaledDeltaTime * 3, 0, 1);

        t = Mathf.Pow(Mathf.Pow(propsScale, 0.5f), 0.5f);
        props.pivot = new Vector2(t, 0.5f);

        if (!propsVisible && propsScale == 0)
            props.gameObject.SetActive(false);

        //Bcf animation
        if (bcfVisible)
            bcfScale = Mathf.Clamp(bcfScale + Time.unscaledDeltaTime * 3, 0, 1);
        else
            bcfScale = Mathf.Clamp(bcfScale - Time.unscaledDeltaTime * 3, 0, 1);

        t = Mathf.Pow(Mathf.Pow(bcfScale, 0.5f), 0.5f);
        bcf.pivot = new Vector2(t, 0.5f);

        if (!bcfVisible && bcfScale == 0)
            bcf.gameObject.SetActive(false);

        // Checked every frame, so the 4D button appears as soon as the viewer's schedule has at
        // least one task. The tools panel stays hidden while the 4D panel is active.
        button_4D.SetActive(viewer.GetSchedule().Tasks.Count > 0);
        toolsPanel.SetActive(!panel4D.gameObject.activeSelf);
    }

    /// <summary>
    /// Show methods restart their own slide from 0 with the pivot at 0, even if the panel was
    /// partway through hiding, and hide the other open panels so only one is shown at a time.
    /// </summary>
    public void ShowBcf()
    {
        // Only Permission.None is refused here, so read access is enough to open the BCF list.
        if (BimApp.current.projectPage.projectPermissions.BcfPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        bcfVisible = true;
        bcfScale = 0;
        bcf.pivot = new Vector2(0, 0.5f);

        bcf.gameObject.SetActive(true);
        // The list view is reloaded each time the panel opens, not only the first time.
        bcf.GetComponent<BcfListView>().LoadView(project);

        if (commVisible)
            HideComments();

        if (propsVisible)
            HideProperties();

        if (treeVisible)
            HideTree();
    }

    /// <summary>
    /// Hide methods set the scale to 1 so the slide-out always starts from fully shown. On a panel
    /// that was already hidden, as happens in OnProjectClosed, the scale jumps to 1 and decays back
    /// to 0 without ever activating the object.
    /// </summary>
    public void HideBcf()
    {
        bcfVisible = false;
        bcfScale = 1;
    }

    public void ToggleBcf()
    {
        if (bcfVisible)
            HideBcf();
        else
            ShowBcf();
    }

    public void ShowTree()
    {
        treeVisible = true;
        treeScale = 0;
        tree.pivot = new Vector2(0, 0.5f);

        tree.gameObject.SetActive(true);

        if (commVisible)
            HideComments();

        if (propsVisible)
            HideProperties();

        if (bcfVisible)
            HideBcf();
    }

    public void HideTree()
    {
        treeVisible = false;
        treeScale = 1;
    }

    public void ToggleTree()
    {
        if (treeVisible)
            HideTree();
        else
            ShowTree();
    }

    public void ShowComments()
    {
        commVisible = true;
        commScale = 0;
        comm.pivot = new Vector2(0, 0.5f);

        comm.gameObject.SetActive(true);

        if (treeVisible)
            HideTree();

        if (propsVisible)
            HideProperties();

        if (bcfVisible)
            HideBcf();

        // Topics are fetched again every time the comments panel opens.
        ReloadTopics();
    }


    /// <summary>
    /// Clears the list at once, then requests the topics. On success the result is stored with
    /// AppData.SaveTopicsCache. On any error, not only a connection error, the last cached list is
    /// shown instead.
    /// </summary>
    public void ReloadTopics()
    {
        foreach (Transform child in commContent)
        {
            Destroy(child.gameObject);
        }

        BimApp.current.network.SendRequest<TopicList>(project.ID, "Topics", new TopicList(), (TopicList list) =>
        {
            loadTopics(list);
            AppData.SaveTopicsCache(project.ID, list);
        },
        (string error) =>
        {
            TopicList list = AppData.GetTopicsCache(project.ID);
            loadTopics(list);
        });
    }

    public void ReloadAttachments()
    {
        AppData.ReloadAttachments(project.ID, (AppAttachmentList result) =>
        {
            viewer.SetAttachmentList(project, result);
        });
    }

    /// <summary>
    /// Builds the visible topic list: server topics plus offline-only topics, with statuses removed
    /// whose colour toggle is off. The same filtered list is passed to the viewer so the list and
    /// the 3D markers match. A status other than the three colours gets a white icon and is never
    /// filtered out.
    /// </summary>
    private void loadTopics(TopicList list)
    {
        List<Topic> topics = list.Topics.ToList();

        //offline cache
        var cache = AppData.GetOfflineCache(project.ID);
        topics.AddRange(cache.Topics);

        if (!commToggleRed.isOn)
            topics.RemoveAll(Key => Key.Status == TopicStatus.Red);

        if (!commToggleYellow.isOn)
            topics.RemoveAll(Key => Key.Status == TopicStatus.Yellow);

        if (!commToggleGreen.isOn)
            topics.RemoveAll(Key => Key.Status == TopicStatus.Green);

        // The list is cleared again here because loadTopics also runs from the request callbacks,
        // after ReloadTopics has already cleared it.
        foreach (Transform child in commContent)
        {
            Destroy(child.gameObject);
        }

        foreach (Topic topic in topics)
        {
            GameObject newNode = Instantiate(commNodePrefab, commContent);
            newNode.transform.Find("Title").GetComponent<Text>().text = topic.Name;
            newNode.transform.Find("Details").GetComponent<Text>().text = string.Format("{0}, {1}", topic.CreatedDate.ToShortDateString(), topic.CreatedBy);

            if (topic.Status == TopicStatus.Red)
                newNode.transform.Find("Icon").GetComponent<Image>().color = Color.red;
            else
                if (topic.Status == TopicStatus.Yellow)
                newNode.transform.Find("Icon").GetComponent<Image>().color = Color.yellow;
            else
                    if (topic.Status == TopicStatus.Green)
                newNode.transform.Find("Icon").GetComponent<Image>().color = Color.green;
            else
                newNode.transform.Find("Icon").GetComponent<Image>().color = Color.white;

            // Clicking a row closes the comments panel, opens that topic in the popup, and moves
            // the viewer to the topic's marker position.
            newNode.GetComponent<Button>().onClick.AddListener(() =>
            {
                HideComments();
                onTopicSelected(topic);

                viewer.FocusPoint(topic.GetMarkerPos());
            });
        }

        viewer.SetTopicList(topics);
    }

    /// <summary>
    /// Setting _currentTopic makes OnClick_Topic_Send update this topic instead of creating a new
    /// one, and gives OnClick_Topic_Delete its target.
    /// </summary>
    private void onTopicSelected(Topic topic)
    {
        _currentTopic = topic;

        topicPopup_comment.text = "";
        topicPopup_title.text = topic.Name;
        // The dropdown index is the integer value of TopicStatus, so the dropdown options must
        // keep the enum's order.
        topicPopup_status.value = (int)topic.Status;

        foreach (Transform child in topicPopup_commentList)
        {
            Destroy(child.gameObject);
        }

        // Comments follow the same pattern as topics: server result cached on success, cached copy
        // shown on any error.
        BimApp.current.network.SendRequest<TopicCommentList>(project.ID, "TopicComments", topic, (TopicCommentList list) =>
        {
            loadCommentList(topic.ID, list);
            AppData.SaveCommentsCache(project.ID, topic.ID, list);
        },
        (string error) =>
        {
            TopicCommentList list = AppData.GetCommentsCache(project.ID, topic.ID);
            loadCommentList(topic.ID, list);
        });

        topicPopup.Show(true);
    }

    /// <summary>
    /// Merges the server comments with offline comments whose TopicID matches, then renders each
    /// one as rich text: a coloured header of author, date and time, then the text on the next
    /// line.
    /// </summary>
    private void loadCommentList(string topicID, TopicCommentList list)
    {
        List<TopicComment> comments = list.TopicComments.ToList();

        //offline cache
        var cache = AppData.GetOfflineCache(project.ID);
        comments.AddRange(cache.Comments.Where(Key => Key.TopicID == topicID));

        foreach (Transform child in topicPopup_commentList)
        {
            Destroy(child.gameObject);
        }

        foreach (TopicComment comment in comments)
        {
            Text newNode = Instantiate(topicPopup_commentPrefab, topicPopup_commentList).GetComponent<Text>();

            // A comment whose author equals the signed-in user's e-mail gets a different header
            // colour and is right-aligned. Other comments keep the prefab's alignment.
            if (comment.CreatedBy == AppData.current.User.EMail)
            {
                newNode.text = "<color=#6495ed>" + comment.CreatedBy + ", " + comment.CreatedDate.ToShortDateString() + " " + comment.CreatedDate.ToShortTimeString() + "</color>\n" + comment.Text;
                newNode.alignment = TextAnchor.UpperRight;
            }
            else
                newNode.text = "<color=#95ba3c>" + comment.CreatedBy + ", " + comment.CreatedDate.ToShortDateString() + " " + comment.CreatedDate.ToShortTimeString() + "</color>\n" + comment.Text;
        }
    }

    public void HideComments()
    {
        commVisible = false;
        commScale = 1;
    }

    public void ToggleComments()
    {
        if (commVisible)
            HideComments();
        else
            ShowComments();
    }

    /// <summary>
    /// A change to a status toggle fetches the topics again from the network instead of filtering
    /// the list already loaded.
    /// </summary>
    public void OnCommentsFilterChanged()
    {
        ReloadTopics();
    }

    public void ShowProperties()
    {
        propsVisible = true;
        propsScale = 0;
        props.pivot = new Vector2(0, 0.5f);

        props.gameObject.SetActive(true);

        if (commVisible)
            HideComments();

        if (treeVisible)
            HideTree();

        if (bcfVisible)
            HideBcf();
    }

    public void HideProperties()
    {
        propsVisible = false;
        propsScale = 1;
    }

    public void ToggleProperties()
    {
        if (propsVisible)
            HideProperties();
        else
            ShowProperties();
    }

    /// <summary>
    /// The tree file holds an int root count and then, for each node depth first: a string name, an
    /// int product ID, an int child count, and the children in the same layout. Values are read
    /// with the ModelScript big-endian helpers. _productNames is rebuilt from scratch on every
    /// load.
    /// </summary>
    public void LoadTree(string filepath)
    {
        _productNames = new Dictionary<int, string>();

        FileStream fs = new FileStream(filepath, FileMode.Open);
        int count = ModelScript.readBigEndianInt(fs);
        List<ModelTreeData> treeData = new List<ModelTreeData>();
        readTree(fs, treeData, count);
        fs.Close();
        fs.Dispose();

        LoadTree(treeData);
    }

    /// <summary>
    /// Fills parentList with count sibling nodes and recurses into each node's Items. When a
    /// product ID appears more than once, the name of the first node read is kept in _productNames.
    /// </summary>
    private void readTree(FileStream fs, List<ModelTreeData> parentList, int count)
    {
        if (count == 0)
            return;

        for (int i = 0; i < count; i++)
        {
            ModelTreeData node = new ModelTreeData();
            node.Name = ModelScript.readBigEndianString(fs);
            node.ProductID = ModelScript.readBigEndianInt(fs);
            parentList.Add(node);

            if (!_productNames.ContainsKey(node.ProductID))
                _productNames.Add(node.ProductID, node.Name);

            int itemsCount = ModelScript.readBigEndianInt(fs);

            readTree(fs, node.Items, itemsCount);
        }
    }

    /// <summary>
    /// Only the root nodes are created here, at depth 0.
    /// </summary>
    public void LoadTree(List<ModelTreeData> treeData)
    {
        foreach (Transform child in treeContent)
        {
            Destroy(child.gameObject);
        }
        
        foreach (ModelTreeData node in treeData)
        {
        	Instantiate(treeNodePrefab, treeContent).GetComponent<ModelTreeNode>().SetData(node, 0);
        }
    }

    /// <summary>
    /// The 4D panel is closed first so the simulation ends before the model is unloaded.
    /// OnProjectClosed runs last, which sends any pending new-content notice and hides all panels.
    /// </summary>
    public void BackClick()
    {
        OnClick_4D_Close();
        viewer.UnloadModel();

        foreach (Transform child in treeContent)
        {
            Destroy(child.gameObject);
        }
        
        AppCanvas.current.FadePages(this, BimApp.current.projectsPage, true);
        OnProjectClosed();
    }

    /// <summary>
    /// The BCF button is shown only for Premium and Unlimited projects.
    /// </summary>
    public void OnProjectOpened()
    {
        hasNewContent = false;
        bcfButton.SetActive(project.Type == AppProjectType.Premium || project.Type == AppProjectType.Unlimited);
    }

    /// <summary>
    /// When content was added in this session, the server is notified once on close. The flag is
    /// cleared only on success, so after a failure the next close tries again. Connection errors
    /// are not shown to the user.
    /// </summary>
    public void OnProjectClosed()
    {
        if(hasNewContent)
        {
            BimApp.current.network.SendRequest<AppProject>(project.ID, "NotifyNewProjectContent", project, (AppProject p) =>
            {
                hasNewContent = false;
            },
            (string error) =>
            {
                if(error != "CONNECTION_ERROR")
                AppCanvas.current.ShowInfoPopup("ERROR", error);
            });
        }

        HideBcf();
        HideComments();
        HideProperties();
        HideTree();
    }

    public void OnProjectAddedContent()
    {
        hasNewContent = true;
    }

    /// <summary>
    /// Stores the selection that the option buttons act on. The properties button needs a
    /// non-negative product ID. Comments, photos and documents need a 3D point, and Vector3.zero is
    /// treated as no point, so those three buttons are hidden for it.
    /// </summary>
    public void OnTreeNodeClick(ModelTreeData node, Vector3 pointerPos)
    {
        _pointerPos = pointerPos;
        _node = node;
        _products = node.GetProducts();

        nodeOptionsDialog_Title.text = node.Name;
        nodeOptionsDialog.Show(true);
        nodeOptionsDialog_PropsBtn.SetActive(node.ProductID >= 0);
        nodeOptionsDialog_CommentsBtn.SetActive(pointerPos != Vector3.zero);
        nodeOptionsDialog_PhotosBtn.SetActive(pointerPos != Vector3.zero);
        nodeOptionsDialog_DocumentsBtn.SetActive(pointerPos != Vector3.zero);

        HideTree();
    }

    /// <summary>
    /// Builds a leaf node for a product clicked in the viewer. It uses the name from the loaded
    /// tree, or the ID as text when no tree entry exists (for example 42 becomes "42"). It then
    /// follows the same path as a tree click.
    /// </summary>
    public void OnProductClick(int prodID, Vector3 pointerPos)
    {
        string displayName = prodID.ToString();
        if(_productNames.ContainsKey(prodID))
            displayName = _productNames[prodID];

        _node = new ModelTreeData { ProductID = prodID, Items = new List<ModelTreeData>(), Name = displayName };
        OnTreeNodeClick(_node, pointerPos);
    }

    /// <summary>
    /// Activates every instance of every product in the current selection, then asks the viewer to
    /// redraw.
    /// </summary>
    public void OnClick_NodeOptions_Show()
    {
        nodeOptionsDialog.Hide();
        
        foreach (int prodID in _products)
        {
            List<GameObject> products = viewer.bimModel.GetProductInstances(prodID);

            foreach (GameObject newInstance in products)
            {
                newInstance.SetActive(true);
            }

        }

        viewer.Redraw();
    }

    /// <summary>
    /// Deactivates every instance of every selected product, then redraws.
    /// </summary>
    public void OnClick_NodeOptions_Hide()
    {
        nodeOptionsDialog.Hide();

        foreach (int prodID in _products)
        {
            List<GameObject> products = viewer.bimModel.GetProductInstances(prodID);

            foreach (GameObject newInstance in products)
            {
                newInstance.SetActive(false);
            }

        }

        viewer.Redraw();
    }

    /// <summary>
    /// Walks every product in the model. It activates the selected ones, including any that were
    /// hidden earlier, and deactivates all others. _products is a list, so each Contains call scans
    /// the whole selection.
    /// </summary>
    public void OnClick_NodeOptions_HideOthers()
    {
        nodeOptionsDialog.Hide();

        foreach (var _item in viewer.bimModel.GetProductElementsDict())
        {
            if (_products.Contains(_item.Key))
            {
                foreach (GameObject _prod in _item.Value)
                {
                    _prod.SetActive(true);
                }
            }
            else
            {
                foreach (GameObject _prod in _item.Value)
                {
                    _prod.SetActive(false);
                }
            }
        }

        viewer.Redraw();
    }

    /// <summary>
    /// Fills the properties panel with the record for the selected product ID. The panel opens only
    /// when that record has non-blank text; otherwise the old rows are still cleared but the panel
    /// stays as it was.
    /// </summary>
    public void OnClick_NodeOptions_Properties()
    {
        nodeOptionsDialog.Hide();
        props_Title.text = _node.Name;

        foreach (Transform child in propsContent)
        {
            Destroy(child.gameObject);
        }

        string propertiesText = null;

        PropertiesFileReader reader = new PropertiesFileReader(dataFile);
        propertiesText = reader.SearchProduct(_node.ProductID);
        reader.Dispose();

        if (!string.IsNullOrWhiteSpace(propertiesText))
        {
            StringReader reader2 = new StringReader(propertiesText);
            while (reader2.Peek() >= 0)
            {
                string line = reader2.ReadLine();

                // A line with exactly two semicolons is a property row, for example "Height;m;3.2"
                // gives Name "Height", Unit "m" and Value "3.2". Any other line becomes a trimmed
                // property set heading.
                if (line.Count(Key => Key == ';') == 2)
                {
                    var comp = line.Split(';');

                    GameObject newNode = Instantiate(propertyPrefab, propsContent);
                    newNode.transform.Find("Name").GetComponent<Text>().text = comp[0];
                    newNode.transform.Find("Unit").GetComponent<Text>().text = comp[1];
                    newNode.transform.Find("Value").GetComponent<Text>().text = comp[2];
                }
                else
                {
                    GameObject newNode = Instantiate(propertySetPrefab, propsContent);
                    newNode.GetComponent<Text>().text = line.Trim();
                }
            }

            ShowProperties();
        }
    }

    /// <summary>
    /// Clearing _currentTopic makes the next send create a new topic at the stored pointer
    /// position.
    /// </summary>
    public void OnClick_NodeOptions_Comment()
    {
        nodeOptionsDialog.Hide();

        _currentTopic = null;
        topicPopup_comment.text = "";
        topicPopup_title.text = "";
        topicPopup_status.value = 0;

        foreach (Transform child in topicPopup_commentList)
        {
            Destroy(child.gameObject);
        }

        topicPopup.Show(true);
    }

    /// <summary>
    /// Requires write access to photos. A null file from the dialog means it was cancelled and
    /// nothing happens.
    /// </summary>
    public void OnClick_NodeOptions_Photo()
    {
        if (projectPermissions.PhotosPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        BimApp.current.photoDialog.ShowDialog((date, file, filename, description, isNew) =>
        {
            if(file != null)
            {
                nodeOptionsDialog.Hide();
                BimApp.current.loader.SetActive(true);
                BimApp.current.network.UploadPicture(project.ID, file, filename, PictureLocationType.Model, _pointerPos, description, date, (AppPicture result) =>
                {
                    BimApp.current.loader.SetActive(false);
                    ReloadAttachments();
                    
                    // The uploaded bytes are cached under the server's picture ID, so viewing the
                    // picture later can use the local copy.
                    AppData.CachePictureContent(project.ID, result.ID, file);
                    OnProjectAddedContent();
                },
                (string error) =>
                {
                    BimApp.current.loader.SetActive(false);
                    
                    // On a connection error the picture is kept locally under a "tmp_" GUID ID:
                    // the bytes are cached, the metadata is added to the offline cache, and
                    // AppData is saved. The reload then shows it in the viewer. This path does not
                    // mark the project as having new content.
                    if (error == "CONNECTION_ERROR")
                    {
                        AppPicture pic = new AppPicture();
                        pic.ID = "tmp_" + Guid.NewGuid();
                        pic.Description = description;
                        pic.LocationType = PictureLocationType.Model;
                        pic.PosX = _pointerPos.x;
                        pic.PosY = _pointerPos.y;
                        pic.PosZ = _pointerPos.z;
                        pic.Filename = filename;
                        pic.CreatedDate = DateTime.Now;

                        AppData.CachePictureContent(project.ID, pic.ID, file);
                        AppData.GetOfflineCache(project.ID).Pictures.Add(pic);
                        AppData.current.Save();

                        ReloadAttachments();
                    }
                    else
                        AppCanvas.current.ShowInfoPopup("ERROR", error);
                });
            }
        });
    }

    /// <summary>
    /// Uses the photos permission to decide whether a document may be added. On Android and iOS it
    /// uses the native picker limited to PDF; on other platforms it uses the app's file browser
    /// with a *.pdf filter.
    /// </summary>
    public void OnClick_NodeOptions_Document()
    {
        if (projectPermissions.PhotosPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // Permission is requested only when the first check fails, and the method returns
            // quietly if it is still not granted.
            if (NativeFilePicker.CheckPermission(false) != NativeFilePicker.Permission.Granted)
                if (NativeFilePicker.RequestPermission(false) != NativeFilePicker.Permission.Granted)
                return;

            // iOS filters by a uniform type identifier and Android by a MIME type, so the filter
            // string differs per platform.
            string mime = "com.adobe.pdf"; //ios
            if (Application.platform == RuntimePlatform.Android)
                mime = "application/pdf"; //android

            NativeFilePicker.PickFile((string file) =>
            {
                // An empty path means the picker was cancelled.
                if (string.IsNullOrEmpty(file))
                    return;

                uploadDocument(File.ReadAllBytes(file), Path.GetFileName(file));
            }, new string[] { mime });
        }
        else
        {
            BimApp.current.fileBrowser.Browse("*.pdf", (string file) =>
            {
                uploadDocument(File.ReadAllBytes(file), Path.GetFileName(file));
            });
        }
    }

    /// <summary>
    /// Uploads the bytes after asking for a description. Connection errors follow the same offline
    /// path as pictures. The options dialog is closed before the size check, so a rejected file
    /// also closes it.
    /// </summary>
    private void uploadDocument(byte[] file, string filename)
    {
        nodeOptionsDialog.Hide();

        // 20971520 is 20 × 1024 × 1024 bytes, and the >= test rejects a file of exactly that size
        // as well.
        if (file.Length >= 20971520)
        {
            AppCanvas.current.ShowInfoPopup("ERROR", "File too large: max document size: 20 MB.");
            return;
        }

        BimApp.current.photoDialog.ShowDescriptionDialog((description) =>
        {
            BimApp.current.loader.SetActive(true);
            BimApp.current.network.UploadDocument(project.ID, file, filename, DocumentLocationType.Model, _pointerPos, description, DateTime.Now, (AppDocument result) =>
            {
                BimApp.current.loader.SetActive(false);
                ReloadAttachments();
                OnProjectAddedContent();
            },
                (string error) =>
                {
                    BimApp.current.loader.SetActive(false);
                    
                    if (error == "CONNECTION_ERROR")
                    {
                        AppDocument document = new AppDocument();
                        document.ID = "tmp_" + Guid.NewGuid();
                        document.Description = description;
                        document.LocationType = DocumentLocationType.Model;
                        document.PosX = _pointerPos.x;
                        document.PosY = _pointerPos.y;
                        document.PosZ = _pointerPos.z;
                        document.Filename = filename;
                        document.CreatedDate = DateTime.Now;

                        AppData.CacheDocumentContent(project.ID, document.ID, file);
                        AppData.GetOfflineCache(project.ID).Documents.Add(document);
                        AppData.current.Save();

                        ReloadAttachments();
                    }
                    else
                        AppCanvas.current.ShowInfoPopup("ERROR", error);
                });
        });
    }

    /// <summary>
    /// Needs comment write access plus a non-empty title and comment text. A new topic gets a GUID,
    /// the stored pointer position as its marker, and the current user and time. For both new and
    /// existing topics, the name and status are taken from the popup.
    /// </summary>
    public void OnClick_Topic_Send()
    {
        if (projectPermissions.CommentsPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        if (string.IsNullOrEmpty(topicPopup_title.text) || string.IsNullOrEmpty(topicPopup_comment.text))
            return;

        if (_currentTopic == null)
        {
            _currentTopic = new Topic();
            _currentTopic.ID = Guid.NewGuid().ToString();
            _currentTopic.SetMarkerPos(_pointerPos);

            _currentTopic.CreatedBy = AppData.current.User.EMail;
            _currentTopic.CreatedDate = DateTime.Now;
        }

        _currentTopic.Name = topicPopup_title.text;
        _currentTopic.Status = (TopicStatus)topicPopup_status.value;

        TopicComment comment = new TopicComment();
        comment.CreatedBy = AppData.current.User.EMail;
        comment.CreatedDate = DateTime.Now;
        comment.ID = Guid.NewGuid().ToString();
        comment.TopicID = _currentTopic.ID;
        comment.Text = topicPopup_comment.text;

        // The topic is saved first, and the comment is sent only after the topic succeeds, because
        // the comment refers to the topic's ID. If the comment request fails, the topic stays
        // saved and only an error popup is shown.
        BimApp.current.network.SendRequest<Topic>(project.ID, "SaveTopic", _currentTopic, (Topic result) =>
        {
            BimApp.current.network.SendRequest<TopicComment>(project.ID, "SaveTopicComment", comment, (TopicComment resultComment) =>
            {
                topicPopup.Hide();
                ReloadTopics();
                
                OnProjectAddedContent();
            },
            (string error) =>
            {
                AppCanvas.current.ShowInfoPopup("ERROR", error);
            });
        },
        (string error) =>
        {
            // Offline save removes any earlier offline copy with the same ID before adding the
            // topic, so editing a topic several times offline keeps one entry. Each comment is
            // added separately.
            if (error == "CONNECTION_ERROR")
            {
                AppData.GetOfflineCache(project.ID).Topics.RemoveAll(Key => Key.ID == _currentTopic.ID);
                AppData.GetOfflineCache(project.ID).Topics.Add(_currentTopic);
                AppData.GetOfflineCache(project.ID).Comments.Add(comment);

                AppData.current.Save();

                topicPopup.Hide();
                ReloadTopics();
            }
            else
                AppCanvas.current.ShowInfoPopup("ERROR", error);
        });
    }

    /// <summary>
    /// A null current topic means the popup was opened for a new, unsaved topic, so closing the
    /// popup is enough. Deleting has no offline path; any error shows a popup.
    /// </summary>
    public void OnClick_Topic_Delete()
    {
        if (projectPermissions.CommentsPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        if (_currentTopic == null)
        {
            topicPopup.Hide();
            return;
        }

        BimApp.current.network.SendRequest<Topic>(project.ID, "DeleteTopic", _currentTopic, (Topic result) =>
        {
            topicPopup.Hide();
            ReloadTopics();
        },
        (string error) =>
        {
            AppCanvas.current.ShowInfoPopup("ERROR", error, null);
        });
    }

    /// <summary>
    /// Viewing a picture needs any photo permission other than None. The delete callback inside the
    /// viewer checks for Write separately. After a successful delete, the cached content is removed
    /// and the attachments are reloaded.
    /// </summary>
    private void onPictureClick(AppPicture picture)
    {
        if (projectPermissions.PhotosPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        AppData.GetPictureContent(project.ID, picture.ID, (string file) =>
        {
            BimApp.current.ViewPhoto(picture, file, () =>
            {
                if (projectPermissions.PhotosPermission != Permission.Write)
                {
                    AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
                    return;
                }

                BimApp.current.network.SendRequest<IDList>(project.ID, "DeletePicture", picture, (IDList result) =>
                {
                    AppData.DeletePictureFromCache(project.ID, picture.ID);
                    ReloadAttachments();
                },
                (string error) =>
                {
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
                });
            });
        });
    }

    /// <summary>
    /// The document viewer gets three callbacks: download, open in browser, and delete. Only delete
    /// checks a permission, using PhotosPermission Write.
    /// </summary>
    private void onDocumentClick(AppDocument document)
    {
        BimApp.current.ViewDocument(document, () =>
        {
            BimApp.current.DownloadDocument(project, document);
        },
        () =>
        {
            BimApp.current.OpenDocumentInBrowser(project, document);
        },
        () =>
        {
            if (projectPermissions.PhotosPermission != Permission.Write)
            {
                AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
                return;
            }

            BimApp.current.network.SendRequest<IDList>(project.ID, "DeleteDocument", document, (IDList result) =>
            {
                AppData.DeleteDocumentFromCache(project.ID, document.ID);
                ReloadAttachments();
            },
            (string error) =>
            {
                AppCanvas.current.ShowInfoPopup("ERROR", error);
            });
        });
    }

    #region 4D

    /// <summary>
    /// Maps a product ID to the first node name read from the tree file; it is used to title
    /// products clicked in the viewer.
    /// </summary>
    private Dictionary<int, string> _productNames = new Dictionary<int, string>();
    /// <summary>
    /// Null when the popup is creating a new topic; otherwise the topic being viewed or edited.
    /// </summary>
    private Topic _currentTopic;

    /// <summary>
    /// _node, _pointerPos and _products hold the selection from the last OnTreeNodeClick and are
    /// read by every node option handler.
    /// </summary>
    private ModelTreeData _node;
    private Vector3 _pointerPos;
    private List<int> _products;
    /// <summary>
    /// Set after successful online uploads and topic saves, and read in OnProjectClosed to decide
    /// whether to notify the server.
    /// </summary>
    private bool hasNewContent = false;

    /// <summary>
    /// Current simulation date; the step buttons move it relative to this value.
    /// </summary>
    private DateTime date_4D = DateTime.Now.Date;

    /// <summary>
    /// Opening always starts the simulation at the schedule's first date; a second click closes the
    /// panel and ends the simulation.
    /// </summary>
    public void OnClick_4D_Toggle()
    {
        if (panel4D.gameObject.activeSelf)
        {
            OnClick_4D_Close();
            return;
        }

        setSimulationDate(viewer.GetSchedule().GetFirstDate());
        panel4D.Show(true);
    }

    public void OnClick_4D_Close()
    {
        panel4D.Hide();
        viewer.EndSimulation();
    }

    /// <summary>
    /// Shows the weekday and short date, moves the viewer's simulation to the date, and lists the
    /// tasks active on it, one "ID:  Name" line each. Trim removes the final line break. The date
    /// is not limited to the schedule's range, so stepping past the last date keeps going.
    /// </summary>
    private void setSimulationDate(DateTime date)
    {
        date_4D = date;
        panel4D_label.text = date_4D.ToString("dddd") + "\n" + date_4D.ToShortDateString();
        
        viewer.SetSimulationDate(date_4D);

        StringBuilder activeTasks = new StringBuilder();

        foreach (AppTask task in viewer.GetSchedule().GetActiveTasks(date_4D))
        {
            activeTasks.AppendLine(string.Format("{0}:  {1}", task.ID, task.Name));
        }

        panel4D_list.text = activeTasks.ToString().Trim();
    }

    public void OnClick_4D_Backward()
    {
        setSimulationDate(date_4D.AddDays(-1));
    }

    /// <summary>
    /// AddMonths clamps the day to the target month's length, for example 31 March minus one month
    /// gives the last day of February.
    /// </summary>
    public void OnClick_4D_BackwardMonth()
    {
        setSimulationDate(date_4D.AddMonths(-1));
    }

    public void OnClick_4D_BackwardFist()
    {
        setSimulationDate(viewer.GetSchedule().GetFirstDate());
    }

    public void OnClick_4D_Forward()
    {
        setSimulationDate(date_4D.AddDays(1));
    }

    public void OnClick_4D_ForwardMonth()
    {
        setSimulationDate(date_4D.AddMonths(1));
    }

    public void OnClick_4D_ForwardLast()
    {
        setSimulationDate(viewer.GetSchedule().GetLastDate());
    }
    #endregion

    /// <summary>
    /// Reads a file of records, each made of an int ID, an int byte length and that many bytes of
    /// UTF-8 text. Both ints are read with ModelScript.readBigEndianInt. Dispose closes the stream,
    /// so use one instance per lookup.
    /// </summary>
    public class PropertiesFileReader : IDisposable
    {
        FileStream fs;

        public PropertiesFileReader(string filepath)
        {
            fs = new FileStream(filepath, FileMode.Open);
        }

        /// <summary>
        /// Scans forward from the stream's current position, skipping each non-matching record by
        /// adding its length to Position, and returns the first matching record's text, or null at
        /// the end. The position is not reset, so a second call on the same reader continues after
        /// the previous match.
        /// </summary>
        public string SearchProduct(int productID)
        {
            while (fs.Position < fs.Length - 1)
            {
                int id = ModelScript.readBigEndianInt(fs);
                int length = ModelScript.readBigEndianInt(fs);

                if (id == productID)
                {
                    byte[] file = new byte[length];
                    fs.Read(file, 0, length);
                    return Encoding.UTF8.GetString(file);
                }

                fs.Position += length;
            }

            return null;
        }

        public void Dispose()
        {
            fs.Close();
            fs.Dispose();
        }

        /// <summary>
        /// Builds a map from each record's "Global ID" property value to its record ID. Records
        /// without that line add nothing. Dictionary.Add throws ArgumentException if two records
        /// share the same Global ID value.
        /// </summary>
        public static Dictionary<string, int> ExtractIdTable(string filepath)
        {
            using FileStream fs = new FileStream(filepath, FileMode.Open);
            Dictionary<string, int> dict = new Dictionary<string, int>();

            while (fs.Position < fs.Length - 1)
            {
                int id = ModelScript.readBigEndianInt(fs);
                int length = ModelScript.readBigEndianInt(fs);
                byte[] file = new byte[length];

                // The whole record is read before its lines are parsed, so the stream is already
                // at the next record whatever the inner loop does.
                fs.Read(file, 0, length);
                StringReader reader = new StringReader(Encoding.UTF8.GetString(file));

                while (reader.Peek() >= 0)
                {
                    string line = reader.ReadLine();

                    if (line.Count(Key => Key == ';') == 2)
                    {
                        var comp = line.Split(';');
                        string name = comp[0];
                        string value = comp[2];

                        if (name == "Global ID")
                        {
                            dict.Add(value, id);
                            // Only the first "Global ID" line of a record is used; the rest of
                            // that record's text is skipped.
                            break;
                        }
                    }
                }
            }

            return dict;
        }
    }
}
