// The app's one scene, "AppScene", built in code: in Unity the scene asset creates these objects and fills the scripts'
// fields; here every object, field, prefab and joined event that the scripts use is made below.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class AppScene
{
    /// <summary>
    /// Used three ways. It sizes the model viewer and its viewport. It sets the viewer camera's
    /// render texture to 1280 x 720 pixels. Halved to (640, 360), it places the signature area.
    /// </summary>
    static readonly Vector2 screenSize = new Vector2(1280, 720);
    /// <summary>
    /// Parent of every prefab template. It is created inactive, so the templates under it stay
    /// inactive in the hierarchy even though each one is created active.
    /// </summary>
    static Transform prefabs;
    /// <summary>
    /// Set in Build before the pages are built, because BuildModelViewer hands it to the viewer.
    /// </summary>
    static Canvas canvas;
    /// <summary>
    /// Shared by every filter button and select button in the BCF list. Build must therefore create
    /// it before BuildBcf runs.
    /// </summary>
    static SelectDropdownScript selectDialog;

    /**
     * Points the app at the service, sets the data folder, platform and language, and loads the scene.
     */
    public static void Start(string server, string dataDir, RuntimePlatform platform, SystemLanguage language)
    {
        // A server given as "x" becomes "x/", so BASE_URL is "x/App/" and BASE_LINKURL is "x/". A
        // server that already ends with a slash is used as given, so no double slash appears.
        if (!server.EndsWith("/"))
            server += "/";
        NetworkScript.BASE_URL = server + "App/";
        NetworkScript.BASE_LINKURL = server;
        Player.Configure(dataDir, platform, language);
        // Build is registered under the same name that the next line loads. The two strings must
        // match.
        SceneManager.RegisterScene("AppScene", Build);
        SceneManager.LoadScene("AppScene");
    }

    public static void Build()
    {
        // Has no parent, so it sits at the scene root. Being inactive, none of its templates show.
        prefabs = Obj(null, "Prefabs", false).transform;

        // Created inactive and only activated at the end of Build. Its scripts see an active
        // object only once every field below is set.
        GameObject app = Obj(null, "App", false);
        canvas = app.AddComponent<Canvas>();
        AppCanvas appCanvas = app.AddComponent<AppCanvas>();
        BimApp bimApp = app.AddComponent<BimApp>();
        // Fills the English and German text of each LString field before anything reads them.
        localize(app.AddComponent<LocalizedStrings>());
        bimApp.network = app.AddComponent<NetworkScript>();
        Transform root = app.transform;

        // Created inactive. Its optionPrefab is set before Fill runs, so Fill keeps it instead of
        // making a plain GameObject.
        selectDialog = Obj<SelectDropdownScript>(root, "SelectDialog", false);
        selectDialog.optionPrefab = Obj<Toggle>(prefabs, "OptionToggle").gameObject;
        Txt(selectDialog.optionPrefab.transform, "Text");
        // Fill skips fields that already hold an object, so only the dialog's still-empty fields
        // get new children.
        Fill(selectDialog);

        // start screen
        bimApp.startScreen = Obj(root, "StartScreen");
        Txt(bimApp.startScreen.transform, "DebugInfo");
        Label(bimApp.startScreen.transform, "Title", "Construction site BIM", "Baustellen-BIM");
        // Obj sets the FadePanel's animRect. Because it is created inactive, the register form
        // starts hidden.
        bimApp.startScreen_registerPanel = Obj<FadePanel>(bimApp.startScreen.transform, "registerPanel", false);
        bimApp.startScreen_registerPanel_inputsPanel = Obj(bimApp.startScreen_registerPanel.transform, "inputsPanel");
        Transform inputs = bimApp.startScreen_registerPanel_inputsPanel.transform;
        bimApp.startScreen_registerPanel_name = Obj<InputField>(inputs, "name");
        bimApp.startScreen_registerPanel_email = Obj<InputField>(inputs, "email");
        bimApp.startScreen_registerPanel_password = Obj<InputField>(inputs, "password");
        bimApp.startScreen_registerPanel_password2 = Obj<InputField>(inputs, "password2");
        bimApp.startScreen_registerPanel_confirmationPanel = Obj(bimApp.startScreen_registerPanel.transform, "confirmationPanel", false);
        bimApp.startScreen_registerPanel_confirmationCode = Obj<InputField>(bimApp.startScreen_registerPanel_confirmationPanel.transform, "confirmationCode");

        // pages, menu and dialogs of the canvas
        appCanvas.body = Obj(root, "Body").transform;
        // One SideMenu object is shared by BimApp and AppCanvas, so both refer to the same menu.
        bimApp.sideMenu = appCanvas.menu = Obj<SideMenu>(root, "Menu", false);
        bimApp.menu_projectSettings = Obj(appCanvas.menu.transform, "ProjectSettings");
        appCanvas.confirmDialog = Obj<FadePanel>(root, "ConfirmDialog", false);
        appCanvas.confirmTitle = Txt(appCanvas.confirmDialog.transform, "Title");
        appCanvas.confirmText = Txt(appCanvas.confirmDialog.transform, "Text");
        appCanvas.cancelButton = Obj(appCanvas.confirmDialog.transform, "CancelButton");
        // The feedback dialog itself gets no field. It is reached only as the parent of its input.
        bimApp.feedbackInput = Obj<InputField>(Obj(root, "FeedbackDialog", false).transform, "feedbackInput");
        bimApp.loader = Obj(root, "Loader", false);
        // The Icon sits under the Loader object, so showing or hiding the loader also shows or
        // hides the icon.
        Fill(Obj<LoaderIcon>(bimApp.loader.transform, "Icon"));
        bimApp.photoViewer = Obj(root, "PhotoViewer", false);
        bimApp.documentViewer = Obj(root, "DocumentViewer", false);
        bimApp.deleteAccountDialog = Obj(root, "DeleteAccountDialog", false);
        bimApp.rateApp = Obj<RateAppScript>(root, "RateApp", false);
        Label(bimApp.rateApp.transform, "Text", "Do you like the app? Please rate it in the store.", "Gefällt Ihnen die App? Bitte bewerten Sie sie im Store.");

        bimApp.fileBrowser = Obj<FileBrowser>(root, "FileBrowser", false);
        // Both button prefabs sit under the inactive Prefabs root and have one Text child each.
        // They are set before Fill so Fill leaves them alone.
        bimApp.fileBrowser.prefab_FolderButton = ButtonPrefab("FolderButton", "Text");
        bimApp.fileBrowser.prefab_FileButton = ButtonPrefab("FileButton", "Text");
        Fill(bimApp.fileBrowser);

        bimApp.photoDialog = Obj<PhotoDialog>(root, "PhotoDialog", false);
        Fill(bimApp.photoDialog);
        bimApp.signatureDialog = Obj<SignatureDialog>(root, "SignatureDialog", false);
        // Fill creates signatureImage here. The lines below depend on this call having run first,
        // because they read that field.
        Fill(bimApp.signatureDialog);
        // the signature is drawn on a 400 x 200 area in the middle of the screen
        RectTransform signatureArea = bimApp.signatureDialog.signatureImage.GetComponent<RectTransform>();
        signatureArea.sizeDelta = new Vector2(400, 200);
        // With screenSize 1280 x 720, this sets the position to (640, 360).
        signatureArea.position = screenSize / 2;
        bimApp.taskSelectDialog = Obj<TaskSelectDialog>(root, "TaskSelectDialog", false);
        bimApp.taskSelectDialog.taskButtonPrefab = ButtonPrefab("TaskButton", "Text");
        Fill(bimApp.taskSelectDialog);

        // Each page is created inactive under the canvas body, and each builder returns the page
        // so BimApp can hold it.
        Transform body = appCanvas.body;
        bimApp.projectsPage = BuildProjectsPage(body);
        bimApp.projectPage = BuildProjectPage(body);
        bimApp.photosPage = BuildPhotosPage(body);
        bimApp.documentsPage = BuildDocumentsPage(body);
        bimApp.reportsPage = BuildReportsPage(body);
        bimApp.reportPage = BuildReportPage(body);
        bimApp.viewReportPage = BuildViewReportPage(body);
        // Runs after every page and dialog is assigned. Only the BimApp fields still empty get
        // generated children.
        Fill(bimApp);

        // Activating App last means its whole tree becomes active in one step.
        app.SetActive(true);
    }

    static PageProjects BuildProjectsPage(Transform body)
    {
        PageProjects page = Obj<PageProjects>(body, "ProjectsPage", false);
        // The template has Name and StatusText texts plus Image and StatusIcon images.
        page.projectButtonPrefab = ButtonPrefab("ProjectButton", "Name", "StatusText");
        Obj<Image>(page.projectButtonPrefab.transform, "Image");
        Obj<Image>(page.projectButtonPrefab.transform, "StatusIcon");

        page.newProjectWindow = Obj<FadePanel>(page.transform, "newProjectWindow", false);
        page.newProjectName = Obj<InputField>(page.newProjectWindow.transform, "Name");
        // The loop runs once per license type. For "Basic" it makes Panel_Basic with a
        // PurchaseButton text whose productId is the fixed prefix plus "basic". It stores them in
        // newProject_Panel_Basic and newProject_PurchaseButton_Basic.
        string[] types = { "Basic", "Professional", "Premium" };
        foreach (string type in types)
        {
            GameObject panel = Obj(page.newProjectWindow.transform, "Panel_" + type);
            Text label = Txt(panel.transform, "PurchaseButton");
            // The Text object itself becomes the clickable button that carries the PurchaseButton.
            label.gameObject.AddComponent<Button>();
            PurchaseButton purchase = label.gameObject.AddComponent<PurchaseButton>();
            purchase.productId = "de.lorretro.lorretrobim." + type.ToLower();
            // A finished or failed purchase reports to the page's handlers.
            purchase.onPurchaseComplete.AddListener(page.OnPurchasedProduct);
            purchase.onPurchaseFailed.AddListener(page.OnPurchaseFailed);
            // The field names are built from the type name. PageProjects needs public fields named
            // exactly this way, or GetField returns null.
            typeof(PageProjects).GetField("newProject_Panel_" + type).SetValue(page, panel);
            typeof(PageProjects).GetField("newProject_PurchaseButton_" + type).SetValue(page, label);
        }
        // Runs after the panel fields are set, so Fill creates only the page's remaining controls,
        // among them its Toggle fields.
        Fill(page);
        // Walks every public Toggle field, most of them just made by Fill, and unchecks it. Each
        // toggle therefore starts off whatever its default is.
        foreach (FieldInfo field in typeof(PageProjects).GetFields().Where(f => f.FieldType == typeof(Toggle)))
            ((Toggle)field.GetValue(page)).isOn = false;
        return page;
    }

    static PageProject BuildProjectPage(Transform body)
    {
        PageProject page = Obj<PageProject>(body, "ProjectPage", false);
        // The viewer is built first. Its world objects sit at the scene root rather than under the
        // page.
        page.viewer = BuildModelViewer(page.transform);
        page.bcfButton = Obj(page.transform, "bcfButton");

        page.treeNodePrefab = ButtonPrefab("TreeNode");
        // The tree node template wires its own fields and click handler here instead of through
        // Fill.
        ModelTreeNode node = page.treeNodePrefab.AddComponent<ModelTreeNode>();
        node.image = Obj<Image>(node.transform, "Icon");
        node.text = Txt(node.transform, "Text");
        node.rect = node.GetComponent<RectTransform>();
        // Clicking the template's button calls the node's OnClick.
        node.GetComponent<Button>().onClick.AddListener(node.OnClick);

        page.commNodePrefab = ButtonPrefab("CommentNode", "Title", "Details");
        Obj<Image>(page.commNodePrefab.transform, "Icon");
        page.propertySetPrefab = Obj<Text>(prefabs, "PropertySet").gameObject;
        page.propertyPrefab = Obj(prefabs, "Property");
        Txt(page.propertyPrefab.transform, "Name");
        Txt(page.propertyPrefab.transform, "Unit");
        Txt(page.propertyPrefab.transform, "Value");
        page.topicPopup_commentPrefab = Obj<Text>(prefabs, "TopicComment").gameObject;

        // The BCF panel starts hidden. Its list view lives on the same object, and BuildBcf fills
        // it before Fill(page) runs, so page.bcf is already set when the page is filled.
        page.bcf = Obj<RectTransform>(page.transform, "bcf", false);
        BuildBcf(page.bcf.gameObject.AddComponent<BcfListView>());
        Fill(page);
        // These three toggles exist only after Fill(page). Any change to one of them re-runs the
        // comment filter.
        foreach (Toggle toggle in new[] { page.commToggleRed, page.commToggleYellow, page.commToggleGreen })
            toggle.onValueChanged.AddListener(on => page.OnCommentsFilterChanged());
        // Adds one dropdown option per TopicStatus name, using the names as the option texts.
        page.topicPopup_status.options.AddRange(Enum.GetNames(typeof(TopicStatus)).Select(s => new Dropdown.OptionData { text = s }));
        return page;
    }

    static ModelViewer BuildModelViewer(Transform page)
    {
        // The 3D world (model, camera, clip plane) is a root object outside the canvas.
        GameObject world = Obj(null, "World");
        ModelViewer viewer = Obj<ModelViewer>(page, "Viewer");
        viewer.GetComponent<RectTransform>().sizeDelta = screenSize;
        viewer.canvas = canvas;
        viewer.bimModel = Obj<ModelScript>(world.transform, "Model");
        // Opaque parts use the Standard shader; transparent parts switch to the "Transparent" one.
        viewer.bimModel.mat = new Material(Shader.Find("Standard"));
        viewer.bimModel.shader_opaque = Shader.Find("Standard");
        viewer.bimModel.shader_transparent = Shader.Find("Transparent");
        // The material for the active product is a copy of the opaque shader in orange (1, 0.5,
        // 0).
        viewer.activeProductMaterial = new Material(viewer.bimModel.shader_opaque) { color = new Color(1, 0.5f, 0, 1) };
        viewer.viewerCamera = Obj<Camera>(world.transform, "Camera");
        // The camera draws into a 1280 x 720 texture with a 32-bit depth buffer rather than to the
        // screen.
        viewer.viewerCamera.targetTexture = new RenderTexture((int)screenSize.x, (int)screenSize.y, 32);
        viewer.clipPlane = Obj(world.transform, "ClipPlane", false).transform;
        viewer.viewerViewport = Obj<RawImage>(viewer.transform, "Viewport");
        viewer.viewerViewport.GetComponent<RectTransform>().sizeDelta = screenSize;
        // An active mode button shows white and an inactive one mid-grey (0.5).
        viewer.modeButtonColorActive = Color.white;
        viewer.modeButtonColorInactive = new Color(0.5f, 0.5f, 0.5f, 1);
        // Each mode button is an Image object stored as a GameObject in the ModelViewer field of
        // the same name.
        foreach (string mode in new[] { "modeButtonInfo", "modeButtonHide", "modeButtonClip" })
            typeof(ModelViewer).GetField(mode).SetValue(viewer, Obj<Image>(viewer.transform, mode).gameObject);
        // Each toggle button has an Image child and is stored by field name like the mode buttons.
        foreach (string toggle in new[] { "toggleButtonComments", "toggleButtonPhotos", "toggleButtonDocuments" })
        {
            GameObject button = Obj(viewer.transform, toggle);
            Obj<Image>(button.transform, "Image");
            typeof(ModelViewer).GetField(toggle).SetValue(viewer, button);
        }
        viewer.commMarkerPrefab = ButtonPrefab("TopicMarker");
        viewer.pictureMarkerPrefab = ButtonPrefab("PictureMarker");
        viewer.documentMarkerPrefab = ButtonPrefab("DocumentMarker");
        // Each marker template is a Button that also gets an Image.
        foreach (GameObject marker in new[] { viewer.commMarkerPrefab, viewer.pictureMarkerPrefab, viewer.documentMarkerPrefab })
            marker.AddComponent<Image>();
        // Runs after every hand-built field is set, so only the viewer's other fields are
        // generated.
        Fill(viewer);
        return viewer;
    }

    static void BuildBcf(BcfListView list)
    {
        list.prefab = ButtonPrefab("BcfTopic", "Title", "Details");
        // Each filter gets a FilterButtonScript tied to the shared select dialog, and any change
        // calls the list's OnFilterChanged. The name is both the child name and the BcfListView
        // field name.
        foreach (string filter in new[] { "filter_type", "filter_status", "filter_priority", "filter_stage" })
        {
            FilterButtonScript button = FilterButton(list.transform, filter);
            button.onChanged.AddListener(list.OnFilterChanged);
            typeof(BcfListView).GetField(filter).SetValue(list, button);
        }

        BcfTopicView view = list.topicView = Obj<BcfTopicView>(list.transform, "topicView", false);
        // Each select button pairs a Button with a SelectButtonScript. It opens the shared select
        // dialog and shows its choice in a Label text.
        foreach (string select in new[] { "select_type", "select_status", "select_priority", "select_stage" })
        {
            SelectButtonScript button = Obj<Button>(view.transform, select).gameObject.AddComponent<SelectButtonScript>();
            button.dropdown = selectDialog;
            button.label = Txt(button.transform, "Label");
            typeof(BcfTopicView).GetField(select).SetValue(view, button);
        }
        // Labels use a filter button, the same kind as the list's filters, rather than a select
        // button.
        view.select_labels = FilterButton(view.transform, "select_labels");
        view.commentPrefab = Obj(prefabs, "BcfComment");
        Txt(view.commentPrefab.transform, "Text");
        view.viewpointPrefab = Obj(prefabs, "BcfViewpoint");
        Obj<Image>(view.viewpointPrefab.transform, "Snapshot");
        // The comments view starts hidden, and its input is created inside it.
        view.commentsView = Obj(view.transform, "commentsView", false);
        view.input_Comment = Obj<InputField>(view.commentsView.transform, "input_Comment");
        // The topic view is filled before the list. When Fill(list) runs, topicView is already set
        // and is skipped.
        Fill(view);
        Fill(list);
    }

    static FilterButtonScript FilterButton(Transform parent, string name)
    {
        // Every filter button is a Button plus a FilterButtonScript with a Count text child and
        // the shared select dialog.
        FilterButtonScript button = Obj<Button>(parent, name).gameObject.AddComponent<FilterButtonScript>();
        button.dropdown = selectDialog;
        button.countLabel = Txt(button.transform, "Count");
        return button;
    }

    static PagePhotos BuildPhotosPage(Transform body)
    {
        PagePhotos page = Obj<PagePhotos>(body, "PhotosPage", false);
        // The list view starts visible and the map view hidden. Each holds its own container for
        // cells or markers.
        page.listView = Obj(page.transform, "listView");
        page.list = Obj(page.listView.transform, "list").transform;
        page.mapView = Obj(page.transform, "mapView", false);
        page.map = Obj(page.mapView.transform, "map").transform;
        // The photo cell has a Date text and an Icon image, with an Image on the button object
        // itself.
        page.photoCellPrefab = ButtonPrefab("PhotoCell", "Date");
        page.photoCellPrefab.AddComponent<Image>();
        Obj<Image>(page.photoCellPrefab.transform, "Icon");
        page.photoMarkerPrefab = ButtonPrefab("PhotoMarker");
        page.monthCellPrefab = ButtonPrefab("MonthCell", "Text");
        Fill(page);
        return page;
    }

    static PageDocuments BuildDocumentsPage(Transform body)
    {
        PageDocuments page = Obj<PageDocuments>(body, "DocumentsPage", false);
        page.documentCellPrefab = ButtonPrefab("DocumentCell", "Text", "Description");
        Obj<Image>(page.documentCellPrefab.transform, "Icon");
        Fill(page);
        return page;
    }

    static PageReports BuildReportsPage(Transform body)
    {
        PageReports page = Obj<PageReports>(body, "ReportsPage", false);
        CalendarScript calendar = page.calendar = Obj<CalendarScript>(page.transform, "calendar");
        calendar.btnPrefab = ButtonPrefab("DayCell", "Text");
        calendar.btnPrefab.AddComponent<Image>();
        // Seven header texts named Header0 to Header6, kept in order 0 to 6.
        calendar.header = Enumerable.Range(0, 7).Select(i => Txt(calendar.transform, "Header" + i)).ToArray();
        // The calendar colors are white cells, a yellow highlight, grey week numbers and a green
        // selection.
        calendar.cellColor = Color.white;
        calendar.highlightColor = Color.yellow;
        calendar.weekNumColor = new Color(0.5f, 0.5f, 0.5f, 1);
        calendar.selectionColor = Color.green;
        Fill(calendar);
        // A report row has Text and Description texts, Signed and Rejected markers, and edit, view
        // and download buttons.
        page.rowPrefab = Obj(prefabs, "ReportRow");
        Txt(page.rowPrefab.transform, "Text");
        Txt(page.rowPrefab.transform, "Description");
        Obj(page.rowPrefab.transform, "Signed");
        Obj(page.rowPrefab.transform, "Rejected");
        foreach (string button in new[] { "ButtonEdit", "ButtonView", "ButtonDownload" })
            Obj<Button>(page.rowPrefab.transform, button);
        page.listLabel = Txt(page.transform, "listLabel");
        Fill(page);
        return page;
    }

    static PageReport BuildReportPage(Transform body)
    {
        PageReport page = Obj<PageReport>(body, "ReportPage", false);
        page.content = Obj<RectTransform>(page.transform, "content");
        // The rejection text sits inside a Rejection object within the scrolled content.
        page.rejectionInfo = Txt(Obj(page.content, "Rejection").transform, "rejectionInfo");
        // Seven add buttons under the content. Each is stored as a GameObject in the PageReport
        // field of the same name.
        foreach (string button in new[] { "btn_new_worker", "btn_new_equipment", "btn_new_workPerformed", "btn_new_obstruction", "btn_new_specialEvent", "btn_new_workChange", "btn_new_Picture" })
            typeof(PageReport).GetField(button).SetValue(page, Obj<Button>(page.content, button).gameObject);
        // Every editable report row ends with a Remove button after its text cells.
        page.resourceRowPrefab = Row("ResourceRow", true, "Cell0", "Cell1", "Cell2", "Cell3");
        page.commentRowPrefab = Row("CommentRow", true, "Cell");
        page.pictureRowPrefab = Row("PictureRow", true);
        // PictureRow starts with just [Remove]. Adding Picture gives [Remove, Picture], and moving
        // it to index 0 gives [Picture, Remove], so the picture comes first as the cells do in the
        // other rows.
        Obj<Image>(page.pictureRowPrefab.transform, "Picture").transform.SetSiblingIndex(0);
        Fill(page);
        return page;
    }

    static PageViewreport BuildViewReportPage(Transform body)
    {
        PageViewreport page = Obj<PageViewreport>(body, "ViewReportPage", false);
        page.titlePrefab = Obj<Text>(prefabs, "Title").gameObject;
        // The read-only report rows pass false, so they get no Remove button.
        page.row1Prefab = Row("Row1", false, "Cell0");
        page.row2Prefab = Row("Row2", false, "Cell0", "Cell1");
        page.row4Prefab = Row("Row4", false, "Cell0", "Cell1", "Cell2", "Cell3");
        page.picPrefab = Obj(prefabs, "Picture");
        Obj<Image>(page.picPrefab.transform, "Image");
        // The signatures template is filled as a component first and then stored as a GameObject.
        SignaturesRowScript signatures = Obj<SignaturesRowScript>(prefabs, "Signatures");
        Fill(signatures);
        page.signaturesPrefab = signatures.gameObject;
        Fill(page);
        return page;
    }

    // A row prefab: text cells, then a remove button where the report editor removes rows.
    static GameObject Row(string name, bool removable, params string[] cells)
    {
        // Row("CommentRow", true, "Cell") yields the children Cell and then Remove, in that order.
        GameObject row = Obj(prefabs, name);
        foreach (string cell in cells)
            Txt(row.transform, cell);
        if (removable)
            Obj<Button>(row.transform, "Remove");
        return row;
    }

    // A button prefab with text children.
    static GameObject ButtonPrefab(string name, params string[] texts)
    {
        // Each button template is a Button under the inactive Prefabs root, with one Text child
        // per name in creation order.
        GameObject button = Obj<Button>(prefabs, name).gameObject;
        foreach (string text in texts)
            Txt(button.transform, text);
        return button;
    }

    static GameObject Obj(Transform parent, string name, bool active = true)
    {
        GameObject obj = new GameObject(name);
        // The active state is set before parenting. A null parent leaves the object at the scene
        // root.
        obj.SetActive(active);
        if (parent != null)
            obj.transform.SetParent(parent, false);
        return obj;
    }

    static T Obj<T>(Transform parent, string name, bool active = true) where T : Component
    {
        // Goes through the Type overload so that FadePanels created this way also get their
        // animRect.
        return (T)Obj(parent, name, typeof(T), active);
    }

    static Component Obj(Transform parent, string name, Type type, bool active)
    {
        Component component = Obj(parent, name, active).AddComponent(type);
        // Each FadePanel, however it is created, animates its own RectTransform.
        if (component is FadePanel panel)
            panel.animRect = panel.GetComponent<RectTransform>();
        return component;
    }

    static Text Txt(Transform parent, string name)
    {
        return Obj<Text>(parent, name);
    }

    // A static text with its german twin.
    static void Label(Transform parent, string name, string english, string german)
    {
        // The English text is shown as given. The TextLocalizer carries the German one.
        Text text = Txt(parent, name);
        text.text = english;
        text.gameObject.AddComponent<TextLocalizer>().german = german;
    }

    /**
     * Gives each empty field of a script that holds an engine object or a dialog its own child object of that type: a
     * field whose name starts with the name of another such field (not a UI control) goes into that one's object
     * (topicPopup_title into topicPopup). Dialogs (FadePanel) start hidden; sprites are blank placeholders named after
     * their field.
     */
    static void Fill(Component script)
    {
        // Only public instance fields whose type derives from UnityEngine.Object are handled.
        // Sorting by name length ascending creates each outer field before the longer fields
        // nested in it.
        var fields = script.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)).OrderBy(f => f.Name.Length).ToList();
        foreach (FieldInfo field in fields)
        {
            // The cast makes the comparison use UnityEngine.Object's own null check, so only
            // fields that hold no object at all are filled.
            if ((UnityEngine.Object)field.GetValue(script) != null)
                continue;

            // The outer must be another field whose name is a prefix of this one and which already
            // holds an object. It must not be a UI control, and its name must end where an '_' or
            // a capital letter begins. Since field names differ, a prefix is always shorter, so
            // the index is in range.
            FieldInfo outer = fields.Where(f => f != field && field.Name.StartsWith(f.Name) && objectOf(f.GetValue(script)) != null
                    && f.FieldType.Namespace != "UnityEngine.UI"
                    && (field.Name[f.Name.Length] == '_' || char.IsUpper(field.Name[f.Name.Length])))
                .OrderByDescending(f => f.Name.Length).FirstOrDefault();
            Transform parent = outer == null ? script.transform : objectOf(outer.GetValue(script)).transform;
            // For topicPopup_status inside topicPopup, "_status" is left after the prefix, and
            // trimming the '_' names the child "status".
            string name = outer == null ? field.Name : field.Name.Substring(outer.Name.Length).TrimStart('_');
            Type type = field.FieldType;

            // A Sprite is not placed in the hierarchy. It gets a 1 x 1 texture with its pivot at
            // the corner.
            if (type == typeof(Sprite))
            {
                Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                sprite.name = field.Name;
                field.SetValue(script, sprite);
            }
            else if (type == typeof(GameObject))
                field.SetValue(script, Obj(parent, name));
            else if (type.Assembly == typeof(Component).Assembly || typeof(FadePanel).IsAssignableFrom(type))
                field.SetValue(script, Obj(parent, name, type, !typeof(FadePanel).IsAssignableFrom(type)));
        }
    }

    static GameObject objectOf(object value)
    {
        // A GameObject is returned as is, and a component that still exists gives its object.
        // Everything else, such as a Sprite or an empty field, gives null, so that field can never
        // serve as an outer.
        return value is GameObject go ? go : value is Component c && c != null ? c.gameObject : null;
    }

    // An english and a german text for every string of the app.
    static void localize(LocalizedStrings strings)
    {
        // Each entry is a key, its English text and its German text. Placeholders such as {0} and
        // {1} are the same in both languages.
        string[][] texts =
        {
            new[] { "NoServerConnection", "No connection to the server. The changes are kept on this device.", "Keine Verbindung zum Server. Die Änderungen bleiben auf diesem Gerät." },
            new[] { "Loader_Syncing", "Synchronizing...", "Synchronisiere..." },
            new[] { "ModelButton", "Open model", "Modell öffnen" },
            new[] { "ProjectStatus_NoFile", "No model uploaded", "Kein Modell hochgeladen" },
            new[] { "ProjectStatus_InProgress", "Model is being converted", "Modell wird konvertiert" },
            new[] { "ProjectStatus_ConversionError", "The model could not be converted", "Das Modell konnte nicht konvertiert werden" },
            new[] { "ProjectStatus_Ready", "Model ready", "Modell bereit" },
            new[] { "ProjectInfo_LicenseInfo", "{0} licence until {1}", "{0}-Lizenz bis {1}" },
            new[] { "ProjectInfo_SharedInfo", "Shared by {0}", "Geteilt von {0}" },
            new[] { "PurchaseLicense_CreateNew", "Create", "Erstellen" },
            new[] { "PurchaseLicense_Upgrade", "Upgrade", "Upgrade" },
            new[] { "PurchaseLicense_Renew", "Renew", "Verlängern" },
            new[] { "Permission_Denied", "You have no permission for this.", "Dafür haben Sie keine Berechtigung." },
            new[] { "Desktop_NewProject", "New projects are created in the mobile app.", "Neue Projekte werden in der mobilen App erstellt." },
            new[] { "Qualification_SkilledWorker", "Skilled worker", "Facharbeiter" },
            new[] { "Qualification_LeadWorker", "Lead worker", "Vorarbeiter" },
            new[] { "Qualification_Foreman", "Foreman", "Polier" },
            new[] { "Qualification_UnskilledWorker", "Unskilled worker", "Hilfsarbeiter" },
            new[] { "Qualification_MachineOperator", "Machine operator", "Maschinenführer" },
            new[] { "Qualification_Driver", "Driver", "Fahrer" },
            new[] { "Qualification_SiteManager", "Site manager", "Bauleiter" },
            new[] { "Qualification_BusinessManager", "Business manager", "Kaufmann" },
            new[] { "Qualification_ProjectManager", "Project manager", "Projektleiter" },
            new[] { "Qualification_ProjectEngineer", "Project engineer", "Projektingenieur" },
            new[] { "Qualification_Architect", "Architect", "Architekt" },
            new[] { "Qualification_TechnicalEmployee", "Technical employee", "Technischer Angestellter" },
            new[] { "Qualification_Backoffice", "Back office", "Innendienst" },
            new[] { "Qualification_Other", "Other", "Sonstige" },
            new[] { "Label_Report_General", "General", "Allgemein" },
            new[] { "Label_Report_Project", "Project", "Projekt" },
            new[] { "Label_Report_Address", "Address", "Adresse" },
            new[] { "Label_Report_Owner", "Owner", "Bauherr" },
            new[] { "Label_Report_Weather", "Weather", "Wetter" },
            new[] { "Label_Report_ProjectManager", "Project manager", "Projektleiter" },
            new[] { "Label_Report_SiteManager", "Site manager", "Bauleiter" },
            new[] { "Label_Report_Worker", "Workers", "Arbeitskräfte" },
            new[] { "Label_Report_Equipment", "Equipment", "Geräte" },
            new[] { "Label_Report_Activities", "Activities", "Tätigkeiten" },
            new[] { "Label_Report_Obstructions", "Obstructions", "Behinderungen" },
            new[] { "Label_Report_SpecialEvents", "Special events", "Besondere Vorkommnisse" },
            new[] { "Label_Report_WorkChanges", "Work changes", "Leistungsänderungen" },
            new[] { "Label_Report_Pictures", "Pictures", "Bilder" },
            new[] { "Label_Report_CreatedBy", "Created by", "Erstellt von" },
            new[] { "Label_Report_ConfirmedBy", "Confirmed by", "Bestätigt von" },
            new[] { "Label_ReportStatus_Open", "Open", "Offen" },
            new[] { "Label_ReportStatus_Rejected", "Rejected", "Abgelehnt" },
            new[] { "Label_ReportStatus_Confirmed", "Confirmed", "Bestätigt" },
            new[] { "Label_ReportStatus_All", "All reports", "Alle Berichte" },
            new[] { "Weather_Temperature", "Temperature", "Temperatur" },
            new[] { "Weather_Sunny", "sunny", "sonnig" },
            new[] { "Weather_Rain", "rain", "Regen" },
            new[] { "Weather_Frost", "frost", "Frost" },
            new[] { "Weather_Wind", "wind", "Wind" },
            new[] { "Weather_Snow", "snow", "Schnee" },
            new[] { "Question_RemoveElement", "Remove this element?", "Dieses Element entfernen?" },
        };
        foreach (string[] text in texts)
        {
            // The key must name a public field of LocalizedStrings that already holds an LString.
            // The texts are written into that existing object.
            LString value = (LString)typeof(LocalizedStrings).GetField(text[0]).GetValue(strings);
            value.english = text[1];
            value.german = text[2];
        }
    }
}
