/*
 * Tests the photos page, the documents page and the file browser against a running service. Setup
 * registers a user and creates the project that the later helpers need. Upload and Send put
 * content on the service as if from another device, and Attachments reads back what the service
 * holds. Names, Cells and Choose pull document names, cell counts and file buttons out of the text
 * Show returns, so clicks and assertions can address rows by content. Some tests stop the service
 * to check that new content lands in the app's offline cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using UnityEngine;
using Xunit;

/** J34-J38: photos, documents and the file browser. */
public class PhotosDocumentsTests : AppTest
{
    /// <summary>
    /// Scene paths of the photo list and the document list.
    /// </summary>
    const string Photos = "App/Body/PhotosPage/listView/list";
    const string Documents = "App/Body/DocumentsPage/list";
    /// <summary>
    /// Set by Setup; Upload and Attachments read its ID, so Setup must run before either of them.
    /// </summary>
    AppProject project;

    void Setup()
    {
        Register("anna@example.com");
        project = CreateProject("anna@example.com", "House");
    }

    void Open(string page)
    {
        // Waits for the project button, clicks it, then opens the named page through the matching
        // handler, for example OnClick_Project_Photos for "Photos".
        UntilShown("App/Body/ProjectsPage/content", "\"House\"");
        Do("click App/Body/ProjectsPage/content/ProjectButton(Clone)");
        Do("call App/Body/ProjectsPage OnClick_Project_" + page);
    }

    /** An upload from another device: UploadPicture or UploadDocument with its headers. */
    T Upload<T>(string file, byte[] data, DateTime date, string location = null)
    {
        // The endpoint is built from the type name minus its first three characters, so AppPicture
        // gives UploadPicture and AppDocument gives UploadDocument. The date is sent as ticks.
        // Without a location the type is None with "0;0;0"; with one it is GeoCoordinates with the
        // given string.
        HttpResponseMessage response = Send("Upload" + typeof(T).Name.Substring(3), data, "anna@example.com", "secret", project.ID, "X-Filename", file, "X-Description", "About " + file,
            "X-Date", date.Ticks.ToString(), "X-LocationType", location == null ? "None" : "GeoCoordinates", "X-Location", location ?? "0;0;0");
        // The response body is deserialized as XML into T, which gives the caller the stored
        // record and its ID.
        return (T)new XmlSerializer(typeof(T)).Deserialize(response.Content.ReadAsStream());
    }

    /// <summary>
    /// The project's pictures and documents as the service holds them.
    /// </summary>
    AppAttachmentList Attachments() => Post<AppAttachmentList>("Attachments", new IDList(), "anna@example.com", "secret", project.ID);

    /// <summary>
    /// Document names in list order: each quoted value after "/Text " in the list's text, so a line
    /// ending in /Text "c.pdf" yields c.pdf.
    /// </summary>
    string[] Names() => Regex.Matches(Show(Documents), "/Text \"(.*)\"").Select(m => m.Groups[1].Value).ToArray();

    /// <summary>
    /// Counts cells by "(Clone)", an optional "#n" and " [button": "PhotoCell(Clone)#1 [button"
    /// counts, while a child line such as "PhotoCell(Clone)#1/Date" does not.
    /// </summary>
    int Cells(string path) => Regex.Matches(Show(path), @"\(Clone\)(#\d+)? \[button").Count;

    /// <summary>
    /// Clicks the file button whose text begins with the given name: the regex captures
    /// "FileButton(Clone)" plus its index suffix from the browser text and appends it to the
    /// content path.
    /// </summary>
    void Choose(string file) => Do("click App/FileBrowser/content/" + Regex.Match(Show("App/FileBrowser/content"), @"(FileButton\(Clone\)(#\d)?)/Text """ + file).Groups[1].Value);

    /// <summary>
    /// PNG bytes of a fresh 4x3 texture.
    /// </summary>
    static byte[] Png() => new Texture2D(4, 3).EncodeToPNG();

    /// <summary>
    /// ASCII bytes after a PDF header, so uploads look like PDF files, and different texts give
    /// contents that can be told apart.
    /// </summary>
    static byte[] Pdf(string text) => Encoding.ASCII.GetBytes("%PDF-1.4 " + text);

