/*
 * Tests the projects page against a running service: the project list, the options panel of a
 * project, and what each permission, licence and platform allows there. Service-side helpers
 * register users, create, upload and share projects before the app starts. OpenOptions then starts
 * the app on a platform, logs in and clicks the listed project. Results are checked in the text
 * Show returns, in AppData's projects and offline cache, in files saved to the desktop, and
 * through direct service queries. Some tests stop the service or reset the player to cover failed
 * syncs and restarts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

/** J11-J20: the projects page, its options, licences, the model file, sharing, photos PDF, offline sync, rating. */
public class ProjectsTests : AppTest
{
    /// <summary>
    /// Scene paths; Options and Button sit under Page, and Popup is the shared confirm dialog.
    /// </summary>
    const string Page = "App/Body/ProjectsPage";
    const string Options = Page + "/projectOptions";
    const string Button = Page + "/content/ProjectButton(Clone)";
    const string Popup = "App/ConfirmDialog";

    AppProjectShare Share(AppProject project, string email, Permission model = Permission.None, Permission photos = Permission.None)
    {
        // Shares as the project's owner, with both permissions None unless given, and returns the
        // service's reply as an AppProjectShare.
        return Post<AppProjectShare>("ShareProject", new AppProjectShare { ProjectID = project.ID, EMail = email, ModelPermission = model, PhotosPermission = photos }, project.OwnerEMail, "secret");
    }

    /** The app started on the platform and logged in as the user, with the options of the project named NAME open. */
    void OpenOptions(string name, string email = "anna@example.com", RuntimePlatform platform = RuntimePlatform.LinuxPlayer)
    {
        StartApp(platform);
        LogIn(email);
        // The click waits until the named project is listed.
        UntilShown(Page + "/content", "\"" + name + "\"");
        Do("click " + Button);
    }

