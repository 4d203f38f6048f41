/*
 * Drives the app through its UI to test daily reports of a shared project. Setup registers two
 * accounts, creates a project for the first and shares it with the second as a contractor. Each
 * test then seeds reports over the service with Save, starts the app and steers it with Do, Until
 * and Show. Stored reads a report back from the service by its number, so UI actions can be
 * checked against persisted data. Sign, SaveSigned, Edit and Comment bundle dialog steps. Sign
 * must follow a click that opens the signature dialog, and Drawn checks that its stroke reached
 * the stored image.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/** J39-J42: daily reports of a shared project, written by a contractor (Ben) and signed or rejected by the owner (Anna). */
public class ReportsTests : AppTest
{
    /// <summary>
    /// Scene paths of the list, the editor and the read-only viewer pages; every selector below is
    /// built by appending child names to these.
    /// </summary>
    const string Reports = "App/Body/ReportsPage", Report = "App/Body/ReportPage", View = "App/Body/ViewReportPage";
    const string Anna = "anna@example.com", Ben = "ben@example.com";
    /// <summary>
    /// Set by Setup and passed as the project ID by every helper that posts to the service, so each
    /// test calls Setup first.
    /// </summary>
    AppProject project;

    void Setup()
    {
        Register(Anna);
        Register(Ben, name: "Ben");
        project = CreateProject(Anna, "House");
        // Gives the second account the Contractor role, with read access to the model and write
        // access to photos and reports, so the tests can create and edit reports as that account.
        Post<AppProjectShare>("ShareProject", new AppProjectShare { ProjectID = project.ID, EMail = Ben, ModelPermission = Permission.Read,
            PhotosPermission = Permission.Write, ReportsPermission = Permission.Write, UserRole = Role.Contractor }, Anna, "secret");
    }

    /// <summary>
    /// Posts as the account named in CreatedBy, so a seeded report's author is also the account
    /// that sends it; the project ID goes along as a further argument.
    /// </summary>
    AppReport Save(AppReport report) => Post<AppReport>("SaveReport", report, report.CreatedBy, "secret", project.ID);

    AppReport Stored(int number)
    {
        // Finds the report's info by its number in the owner's list, then fetches the full report;
        // First throws if no report has that number.
        AppReportInfo info = Post<AppReportInfoList>("GetReports", project, Anna, "secret", project.ID).ReportInfos.First(i => i.Number == number);
        return Post<AppReport>("GetReport", info, Anna, "secret", project.ID);
    }

    /// <summary>
    /// A small generated PNG in Base64, so seeded reports carry an author signature without going
    /// through the dialog.
    /// </summary>
    static string Png => Convert.ToBase64String(new Texture2D(4, 4).EncodeToPNG());

    /** Sign() starts its stroke at pixel 100, 50 of the signature. */
    static bool Drawn(string signature)
    {
        // LoadImage replaces the size given here with that of the decoded PNG.
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(Convert.FromBase64String(signature));
        // GetPixels is row-major, so index 50 * width + 100 is column 100 of row 50; a red value
        // under one half counts as drawn.
        return texture.GetPixels()[50 * texture.width + 100].r < 0.5f;
    }

    void LogInAgain(string email)
    {
        Do("call App OnClick_Logout");
        // One frame lets the logout take effect before the next login.
        Player.Frame();
        LogIn(email);
    }

    void OpenReports()
    {
        // Waits for the project list to load before clicking the one project button Setup created.
        UntilShown("App/Body/ProjectsPage/content", "\"House\"");
        Do("click App/Body/ProjectsPage/content/ProjectButton(Clone)");
        Do("call App/Body/ProjectsPage OnClick_Project_DailyReports");
        UntilShown(Reports + "/listLabel", "\"All reports\"");
    }