    [Fact]
    public void J34_PhotosNewestFirstOnTheMapInTheViewerAndDeletedWithWritePermission()
    {
        Setup();
        // The second user gets only read permission on photos, so viewing works but deleting must
        // fail.
        Register("ben@example.com", name: "Ben");
        Post<AppProjectShare>("ShareProject", new AppProjectShare { ProjectID = project.ID, EMail = "ben@example.com", PhotosPermission = Permission.Read }, "anna@example.com", "secret");
        DateTime old = new DateTime(2025, 11, 20, 14, 0, 0), recent = new DateTime(2026, 3, 2, 9, 30, 0);
        // The older photo carries coordinates and the newer one none. The newest-first list
        // therefore puts the newer photo at #0 without a location icon and the older at #1 with
        // one, and only the older photo gets a map marker.
        AppPicture roof = Upload<AppPicture>("roof.png", Png(), old, "52.520008;13.404954;34");
        Upload<AppPicture>("wall.png", Png(), recent);
        StartApp();
        LogIn("ben@example.com");
        Open("Photos");
        UntilShown(Photos, "PhotoCell(Clone)#1");
        string list = Show(Photos);
        Assert.Contains("PhotoCell(Clone)#0/Date \"" + recent.ToShortDateString() + "\"", list);
        Assert.Contains("PhotoCell(Clone)#1/Date \"" + old.ToShortDateString() + "\"", list);
        Assert.Contains("PhotoCell(Clone)#1/Icon [image icon_location]", list);
        Assert.DoesNotContain("#0/Icon", list);

        // Switching to the map hides the list view. The single marker opens the older photo, whose
        // coordinates, description and locally stored content file are then checked.
        Do("call App/Body/PhotosPage OnClick_Map");
        Assert.Contains("App/Body/PhotosPage/listView [inactive]", Show("App/Body/PhotosPage/listView"));
        Do("click App/Body/PhotosPage/mapView/map/PhotoMarker(Clone)");
        UntilShown("App/PhotoViewer", "roof.png\\nanna@example.com, " + old.ToShortDateString());
        Assert.Contains("52.520008, 13.404954\"", Show("App/PhotoViewer/Text"));
        Assert.Contains("\"About roof.png\"", Show("App/PhotoViewer/Description"));
        Assert.True(File.Exists(AppData.GetPictureContentFile(roof.ID)));
        // With read permission the delete ends in NOT AUTHORIZED.
        Do("call App OnClick_DeleteCurrentPicture");
        Assert.Contains("\"NOT AUTHORIZED\"", Show("App/ConfirmDialog/Title"));

        // Player.Frame runs a frame between logout and the owner's login. The owner can delete the
        // older photo, after which one cell remains and the service keeps only wall.png.
        Do("call App OnClick_Logout");
        Player.Frame();
        LogIn("anna@example.com");
        Open("Photos");
        UntilShown(Photos, "PhotoCell(Clone)#1");
        Do("click " + Photos + "/PhotoCell(Clone)#1");
        UntilShown("App/PhotoViewer", "roof.png");
        Do("call App OnClick_DeleteCurrentPicture");
        Until(() => !Shows(Photos, "PhotoCell(Clone)#1") && Shows(Photos, "PhotoCell(Clone)"));
        Assert.Equal("wall.png", Attachments().Pictures.Single().Filename);
    }

    [Fact]
    public void J35_NewPhotoFromCameraGeoTaggedFromGalleryNotAndOfflineCached()
    {
        Setup();
        File.WriteAllBytes(Path.Combine(Desktop, "gallery.png"), Png());
        // Runs as Android, with the device location set before any photo is taken.
        StartApp(RuntimePlatform.Android);
        LogIn("anna@example.com");
        Open("Photos");
        Do("location 52.5 13.4");
        void newPhoto(string source)
        {
            // The cell count is taken first and the helper waits until it grows, so each call
            // returns only after its photo is listed.
            int count = Cells(Photos);
            Do("call App/Body/PhotosPage OnClick_NewPhoto");
            Assert.Contains("PhotoDialog/sourcePanel", Show("App/PhotoDialog"));
            Do("call App/PhotoDialog OnClick_" + source);
            Do("type App/PhotoDialog/descriptionInput From the " + source);
            Do("call App/PhotoDialog OnClick_OK");
            Until(() => Cells(Photos) > count);
        }
        newPhoto("Camera");
        // The pick command names the desktop PNG before the gallery source is used.
        Do("pick " + Path.Combine(Desktop, "gallery.png"));
        newPhoto("Gallery");
        // Sorted by description so the camera photo comes first. It must have GeoCoordinates with
        // PosX 52.5 to three decimals, while the gallery photo has location type None.
        AppPicture[] pictures = Attachments().Pictures.OrderBy(p => p.Description).ToArray();
        Assert.Equal(new[] { "From the Camera", "From the Gallery" }, pictures.Select(p => p.Description));
        Assert.Equal(PictureLocationType.GeoCoordinates, pictures[0].LocationType);
        Assert.Equal(52.5, pictures[0].PosX, 3);
        Assert.Equal(PictureLocationType.None, pictures[1].LocationType);

        // With the service stopped, the new camera photo must be in the offline cache with its
        // content file on disk.
        Service.Stop();
        newPhoto("Camera");
        AppPicture offline = AppData.GetOfflineCache(project.ID).Pictures.Single();
        Assert.Equal("From the Camera", offline.Description);
        Assert.True(File.Exists(AppData.GetPictureContentFile(offline.ID)));
    }

