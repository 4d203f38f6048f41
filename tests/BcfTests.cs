/*
 * Checks the BCF issue panel of a Premium project through the player's typed commands.
 * ModelProject prepares everything through the service first: it registers Anna, creates the
 * project, uploads house.ifc and waits for the conversion, then saves two topics, and only after
 * that starts the app and logs in. OpenBcf opens the model, waits for it to load and opens the
 * panel, and Choose drives the select dialog that the filter and field buttons share. The tests
 * cover filtering, editing a topic with a comment and a viewpoint that later restores the camera,
 * the hidden parts and the clip plane, and a bcfzip round trip through the Desktop.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using Xunit;

/** J31-J33: the BCF issues of a Premium project with a model. */
public class BcfTests : AppTest
{
    const string Bcf = "App/Body/ProjectPage/bcf";
    const string Topic = Bcf + "/topicView";

    /** Anna's project with house.ifc converted, two topics saved, the app started and logged in. */
    AppProject ModelProject()
    {
        Register("anna@example.com");
        AppProject project = CreateProject("anna@example.com", "House");
        UploadModel(project);
        BCF bcf = new BCF();
        // The two topics differ in type, status, priority and stage, so switching off the Window
        // topic's value in any one filter hides Window and keeps Crack.
        bcf.Topics.Add(new BcfTopic { ID = "t1", Title = "Crack", TopicType = "Error", TopicStatus = "Open", Priority = "High", Stage = "Design", ModifiedDate = new DateTime(2026, 1, 2) });
        bcf.Topics.Add(new BcfTopic { ID = "t2", Title = "Window", TopicType = "Info", TopicStatus = "Closed", Priority = "Low", Stage = "Construction", ModifiedDate = new DateTime(2026, 1, 1) });
        // The topics are saved under the project given in the X-Project header, as another device
        // would save them.
        Post<AppProject>("SaveBcf", bcf, "anna@example.com", "secret", project.ID);
        StartApp();
        LogIn("anna@example.com");
        return project;
    }

    void OpenBcf()
    {
        UntilShown("App/Body/ProjectsPage/content", "ProjectButton(Clone)");
        Do("click App/Body/ProjectsPage/content/ProjectButton(Clone)");
        Do("call App/Body/ProjectsPage OnClick_Project_Model");
        // The test waits for the viewer's model to finish loading before opening the panel.
        Until(() => BimApp.current.projectPage.viewer.bimModel.IsLoaded());
        Do("call App/Body/ProjectPage ShowBcf");
        UntilShown(Bcf + "/content", "\"Crack");
    }

    /** Taps a filter or select button and sets the options' toggles in the select dialog. */
    void Choose(string button, int option, bool on)
    {
        Do("click " + button);
        Player.Frame();
        // #option picks the option toggle by its index in the dialog; the frame before lets the
        // dialog open, and the frame after lets OK take effect.
        Do("toggle App/SelectDialog/content/OptionToggle(Clone)#" + option + (on ? " on" : " off"));
        Do("call App/SelectDialog OnClick_OK");
        Player.Frame();
    }

    [Fact]
    public void J31_BcfListIsFilteredByTypeStatusPriorityAndStage()
    {
        ModelProject();
        OpenBcf();
        Assert.DoesNotContain("[inactive]", Show("App/Body/ProjectPage/bcfButton"));
        Assert.Contains("Type: <b>Error</b>, Status: <b>Open</b>, Priority: <b>High</b>, Stage: <b>Design</b>", Show(Bcf + "/content"));
        string[] filters = { "type", "status", "priority", "stage" };
        // The index of the Window topic's value in each filter's options; turning it off and on
        // again must hide and then show only Window.
        int[] windowOption = { 2, 2, 2, 1 };
        for (int i = 0; i < 4; i++)
        {
            Choose(Bcf + "/filter_" + filters[i], windowOption[i], false);
            Assert.DoesNotContain("\"Window\"", Show(Bcf + "/content"));
            Assert.Contains("\"Crack\"", Show(Bcf + "/content"));
            Choose(Bcf + "/filter_" + filters[i], windowOption[i], true);
            Assert.Contains("\"Window\"", Show(Bcf + "/content"));
        }
        // Switching off option 0 of the status filter hides Crack, whose status is Open, and the
        // filter's count then shows 2.
        Choose(Bcf + "/filter_status", 0, false);
        Assert.Contains("filter_status/Count \"2\"", Show(Bcf));
        Assert.DoesNotContain("\"Crack\"", Show(Bcf + "/content"));
    }