    /// <summary>
    /// Applies a list filter through its handler, waits one frame for the rows to rebuild and
    /// returns the list's dump for the caller to assert on.
    /// </summary>
    string List(string call)
    {
        Do("call " + Reports + " " + call);
        Player.Frame();
        return Show(Reports + "/list");
    }

    // the calendar cell of today: a day cell has a colour, a week number none
    string TodayCell() => Reports + "/calendar/body/DayCell(Clone)#" + Regex.Match(Show(Reports + "/calendar/body"),
        @"#(\d+) \[button\] \[color #\w+\]\n\S+/Text """ + DateTime.Today.Day + "\"").Groups[1].Value;

    /// <summary>
    /// Presses at one screen point, drags to another and confirms; Drawn reads one pixel of the
    /// resulting image, so moving these points may mean changing its index too.
    /// </summary>
    void Sign()
    {
        Do("pointer App/SignatureDialog down 540 310");
        Do("pointer App/SignatureDialog drag 740 410");
        Do("call App/SignatureDialog OnClick_OK");
    }

    void SaveSigned()
    {
        Do("call " + Report + " Click_Save");
        Sign();
        // Saving opens the signature dialog, and the editor goes inactive only once signing has
        // completed the save.
        UntilShown(Report, "ReportPage [inactive]");
    }

    void Edit()
    {
        // Waits for a row, then one frame more before clicking its edit button.
        UntilShown(Reports + "/list", "ReportRow");
        Player.Frame();
        Do("click " + Reports + "/list/ReportRow(Clone)/ButtonEdit");
        Until(() => !Shows(Report, "[inactive]"));
    }

    /// <summary>
    /// Obstructions, special events and work changes all open the same comment dialog with one text
    /// field.
    /// </summary>
    void Comment(string handler, string text)
    {
        Do("call " + Report + " " + handler);
        Do("type " + Report + "/dialog_Comment/Text " + text);
        Do("click " + Report + "/dialog_Comment/Apply");
    }

    [Fact]
    public void J39_CalendarAndListsShowOthersReportsOnlyToTheOwner()
    {
        Setup();
        Save(new AppReport { CreatedBy = Anna });
        AppReport bens = Save(new AppReport { CreatedBy = Ben });
        // Rejecting the contractor's report gives the Rejected filter a row and leaves the Open
        // filter empty.
        Post<AppReport>("RejectReport", new AppReport { ID = bens.ID, StatusReason = "Hours missing" }, Anna, "secret", project.ID);
        StartApp();
        LogIn(Ben);
        OpenReports();
        string all = Show(Reports + "/list");
        // The contractor sees its own report as #2, and the owner's address is absent because the
        // owner's report is not listed.
        Assert.Contains("#2 - " + DateTime.Today.ToLongDateString(), all);
        Assert.DoesNotContain(Anna, all);
        DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        DateTimeFormatInfo format = DateTimeFormatInfo.CurrentInfo;
        // Week number of the month's first day under the current culture's rules, which the
        // calendar shows in cell #0.
        int week = format.Calendar.GetWeekOfYear(first, format.CalendarWeekRule, format.FirstDayOfWeek);
        Assert.Contains("DayCell(Clone)#0 [button]\n" + Reports + "/calendar/body/DayCell(Clone)#0/Text \"" + week + "\"", Show(Reports + "/calendar/body"));
        // The colour checked here must vanish once the calendar moves on to the next month.
        Assert.Contains("[color #FFEB04]", Show(TodayCell()));
        Do("call " + Reports + "/calendar OnClick_Right");
        Player.Frame();
        Assert.Contains(first.AddMonths(1).ToString("MMMM yyyy"), Show(Reports + "/calendar/label"));
        Assert.DoesNotContain("#FFEB04", Show(Reports + "/calendar/body"));
        // Returns to the current month so that TodayCell can find today again.
        Do("call " + Reports + "/calendar OnClick_Left");

        Assert.Contains("ReportRow(Clone)/Rejected", List("OnClick_ListRejected"));
        Assert.Contains("\"Rejected\"", Show(Reports + "/listLabel"));
        Assert.DoesNotContain("ReportRow", List("OnClick_ListOpen"));
        // Clicking today's cell narrows the list to that day and switches the label to the long
        // date.
        Do("click " + TodayCell());
        Player.Frame();
        Assert.Contains("ReportRow(Clone)/Text \"#2", Show(Reports + "/list"));
        Assert.Contains(DateTime.Today.ToLongDateString(), Show(Reports + "/listLabel"));
        Assert.DoesNotContain("[inactive]", Show(Reports + "/newReportButton"));

        // Logged in as the owner, the same list shows reports by both accounts.
        LogInAgain(Anna);
        OpenReports();
        Assert.Contains(Anna, Show(Reports + "/list"));
        Assert.Contains(Ben, Show(Reports + "/list"));
    }

