/*
 * Drives the app as a person would, through the player's typed commands (type, call, click, push),
 * against the in-process service, and checks start, log-in, registration, log-out, web links,
 * account deletion, feedback, push messages, the side menu and the German texts. Each test first
 * creates users and projects directly through the service with Register, CreateProject and Post,
 * and only then calls StartApp, because the typed commands act on the scene that start builds.
 * Results are read from show output, from files in the app's data folder, from AppData.current and
 * from lines the service prints. Steps whose result comes back from the service later are awaited
 * with UntilShown or Until, while local checks are asserted at once.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

/** J1-J10: start, account and app jobs. */
public class AccountTests : AppTest
{
    /// <summary>
    /// The project buttons appear under this page's content child once the project list has
    /// arrived.
    /// </summary>
    const string ProjectsPage = "App/Body/ProjectsPage";

    [Fact]
    public void J1_SavedUserIsLoggedInAgainAndWithoutConnectionTheSavedDataOpens()
    {
        Register("anna@example.com");
        CreateProject("anna@example.com", "House");
        StartApp();
        // On a first start no log-in is saved, so the start screen shows its e-mail field.
        Assert.Contains("StartScreen/loginPanel_email", Show("App/StartScreen"));
        LogIn("anna@example.com");

        // A fresh scene started on the same app data folder must log Anna in again by itself,
        // which is why no LogIn call follows.
        Player.Reset();
        StartApp();
        UntilShown(ProjectsPage + "/content", "\"House\"");

        // With the service stopped, the project list can only come from the data saved by the
        // earlier runs, and the start screen stays hidden.
        Service.Stop();
        Player.Reset();
        StartApp();
        UntilShown(ProjectsPage + "/content", "\"House\"");
        Assert.Contains("App/StartScreen [inactive]", Show("App/StartScreen"));
    }

    [Fact]
    public void J2_LogInChecksTheFieldsAndThePassword()
    {
        Register("anna@example.com");
        StartApp();
        Do("type App/StartScreen/loginPanel_email anna@example.com");
        // Only the e-mail is filled in, so the app rejects the log-in itself and the message is
        // there at once, without waiting.
        Do("call App OnLoginClick");
        Assert.Contains("E-Mail or password missing.", Show("App/StartScreen/loginPanel_error"));

        Do("type App/StartScreen/loginPanel_password wrong");
        // Both fields are now filled and the service refuses the password; its answer arrives
        // later, hence UntilShown.
        Do("call App OnLoginClick");
        UntilShown("App/StartScreen/loginPanel_error", "(401) Unauthorized");

        LogIn("anna@example.com");
        Assert.Equal("anna@example.com", AppData.current.User.EMail);
        // The logged-in user is also written to appdata.xml in the persistent data folder.
        Assert.Contains("anna@example.com", File.ReadAllText(Path.Combine(Application.persistentDataPath, "appdata.xml")));
    }

    [Fact]
    public void J3_RegisterWithTheMailedCode()
    {
        StartApp();
        Do("call App/StartScreen/registerPanel Show");
        Do("type App/StartScreen/registerPanel/inputsPanel/name Anna");
        // The address is typed in mixed case, but the mailed code and the final log-in use the
        // lower-case form, so the test expects it lower-cased on the way.
        Do("type App/StartScreen/registerPanel/inputsPanel/email Anna@Example.com");
        Do("type App/StartScreen/registerPanel/inputsPanel/password secret");
        Do("type App/StartScreen/registerPanel/inputsPanel/password2 other");
        // password2 differs, so the repeat error shows at once, before anything is sent.
        Do("call App OnRegisterClick");
        Assert.Contains("Password was not repeated correctly.", Show("App/StartScreen/registerPanel/error"));

        Do("type App/StartScreen/registerPanel/inputsPanel/password2 secret");
        Do("call App OnRegisterNextClick");
        UntilShown("App/StartScreen/registerPanel", "confirmationPanel/confirmationCode");
        Assert.DoesNotContain("inputsPanel", Show("App/StartScreen/registerPanel"));
        string code = MailedCode("anna@example.com");
        // A leading 1 turns the mailed code into a wrong one, which the service must refuse.
        Do("type App/StartScreen/registerPanel/confirmationPanel/confirmationCode 1" + code);
        Do("call App OnRegisterClick");
        UntilShown("App/StartScreen/registerPanel/error", "Invalid registration code.");

        Do("type App/StartScreen/registerPanel/confirmationPanel/confirmationCode " + code);
        Do("call App OnRegisterClick");
        UntilShown(ProjectsPage, "ProjectsPage/addButton");
        // A direct log-in at the service with the hashed password proves the account exists with
        // the name typed at registration.
        Assert.Equal("Anna", Post<AppUser>("Login", new AppUser { EMail = "anna@example.com", PasswordHash = AppData.ToSha256("secret") }).Name);
    }