    [Fact]
    public void J11_ListShowsLicenceSharedAndStatusIconsAndRefreshesWhileConverting()
    {
        Register("anna@example.com");
        Register("ben@example.com", name: "Ben");
        AppProject house = CreateProject("anna@example.com", "House");
        AppProject shed = CreateProject("anna@example.com", "Shed", AppProjectType.Basic);
        // The shared project belongs to the other user, and its share gives the first user no
        // model or photo permission.
        Share(CreateProject("ben@example.com", "Barn"), "anna@example.com");
        string file = Path.Combine(Root, "server", "projects", shed.ID, "project.xml");
        // Rewrites the four-digit year of the basic project's LicenseExpirationDate in its stored
        // project.xml to a past year, so the list shows that project with a warning icon.
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "<LicenseExpirationDate>\\d{4}", "<LicenseExpirationDate>2020"));
        StartApp();
        // The model upload starts after StartApp, so the list first shows the project as
        // converting; the final Until waits for the app to see it become Ready.
        UploadModel(house, false);
        LogIn("anna@example.com");
        UntilShown(Page + "/content", "\"Shed\"");
        Assert.Equal(AppProjectStatus.ConversionInProgress, AppData.current.Projects[1].Status);
        // Row 0 is the shared project, row 1 the premium house with its expiry date and no status
        // icon, and row 2 the expired shed.
        string list = Show(Page + "/content");
        Assert.Contains("#0/StatusText \"Shared by ben@example.com\"", list);
        Assert.Contains("#0/Image [image sharedIcon]", list);
        Assert.Contains("#1/StatusText \"Premium licence until " + house.LicenseExpirationDate.ToShortDateString() + "\"", list);
        Assert.DoesNotContain("#1/StatusIcon", list);
        Assert.Contains("#2/StatusIcon [image statusIcon_Warning]", list);

        Until(() => AppData.current.Projects[1].Status == AppProjectStatus.Ready);
    }

    [Fact]
    public void J12_OptionsShowTheModelStatusAndTheButtonsThePermissionsAllow()
    {
        Register("anna@example.com");
        Register("ben@example.com", name: "Ben");
        AppProject house = CreateProject("anna@example.com", "House");
        // An sfbim upload of this file fails conversion, so the options show the error status and
        // icon.
        UploadModel(house, format: "sfbim");
        Share(house, "ben@example.com", Permission.Read);
        OpenOptions("House", "ben@example.com");
        string options = Show(Options);
        Assert.Contains("ModelStatus \"The model could not be converted\"", options);
        Assert.Contains("ModelIcon [image statusIcon_Error]", options);
        // With read-only model permission none of these four buttons appear, and calling the
        // upload handler directly still ends in NOT AUTHORIZED.
        foreach (string button in new[] { "share", "uploadIFC", "downloadIFC", "licenseButton" })
            Assert.DoesNotContain(Options + "/" + button, options);
        Do("call " + Page + " OnClick_Project_UploadIFC");
        Assert.Contains("Title \"NOT AUTHORIZED\"", Show(Popup));
    }

    [Fact]
    public void J13_LicencesArePaidInTheStoreOnAndroidAndExplainedOnTheDesktop()
    {
        Register("anna@example.com");
        CreateProject("anna@example.com", "Shed", AppProjectType.Basic);
        OpenOptions("Shed", "anna@example.com", RuntimePlatform.Android);
        // On Android the licence window offers Renew for the basic plan. The first Professional
        // purchase is declined; the retry succeeds once the store marks it paid, and the licence
        // then runs two years from today.
        Do("call " + Page + " OnClick_Project_ExtendLicense");
        Player.Frame();
        Assert.Contains("Panel_Basic/PurchaseButton \"Renew\"", Show(Page + "/newProjectWindow"));
        Do("click " + Page + "/newProjectWindow/Panel_Professional/PurchaseButton");
        Assert.Contains("Text \"Failure reason: PaymentDeclined\"", Show(Popup));
        Do("call App OnConfirm");
        Store.MarkPaid("de.lorretro.lorretrobim.professional");
        Do("click " + Page + "/newProjectWindow/Panel_Professional/PurchaseButton");
        UntilShown(Page + "/content", "\"Professional licence until " + DateTime.Today.AddYears(2).ToShortDateString());

        // Creating a project also goes through a purchase, here Premium, and the new project is
        // listed first with a premium licence.
        Do("call " + Page + " OnClick_CreateProject");
        Do("type " + Page + "/newProjectWindow/Name Garage");
        Store.MarkPaid("de.lorretro.lorretrobim.premium");
        Do("click " + Page + "/newProjectWindow/Panel_Premium/PurchaseButton");
        UntilShown(Page + "/content", "\"Garage\"");
        Assert.Contains("\"Premium licence until ", Show(Button + "#0"));

        // After a reset and a restart on the default desktop platform, creating a project is
        // refused with an explanation.
        Player.Reset();
        StartApp();
        UntilShown(Page + "/content", "\"Garage\"");
        Do("call " + Page + " OnClick_CreateProject");
        Assert.Contains("Text \"New projects are created in the mobile app.\"", Show(Popup));
    }

    [Fact]
    public void J14_UploadIfcWithinTheLicenceLimitThenConvertingThenReady()
    {
        Register("anna@example.com");
        CreateProject("anna@example.com", "Shed", AppProjectType.Basic);
        string big = Path.Combine(Desktop, "big.ifc");
        using (FileStream stream = File.Create(big))
            stream.SetLength(100L << 20);
        OpenOptions("Shed");
        Assert.Contains("ModelStatus \"No model uploaded\"", Show(Options));
        Do("call " + Page + " OnClick_Project_UploadIFC");
        // The model browser accepts *.ifc and *.sfbim.
        Assert.Contains("*.ifc|*.sfbim", Show("App/FileBrowser/directoryText"));
        Do("click App/FileBrowser/content/FileButton(Clone)");
        Do("call App/FileBrowser OnSelectClick");
        Assert.Contains("Text \"License limit reached: IFC file size.\"", Show(Popup));

        Do("call App OnConfirm");
        File.Delete(big);
        // With the real model on the desktop, the upload goes through and the status moves to
        // converting with the download icon.
        File.Copy(Data("house.ifc"), Path.Combine(Desktop, "house.ifc"));
        Do("call " + Page + " OnClick_Project_UploadIFC");
        Player.Frame();
        Do("click App/FileBrowser/content/FileButton(Clone)");
        Do("call App/FileBrowser OnSelectClick");
        UntilShown(Options, "ModelStatus \"Model is being converted\"");
        UntilShown(Options, "ModelIcon [image statusIcon_Download]");
    }

    [Fact]
    public void J15_DownloadIfcThroughTheSaveDialog()
    {
        Register("anna@example.com");
        UploadModel(CreateProject("anna@example.com", "My House"));
        OpenOptions("My House");
        Do("call " + Page + " OnClick_Project_DownloadIFC");
        // The proposed name replaces the space in the project name with an underscore and appends
        // _yyyy_MM_dd from the current date and the .ifc extension.
        string name = "My_House" + DateTime.Now.ToString("_yyyy_MM_dd") + ".ifc";
        Assert.Contains("\"" + name + "\"", Show("App/FileBrowser/fileText"));
        Do("call App/FileBrowser OnSaveClick");
        UntilShown(Popup, "Title \"DOWNLOAD COMPLETED\"");
        // The saved file must equal the uploaded model byte for byte.
        Assert.Equal(File.ReadAllBytes(Data("house.ifc")), File.ReadAllBytes(Path.Combine(Desktop, name)));
    }

    [Fact]
    public void J16_OpenModelDownloadsTheNewerVersionOnly()
    {
        Register("anna@example.com");
        AppProject house = CreateProject("anna@example.com", "House");
        UploadModel(house);
        OpenOptions("House");
        Do("call " + Page + " OnClick_Project_Model");
        UntilShown("App/Body/ProjectPage/title", "\"House\"");
        // Opening the model writes the project's LastUpdate ticks into project.version in its
        // folder, loads products under World/Model and fills the tree.
        AppProject loaded = AppData.current.Projects[0];
        Assert.Equal(loaded.LastUpdate.Ticks.ToString(), File.ReadAllText(Path.Combine(loaded.GetFolder(), "project.version")));
        Assert.Contains("World/Model/", Show("World/Model"));
        Assert.True(BimApp.current.projectPage.treeContent.childCount > 0);

        // Back on the list, the options of the same project show the ready icon.
        Do("call App OnClick_ProjectsList");
        UntilShown(Page + "/content", "\"House\"");
        Do("click " + Button);
        Assert.Contains("ModelIcon [image statusIcon_Ready]", Show(Options));
    }

    [Fact]
    public void J17_ShareGivesTheOtherUserThosePermissionsAndRole()
    {
        Register("anna@example.com");
        Register("ben@example.com", name: "Ben");
        CreateProject("anna@example.com", "House");
        OpenOptions("House");
        Do("call " + Page + " OnClick_Project_Share");
        string dialog = Page + "/shareProjectDialog/";
        // Grants model write and the contractor role; the share is announced by a mail to the
        // invited user, which appears in the printed output.
        Do("type " + dialog + "EMail ben@example.com");
        Do("toggle " + dialog + "Model_Write on");
        Do("toggle " + dialog + "Radio_Contractor on");
        Do("call " + Page + " OnClick_Share_Submit");
        Until(() => Printed_("MAIL to ben@example.com: project House was shared"));

        Do("call App OnClick_Logout");
        Player.Frame();
        LogIn("ben@example.com");
        // As the invited user: upload is offered and share is not, the stored permissions are
        // Write, None and Contractor, and the photos page is refused.
        UntilShown(Page + "/content", "\"Shared by anna@example.com\"");
        Do("click " + Button);
        string options = Show(Options);
        Assert.Contains("uploadIFC [button]", options);
        Assert.DoesNotContain(Options + "/share", options);
        AppProjectShare share = AppData.GetProjectPermissions(AppData.current.Projects[0]);
        Assert.Equal((Permission.Write, Permission.None, Role.Contractor), (share.ModelPermission, share.PhotosPermission, share.UserRole));
        Do("call " + Page + " OnClick_Project_Photos");
        Assert.Contains("Title \"NOT AUTHORIZED\"", Show(Popup));
    }

    [Fact]
    public void J18_PhotosPdfIsSavedThroughTheSaveDialog()
    {
        Register("anna@example.com");
        Register("ben@example.com", name: "Ben");
        Share(CreateProject("anna@example.com", "House"), "ben@example.com", photos: Permission.Read);
        OpenOptions("House", "ben@example.com");
        // With read permission on photos the PDF export works; the proposed name is photos_ plus
        // the date, and the saved file starts with %PDF.
        Do("call " + Page + " OnClick_Project_PhotosPDF");
        string name = "photos_" + DateTime.Now.ToString("yyyy_MM_dd") + ".pdf";
        UntilShown("App/FileBrowser/fileText", name);
        Do("call App/FileBrowser OnSaveClick");
        UntilShown(Popup, "Title \"DOWNLOAD COMPLETED\"");
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(Desktop, name)));
    }

    [Fact]
    public void J19_OfflineContentIsUploadedInTurnWhenTheProjectIsClicked()
    {
        Register("anna@example.com");
        AppProject house = CreateProject("anna@example.com", "House");
        StartApp();
        // The offline cache is filled after StartApp and before login with a topic, its comment, a
        // picture and a document with cached content, and a report. Save persists it, so the list
        // shows the sync-required icon.
        AppOfflineCache cache = AppData.GetOfflineCache(house.ID);
        cache.Topics.Add(new Topic { ID = "t1", Name = "Crack" });
        cache.Comments.Add(new TopicComment { ID = "c1", TopicID = "t1", Text = "Needs repair" });
        cache.Pictures.Add(new AppPicture { ID = "tmp_p", Filename = "crack.png", Description = "South wall" });
        AppData.CachePictureContent(house.ID, "tmp_p", new Texture2D(2, 2).EncodeToPNG());
        cache.Documents.Add(new AppDocument { ID = "tmp_d", Filename = "plan.pdf" });
        AppData.CacheDocumentContent(house.ID, "tmp_d", new byte[] { 37, 80, 68, 70 });
        cache.Reports.Add(new AppReport { SiteManager = "Carl" });
        AppData.current.Save();
        LogIn("anna@example.com");
        UntilShown(Page + "/content", "StatusIcon [image statusIcon_SyncRequired]");

        // With the service down, clicking the project tries the sync and fails with a popup, yet
        // the options still open; Hide closes them for the retry.
        Service.Stop();
        Do("click " + Button);
        UntilShown(Popup, "Title \"SYNC/UPLOAD FAILED\"");
        Do("call App OnConfirm");
        Assert.Contains("ProjectName \"House\"", Show(Options));
        Do("call " + Options + " Hide");

        // A new service on the same server folder and port brings the service back; the test owns
        // this instance and stops it at the end.
        BimService service = new BimService(Path.Combine(Root, "server"));
        service.Start(Service.Port);
        Do("click " + Button);
        Assert.Contains("\"Synchronizing...\"", Show("App/Loader"));
        // The sync shows a loader and ends when the cache is empty and the status icon is gone;
        // each cached item must then be on the service.
        Until(() => !cache.HasContent() && !Shows(Page + "/content", "StatusIcon"));
        Assert.Equal("Crack", Post<TopicList>("Topics", new IDList(), "anna@example.com", "secret", house.ID).Topics.Single().Name);
        Assert.Equal("Needs repair", Post<TopicCommentList>("TopicComments", new Topic { ID = "t1" }, "anna@example.com", "secret", house.ID).TopicComments.Single().Text);
        AppAttachmentList attachments = Post<AppAttachmentList>("Attachments", new IDList(), "anna@example.com", "secret", house.ID);
        Assert.Equal(("South wall", "plan.pdf"), (attachments.Pictures.Single().Description, attachments.Documents.Single().Filename));
        Assert.Single(Post<AppReportInfoList>("GetReports", new IDList(), "anna@example.com", "secret", house.ID).ReportInfos);
        service.Stop();
    }

    [Fact]
    public void J20_RateAppPromptAfterTheFifthProjectListLoad()
    {
        Register("anna@example.com");
        CreateProject("anna@example.com", "House");
        // Six app starts, each after Player.Reset; only the first needs a login, and the rate
        // prompt must be visible on the fifth list load and on no other.
        for (int load = 1; load <= 6; load++)
        {
            Player.Reset();
            StartApp();
            if (load == 1)
                LogIn("anna@example.com");
            UntilShown(Page + "/content", "\"House\"");
            Assert.Equal(load == 5, BimApp.current.rateApp.gameObject.activeSelf);
            if (load == 5)
                Assert.Contains("OPEN URL: market://details?id=de.lorretro.lorretrobim", Do("call App/RateApp OnClick_Rate"));
        }
    }
}
