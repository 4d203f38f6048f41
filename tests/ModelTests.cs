/*
 * Drives the app's model page end to end against a running service, using the model the service
 * converts from tests/data/house.ifc. OpenModel builds the server state, starts the app and opens
 * the page. Each test then sends pointer, key, scroll, touch and method-call commands through Do.
 * It checks the results in the text that Show returns and in live Unity objects such as the
 * camera, the clip plane and the product materials. Products, Markers and Tap reduce that text to
 * short strings the assertions compare, and Moved measures camera motion in the camera's own axes.
 * The project field is set only by OpenModel, so OpenModel must run before any direct service
 * query that uses the project's ID.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using Xunit;

/** J21-J30: the model page on the model the service converts from tests/data/house.ifc. */
public class ModelTests : AppTest
{
    /// <summary>
    /// Scene paths used as command prefixes; Viewer and Options are built from Page, so both sit
    /// under the project page.
    /// </summary>
    const string Page = "App/Body/ProjectPage";
    const string Viewer = Page + "/Viewer";
    const string Options = Page + "/nodeOptionsDialog";
    /// <summary>
    /// Set by OpenModel; tests pass its ID to Post and Send to read what the service stored, so it
    /// stays null until OpenModel has run.
    /// </summary>
    AppProject project;

    /** Anna's project with house.ifc converted by the service (then the setup), opened on the model page. */
    void OpenModel(Action setup = null)
    {
        // Every piece of server-side state, including whatever setup adds, exists before StartApp,
        // so the app's first project list and model load already include it; J30 relies on this to
        // find its markers when the page opens.
        Register("anna@example.com");
        project = CreateProject("anna@example.com", "House");
        UploadModel(project);
        setup?.Invoke();
        StartApp();
        LogIn("anna@example.com");
        // The project button is clicked only after the list shows the project's name, because the
        // click needs the button to exist.
        UntilShown("App/Body/ProjectsPage/content", "\"House\"");
        Do("click App/Body/ProjectsPage/content/ProjectButton(Clone)");
        // The model is opened by calling the projects page's handler directly, and the wait for
        // the page title confirms that the model page is showing.
        Do("call App/Body/ProjectsPage OnClick_Project_Model");
        UntilShown(Page, "ProjectPage/title \"House\"");
        Do("wait 0.1");
    }

    /** A tap on the viewer; the node options after the app's delay. */
    string Tap(int x, int y)
    {
        Do($"pointer {Viewer} down {x} {y}");
        Do($"pointer {Viewer} up {x} {y}");
        Do("wait 0.5");
        // The dialog's text is returned whether or not it opened; a tap that hits nothing shows up
        // as "[inactive]" in it, which J21 and J25 assert.
        return Show(Options);
    }

    /// <summary>
    /// Press, one drag to the end point, then release on the viewer. With left shift held this pans
    /// instead of rotating (J21), and in clip mode it places the clip plane (J25).
    /// </summary>
    void Drag(int x, int y, int toX, int toY)
    {
        Do($"pointer {Viewer} down {x} {y}");
        Do($"pointer {Viewer} drag {toX} {toY}");
        Do($"pointer {Viewer} up {toX} {toY}");
    }