    [Fact]
    public void J40_NewReportWithEveryPartIsSignedSavedEditedAndCachedOffline()
    {
        Setup();
        // The uploaded model supplies the schedule whose tasks the activity picker lists below.
        UploadModel(project);
        // This image is what the file browser offers when a picture is added.
        File.WriteAllBytes(Path.Combine(Desktop, "site.png"), new Texture2D(4, 4).EncodeToPNG());
        StartApp();
        LogIn(Ben);
        UntilShown("App/Body/ProjectsPage/content", "\"House\"");
        Do("click App/Body/ProjectsPage/content/ProjectButton(Clone)");
        Do("call App/Body/ProjectsPage OnClick_Project_Model");
        // Waits until the model's schedule is stored on the device before going to the reports.
        Until(() => File.Exists(Path.Combine(Application.persistentDataPath, "projects", project.ID, "schedule.bin")));
        Do("call App OnClick_ProjectsList");
        OpenReports();
        Do("click " + TodayCell());
        Do("call " + Reports + " OnClick_NewReport");
        Player.Frame();
        Do("call " + Report + " Click_New_Worker");
        // The dropdown has seven options with indexes 0 to 6, so 7 is refused; index 2 is saved as
        // Foreman, as asserted after saving.
        Assert.Contains("out of range (7 options)", Player.Execute("choose " + Report + "/dialog_Worker/Qualification 7"));
        Do("choose " + Report + "/dialog_Worker/Qualification 2");
        Do("click " + Report + "/dialog_Worker/Apply");
        // Apply with empty count and hours shows an error and keeps the worker dialog open.
        Assert.Contains("\"Count and hours must be numbers.\"", Show("App/ConfirmDialog"));
        Do("call App OnConfirm");
        UntilShown("App/ConfirmDialog", "[inactive]");
        Do("type " + Report + "/dialog_Worker/Company Bau GmbH");
        Do("type " + Report + "/dialog_Worker/Count 3");
        Do("type " + Report + "/dialog_Worker/Hours 8");
        Do("click " + Report + "/dialog_Worker/Apply");
        Do("call " + Report + " Click_New_Equipment");
        Do("type " + Report + "/dialog_Equipment/Name Crane");
        Do("click " + Report + "/dialog_Equipment/Apply");
        Assert.Contains("\"Count and hours must be numbers.\"", Show("App/ConfirmDialog"));
        Do("type " + Report + "/dialog_Equipment/Count 1");
        // A fractional value checks that equipment hours keep their fraction.
        Do("type " + Report + "/dialog_Equipment/Hours 6.5");
        Do("click " + Report + "/dialog_Equipment/Apply");
        Do("call " + Report + " Click_New_WorkPerformed");
        Do("type " + Report + "/dialog_Activity/Text Walls poured");
        Do("call " + Report + " Click_SelectActivity");
        Assert.Contains("TaskButton(Clone)#1/Text \"T2: Upper floor\"", Show("App/TaskSelectDialog"));
        // The first task is picked and saved as task ID T1.
        Do("click App/TaskSelectDialog/content/TaskButton(Clone)#0");
        Do("click " + Report + "/dialog_Activity/Apply");
        Comment("Click_New_Obstruction", "Wrong one");
        // CommentRow #1 is the obstruction just added; removing it needs confirmation, and the
        // saved report has no obstructions.
        Do("click " + Report + "/content/CommentRow(Clone)#1/Remove");
        Assert.Contains("\"Remove this element?\"", Show("App/ConfirmDialog"));
        Do("call App OnConfirm");
        Comment("Click_New_SpecialEvent", "Visit of the client");
        Do("call " + Report + " Click_New_Picture");
        // A picture is added through the photos page: a file is picked as a new photo, and
        // clicking its cell attaches it to the report.
        Do("call App/Body/PhotosPage OnClick_NewPhoto");
        Do("click App/FileBrowser/content/FileButton(Clone)");
        Do("call App/FileBrowser OnSelectClick");
        Do("call App/PhotoDialog OnClick_OK");
        UntilShown("App/Body/PhotosPage/listView/list", "PhotoCell(Clone)");
        Do("click App/Body/PhotosPage/listView/list/PhotoCell(Clone)");
        Assert.Contains("PictureRow(Clone)/Picture [image]", Show(Report + "/content"));
        Do("type " + Report + "/input_recipients boss@example.com; office@example.com");
        // An empty minimum temperature blocks saving with an error.
        Do("type " + Report + "/input_minTemp ");
        Do("call " + Report + " Click_Save");
        Assert.Contains("\"Temperature must be a whole number.\"", Show("App/ConfirmDialog"));
        Do("type " + Report + "/input_minTemp -2");
        SaveSigned();
        AppReport saved = Stored(1);
        Assert.Equal(Qualification.Foreman, saved.Workers.Single().Qualification);
        Assert.Equal(6.5f, saved.Equipment.Single().Hours);
        Assert.Equal(-2, saved.WeatherTemperatureMin);
        Assert.Equal("T1", saved.Activities.Single().TaskID);
        Assert.Empty(saved.Obstructions);
        Assert.Equal("Visit of the client", saved.SpecialEvents.Single());
        Assert.Single(saved.Pictures);
        Assert.True(Drawn(saved.AuthorSignature));

        // Reopening the saved report shows its activity with the task ID in brackets.
        Edit();
        UntilShown(Report + "/content", "[T1] Walls poured");
        Comment("Click_New_WorkChange", "Extra door");
        SaveSigned();
        Assert.Contains("Extra door", Stored(1).WorkChanges);
        Do("call " + Reports + " BackClick");
        // Leaving the reports pushes a notice to the owner, which the test waits for in the
        // printed output.
        Until(() => Printed_("PUSH to anna@example.com"));
        OpenReports();

        // With the service stopped, saving goes to the offline cache; the recipients field is
        // prefilled from the last report, joined with a comma.
        Service.Stop();
        Do("click " + TodayCell());
        Do("call " + Reports + " OnClick_NewReport");
        Assert.Contains("\"boss@example.com, office@example.com\"", Show(Report + "/input_recipients"));
        SaveSigned();
        // The report saved offline is listed as NEW.
        UntilShown(Reports + "/list", "\"NEW - ");
        Edit();
        SaveSigned();
        // Saving the edited cached report again updates its cache entry, with no second entry
        // added.
        Assert.Single(AppData.GetOfflineCache(project.ID).Reports);
    }