    [Fact]
    public void J4_LogOutClearsTheUserAndExitNotifiesTheOthersOfNewContent()
    {
        Register("anna@example.com");
        Register("ben@example.com", name: "Ben");
        AppProject project = CreateProject("anna@example.com", "House");
        // Ben gets read access to the photos of Anna's project, so he is the one to be notified
        // when Anna adds a photo.
        Post<AppProjectShare>("ShareProject", new AppProjectShare { ProjectID = project.ID, EMail = "ben@example.com", PhotosPermission = Permission.Read }, "anna@example.com", "secret");
        // A 4x4 PNG on the otherwise empty Desktop gives the file browser a single file to pick.
        File.WriteAllBytes(Path.Combine(Desktop, "site.png"), new Texture2D(4, 4).EncodeToPNG());
        StartApp();
        LogIn("anna@example.com");
        Do("call App OnClick_Logout");
        // One frame lets the log-out take effect before its results are checked.
        Player.Frame();
        Assert.Null(AppData.current.User);
        Assert.Empty(AppData.current.Projects);
        Assert.Contains("StartScreen/loginPanel_email [input \"\"]", Show("App/StartScreen"));

        LogIn("anna@example.com");
        UntilShown(ProjectsPage + "/content", "\"House\"");
        Do("click " + ProjectsPage + "/content/ProjectButton(Clone)");
        Do("call " + ProjectsPage + " OnClick_Project_Photos");
        Do("call App/Body/PhotosPage OnClick_NewPhoto");
        Do("click App/FileBrowser/content/FileButton(Clone)");
        Do("call App/FileBrowser OnSelectClick");
        Do("call App/PhotoDialog OnClick_OK");
        UntilShown("App/Body/PhotosPage/listView/list", "PhotoCell(Clone)");
        // The service's PUSH line to Ben is awaited only after the player has quit.
        Do("call App OnClick_Exit");
        Assert.True(Player.HasQuit);
        Until(() => Printed_("PUSH to ben@example.com"));
    }