    [Fact]
    public void J36_DocumentsInFourOrdersDownloadedOpenedAndDeleted()
    {
        Setup();
        // The upload dates make the default newest-first order c, a, b.
        Upload<AppDocument>("a.pdf", Pdf("a"), new DateTime(2026, 1, 5));
        Upload<AppDocument>("b.pdf", Pdf("b"), new DateTime(2025, 1, 5));
        AppDocument c = Upload<AppDocument>("c.pdf", Pdf("c"), new DateTime(2026, 6, 5));
        StartApp();
        LogIn("anna@example.com");
        Open("Documents");
        UntilShown(Documents, "DocumentCell(Clone)#2");
        Assert.Equal(new[] { "c.pdf", "a.pdf", "b.pdf" }, Names());
        foreach (var (sort, names) in new[] { ("DateAsc", "b a c"), ("NameAsc", "a b c"), ("NameDesc", "c b a") })
        {
            Do("call App/Body/DocumentsPage SortDocuments_" + sort);
            // Each sort is checked by waiting for the expected names: names.Replace turns "b a c"
            // into "b.pdf a.pdf c" and the appended ".pdf" completes it to "b.pdf a.pdf c.pdf".
            Until(() => string.Join(" ", Names()) == names.Replace(" ", ".pdf ") + ".pdf");
        }

        // After NameDesc, row 0 holds c.pdf, which the viewer, download, open and delete steps all
        // use.
        Do("click " + Documents + "/DocumentCell(Clone)#0");
        Assert.Contains("DocumentViewer/Description \"About c.pdf\"", Show("App/DocumentViewer"));
        Do("call App OnClick_DownloadCurrentDocument");
        UntilShown("App/FileBrowser", "FileBrowser/fileText \"c.pdf\"");
        Assert.Contains("FileBrowser/saveButton [button]", Show("App/FileBrowser"));
        // The save dialog proposes the document's own file name, so saving without changing folder
        // writes c.pdf on the desktop with the uploaded bytes.
        Do("call App/FileBrowser OnSaveClick");
        Assert.Equal(Pdf("c"), File.ReadAllBytes(Path.Combine(Desktop, "c.pdf")));
        Assert.Contains("\"DOWNLOAD COMPLETED\"", Show("App/ConfirmDialog/Title"));
        Do("call App OnConfirm");

        Do("click " + Documents + "/DocumentCell(Clone)#0");
        // The auth_key in the opened URL is BimApp.ToDailyKey applied to the SHA-256 of the
        // password.
        Assert.Contains("User/ViewDocument?auth_usr=anna%40example.com&auth_key=" + BimApp.ToDailyKey(AppData.ToSha256("secret")) + "&projectid=" + project.ID + "&documentid=" + c.ID, Do("call App OnClick_OpenCurrentDocument"));
        Do("click " + Documents + "/DocumentCell(Clone)#0");
        // Deleting c.pdf leaves b and a in name-descending order and two documents on the service.
        Do("call App OnClick_DeleteCurrentDocument");
        Until(() => Names().SequenceEqual(new[] { "b.pdf", "a.pdf" }));
        Assert.Equal(2, Attachments().Documents.Count);
    }

