/*
 * Acts as the app's central controller: on start it loads saved data, tries a silent login for a
 * stored user, starts the location service and attaches push-message handlers, then handles the
 * start screen's login and two-step registration, side-menu actions, and the photo and document
 * viewers. Network requests report back through success and error callbacks that hide a loader and
 * either enter the projects page via StartMain or show the error text. The static current instance
 * lets other scripts reach the loader, network and file browser. Web links carry the user's e-mail
 * and a key bound to the current UTC day, derived from the stored password hash.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;
using NativeGalleryNamespace;
using System.Linq;
using System.Collections;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using Firebase;
using Firebase.Messaging;

public class BimApp : MonoBehaviour
{
    /// <summary>
    /// Latest push registration token, set either by the token request after the dependency check
    /// or by the TokenReceived event; registration adds it to the user's MobileTokens only when it
    /// is non-empty.
    /// </summary>
    public static string FIREBASE_TOKEN;

    /// <summary>
    /// Assigned in Start, so it is null until this component's Start has run; other scripts reach
    /// the shared loader, network and file browser through it.
    /// </summary>
    public static BimApp current { get; private set; }

    public PhotoDialog photoDialog;
    public FileBrowser fileBrowser;
    public NetworkScript network;
    public GameObject loader;
    public Text loaderText;

    public GameObject photoViewer;
    public Image photoViewerImage;
    public Text photoViewerText;
    public Text photoViewerDescription;
    /// <summary>
    /// Kept between ViewPhoto calls: created once at 2x2, then resized by each LoadImage, so the
    /// viewer holds one texture.
    /// </summary>
    private Texture2D photoViewerTexture;
    private AppPicture _picture;
    /// <summary>
    /// Supplied by the latest ViewPhoto call and run by OnClick_DeleteCurrentPicture; each call
    /// replaces the previous one.
    /// </summary>
    private Action photoDeleteCallback;
    public GameObject documentViewer;
    public Text documentViewerText;
    public Text documentViewerDescription;
    private AppDocument _document;
    /// <summary>
    /// These three come from the latest ViewDocument call, and each is run by its matching
    /// OnClick_*CurrentDocument handler after the viewer closes.
    /// </summary>
    private Action documentDownloadCallback;
    private Action documentOpenCallback;
    private Action documentDeleteCallback;

    public RateAppScript rateApp;
    public InputField feedbackInput;
    public SignatureDialog signatureDialog;
    public TaskSelectDialog taskSelectDialog;

    [Header("Start Screen")]
    public GameObject startScreen;
    public GameObject startScreen_Loader;
    public InputField startScreen_loginPanel_email, startScreen_loginPanel_password;
    public Text startScreen_loginPanel_error;
    public FadePanel startScreen_registerPanel;
    public GameObject startScreen_registerPanel_inputsPanel;
    public GameObject startScreen_registerPanel_confirmationPanel;
    public InputField startScreen_registerPanel_email, startScreen_registerPanel_name, startScreen_registerPanel_password, startScreen_registerPanel_password2;
    public InputField startScreen_registerPanel_confirmationCode;
    public Text startScreen_registerPanel_error;
    [Header("Pages")]
    public PageProjects projectsPage;
    public PageProject projectPage;
    public PagePhotos photosPage;
    public PageDocuments documentsPage;
    public PageReports reportsPage;
    public PageReport reportPage;
    public PageViewreport viewReportPage;
    [Header("Menu")]
    public SideMenu sideMenu;
    public GameObject menu_projectSettings;

    public GameObject deleteAccountDialog;
    public InputField deleteAccountDialog_Password;

    // Use this for initialization
    void Start()
    {
        // Set first so that callbacks and other scripts reaching BimApp.current during startup
        // find this instance.
        current = this;
        AppData.Load();

        // A saved user means a silent login is tried with the stored e-mail and password hash
        // instead of showing the login form.
        if (AppData.current.User != null)
        {
            network.SendRequest<AppUser>("Login", AppData.current.User, (result) =>
            {
                startScreen_Loader.SetActive(false);
                // On success the server's returned user replaces the stored one and is saved
                // before the main screen opens.
                AppData.current.User = result;
                AppData.current.Save();
                StartMain();
            }, (error) =>
            {
                // On error the app still enters the main screen with the locally stored user, so a
                // failed network login does not keep the user on the start screen.
                startScreen_Loader.SetActive(false);
                StartMain();
            }, false);
        }
        else 
        {
            // No saved user: hide the loader and leave the start screen showing its login form.
            startScreen_Loader.SetActive(false);
        }

        // Runs as a coroutine so waiting for the location service does not hold up the rest of
        // Start.
        StartCoroutine(StartLocationService());

        // Any exception while setting up messaging is logged and written to the start screen's
        // DebugInfo text instead of ending Start.
        try
        {
            initFirebase2();
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.ToString());
            transform.Find("StartScreen").Find("DebugInfo").gameObject.GetComponent<Text>().text = ex.ToString();
        }

    }

    // Handle initialization of the necessary firebase modules:
    void initFirebase2()
    {
        // Handlers are attached before the dependency check, so token and message events are
        // subscribed while the asynchronous check is still pending.
        Firebase.Messaging.FirebaseMessaging.TokenReceived += OnTokenReceived;
        Firebase.Messaging.FirebaseMessaging.MessageReceived += OnMessageReceived;


        // The continuation reads task.Result; only when the status is Available does it request
        // the current token and write it to FIREBASE_TOKEN and the DebugInfo text.
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task => {
            var dependencyStatus = task.Result;
            if (dependencyStatus == DependencyStatus.Available)
            {
                try
                { 
                    var app = Firebase.FirebaseApp.DefaultInstance;

                    FirebaseMessaging.GetTokenAsync().ContinueWith(e =>
                    {
                        FIREBASE_TOKEN = e.Result;
                        transform.Find("StartScreen").Find("DebugInfo").gameObject.GetComponent<Text>().text = FIREBASE_TOKEN;
                    });
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.ToString());
                    transform.Find("StartScreen").Find("DebugInfo").gameObject.GetComponent<Text>().text = ex.ToString();
                }
            }
            else
            {
                // Otherwise the status is logged and appended to DebugInfo on a new line rather
                // than replacing its text.
                Debug.LogError(System.String.Format(
            "Could not resolve all Firebase dependencies: {0}", dependencyStatus));
                transform.Find("StartScreen").Find("DebugInfo").gameObject.GetComponent<Text>().text += "\n"+System.String.Format(
                    "Could not resolve all Firebase dependencies: {0}", dependencyStatus);

                // Firebase Unity SDK is not safe to use here.
            }
        });
    }

    // Handle initialization of the necessary firebase modules:
    void initFirebase()
    {
        // Same dependency check, but here the messaging handlers are attached only after
        // dependencies report Available, through initFirebaseApp.
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task => {
            var dependencyStatus = task.Result;
            if (dependencyStatus == DependencyStatus.Available)
            {
                try
                {
                    initFirebaseApp();
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.ToString());
                }
            }
            else
            {
                Debug.LogError(System.String.Format(
                  "Could not resolve all Firebase dependencies: {0}", dependencyStatus));
                // Firebase Unity SDK is not safe to use here.
            }
        });
    }

    void initFirebaseApp()
    {
        // DefaultInstance is read before the handlers are attached, creating or fetching the
        // default app first.
        var app = Firebase.FirebaseApp.DefaultInstance;
        Firebase.Messaging.FirebaseMessaging.TokenReceived += OnTokenReceived;
        Firebase.Messaging.FirebaseMessaging.MessageReceived += OnMessageReceived;
    }

    /// <summary>
    /// The events are static, so detaching here keeps a destroyed instance from being called, for
    /// example after the scene reload on logout when the new BimApp subscribes again.
    /// </summary>
    void OnDestroy()
    {
        Firebase.Messaging.FirebaseMessaging.TokenReceived -= OnTokenReceived;
        Firebase.Messaging.FirebaseMessaging.MessageReceived -= OnMessageReceived;
    }

    /// <summary>
    /// Fires when a token is issued or renewed; overwrites FIREBASE_TOKEN so a later registration
    /// sends the newest one.
    /// </summary>
    public void OnTokenReceived(object sender, TokenReceivedEventArgs token)
    {
        Debug.Log("Received Registration Token: " + token.Token);
        FIREBASE_TOKEN = token.Token;
        transform.Find("StartScreen").Find("DebugInfo").gameObject.GetComponent<Text>().text = FIREBASE_TOKEN;
    }

    public void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        Debug.Log("Received a new message from: " + e.Message.From);
        // A popup is shown only for messages with a notification part and only once the start
        // screen is hidden, that is after login.
        if(e.Message.Notification != null && !startScreen.activeSelf)
            AppCanvas.current.ShowInfoPopup(e.Message.Notification.Title, e.Message.Notification.Body, null);
    }

    /// <summary>
    /// Returns at once if the user has location turned off; otherwise starts the service and polls
    /// once a second until it leaves Initializing. The final status is left for readers of
    /// Input.location to check.
    /// </summary>
    IEnumerator StartLocationService()
    {
        // Check if the user has location service enabled.
        if (!Input.location.isEnabledByUser)
        {
            yield break;
        }

        // Starts the location service.
        Input.location.Start();

        // Waits until the location service initializes
        while (Input.location.status == LocationServiceStatus.Initializing)
        {
            yield return new WaitForSeconds(1);
        }
    }
    void Update()
    {
        // Checked every frame so the project settings menu entry shows only while
        // GetCurrentProject finds an open project page.
        menu_projectSettings.SetActive(GetCurrentProject() != null);
    }

    public void StartMain()
    {
        startScreen.SetActive(false);
        // Fades from no page into the projects page.
        AppCanvas.current.FadePages(null, projectsPage, false);
    }

    public void OnLoginClick()
    {
        var user = new AppUser();
        user.EMail = startScreen_loginPanel_email.text;
        // Only the SHA-256 hash of the typed password is put into the AppUser that is sent and
        // later saved.
        user.PasswordHash = AppData.ToSha256(startScreen_loginPanel_password.text);

        if (string.IsNullOrEmpty(user.EMail) || string.IsNullOrEmpty(user.PasswordHash))
        {
            startScreen_loginPanel_error.text = "E-Mail or password missing.";
            return;
        }

        startScreen_Loader.SetActive(true);
        // The true argument here differs from the silent login's false; on error the server
        // message is shown under the login form.
        network.SendRequest<AppUser>("Login", user, (result) =>
        {
            startScreen_Loader.SetActive(false);
            startScreen_loginPanel_error.text = "";
            AppData.current.User = result;
            AppData.current.Save();
            StartMain();

        }, (error) =>
        {
            startScreen_Loader.SetActive(false);
            startScreen_loginPanel_error.text = error;
        }, true);
    }

    /// <summary>
    /// Second registration step: sends the same details as OnRegisterNextClick plus the trimmed
    /// confirmation code to Register. The e-mail is lower-cased in both steps so they send the same
    /// address.
    /// </summary>
    public void OnRegisterClick()
    {
        var user = new AppUser();
        user.EMail = startScreen_registerPanel_email.text.ToLower();
        user.PasswordHash = AppData.ToSha256(startScreen_registerPanel_password.text);
        user.Name = startScreen_registerPanel_name.text;
        if(!string.IsNullOrEmpty(FIREBASE_TOKEN))
            user.MobileTokens.Add(FIREBASE_TOKEN);

        user.RegistrationCode = startScreen_registerPanel_confirmationCode.text.Trim();

        // Unlike OnRegisterNextClick, this tests the raw password text for emptiness rather than
        // its hash.
        if (string.IsNullOrEmpty(user.EMail) || string.IsNullOrEmpty(startScreen_registerPanel_password.text) || string.IsNullOrEmpty(user.Name))
        {
            startScreen_registerPanel_error.text = "E-Mail, name or password missing.";
            return;
        }

        if(startScreen_registerPanel_password.text != startScreen_registerPanel_password2.text)
        {
            startScreen_registerPanel_error.text = "Password was not repeated correctly.";
            return;
        }

        startScreen_Loader.SetActive(true);
        network.SendRequest<AppUser>("Register", user, (result) =>
        {
            startScreen_Loader.SetActive(false);
            startScreen_registerPanel_error.text = "";
            AppData.current.User = result;
            AppData.current.Save();
            // On success the register panel is hidden before the main screen opens.
            startScreen_registerPanel.Hide();
            StartMain();
        }, (error) =>
        {
            startScreen_Loader.SetActive(false);
            startScreen_registerPanel_error.text = error;
        }, true);
    }

    /// <summary>
    /// First registration step: validates the form and requests a confirmation code; on success it
    /// swaps the inputs panel for the confirmation panel and clears any earlier code.
    /// </summary>
    public void OnRegisterNextClick()
    {
        var user = new AppUser();
        user.EMail = startScreen_registerPanel_email.text.ToLower();
        user.PasswordHash = AppData.ToSha256(startScreen_registerPanel_password.text);
        user.Name = startScreen_registerPanel_name.text;
        if (!string.IsNullOrEmpty(FIREBASE_TOKEN))
            user.MobileTokens.Add(FIREBASE_TOKEN);

        if (string.IsNullOrEmpty(user.EMail) || string.IsNullOrEmpty(user.PasswordHash) || string.IsNullOrEmpty(user.Name))
        {
            startScreen_registerPanel_error.text = "E-Mail, name or password missing.";
            return;
        }

        if (startScreen_registerPanel_password.text != startScreen_registerPanel_password2.text)
        {
            startScreen_registerPanel_error.text = "Password was not repeated correctly..";
            return;
        }

        startScreen_Loader.SetActive(true);
        network.SendRequest<AppUser>("RegistrationCode", user, (result) =>
        {
            startScreen_Loader.SetActive(false);
            startScreen_registerPanel_confirmationPanel.SetActive(true);
            startScreen_registerPanel_inputsPanel.SetActive(false);
            startScreen_registerPanel_confirmationCode.text = "";
        }, (error) =>
        {
            startScreen_Loader.SetActive(false);
            startScreen_registerPanel_error.text = error;
        }, false);
    }

    public void OnClick_ProjectsList()
    {
        // Only the first open page of photos, project or documents is sent back, then the side
        // menu is hidden.
        if (photosPage.gameObject.activeSelf)
            photosPage.BackClick();
        else if (projectPage.gameObject.activeSelf)
            projectPage.BackClick();
        else if (documentsPage.gameObject.activeSelf)
            documentsPage.BackClick();

        AppCanvas.current.menu.Hide();
    }

    public void OnClick_Logout()
    {
        // Clears the user and cached projects, saves, and reloads the scene so every component
        // starts again; Start then finds no user and shows the login form.
        AppData.current.User = null;
        AppData.current.Projects = new List<AppProject>();
        AppData.current.Save();
        SceneManager.LoadScene("AppScene");
    }

    public void OnClick_Exit()
    {
        // Each open page gets its project-closed handling before quitting; pages are tested
        // independently, not as an else-chain.
        if (projectPage.gameObject.activeSelf)
            projectPage.OnProjectClosed();
        if (photosPage.gameObject.activeSelf)
            photosPage.OnProjectClosed();
        if (documentsPage.gameObject.activeSelf)
            documentsPage.OnProjectClosed();
        if (reportsPage.gameObject.activeSelf)
            reportsPage.OnProjectClosed();
        Application.Quit();
    }

    public void OnClick_ForgotPassword()
    {
        Application.OpenURL(NetworkScript.BASE_LINKURL + "Home/ForgotPassword");
    }

    public void OnClick_ProjectSettings()
    {
        // A project must be open, or project.ID below throws; the menu entry for this is shown
        // only when Update finds one.
        var project = GetCurrentProject();
        // The e-mail is escaped for use in a query string, and the key is valid for the current
        // UTC day.
        var usr = Uri.EscapeDataString(AppData.current.User.EMail);
        var key = ToDailyKey(AppData.current.User.PasswordHash);

        sideMenu.Hide();
        Application.OpenURL(NetworkScript.BASE_LINKURL + $"User/ProjectSettings?auth_usr={usr}&auth_key={key}&id={project.ID}");
    }

    public void OnClick_AccountSettings()
    {
        var usr = Uri.EscapeDataString(AppData.current.User.EMail);
        var key = ToDailyKey(AppData.current.User.PasswordHash);

        sideMenu.Hide();
        Application.OpenURL(NetworkScript.BASE_LINKURL + $"User/Account?auth_usr={usr}&auth_key={key}");
    }

    public void OnClick_DeleteAccount()
    {
        sideMenu.Hide();
        deleteAccountDialog_Password.text = "";
        deleteAccountDialog.SetActive(true);
    }

    public void OnClick_DeleteAccount_Confirm()
    {
        // A typed password whose hash differs from the stored one only clears the field and keeps
        // the dialog open.
        if (AppData.ToSha256(deleteAccountDialog_Password.text) != AppData.current.User.PasswordHash)
        {
            deleteAccountDialog_Password.text = "";
            return;
        }

        // E-mail and key are read before OnClick_Logout sets the user to null; LoadScene does not
        // end this method, so the URL is still opened afterwards.
        var usr = Uri.EscapeDataString(AppData.current.User.EMail);
        var key = ToDailyKey(AppData.current.User.PasswordHash);
        deleteAccountDialog.SetActive(false);
        deleteAccountDialog_Password.text = "";

        OnClick_Logout();
        Application.OpenURL(NetworkScript.BASE_LINKURL + $"User/DeleteAccountExec?auth_usr={usr}&auth_key={key}");
    }

    public void OnClick_Help()
    {
        Application.OpenURL(NetworkScript.BASE_LINKURL + "Home/Help");
    }

    public void OnClick_Privacy()
    {
        Application.OpenURL(NetworkScript.BASE_LINKURL + "Home/Privacy");
    }

    public void OnClick_SendFeedback()
    {
        // Feedback is sent as a document-content object: ID carries the sender's e-mail and name,
        // Content the UTF-8 bytes of the text. On success the input's parent panel closes.
        var feedback = new AppDocumentContent();
        feedback.ID = $"{AppData.current.User.EMail} ({AppData.current.User.Name})";
        feedback.Content = System.Text.Encoding.UTF8.GetBytes(feedbackInput.text);

        loader.SetActive(true);
        network.SendRequest<AppDocumentContent>("SendFeedback", feedback, (result) =>
        {
            loader.SetActive(false);
            feedbackInput.transform.parent.gameObject.SetActive(false);

        }, (error) =>
        {
            loader.SetActive(false);
            AppCanvas.current.ShowInfoPopup("ERROR", error, null);
        }, false);
    }

    /// <summary>
    /// Reads the image file synchronously, decodes it into the kept texture and shows it with its
    /// caption. Any exception, such as a missing file, shows an error popup and skips opening the
    /// viewer.
    /// </summary>
    public void ViewPhoto(AppPicture picture, string path, Action deleteCallback)
    {
        _picture = picture;
        photoDeleteCallback = deleteCallback;

        try
        {
            var fileData = File.ReadAllBytes(path);
            if (photoViewerTexture == null)
                photoViewerTexture = new Texture2D(2, 2);
            photoViewerTexture.LoadImage(fileData);
            // The sprite spans the whole decoded image, with its pivot at (0,0) and 100 pixels per
            // unit.
            var sprite = Sprite.Create(photoViewerTexture, new Rect(0, 0, photoViewerTexture.width, photoViewerTexture.height), new Vector2(0, 0), 100.0f, 0, SpriteMeshType.Tight);
            // Invariant culture keeps a dot as decimal separator; geo positions keep up to six
            // decimals, so 48.1234567 shows as 48.123457, and model positions up to two per axis.
            // Other location types leave coord null.
            string coord = null;
            if (picture.LocationType == PictureLocationType.GeoCoordinates)
                coord = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.######}, {1:0.######}", picture.PosX, picture.PosY);
            else if (picture.LocationType == PictureLocationType.Model)
                coord = string.Format(System.Globalization.CultureInfo.InvariantCulture, "X: {0:0.##}   Y: {1:0.##}   Z: {2:0.##}", picture.PosX, picture.PosY, picture.PosZ);
            photoViewerImage.sprite = sprite;
            // A null coord interpolates as empty, and Trim then drops the trailing newline.
            photoViewerText.text = $"{picture.Filename}\n{picture.CreatedBy}, {picture.CreatedDate.ToShortDateString()} {picture.CreatedDate.ToShortTimeString()}\n{coord}".Trim();
            photoViewerDescription.text = picture.Description;
            photoViewer.SetActive(true);
        } catch(Exception ex)
        {
            AppCanvas.current.ShowInfoPopup("ERROR", ex.ToString(), null);
        }
    }

    public void OnClick_DeleteCurrentPicture()
    {
        photoViewer.SetActive(false);
        photoDeleteCallback?.Invoke();
    }

    /// <summary>
    /// Stores the three callbacks so the viewer's buttons can hand the chosen action back to the
    /// caller; the caption follows the same rules as ViewPhoto.
    /// </summary>
    public void ViewDocument(AppDocument document, Action downloadCallback, Action openCallback, Action deleteCallback)
    {
        _document = document;
        documentDownloadCallback = downloadCallback;
        documentOpenCallback = openCallback;
        documentDeleteCallback = deleteCallback;

        try
        {
            string coord = null;
            if (document.LocationType == DocumentLocationType.GeoCoordinates)
                coord = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.######}, {1:0.######}", document.PosX, document.PosY);
            else if (document.LocationType == DocumentLocationType.Model)
                coord = string.Format(System.Globalization.CultureInfo.InvariantCulture, "X: {0:0.##}   Y: {1:0.##}   Z: {2:0.##}", document.PosX, document.PosY, document.PosZ);
            documentViewerText.text = $"{document.Filename}\n{document.CreatedBy}, {document.CreatedDate.ToShortDateString()} {document.CreatedDate.ToShortTimeString()}\n{coord}".Trim();
            documentViewerDescription.text = document.Description;
            documentViewer.SetActive(true);
        }
        catch (Exception ex)
        {
            AppCanvas.current.ShowInfoPopup("ERROR", ex.ToString(), null);
        }
    }

    /// <summary>
    /// Each document viewer button closes the viewer first, then runs its callback if one was
    /// given.
    /// </summary>
    public void OnClick_DownloadCurrentDocument()
    {
        documentViewer.SetActive(false);
        documentDownloadCallback?.Invoke();
    }
    public void OnClick_OpenCurrentDocument()
    {
        documentViewer.SetActive(false);
        documentOpenCallback?.Invoke();
    }

    public void OnClick_DeleteCurrentDocument()
    {
        documentViewer.SetActive(false);
        documentDeleteCallback?.Invoke();
    }

    /// <summary>
    /// Opens the document on the web site in the system browser, authenticated by e-mail and daily
    /// key in the query string.
    /// </summary>
    public void OpenDocumentInBrowser(AppProject project, AppDocument document)
    {
        var usr = Uri.EscapeDataString(AppData.current.User.EMail);
        var key = ToDailyKey(AppData.current.User.PasswordHash);
        Application.OpenURL(NetworkScript.BASE_LINKURL + $"User/ViewDocument?auth_usr={usr}&auth_key={key}&projectid={project.ID}&documentid={document.ID}");
    }

    /// <summary>
    /// On Android and iOS, permission is checked and requested if needed; if still not granted the
    /// method returns without a message. The file is then downloaded to a temp folder under
    /// persistentDataPath.
    /// </summary>
    public void DownloadDocument(AppProject project, AppDocument document)
    {
        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            if (NativeFilePicker.CheckPermission(false) != NativeFilePicker.Permission.Granted)
            {
                if (NativeFilePicker.RequestPermission(false) != NativeFilePicker.Permission.Granted)
                    return;
            }
        }

        // The temp copy is named after the document, so a later download of a document with the
        // same name overwrites it.
        var tempFile = Path.Combine(Application.persistentDataPath, "temp", document.Filename);
        var parent = Path.GetDirectoryName(tempFile);
        if(!Directory.Exists(parent))
            Directory.CreateDirectory(parent);

        BimApp.current.loader.SetActive(true);
        BimApp.current.network.DownloadDocument("DocumentContent", project.ID, document.ID, tempFile, () =>
        {
            BimApp.current.loader.SetActive(false);

            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
            { 
                // The popup shows only when the export reports success; a cancelled export shows
                // nothing.
                NativeFilePicker.ExportFile(tempFile, (success) =>
                {
                    if (success)
                        AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", document.Filename, null);
                });
            }
            else
            {
                // On other platforms the user picks a target path, and its folder is created if
                // missing.
                BimApp.current.fileBrowser.SaveFileDialog(document.Filename, (string filepath) =>
                {
                    var targetDir = Path.GetDirectoryName(filepath);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);
                    // Overwrite is true, so choosing an existing file replaces it.
                    File.Copy(tempFile, filepath, true);
                    // Closing the completion popup tries to open the saved file.
                    AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", filepath, () =>
                    {
                        tryOpenFile(filepath);
                    });
                });
            }
        }, (error) =>
        {
            BimApp.current.loader.SetActive(false);
            AppCanvas.current.ShowInfoPopup("ERROR", error, null);
        });
    }

    void tryOpenFile(string file)
    {
        try
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                Application.OpenURL("content://" + file);
            }
            else
            {
                Application.OpenURL("file:///" + file);
            }
        }
        catch
        {

        }
    }

    /// <summary>
    /// Pages are tested in the order photos, project, documents; the first active one supplies the
    /// project. Report pages are not consulted, so null is returned while they are shown.
    /// </summary>
    public AppProject GetCurrentProject()
    {
        if (photosPage.gameObject.activeSelf)
            return photosPage.project;
        if (projectPage.gameObject.activeSelf)
            return projectPage.project;
        if (documentsPage.gameObject.activeSelf)
            return documentsPage.project;

        return null;
    }

    /// <summary>
    /// Makes up to six digits from the e-mail's string hash: its absolute value in decimal, cut to
    /// the first six digits, so a hash of -123456789 gives 123456789 and then 123456; shorter
    /// values stay shorter. A hash of int.MinValue makes Math.Abs throw OverflowException.
    /// </summary>
    public static string GetRegistrationCode(string email)
    {
        string code = Math.Abs(email.GetHashCode()).ToString();
        if (code.Length > 6)
            code = code.Substring(0, 6);
        return code;
    }

    /// <summary>
    /// Hashes the value followed by the current UTC date; the invariant culture keeps the slashes
    /// literal, and the key stays the same all day and changes at UTC midnight.
    /// </summary>
    public static string ToDailyKey(string value)
    {
        return AppData.ToSha256(value + DateTime.Now.ToUniversalTime().Date.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture));
    }
}