    /// <summary>
    /// Lists the visible product IDs under World/Model as one space-separated string. The text is
    /// split into non-empty lines and the first line is dropped. Each remaining line is trimmed and
    /// loses its World/Model/ prefix, so lines "  World/Model/59" and "  World/Model/67" give "59
    /// 67". Hidden products are absent from this string, which the hide and 4D tests rely on.
    /// </summary>
    string Products() => string.Join(" ", Show("World/Model").Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Trim().Replace("World/Model/", "")));

    /** The camera's move since at, in its own axes (x right, z forward). */
    static Vector3 Moved(Transform cam, Vector3 at) => Quaternion.Inverse(cam.rotation) * (cam.position - at);

    /// <summary>
    /// Keeps the viewer lines that name a topic or an attachment marker, so the array's length
    /// counts the markers of both kinds that are currently shown.
    /// </summary>
    string[] Markers() => Show(Viewer).Split('\n').Where(l => l.Contains("/Topic") || l.Contains("/Attachment")).ToArray();

    /// <summary>
    /// The first tap at (1000, 420) hits nothing. After a 200-pixel drag to the left, the same
    /// screen point lands on the East Wall, which shows that the drag rotated the camera.
    /// </summary>
    [Fact]
    public void J21_DragRotatesShiftDragPansPinchAndWheelZoomPerspectiveAndShowAll()
    {
        OpenModel();
        // All five products are visible when the page opens.
        Assert.Equal("59 67 80 94 107", Products());
        Camera camera = BimApp.current.projectPage.viewer.viewerCamera;
        Transform cam = camera.transform;
        Assert.Contains("[inactive]", Tap(1000, 420));
        Drag(765, 420, 565, 420);
        Assert.Contains("\"East Wall\"", Tap(1000, 420));

        // A rightward drag with shift held must leave the rotation exactly equal and move the
        // camera more than one unit to its own left.
        Vector3 at = cam.position;
        Quaternion rotation = cam.rotation;
        Do("key LeftShift down");
        Drag(765, 420, 865, 420);
        Do("key LeftShift up");
        Assert.Equal(rotation, cam.rotation);
        Assert.True(Moved(cam, at).x < -1);

        // Both the wheel and the pinch must move the camera forward along its own z axis; the
        // pinch must move it more than ten units.
        at = cam.position;
        Do("scroll 1");
        Do("wait 0.1");
        Assert.True(Moved(cam, at).z > 1);
        at = cam.position;
        // Two touches 100 pixels apart and then 200 apart form a spreading pinch. Player.Frame
        // after each touch state runs a frame for each position before the touches end.
        Do("touch 600 360 700 360");
        Player.Frame();
        Do("touch 550 360 750 360");
        Player.Frame();
        Do("touch none");
        Assert.True(Moved(cam, at).z > 10);

        // Once the view is orthographic, HideOthers acts on the product from the last tap and
        // leaves only 80; ShowAll then brings every product back.
        Do("call " + Viewer + " TooglePerspective");
        Assert.True(camera.orthographic);
        Do("call " + Page + " OnClick_NodeOptions_HideOthers");
        Assert.Equal("80", Products());
        Do("call " + Viewer + " ShowAll");
        Assert.Equal("59 67 80 94 107", Products());
    }

    [Fact]
    public void J22_TapInInfoModeOpensTheNodeOptionsOfTheProductHit()
    {
        OpenModel();
        // A tap on a product opens its options with a comments button; a second tap at another
        // point shows the product found there.
        string options = Tap(765, 420);
        Assert.Contains("nodeOptionsDialog/Title \"South Wall\"", options);
        Assert.Contains("nodeOptionsDialog/CommentsBtn", options);
        Assert.Contains("nodeOptionsDialog/Title \"North Wall ÜG\"", Tap(737, 500));
    }

    [Fact]
    public void J23_TreeExpandsCollapsesAndALeafOpensTheNodeOptions()
    {
        OpenModel();
        Do("call " + Page + " ShowTree");
        // Each click on row i expands that row, and the asserted text shows its child at the next
        // row, so four clicks walk down to the South Wall. A leading "-" marks an expanded row and
        // "+" marks a collapsed one.
        for (int i = 0; i < 4; i++)
            Do("click " + Page + "/tree/Content/" + i);
        string tree = Show(Page + "/tree/Content");
        Assert.Contains("#3/Text \"- Ground Floor\"", tree);
        Assert.Contains("#5/Text \"South Wall\"", tree);
        Assert.Contains("#7/Text \"+ Upper Floor\"", tree);

        // Collapsing Ground Floor removes its children, so Upper Floor moves up from row 7 to row
        // 4. Player.Frame runs a frame before the list is read again.
        Do("click " + Page + "/tree/Content/3");
        Player.Frame();
        Assert.Contains("#4/Text \"+ Upper Floor\"", Show(Page + "/tree/Content"));
        Assert.DoesNotContain("South Wall", Show(Page + "/tree/Content"));
        // Row 4 expands Upper Floor, and row 5 then holds Upper Slab, a leaf whose click opens the
        // node options; unlike the walls, it gets no comments button.
        Do("click " + Page + "/tree/Content/4");
        Do("click " + Page + "/tree/Content/5");
        string options = Show(Options);
        Assert.Contains("Title \"Upper Slab\"", options);
        Assert.DoesNotContain("CommentsBtn", options);
    }

    [Fact]
    public void J24_NodeOptionsShowHideHideOthersAndProperties()
    {
        OpenModel();
        // The tap selects the South Wall, product 67. Hide removes it from the list and Show
        // returns it; HideOthers then keeps only 67.
        Tap(765, 420);
        Do("call " + Page + " OnClick_NodeOptions_Hide");
        Assert.Equal("59 80 94 107", Products());
        Do("call " + Page + " OnClick_NodeOptions_Show");
        Assert.Equal("59 67 80 94 107", Products());
        Do("call " + Page + " OnClick_NodeOptions_HideOthers");
        Assert.Equal("67", Products());

        // In the properties panel, row 2 holds the IFC type and row 5 holds FireRating with its
        // value, inside the Pset_WallCommon set.
        Do("call " + Page + " OnClick_NodeOptions_Properties");
        string props = Show(Page + "/props");
        Assert.Contains("props/Title \"South Wall\"", props);
        Assert.Contains("Property(Clone)#2/Value \"IfcWall\"", props);
        Assert.Contains("PropertySet(Clone) \"Pset_WallCommon\"", props);
        Assert.Contains("Property(Clone)#5/Name \"FireRating\"", props);
        Assert.Contains("Property(Clone)#5/Value \"F90\"", props);
    }

    [Fact]
    public void J25_HideModeClipModeAndTheClipToggle()
    {
        OpenModel();
        // In hide mode a tap hides the product under it instead of opening options, so the dialog
        // stays inactive and 67 disappears.
        Do("call " + Viewer + " EnableHideMode");
        Assert.Contains("[inactive]", Tap(765, 420));
        Assert.Equal("59 80 94 107", Products());
        Do("call " + Viewer + " ShowAll");

        // In clip mode a tap hides nothing. The drag then creates World/ClipPlane at z 0, facing
        // straight down, both checked to three decimals.
        Do("call " + Viewer + " EnableClipMode");
        Tap(765, 420);
        Assert.Equal("59 67 80 94 107", Products());
        Drag(765, 420, 865, 420);
        Transform clip = BimApp.current.projectPage.viewer.clipPlane;
        Assert.Contains("World/ClipPlane", Show("World"));
        Assert.Equal(0, clip.position.z, 3);
        Assert.Equal(-1, clip.forward.y, 3);
        // Back in info mode, the plane limits picking: a tap at y 400 still hits the South Wall,
        // while one at y 460 hits nothing.
        Do("call " + Viewer + " EnableInfoMode");
        Assert.Contains("\"South Wall\"", Tap(765, 400));
        // Closing the dialog first means the next "[inactive]" comes from the missed tap, not from
        // the dialog left open by the previous tap.
        Do("call " + Options + " SetActive false");
        Assert.Contains("[inactive]", Tap(765, 460));

        // Toggling the plane off removes it from the scene and lets the tap at y 460 hit the wall
        // again; toggling it on restores the plane.
        Do("call " + Viewer + " ToogleClipPlane");
        Assert.DoesNotContain("ClipPlane", Show("World"));
        Assert.Contains("\"South Wall\"", Tap(765, 460));
        Do("call " + Viewer + " ToogleClipPlane");
        Assert.Contains("World/ClipPlane", Show("World"));
    }

    [Fact]
    public void J26_CommentsFiltersTopicsCommentsDeleteMarkersAndOffline()
    {
        OpenModel();
        Tap(765, 420);
        // The new topic is titled, commented and given status option 1, which the service stores
        // as TopicStatus.Yellow.
        Do("call " + Page + " OnClick_NodeOptions_Comment");
        Do("type " + Page + "/topicPopup/title Crack");
        Do("type " + Page + "/topicPopup/comment Please check");
        Do("choose " + Page + "/topicPopup/status 1");
        Do("call " + Page + " OnClick_Topic_Send");
        UntilShown(Viewer, "Viewer/Topic [button]");
        // Reads the project's topics straight from the service; Single also asserts that exactly
        // one topic was saved, and its PosX must be 5 to one decimal.
        Topic topic = Post<TopicList>("Topics", new Topic(), "anna@example.com", "secret", project.ID).Topics.Single();
        Assert.Equal(TopicStatus.Yellow, topic.Status);
        Assert.Equal(5, topic.PosX, 1);

        Do("call " + Page + " ShowComments");
        UntilShown(Page + "/comm/Content", "Title \"Crack\"");
        // Turning the yellow filter off must hide the topic both in the comment list and as a
        // viewer marker; turning it on brings the topic back.
        Do("toggle " + Page + "/comm/ToggleYellow off");
        Until(() => !Shows(Page + "/comm/Content", "Crack") && !Shows(Viewer, "Topic"));
        Do("toggle " + Page + "/comm/ToggleYellow on");
        UntilShown(Page + "/comm/Content", "Title \"Crack\"");
        // Opening the topic from the list and sending again adds the reply "Done". Waiting for the
        // popup to close ensures the send has finished before the marker is clicked.
        Do("click " + Page + "/comm/Content/CommentNode(Clone)");
        UntilShown(Page + "/topicPopup", "\\nPlease check\"");
        Do("type " + Page + "/topicPopup/comment Done");
        Do("call " + Page + " OnClick_Topic_Send");
        Until(() => Shows(Page + "/topicPopup", "[inactive]"));
        Do("click " + Viewer + "/Topic");
        UntilShown(Page + "/topicPopup", "\\nDone\"");
        // Deleting from the popup must remove the marker and leave the service with no topics.
        Do("call " + Page + " OnClick_Topic_Delete");
        Until(() => !Shows(Viewer, "Topic"));
        Assert.Empty(Post<TopicList>("Topics", new Topic(), "anna@example.com", "secret", project.ID).Topics);

        // With the service stopped, a new topic still gets a marker and a list entry, and its
        // comment text is kept in the project's offline cache.
        Service.Stop();
        Tap(765, 420);
        Do("call " + Page + " OnClick_NodeOptions_Comment");
        Do("type " + Page + "/topicPopup/title Offline");
        Do("type " + Page + "/topicPopup/comment Kept here");
        Do("call " + Page + " OnClick_Topic_Send");
        UntilShown(Viewer, "Viewer/Topic [button]");
        Do("call " + Page + " ShowComments");
        UntilShown(Page + "/comm/Content", "Title \"Offline\"");
        Assert.Equal("Kept here", AppData.GetOfflineCache(project.ID).Comments.Single().Text);
    }

    [Fact]
    public void J27_PhotoAtAPointWithItsMarkerAndViewer()
    {
        // A 4x4 PNG written to the desktop gives the file browser a file to pick.
        File.WriteAllBytes(Path.Combine(Desktop, "site.png"), new Texture2D(4, 4).EncodeToPNG());
        OpenModel();
        Tap(765, 420);
        Do("call " + Page + " OnClick_NodeOptions_Photo");
        Do("click App/FileBrowser/content/FileButton(Clone)");
        Do("call App/FileBrowser OnSelectClick");
        Do("type App/PhotoDialog/descriptionInput Crack at the window");
        Do("call App/PhotoDialog OnClick_OK");
        UntilShown(Viewer, "Viewer/Attachment [button]");
        // A photo added from the node options is stored on the service with location type Model.
        Assert.Equal(PictureLocationType.Model, Post<AppAttachmentList>("Attachments", new AppProject(), "anna@example.com", "secret", project.ID).Pictures.Single().LocationType);

        Do("click " + Viewer + "/Attachment");
        UntilShown("App/PhotoViewer", "PhotoViewer/Description \"Crack at the window\"");
        // The photo viewer shows the file name, then the uploader's address, and the model
        // position as X 5, Y 1.
        Assert.Contains("\"site.png\\nanna@example.com, ", Show("App/PhotoViewer"));
        Assert.Contains("X: 5   Y: 1", Show("App/PhotoViewer"));
        // Deleting the photo removes its marker and the picture on the service.
        Do("call App OnClick_DeleteCurrentPicture");
        Until(() => !Shows(Viewer, "Attachment"));
        Assert.Empty(Post<AppAttachmentList>("Attachments", new AppProject(), "anna@example.com", "secret", project.ID).Pictures);
    }

    [Fact]
    public void J28_DocumentAtAPointWithItsMarkerAndViewer()
    {
        // A minimal PDF to upload and an empty saved folder to download into.
        File.WriteAllText(Path.Combine(Desktop, "plan.pdf"), "%PDF-1.4\n%%EOF\n");
        Directory.CreateDirectory(Path.Combine(Desktop, "saved"));
        OpenModel();
        Tap(765, 420);
        Do("call " + Page + " OnClick_NodeOptions_Document");
        // The browser opened for a document filters the desktop to *.pdf.
        Assert.Contains("Desktop - *.pdf", Show("App/FileBrowser/directoryText"));
        Do("click App/FileBrowser/content/FileButton(Clone)");
        Do("call App/FileBrowser OnSelectClick");
        Do("type App/PhotoDialog/descriptionInput Wall plan");
        Do("call App/PhotoDialog OnClick_OK");
        UntilShown(Viewer, "Viewer/Attachment [button]");

        Do("click " + Viewer + "/Attachment");
        Assert.Contains("DocumentViewer/Description \"Wall plan\"", Show("App/DocumentViewer"));
        // The download opens the browser in save mode; entering the saved folder before
        // OnSaveClick puts the copy there, and its text must equal the uploaded text.
        Do("call App OnClick_DownloadCurrentDocument");
        UntilShown("App/FileBrowser", "saveButton");
        Do("click App/FileBrowser/content/FolderButton(Clone)");
        Do("call App/FileBrowser OnSaveClick");
        UntilShown("App/ConfirmDialog", "DOWNLOAD COMPLETED");
        Assert.Equal("%PDF-1.4\n%%EOF\n", File.ReadAllText(Path.Combine(Desktop, "saved", "plan.pdf")));

        // The document's ID from the service must appear as documentid in the URL the app opens,
        // next to the URL-encoded user name and the project ID.
        string id = Post<AppAttachmentList>("Attachments", new AppProject(), "anna@example.com", "secret", project.ID).Documents.Single().ID;
        // The marker is clicked before the open step and before the delete step so that each acts
        // on this document.
        Do("click " + Viewer + "/Attachment");
        string url = Do("call App OnClick_OpenCurrentDocument");
        Assert.Contains("OPEN URL: " + Service.Url + "User/ViewDocument?auth_usr=anna%40example.com&auth_key=", url);
        Assert.Contains("&projectid=" + project.ID + "&documentid=" + id, url);
        Do("click " + Viewer + "/Attachment");
        Do("call App OnClick_DeleteCurrentDocument");
        Until(() => !Shows(Viewer, "Attachment"));
        Assert.Empty(Post<AppAttachmentList>("Attachments", new AppProject(), "anna@example.com", "secret", project.ID).Documents);
    }

    [Fact]
    public void J29_FourDStepsThroughTheSchedule()
    {
        OpenModel();
        // Held for reference comparisons: a product whose sharedMaterial is activeProductMaterial
        // is one marked active at the current schedule step.
        ModelScript model = BimApp.current.projectPage.viewer.bimModel;
        Material active = BimApp.current.projectPage.viewer.activeProductMaterial;
        // Turning 4D on starts at the first step: task T1 on a Monday, only 59, 67 and 80 shown,
        // and 67 drawn in the active material.
        Do("call " + Page + " OnClick_4D_Toggle");
        Assert.Contains("panel4D/list \"T1:  Ground floor\"", Show(Page + "/panel4D"));
        Assert.Contains("panel4D/label \"Monday\\n", Show(Page + "/panel4D"));
        Assert.Equal("59 67 80", Products());
        Assert.Same(active, model.GetProductInstances(67)[0].GetComponent<MeshRenderer>().sharedMaterial);

        // One day forward reaches Tuesday. One month forward leaves the task list empty with all
        // products shown. One month back and one day back return to Monday.
        Do("call " + Page + " OnClick_4D_Forward");
        Assert.Contains("label \"Tuesday\\n", Show(Page + "/panel4D"));
        Do("call " + Page + " OnClick_4D_ForwardMonth");
        Assert.Contains("panel4D/list \"\"", Show(Page + "/panel4D"));
        Assert.Equal("59 67 80 94 107", Products());
        Do("call " + Page + " OnClick_4D_BackwardMonth");
        Do("call " + Page + " OnClick_4D_Backward");
        Assert.Contains("label \"Monday\\n", Show(Page + "/panel4D"));

        // At the last step the task is T2 and all five products show; 67 is no longer in the
        // active material and 107 is.
        Do("call " + Page + " OnClick_4D_ForwardLast");
        Assert.Contains("panel4D/list \"T2:  Upper floor\"", Show(Page + "/panel4D"));
        Assert.Equal("59 67 80 94 107", Products());
        Assert.NotSame(active, model.GetProductInstances(67)[0].GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Same(active, model.GetProductInstances(107)[0].GetComponent<MeshRenderer>().sharedMaterial);
        // Going back to the first step hides 94 and 107 again. Turning 4D off shows everything and
        // leaves 107 without the active material.
        Do("call " + Page + " OnClick_4D_BackwardFist");
        Assert.Equal("59 67 80", Products());
        Do("call " + Page + " OnClick_4D_Toggle");
        Assert.Equal("59 67 80 94 107", Products());
        Assert.NotSame(active, model.GetProductInstances(107)[0].GetComponent<MeshRenderer>().sharedMaterial);
    }

    [Fact]
    public void J30_MarkerTogglesForCommentsPhotosAndDocuments()
    {
        // Before the app starts, the setup posts three items directly to the service: a topic at
        // (5, 1), a model photo at 4;1;0 and a model PDF at 6;1;0.
        OpenModel(() =>
        {
            Post<Topic>("SaveTopic", new Topic { Name = "Crack", PosX = 5, PosY = 1 }, "anna@example.com", "secret", project.ID);
            Send("UploadPicture", new Texture2D(4, 4).EncodeToPNG(), "anna@example.com", "secret", project.ID, "X-Filename", "site.png", "X-LocationType", "Model", "X-Location", "4;1;0");
            Send("UploadDocument", new byte[] { 37, 80, 68, 70 }, "anna@example.com", "secret", project.ID, "X-Filename", "plan.pdf", "X-LocationType", "Model", "X-Location", "6;1;0");
        });
        // The markers appear after the page opens, so the test waits until all three are shown.
        Until(() => Markers().Length == 3);

        // Each toggle hides one kind of marker: comments removes the topic, photos leaves only the
        // document, and documents leaves none. Toggling all three again restores three markers.
        Do("call " + Viewer + " ToggleCommentsVisibility");
        Assert.DoesNotContain("Topic", Show(Viewer));
        Do("call " + Viewer + " TogglePhotosVisibility");
        Assert.Single(Markers());
        Do("call " + Viewer + " ToggleDocumentsVisibility");
        Assert.Empty(Markers());
        Do("call " + Viewer + " ToggleCommentsVisibility");
        Do("call " + Viewer + " TogglePhotosVisibility");
        Do("call " + Viewer + " ToggleDocumentsVisibility");
        Assert.Equal(3, Markers().Length);
    }
}