    [Fact]
    public void J32_TopicIsEditedWithCommentAndViewpointWhichRestoresTheView()
    {
        AppProject project = ModelProject();
        OpenBcf();
        Do("click " + Bcf + "/content/BcfTopic(Clone)#0");
        Player.Frame();
        string[] selects = { "type", "status", "priority", "stage", "labels", "labels" };
        // Option indices for each select; labels is chosen twice, with options 0 and 2, which are
        // saved as Architecture,MEP, while the other selects give Request, In Progress, Normal and
        // Construction.
        int[] options = { 3, 1, 1, 1, 0, 2 };
        for (int i = 0; i < selects.Length; i++)
            Choose(Topic + "/select_" + selects[i], options[i], true);
        Do("type " + Topic + "/input_AssignedTo ben@example.com");
        Do("type " + Topic + "/input_Title Crack in wall");
        Do("type " + Topic + "/input_Description Seen on site");
        Do("call " + Topic + " OnClick_NewComment");
        Do("type " + Topic + "/commentsView/input_Comment Please check");
        Do("call " + Topic + " OnClick_ApplyComment");
        Assert.Contains("Please check", Show(Topic + "/content"));

        ModelViewer viewer = BimApp.current.projectPage.viewer;
        Transform model = viewer.bimModel.transform;
        // The model's children are named by number, and GetProductIdTable maps that number back to
        // the product key expected among the viewpoint's visibility exceptions.
        string hidden = model.GetChild(0).name;
        Do("call World/Model/" + hidden + " SetActive false");
        Do("call App/Body/ProjectPage/Viewer ShowClipPlane");
        // The camera position when the viewpoint is taken, compared again after the view has been
        // moved.
        Vector3 camera = viewer.viewerCamera.transform.position;
        Do("call " + Topic + " AddViewpoint");
        Do("call " + Topic + " OnClick_Apply");
        UntilShown(Bcf + "/content", "Assigned to: <b>ben@example.com</b>\\nType: <b>Request</b>, Status: <b>In Progress</b>, Priority: <b>Normal</b>, Stage: <b>Construction</b>");
        BCF saved = Post<BCF>("GetBcf", project, "anna@example.com", "secret", project.ID);
        Assert.Equal("Architecture,MEP", saved.Topics[0].Labels);
        Assert.Equal("Seen on site", saved.Topics[0].Description);
        Assert.Equal("Please check", saved.Comments.Single().Comment);
        Assert.Contains(project.GetProductIdTable().First(e => e.Value == int.Parse(hidden)).Key, saved.Viewpoints.Single().VisibilityExceptions);
        // Opening data.bin with FileShare.None fails while any other handle to it is open, so the
        // test expects nothing to be holding the project's data file at this point.
        new FileStream(Path.Combine(project.GetFolder(), "data.bin"), FileMode.Open, FileAccess.Read, FileShare.None).Dispose();

        Do("call " + Bcf + " OnClick_AddTopic");
        Do("type " + Topic + "/input_Title Door missing");
        Do("call " + Topic + " OnClick_Apply");
        UntilShown(Bcf + "/content", "\"Door missing\"");
        // Saving the new topic must bring the project's viewpoints to two.
        Assert.Equal(2, Post<BCF>("GetBcf", project, "anna@example.com", "secret", project.ID).Viewpoints.Count);

        Do("call App/Body/ProjectPage/Viewer ShowAll");
        Do("pointer App/Body/ProjectPage/Viewer down 600 300");
        // This drag must move the camera more than one unit away from the saved position.
        Do("pointer App/Body/ProjectPage/Viewer drag 900 400");
        Assert.True(Vector3.Distance(camera, viewer.viewerCamera.transform.position) > 1);
        Do("click " + Bcf + "/content/BcfTopic(Clone)#1");
        Player.Frame();
        // Clicking the viewpoint of topic #1 must put the camera back within 0.01, bring back the
        // clip plane and hide the same child again.
        Do("click " + Topic + "/content/BcfViewpoint(Clone)");
        Assert.True(Vector3.Distance(camera, viewer.viewerCamera.transform.position) < 0.01f);
        Assert.Contains("World/ClipPlane", Show("World"));
        Assert.Contains("[inactive]", Show("World/Model/" + hidden));
        Assert.Equal(model.childCount - 1, Show("World/Model").Split('\n').Count(l => l.StartsWith("World/Model/")));
    }

    [Fact]
    public void J33_BcfzipIsUploadedAndDownloaded()
    {
        ModelProject();
        // A bcfzip with one topic and one comment, written to the Desktop, where the file browser
        // opens.
        using (ZipArchive zip = ZipFile.Open(Path.Combine(Desktop, "office.bcfzip"), ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(zip.CreateEntry("t9/markup.bcf").Open()))
            writer.Write("<Markup><Topic Guid=\"t9\" TopicType=\"Issue\" TopicStatus=\"Open\"><Title>Crack from office</Title><Priority>Low</Priority>"
                + "<Stage>Design</Stage></Topic><Comment Guid=\"c9\"><Comment>Checked</Comment></Comment></Markup>");
        OpenBcf();
        Do("call " + Bcf + " OnClick_Upload");
        Do("click App/FileBrowser/content/FileButton(Clone)");
        Do("call App/FileBrowser OnSelectClick");
        UntilShown(Bcf + "/content", "\"Crack from office\"");

        // The download is saved to the Desktop under the project's name; it must hold both the
        // uploaded topic t9 with its comment and the saved topic t1.
        Do("call " + Bcf + " OnClick_Download");
        Do("call App/FileBrowser OnSaveClick");
        UntilShown("App/ConfirmDialog", "DOWNLOAD COMPLETED");
        using ZipArchive download = ZipFile.OpenRead(Directory.GetFiles(Desktop, "House_*.bcfzip").Single());
        string markup = new StreamReader(download.GetEntry("t9/markup.bcf").Open()).ReadToEnd();
        Assert.Contains("<Title>Crack from office</Title>", markup);
        Assert.Contains("<Comment>Checked</Comment>", markup);
        Assert.NotNull(download.GetEntry("t1/markup.bcf"));
    }
}