    [Fact]
    public void J41_OwnerSignsOrRejectsAnOpenReportAndTheAuthorSeesIt()
    {
        Setup();
        // Seeded with a signature so the owner can view and sign it; the second report is dated
        // the day before.
        Save(new AppReport { CreatedBy = Ben, AuthorSignature = Png, Obstructions = { "Rain" },
            Workers = { new AppReportWorker { Qualification = Qualification.Foreman, Company = "Bau GmbH", Count = 3, Hours = 8 } } });
        Save(new AppReport { CreatedBy = Ben, AuthorSignature = Png, Date = DateTime.Today.AddDays(-1) });
        StartApp();
        LogIn(Anna);
        OpenReports();
        // Row #0 is report 1, as the rejection check below confirms.
        Do("click " + Reports + "/list/ReportRow(Clone)#0/ButtonView");
        UntilShown(View + "/content", "Signatures(Clone)");
        string view = Show(View);
        foreach (string text in new[] { "\"Workers\"", "/Cell0 \"Foreman\"", "\"8.0h\"", "\"Obstructions\"", "\"Rain\"", "\"Created by\\nben@example.com" })
            Assert.Contains(text, view);
        // For the owner, the sign button is active on an open report.
        Assert.DoesNotContain("btn_sign [inactive]", Show(View + "/btn_sign"));
        Do("type " + View + "/rejectionReason Hours missing");
        Do("call " + View + " Click_Reject");
        // Rejecting sends the typed reason, and the list then marks the row Rejected.
        Until(() => Stored(1).Status == AppReportStatus.Rejected);
        UntilShown(Reports + "/list", "/Rejected");
        Do("click " + Reports + "/list/ReportRow(Clone)#1/ButtonView");
        UntilShown(View + "/dateLabel", "\"#2 ");
        Do("call " + View + " Click_Sign");
        Sign();
        Until(() => Stored(2).Status == AppReportStatus.Confirmed);
        // The confirmation signature holds the stroke that Sign drew.
        Assert.True(Drawn(Stored(2).ConfirmationSignature));
        Assert.Equal("Hours missing", Stored(1).StatusReason);

        LogInAgain(Ben);
        OpenReports();
        Assert.Contains("ReportRow(Clone)#1/Signed", Show(Reports + "/list"));
        Do("click " + Reports + "/list/ReportRow(Clone)#0/ButtonEdit");
        // The author's editor shows who rejected the report, on which day and why.
        UntilShown(Report + "/content/Rejection", "\"anna@example.com, " + DateTime.Today.ToShortDateString() + ":\\nHours missing\"");
        Do("call " + Report + " Click_Cancel");
        Do("click " + Reports + "/list/ReportRow(Clone)#1/ButtonView");
        UntilShown(View + "/content", "\"Confirmed by\\nanna@example.com");
        // A confirmed report can no longer be signed.
        Assert.Contains("btn_sign [inactive]", Show(View + "/btn_sign"));
    }