    [Fact]
    public void J5_WebPagesOpenTheBrowserWithTheDailyKey()
    {
        Register("anna@example.com");
        AppProject project = CreateProject("anna@example.com", "House");
        // Under de-DE the '/' of a custom date format becomes the culture's '.', so the expected
        // key only matches if the app formats the date with the invariant culture, as the key
        // below does.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        StartApp();
        Assert.Contains("OPEN URL: " + Service.Url + "Home/ForgotPassword", Do("call App OnClick_ForgotPassword"));
        LogIn("anna@example.com");
        // The daily key is the SHA-256 of the password hash followed by today's UTC date as
        // yyyy/MM/dd, so the password itself never appears in the URL.
        string key = AppData.ToSha256(AppData.ToSha256("secret") + DateTime.UtcNow.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
        Assert.Contains(Service.Url + "Home/Help", Do("call App OnClick_Help"));
        Assert.Contains(Service.Url + "Home/Privacy", Do("call App OnClick_Privacy"));
        Assert.Contains(Service.Url + "User/Account?auth_usr=anna%40example.com&auth_key=" + key, Do("call App OnClick_AccountSettings"));

        UntilShown(ProjectsPage + "/content", "\"House\"");
        Do("click " + ProjectsPage + "/content/ProjectButton(Clone)");
        string settings = Service.Url + "User/ProjectSettings?auth_usr=anna%40example.com&auth_key=" + key + "&id=" + project.ID;
        Assert.Contains(settings, Do("call " + ProjectsPage + " OnClick_Project_Settings"));
        // After switching to the documents page, the app-wide settings button must still open the
        // settings of the project chosen on the projects page.
        Do("call " + ProjectsPage + " OnClick_Project_Documents");
        Assert.Contains(settings, Do("call App OnClick_ProjectSettings"));
    }

    [Fact]
    public void J6_DeleteAccountNeedsThePassword()
    {
        Register("anna@example.com");
        StartApp();
        LogIn("anna@example.com");
        Do("call App OnClick_DeleteAccount");
        Do("type App/DeleteAccountDialog/Password wrong");
        Do("call App OnClick_DeleteAccount_Confirm");
        // A wrong password leaves the dialog open with its password field emptied.
        Assert.Contains("DeleteAccountDialog/Password [input \"\"]", Show("App/DeleteAccountDialog"));

        Do("type App/DeleteAccountDialog/Password secret");
        string output = Do("call App OnClick_DeleteAccount_Confirm");
        Assert.Contains("OPEN URL: " + Service.Url + "User/DeleteAccountExec?auth_usr=anna%40example.com&auth_key=", output);
        // The output carries the daily key, never the password typed.
        Assert.DoesNotContain("secret", output);
        Player.Frame();
        Assert.Null(AppData.current.User);
        Assert.Contains("StartScreen/loginPanel_email", Show("App/StartScreen"));
    }

    [Fact]
    public void J7_SendFeedback()
    {
        Register("anna@example.com");
        StartApp();
        LogIn("anna@example.com");
        Do("call App/FeedbackDialog SetActive true");
        Do("type App/FeedbackDialog/feedbackInput Great app");
        Do("call App OnClick_SendFeedback");
        // The service prints the sent feedback; the test waits both for that line and for the
        // dialog to close.
        Until(() => Printed_("Great app") && Show("App/FeedbackDialog").Contains("[inactive]"));
        Assert.True(Printed_("anna@example.com (Anna)"));
    }

    [Fact]
    public void J8_PushTokenJoinsTheUserAndMessagesShowOutsideTheStartScreen()
    {
        Register("anna@example.com");
        StartApp();
        string tokenFile = Path.Combine(Application.persistentDataPath, "firebase-token.txt");
        // The app writes its push token to firebase-token.txt; the test waits for it, then for the
        // start screen's debug text to show it.
        Until(() => File.Exists(tokenFile));
        string token = File.ReadAllText(tokenFile).Trim();
        UntilShown("App/StartScreen/DebugInfo", token);
        // A push that arrives while the start screen is showing must not open the confirm dialog.
        Do("push Hello|On the start screen");
        Player.Frame();
        Assert.Contains("App/ConfirmDialog [inactive]", Show("App/ConfirmDialog"));

        LogIn("anna@example.com");
        // The service has now stored this device's token among the user's MobileTokens.
        AppUser stored = Post<AppUser>("Login", new AppUser { EMail = "anna@example.com", PasswordHash = AppData.ToSha256("secret") });
        Assert.Contains(token, stored.MobileTokens);
        // A push given as title|text shows as the confirm dialog's title and text.
        Do("push Concrete|Delivery at 10");
        Assert.Contains("ConfirmDialog/Title \"Concrete\"", Show("App/ConfirmDialog"));
        Assert.Contains("ConfirmDialog/Text \"Delivery at 10\"", Show("App/ConfirmDialog"));
    }

    [Fact]
    public void J9_SideMenuLeadsBackToTheProjectsList()
    {
        Register("anna@example.com");
        CreateProject("anna@example.com", "House");
        StartApp();
        LogIn("anna@example.com");
        UntilShown(ProjectsPage + "/content", "\"House\"");
        foreach (string page in new[] { "Photos", "Documents" })
        {
            Do("click " + ProjectsPage + "/content/ProjectButton(Clone)");
            Do("call " + ProjectsPage + " OnClick_Project_" + page);
            Do("call App/Menu Show");
            Player.Frame();
            // While a project page is open, the side menu offers the project settings entry.
            Assert.DoesNotContain("[inactive]", Show("App/Menu/ProjectSettings"));
            Do("call App OnClick_ProjectsList");
            Until(() => Show("App/Body/" + page + "Page").Contains("[inactive]"));
            Assert.Contains("App/Menu/ProjectSettings [inactive]", Show("App/Menu/ProjectSettings"));
            UntilShown(ProjectsPage + "/content", "\"House\"");
        }
    }

    [Fact]
    public void J10_GermanSystemLanguageShowsTheGermanTexts()
    {
        Register("anna@example.com");
        CreateProject("anna@example.com", "Haus", AppProjectType.Basic);
        StartApp(language: SystemLanguage.German);
        Player.Frame();
        Assert.Contains("\"Baustellen-BIM\"", Show("App/StartScreen/Title"));
        LogIn("anna@example.com");
        // A Basic project's row shows the German licence line, followed by its end date.
        UntilShown(ProjectsPage + "/content", "Basic-Lizenz bis ");
    }
}