    [Fact]
    public void J37_NewDocumentUpTo20MBWithDescriptionAndOfflineCached()
    {
        Setup();
        // 20 MiB of zeros plus the nine-byte header is just over 20 MB, so the first attempt is
        // refused with a message and the description dialog stays inactive.
        File.WriteAllBytes(Path.Combine(Desktop, "big.pdf"), Pdf(new string('0', 20 * 1024 * 1024)));
        File.WriteAllBytes(Path.Combine(Desktop, "plan.pdf"), Pdf("plan"));
        StartApp();
        LogIn("anna@example.com");
        Open("Documents");
        // Opens the browser, picks the file by name and selects it; for an accepted file the
        // description dialog follows.
        void newDocument(string file)
        {
            Do("call App/Body/DocumentsPage OnClick_NewDocument");
            Choose(file);
            Do("call App/FileBrowser OnSelectClick");
        }
        newDocument("big.pdf");
        Assert.Contains("\"File too large: max document size: 20 MB.\"", Show("App/ConfirmDialog/Text"));
        Assert.Contains("App/PhotoDialog [inactive]", Show("App/PhotoDialog"));
        Do("call App OnConfirm");

        newDocument("plan.pdf");
        Do("type App/PhotoDialog/descriptionInput Ground floor");
        Do("call App/PhotoDialog OnClick_OK");
        UntilShown(Documents, "plan.pdf");
        Assert.Equal("Ground floor", Attachments().Documents.Single().Description);

        // With the service stopped, the document goes into the offline cache with identical
        // content, and the list shows both entries.
        Service.Stop();
        newDocument("plan.pdf");
        Do("type App/PhotoDialog/descriptionInput Offline plan");
        Do("call App/PhotoDialog OnClick_OK");
        Until(() => AppData.GetOfflineCache(project.ID).Documents.Count == 1 && Names().Length == 2);
        AppDocument offline = AppData.GetOfflineCache(project.ID).Documents.Single();
        Assert.Equal("Offline plan", offline.Description);
        Assert.Equal(Pdf("plan"), File.ReadAllBytes(AppData.GetDocumentContentFile(offline.ID)));
    }

    [Fact]
    public void J38_FileBrowserShowsFoldersAndPatternsGoesBackAndSelects()
    {
        Setup();
        // A subfolder plus JPG, PNG and PDF names, all written with PNG bytes, so only the name
        // patterns decide what the photo browser lists.
        Directory.CreateDirectory(Path.Combine(Desktop, "Site"));
        foreach (string file in new[] { "a.jpg", "b.png", "c.pdf", "Site/d.jpeg" })
            File.WriteAllBytes(Path.Combine(Desktop, file), Png());
        StartApp();
        LogIn("anna@example.com");
        Open("Photos");
        Do("call App/Body/PhotosPage OnClick_NewPhoto");
        // The browser must list the folder and the two image files but not the PDF, show the
        // desktop path with *.jpg|*.jpeg|*.png, and keep select disabled while nothing is chosen.
        string browser = Show("App/FileBrowser");
        Assert.Contains("FolderButton(Clone)/Text \"Site\"", browser);
        Assert.Contains("/Text \"a.jpg\"", browser);
        Assert.Contains("/Text \"b.png\"", browser);
        Assert.DoesNotContain("c.pdf", browser);
        Assert.Contains("FileBrowser/selectButton [button disabled]", browser);
        Assert.Contains(Desktop + " - *.jpg|*.jpeg|*.png", browser);

        // Entering Site shows d.jpeg, and OnBackClick returns to the desktop; Player.Frame runs a
        // frame after each step before the listing is read.
        Do("click App/FileBrowser/content/FolderButton(Clone)");
        Player.Frame();
        Assert.Contains("FileButton(Clone)/Text \"d.jpeg\"", Show("App/FileBrowser/content"));
        Do("call App/FileBrowser OnBackClick");
        Player.Frame();
        Assert.Contains("FolderButton(Clone)/Text \"Site\"", Show("App/FileBrowser/content"));
        // Choosing a file enables select and fills the file name; selecting closes the browser,
        // and OK uploads the file, which the service then lists.
        Choose("b.png");
        Assert.Contains("FileBrowser/selectButton [button]", Show("App/FileBrowser"));
        Assert.Contains("FileBrowser/fileText \"b.png\"", Show("App/FileBrowser"));
        Do("call App/FileBrowser OnSelectClick");
        Assert.Contains("App/FileBrowser [inactive]", Show("App/FileBrowser"));
        Do("call App/PhotoDialog OnClick_OK");
        Until(() => Attachments().Pictures.Count == 1);
        Assert.Equal("b.png", Attachments().Pictures[0].Filename);
    }
}