    [Fact]
    public void J42_ReportPdfIsSavedThroughTheSaveDialog()
    {
        Setup();
        Save(new AppReport { CreatedBy = Ben, AuthorSignature = Png });
        StartApp();
        LogIn(Ben);
        OpenReports();
        // The save dialog proposes the report's date as the file name.
        string pdf = Path.Combine(Desktop, DateTime.Today.ToString("yyyy_MM_dd") + ".pdf");
        Do("click " + Reports + "/list/ReportRow(Clone)/ButtonDownload");
        UntilShown("App/FileBrowser/fileText", Path.GetFileName(pdf));
        Do("call App/FileBrowser OnSaveClick");
        // The confirm dialog names the written path, and the file's first bytes show that it is a
        // PDF.
        UntilShown("App/ConfirmDialog/Text", pdf);
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));

        // Deleting the file lets the second download, from the viewer, be detected when the file
        // appears again.
        File.Delete(pdf);
        Do("call App OnConfirm");
        Do("click " + Reports + "/list/ReportRow(Clone)/ButtonView");
        UntilShown(View + "/content", "Signatures(Clone)");
        Do("call " + View + " Click_Download");
        UntilShown("App/FileBrowser/fileText", Path.GetFileName(pdf));
        Do("call App/FileBrowser OnSaveClick");
        Until(() => File.Exists(pdf));
    }
}
