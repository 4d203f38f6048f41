/*
 * Drives the projects page: it fetches the user's project list from the server, with the locally
 * cached list as a fallback, and builds one button per project. Clicking a button either uploads
 * that project's offline changes or opens an options dialog. From that dialog, permission checks
 * gate model download and opening, IFC upload and download, sharing, license purchase and
 * navigation to the photo, document and report pages. Update polls the server every ten seconds
 * while any project is converting. showProjectOptions must run before the OnClick_Project_* and
 * share handlers, because they read the selected project and its permissions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Ionic.Zip;
using UnityEngine.Purchasing;

/// <summary>
/// Page controller whose public OnClick_* and OnPurchase* methods are entry points for UI buttons
/// and purchase callbacks; the private methods hold the load, open, download and sync logic they
/// share.
/// </summary>
public class PageProjects : PageScript
{
    #region Variables
    /// <summary>
    /// Parent of the generated project buttons; LoadProjects destroys all its children before the
    /// list is rebuilt.
    /// </summary>
    public Transform content;
    public GameObject projectButtonPrefab;

    public Sprite statusIcon_Error;
    public Sprite statusIcon_InProgress;
    public Sprite statusIcon_Ready;
    public Sprite statusIcon_NoFile;
    public Sprite statusIcon_Download;
    public Sprite statusIcon_Warning;
    /// <summary>
    /// Shown on a project button when that project's offline cache still holds unsent items; it
    /// takes priority over the license icons.
    /// </summary>
    public Sprite statusIcon_SyncRequired;
    public Sprite statusIcon_Ok;
    public Sprite sharedIcon;

    public GameObject addButton;
    public GameObject loadIcon;

    /// <summary>
    /// Dialog shared by project creation and license renewal or upgrade; ShowLicenseDialog decides
    /// which tier panels and button captions it shows.
    /// </summary>
    public FadePanel newProjectWindow;
    public InputField newProjectName;
    public GameObject newProject_Panel_Basic;
    public GameObject newProject_Panel_Professional;
    public GameObject newProject_Panel_Premium;
    public Text newProject_PurchaseButton_Basic;
    public Text newProject_PurchaseButton_Professional;
    public Text newProject_PurchaseButton_Premium;

    [Header("Project Options Dialog")]
    public FadePanel projectOptions;
    public Text projectOptions_ProjectName;
    public Image projectOptions_ModelIcon;
    public Text projectOptions_ModelStatus;
    public Button projectOptions_reportsButton;
    public Button projectOptions_downloadIFC;
    public Button projectOptions_uploadIFC;
    public Button projectOptions_share;
    public Button projectOptions_licenseButton;

    [Header("Share Project Dialog")]
    public FadePanel shareProjectDialog;
    public InputField shareProjectDialog_EMail;
    public InputField shareProjectDialog_ContractNo;
    public Toggle shareProjectDialog_Model_Read;
    public Toggle shareProjectDialog_Model_Write;
    public Toggle shareProjectDialog_Comments_Read;
    public Toggle shareProjectDialog_Comments_Write;
    public Toggle shareProjectDialog_Photos_Read;
    public Toggle shareProjectDialog_Photos_Write;
    public Toggle shareProjectDialog_Reports_Read;
    public Toggle shareProjectDialog_Reports_Write;
    public Toggle shareProjectDialog_BCF_Read;
    public Toggle shareProjectDialog_BCF_Write;
    public Toggle shareProjectDialog_Settings_Write;
    public Toggle shareProjectDialog_Radio_Owner;
    public Toggle shareProjectDialog_Radio_Contractor;

    /// <summary>
    /// Null until the first successful server load, so Update does not poll for conversions before
    /// then; an offline fallback load leaves it unchanged.
    /// </summary>
    private AppProjectList _projects;
    /// <summary>
    /// Project whose license the purchase dialog is renewing or upgrading; null means the dialog
    /// creates a new project. submitProjectLicense reads it to pick the request.
    /// </summary>
    private AppProject _licenseProject;

    /// <summary>
    /// Set by showProjectOptions and read by every OnClick_Project_* handler, so it always refers
    /// to the project whose options dialog was last opened.
    /// </summary>
    private AppProject _selectedProject;
    /// <summary>
    /// Permissions of _selectedProject, fetched together with it so the handlers can check access
    /// without another lookup.
    /// </summary>
    private AppProjectShare _selectedProjectPermissions;
    #endregion

    void Update()
    {            
        // Polling runs only after a server list exists; _refreshTimer counts down in real seconds,
        // and a poll runs when it drops below zero and then resets it to 10.
        if (_projects != null)
        {
            _refreshTimer -= Time.deltaTime;
            if (_refreshTimer < 0)
            {
                _refreshTimer = 10;
                // A reload happens only when at least one project is still converting; otherwise
                // the list is left alone and only checked again after the next 10 seconds.
                bool hasPendingConversions = false;
                foreach (var p in _projects.Projects)
                {
                    if (p.Status == AppProjectStatus.ConversionInProgress)
                    {
                        hasPendingConversions = true;
                        break;
                    }
                }

                if (hasPendingConversions)
                {
                    // If the options dialog is open on a project that is still converting, the
                    // reload passes its ID so the dialog is reopened, without animation, with the
                    // refreshed status.
                    if (projectOptions.gameObject.activeSelf && _selectedProject.Status == AppProjectStatus.ConversionInProgress)
                    {
                        LoadProjects(_selectedProject.ID);
                    }
                    else
                    {
                        LoadProjects();
                    }
                }
            }
        }

        // Keeps the share dialog consistent every frame: turning on write for model, comments,
        // photos or reports also turns on the matching read toggle, so getPermission never
        // receives write without read for these four.
        if (shareProjectDialog.gameObject.activeSelf)
        {
            if (shareProjectDialog_Model_Write.isOn) { shareProjectDialog_Model_Read.isOn = true; }
            if (shareProjectDialog_Comments_Write.isOn) { shareProjectDialog_Comments_Read.isOn = true; }
            if (shareProjectDialog_Photos_Write.isOn) { shareProjectDialog_Photos_Read.isOn = true; }
            if (shareProjectDialog_Reports_Write.isOn) { shareProjectDialog_Reports_Read.isOn = true; }
        }
    }

    public override void OnShowPage()
    {
        LoadProjects();
    }

    /// <summary>
    /// Rebuilds the list from the server; if openProjectWithID is given, the options dialog for
    /// that project is opened as soon as its button is created.
    /// </summary>
    public void LoadProjects(string openProjectWithID = null)
    {
        // The add button stays hidden until a server load succeeds; the error path below never
        // shows it again.
        addButton.SetActive(false);
        loadIcon.SetActive(true);
        foreach (Transform t in content)
        {
            Destroy(t.gameObject);
        }

        // Adds the token held in BimApp.FIREBASE_TOKEN to the user's MobileTokens only once,
        // saving AppData only when the list actually changes; the user object carrying the tokens
        // is then sent with the Projects request.
        if (!string.IsNullOrEmpty(BimApp.FIREBASE_TOKEN))
        {
            if (AppData.current.User.MobileTokens.Contains(BimApp.FIREBASE_TOKEN) == false)
            {
                AppData.current.User.MobileTokens.Add(BimApp.FIREBASE_TOKEN);
                AppData.current.Save();
            }
        }

        NetworkScript.current.SendRequest<AppProjectList>("Projects", AppData.current.User, 
            result =>
            {
                // On success the server list replaces the cached AppData.current.Projects and is
                // saved, so a later failed load can still show it.
                _projects = result;
                AppData.current.Projects = result.Projects;
                AppData.current.Save();

                loadProjects(AppData.current.Projects, openProjectWithID);
                addButton.SetActive(true);
                loadIcon.SetActive(false);
                // The rating prompt is skipped when a project is being reopened after an upload or
                // conversion poll, so it only appears on a plain list load.
                if (openProjectWithID == null) 
                {
                    BimApp.current.rateApp.ShowIfRequired();
                }
            }, 
            error =>
            {
                // On failure the list is rebuilt from the last saved projects; openProjectWithID
                // is not passed, so no options dialog is opened in this case.
                loadProjects(AppData.current.Projects);
                loadIcon.SetActive(false);
            }, false);
    }

    /// <summary>
    /// Creates one button per project; it appends only, so callers must clear content first, as
    /// LoadProjects does.
    /// </summary>
    private void loadProjects(List<AppProject> projects, string openProjectWithID = null)
    {
        foreach (var prj in projects)
        {
            GameObject projectObj = Instantiate(projectButtonPrefab, content);
            projectObj.transform.Find("Name").GetComponent<Text>().text = prj.Name;
            
            // The owner check compares against the lower-cased user e-mail, so an OwnerEMail
            // counts as the user's own only if it is stored in lower case. Shared projects show
            // the owner's address, own projects show license type and expiry.
            if (prj.OwnerEMail != AppData.current.User.EMail.ToLower())
            {
                projectObj.transform.Find("Image").GetComponent<Image>().sprite = sharedIcon;
                projectObj.transform.Find("StatusText").GetComponent<Text>().text = string.Format(LocalizedStrings.current.ProjectInfo_SharedInfo.ToString(), prj.OwnerEMail);
            }
            else
            {
                projectObj.transform.Find("StatusText").GetComponent<Text>().text = string.Format(LocalizedStrings.current.ProjectInfo_LicenseInfo.ToString(), prj.Type.ToString(), prj.LicenseExpirationDate.ToShortDateString());
            }

            // Status icon priority: pending offline content first, then a still valid license
            // (icon hidden), otherwise the warning icon. For example, a license that expired
            // yesterday with an empty cache shows the warning icon.
            if (AppData.GetOfflineCache(prj.ID).HasContent())
            {
                projectObj.transform.Find("StatusIcon").GetComponent<Image>().sprite = statusIcon_SyncRequired;
            }
            else if (prj.LicenseExpirationDate >= DateTime.Now)
            {
                projectObj.transform.Find("StatusIcon").gameObject.SetActive(false);
            }
            else
            {
                projectObj.transform.Find("StatusIcon").GetComponent<Image>().sprite = statusIcon_Warning;
            }

            // Each listener captures its own project; the cache is checked again on click, so
            // items queued after the list was built still trigger a sync instead of the options
            // dialog.
            projectObj.GetComponent<Button>().onClick.AddListener(()=>
            {
                AppOfflineCache offlineCache = AppData.GetOfflineCache(prj.ID);
                if (offlineCache.HasContent())
                {
                    syncProject(prj, offlineCache);
                }
                else
                {
                    showProjectOptions(prj, false);
                }
            });

            // Called with withoutAnimation true, so a reload triggered by polling or an upload
            // reopens the dialog instantly.
            if (openProjectWithID == prj.ID)
            {
                showProjectOptions(prj, true);
            }
            
        }
    }
    
    /// <summary>
    /// Loads the local model.bin, tree.bin, data.bin and schedule.bin from the project folder;
    /// these files must already exist, which downloadModel ensures.
    /// </summary>
    private void openProject(AppProject project)
    {
        Debug.Log("openProject: " + project.ID);
        string modelFile = Path.Combine(project.GetFolder(), "model.bin");
        string treeFile = Path.Combine(project.GetFolder(), "tree.bin");
        string dataFile = Path.Combine(project.GetFolder(), "data.bin");
        string scheduleDataFile = Path.Combine(project.GetFolder(), "schedule.bin");
                        
        // The project page fields are filled before the model load starts, because the completion
        // callback reloads tree, topics and attachments from that page's state.
        BimApp.current.loader.SetActive(true);
        BimApp.current.projectPage.project = project;
        BimApp.current.projectPage.projectPermissions = AppData.GetProjectPermissions(project);
        BimApp.current.projectPage.title.text = project.Name;
        BimApp.current.projectPage.dataFile = dataFile;
        // Everything after the model load runs in the callback, so the loader overlay stays
        // visible and the page switch waits until the viewer has the model.
        BimApp.current.projectPage.viewer.LoadLocalModel(modelFile, scheduleDataFile, () =>
        {
            BimApp.current.projectPage.LoadTree(treeFile);
            BimApp.current.projectPage.ReloadTopics();
            BimApp.current.projectPage.ReloadAttachments();
            BimApp.current.projectPage.OnProjectOpened();
            BimApp.current.loader.SetActive(false);

            AppCanvas.current.FadePages(this, BimApp.current.projectPage);
        });    
    }

    private void onProjectClick(AppProject project)
    {
        // Converting projects have nothing to open yet, so the click is ignored.
        if (project.Status == AppProjectStatus.ConversionInProgress)
        {
            return;
        }

        if (project.Status == AppProjectStatus.Ready)
        {
            // A local copy older than the server's LastUpdate, or missing, is downloaded first;
            // downloadModel then opens the project itself.
            if (project.DownloadedVersion() < project.LastUpdate)
            {
                downloadModel(project);
            }
            else
            {
                openProject(project);
            }
        }
        else
        {
            // Any status other than Ready or converting, such as no file or a conversion error,
            // leads to the upload flow, which still checks write permission.
            OnClick_Project_UploadIFC();
        }
    }

   
    /// <summary>
    /// Downloads the project archive to project.zip in the project folder, replaces the local model
    /// files with its contents and then opens the project.
    /// </summary>
    private void downloadModel(AppProject project)
    {
        BimApp.current.loader.SetActive(true);        
        string zipFile = Path.Combine(project.GetFolder(),"project.zip");
        NetworkScript.current.DownloadFile("DownloadZip", project.ID, zipFile, () =>
        {
            BimApp.current.loader.SetActive(false);
                
            // The old files are removed before extraction so no file from an earlier version is
            // left behind; schedule.bin is only deleted if present, so projects without schedule
            // data are handled.
            File.Delete(Path.Combine(project.GetFolder(), "model.bin")); 
            File.Delete(Path.Combine(project.GetFolder(), "tree.bin"));
            File.Delete(Path.Combine(project.GetFolder(), "data.bin"));

            string schFile = Path.Combine(project.GetFolder(), "schedule.bin");
            if (File.Exists(schFile))
            {
                File.Delete(schFile);
            }

            using ZipFile zip = new ZipFile(zipFile);
            zip.ExtractAll(project.GetFolder(),ExtractExistingFileAction.OverwriteSilently);
            zip.Dispose();

            // Records the server LastUpdate as ticks in project.version beside the extracted
            // files; the archive is deleted only after extraction has finished.
            File.WriteAllText(Path.Combine(project.GetFolder(), "project.version"), project.LastUpdate.Ticks.ToString());
            File.Delete(zipFile);
            openProject(project);
        }, 
        error =>
        {
            BimApp.current.loader.SetActive(false);
        });
    }
    

    #region Events/Callbacks
    public void OnClick_CreateProject()
    {
        // Creating projects is only offered on mobile platforms; desktop users get an info popup
        // and the purchase dialog is not shown.
        if (Application.isMobilePlatform == false)
        {
            AppCanvas.current.ShowInfoPopup("INFO", LocalizedStrings.current.Desktop_NewProject.ToString());
            return;
        }
        
        ShowLicenseDialog(null);       
    }

    /// <summary>
    /// Configures the purchase dialog: with prj null it is set up for a new project with all three
    /// tiers; otherwise it only offers renewing the current tier or upgrading to a higher one.
    /// </summary>
    public void ShowLicenseDialog(AppProject prj)
    {
        _licenseProject = prj;

        if (_licenseProject == null)
        {
            newProjectName.gameObject.SetActive(true);
            newProjectName.text = "New Project";
            newProject_Panel_Basic.SetActive(true);
            newProject_Panel_Professional.SetActive(true);
            newProject_Panel_Premium.SetActive(true);
            newProject_PurchaseButton_Basic.text = LocalizedStrings.current.PurchaseLicense_CreateNew.ToString();
            newProject_PurchaseButton_Professional.text = LocalizedStrings.current.PurchaseLicense_CreateNew.ToString();
            newProject_PurchaseButton_Premium.text = LocalizedStrings.current.PurchaseLicense_CreateNew.ToString();
        }
        else
        {
            newProjectName.gameObject.SetActive(false);
            Debug.Log(_licenseProject.Type.ToString());
            // Basic allows renewing Basic or upgrading to either higher tier; Professional hides
            // Basic; Premium leaves only renewal. A lower tier's button caption is set to "-" when
            // its panel is hidden.
            if (_licenseProject.Type == AppProjectType.Basic)
            {
                newProject_Panel_Basic.SetActive(true);
                newProject_Panel_Professional.SetActive(true);
                newProject_Panel_Premium.SetActive(true);
                newProject_PurchaseButton_Basic.text = LocalizedStrings.current.PurchaseLicense_Renew.ToString();
                newProject_PurchaseButton_Professional.text = LocalizedStrings.current.PurchaseLicense_Upgrade.ToString();
                newProject_PurchaseButton_Premium.text = LocalizedStrings.current.PurchaseLicense_Upgrade.ToString();
            }
            else if (_licenseProject.Type == AppProjectType.Professional)
            {
                newProject_Panel_Basic.SetActive(false);
                newProject_Panel_Professional.SetActive(true);
                newProject_Panel_Premium.SetActive(true);
                newProject_PurchaseButton_Basic.text = "-";
                newProject_PurchaseButton_Professional.text = LocalizedStrings.current.PurchaseLicense_Renew.ToString();
                newProject_PurchaseButton_Premium.text = LocalizedStrings.current.PurchaseLicense_Upgrade.ToString();
            }
            else if (_licenseProject.Type == AppProjectType.Premium)
            {
                newProject_Panel_Basic.SetActive(false);
                newProject_Panel_Professional.SetActive(false);
                newProject_Panel_Premium.SetActive(true);
                newProject_PurchaseButton_Basic.text = "-";
                newProject_PurchaseButton_Professional.text = "-";
                newProject_PurchaseButton_Premium.text = LocalizedStrings.current.PurchaseLicense_Renew.ToString();
            }
            else
            {
                // An unknown project type returns without showing the dialog, though
                // _licenseProject has already been set.
                return;
            }
        }

        newProjectWindow.Show();
        if (_licenseProject == null)
        {
            // The name field is only focused when creating a project, because it is hidden in
            // renewal mode.
            newProjectName.Select();
        }
    }

    /// <summary>
    /// Routes a completed store purchase by product ID to the handler for its tier; IDs other than
    /// the three listed are ignored without any message.
    /// </summary>
    public void OnPurchasedProduct(Product product)
    {
        if (product.definition.id == "de.lorretro.lorretrobim.basic")
        {
            OnPurchasedProduct_1(product);
        }
        else if (product.definition.id == "de.lorretro.lorretrobim.professional")
        {
            OnPurchasedProduct_2(product);
        }
        else if (product.definition.id == "de.lorretro.lorretrobim.premium")
        {
            OnPurchasedProduct_3(product);
        }
    }

    public void OnPurchasedProduct_1(Product product)
    {        
        OnPurchase_1();
    }
    
    public void OnPurchasedProduct_2(Product product)
    {
        OnPurchase_2();
    }

    public void OnPurchasedProduct_3(Product product)
    {       
        OnPurchase_3();
    }


    /// <summary>
    /// Logs the failed product and reason and shows the reason to the user; no request is sent and
    /// the dialog state is kept.
    /// </summary>
    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        Debug.LogError(string.Format("PRODUCT PURCHASE FAILED: {0}, {1}", product.definition.id, reason));
        AppCanvas.current.ShowInfoPopup("Error", "Failure reason: " + reason.ToString());
    }

    /// <summary>
    /// OnPurchase_1 to 3 map to Basic, Professional and Premium; the purchase callbacks above and
    /// these methods both end in submitProjectLicense.
    /// </summary>
    public void OnPurchase_1()
    {       
        submitProjectLicense(AppProjectType.Basic);                 
    }

    public void OnPurchase_2()
    {       
        submitProjectLicense(AppProjectType.Professional);
    }

    public void OnPurchase_3()
    {       
        submitProjectLicense(AppProjectType.Premium);
    }

    /// <summary>
    /// Sends either an ExtendProjectLicense or a CreateProject request, depending on whether a
    /// license project was set by ShowLicenseDialog.
    /// </summary>
    private void submitProjectLicense(AppProjectType type)
    {
        if (_licenseProject != null)
        {
            // The extension request carries only the project ID and the new type.
            AppProject prj = new AppProject();
            prj.ID = _licenseProject.ID;
            prj.Type = type;
            BimApp.current.network.SendRequest<AppProject>("ExtendProjectLicense", prj, p =>
            {
                newProjectWindow.Hide();
                // _licenseProject is cleared only on success; after an error it keeps the old
                // project, and ShowLicenseDialog overwrites it on its next call.
                _licenseProject = null;
                LoadProjects();

            }, errormessage =>
            {
                newProjectWindow.Hide();
                AppCanvas.current.ShowInfoPopup("ERROR", errormessage);
            }, false);
        }
        else
        {
            // A new project takes its name from the dialog, starts with no uploaded file and is
            // stamped with the local time as LastUpdate.
            AppProject prj = new AppProject();
            prj.Type = type;
            prj.Name = newProjectName.text;
            prj.Status = AppProjectStatus.NoFileUploaded;
            prj.LastUpdate = DateTime.Now;
            BimApp.current.network.SendRequest<AppProject>("CreateProject", prj, p =>
            {
                newProjectWindow.Hide();
                LoadProjects();

            }, errormessage =>
            {
                newProjectWindow.Hide();
                AppCanvas.current.ShowInfoPopup("ERROR", errormessage);
            }, false);
        }
    }

    /// <summary>
    /// Uploads a project's offline cache one item per call, in the order topics, comments,
    /// pictures, documents, reports. Each success removes the item, saves AppData and calls this
    /// method again, so the cache is drained one request at a time.
    /// </summary>
    private void syncProject(AppProject project, AppOfflineCache offlineCache)
    {
        // Exit of the recursion once the cache is empty: the loader is cleared, the list rebuilt
        // and the server told of the new content; the reply and any error of that notification are
        // ignored.
        if (offlineCache.HasContent() == false)
        {
            BimApp.current.loaderText.text = "";
            BimApp.current.loader.SetActive(false);
            LoadProjects();

            BimApp.current.network.SendRequest<AppProject>(project.ID, "NotifyNewProjectContent", project, p =>
            {                                          
            },
            errorMessage =>
            { },false);
            return;
        }

        BimApp.current.loaderText.text = LocalizedStrings.current.Loader_Syncing.ToString();
        BimApp.current.loader.SetActive(true);
        
        if (offlineCache.Topics.Count > 0)
        {
            // Only the first topic is sent; it is removed from the cache only after the server
            // accepts it, so on failure it stays queued for the next attempt.
            Topic topic = offlineCache.Topics[0];

            BimApp.current.network.SendRequest<Topic>(project.ID, "SaveTopic", topic,
                result => 
                {
                    offlineCache.Topics.Remove(topic);
                    AppData.current.Save();
                    syncProject(project, offlineCache);
                },
                errorMessage =>
                {
                    BimApp.current.loaderText.text = "";                
                    BimApp.current.loader.SetActive(false);

                    // Any failed upload stops the sync, leaving the rest of the cache in place;
                    // after the popup is closed the options dialog for the project is shown.
                    AppCanvas.current.ShowInfoPopup("SYNC/UPLOAD FAILED", LocalizedStrings.current.NoServerConnection.ToString(), 
                    () =>
                    {
                        showProjectOptions(project, false);
                    });
                },false);

        }
        else if (offlineCache.Comments.Count > 0)
        {
            TopicComment comment = offlineCache.Comments[0];

            BimApp.current.network.SendRequest<TopicComment>(project.ID, "SaveTopicComment", comment,
                resultComment =>
                {
                    offlineCache.Comments.Remove(comment);
                    AppData.current.Save();
                    syncProject(project, offlineCache);
                },
                errorMessage =>
                {
                    BimApp.current.loaderText.text = "";
                    BimApp.current.loader.SetActive(false);

                    AppCanvas.current.ShowInfoPopup("SYNC/UPLOAD FAILED", LocalizedStrings.current.NoServerConnection.ToString(),
                    () =>
                    {
                        showProjectOptions(project, false);
                    });
                },false);
        }
        else if (offlineCache.Pictures.Count > 0)
        {
            AppPicture picture = offlineCache.Pictures[0];
            // The picture bytes are read from the local content file for its ID; the position is
            // narrowed from the stored doubles to float for the Vector3.
            string fn = AppData.GetPictureContentFile(picture.ID);

            BimApp.current.network.UploadPicture(project.ID, File.ReadAllBytes(fn), picture.Filename, picture.LocationType,
                                                    new Vector3((float)picture.PosX, (float)picture.PosY, (float)picture.PosZ), picture.Description, picture.CreatedDate,
                result =>
                {
                    offlineCache.Pictures.Remove(picture);
                    AppData.current.Save(); 
                    syncProject(project, offlineCache);
                },
                errorMessage =>
                {
                    BimApp.current.loaderText.text = "";
                    BimApp.current.loader.SetActive(false);

                    AppCanvas.current.ShowInfoPopup("SYNC/UPLOAD FAILED", LocalizedStrings.current.NoServerConnection.ToString(),
                    () =>
                    {
                        showProjectOptions(project, false);
                    });
                });

        }
        else if (offlineCache.Documents.Count > 0)
        {
            AppDocument document = offlineCache.Documents[0];
            // Documents are sent like pictures: file bytes from local storage, position as float,
            // then removal after the server accepts them.
            string fn = AppData.GetDocumentContentFile(document.ID);

            BimApp.current.network.UploadDocument(project.ID, File.ReadAllBytes(fn), document.Filename, document.LocationType,
                                                    new Vector3((float)document.PosX, (float)document.PosY, (float)document.PosZ), document.Description, document.CreatedDate,
                result =>
                {
                    offlineCache.Documents.Remove(document);
                    AppData.current.Save();                    
                    syncProject(project, offlineCache);
                },
                errorMessage =>
                {
                    BimApp.current.loaderText.text = "";
                    BimApp.current.loader.SetActive(false);

                    AppCanvas.current.ShowInfoPopup("SYNC/UPLOAD FAILED", LocalizedStrings.current.NoServerConnection.ToString(),
                    () =>
                    {
                        showProjectOptions(project, false);
                    });
                });

        }
        else if (offlineCache.Reports.Count > 0)
        {
            AppReport report = offlineCache.Reports[0];
            NetworkScript.current.SendRequest<AppReport>(project.ID, "SaveReport", report, 
                result =>
                {
                    offlineCache.Reports.Remove(report);
                    AppData.current.Save();
                    syncProject(project, offlineCache);
                }, 
                errorMessage =>
                {
                    BimApp.current.loaderText.text = "";
                    BimApp.current.loader.SetActive(false);

                    AppCanvas.current.ShowInfoPopup("SYNC/UPLOAD FAILED", LocalizedStrings.current.NoServerConnection.ToString(),
                    () =>
                    {
                        showProjectOptions(project, false);
                    });
                },false);

        }
        else
        {
            // Reached when HasContent reported content but none of the five lists has items; only
            // the loader is cleared, with no reload or notification.
            BimApp.current.loaderText.text = "";
            BimApp.current.loader.SetActive(false);
        }
    }
    
    #endregion

    #region Project Options

    /// <summary>
    /// Stores the chosen project and its permissions for the OnClick_Project_* handlers, then sets
    /// which buttons are visible and the model status line.
    /// </summary>
    private void showProjectOptions(AppProject project, bool withoutAnimation)
    {       
        _selectedProject = project;
        _selectedProjectPermissions = AppData.GetProjectPermissions(_selectedProject);

        // Downloading the IFC needs a non-Basic project, a Ready model and at least read access;
        // uploading needs ownership or model write; sharing needs ownership; the license button
        // needs settings write.
        projectOptions_downloadIFC.gameObject.SetActive(_selectedProject.Type != AppProjectType.Basic && _selectedProject.Status == AppProjectStatus.Ready && _selectedProjectPermissions.ModelPermission != Permission.None);
        projectOptions_uploadIFC.gameObject.SetActive(_selectedProject.OwnerEMail == AppData.current.User.EMail.ToLower() || _selectedProjectPermissions.ModelPermission == Permission.Write);
        projectOptions_share.gameObject.SetActive(_selectedProject.OwnerEMail == AppData.current.User.EMail.ToLower());
        projectOptions_licenseButton.gameObject.SetActive(_selectedProjectPermissions.SettingsPermission == Permission.Write);

        projectOptions_ProjectName.text = _selectedProject.Name;

        // The status line maps conversion error, in progress and no file to their icons; any other
        // status counts as ready and shows the download icon when the local copy is older than
        // LastUpdate.
        if (_selectedProject.Status == AppProjectStatus.ConversionError)
        {
            projectOptions_ModelStatus.text = LocalizedStrings.current.ProjectStatus_ConversionError.ToString();
            projectOptions_ModelIcon.sprite = statusIcon_Error;
        }
        else if (_selectedProject.Status == AppProjectStatus.ConversionInProgress)
        {
            projectOptions_ModelStatus.text = LocalizedStrings.current.ProjectStatus_InProgress.ToString();
            projectOptions_ModelIcon.sprite = statusIcon_InProgress;
        }
        else if (_selectedProject.Status == AppProjectStatus.NoFileUploaded)
        {
            projectOptions_ModelStatus.text = LocalizedStrings.current.ProjectStatus_NoFile.ToString();
            projectOptions_ModelIcon.sprite = statusIcon_NoFile;
        }
        else
        {
            projectOptions_ModelStatus.text = LocalizedStrings.current.ModelButton.ToString();
            projectOptions_ModelIcon.sprite = statusIcon_Ready;
            if (_selectedProject.DownloadedVersion() < _selectedProject.LastUpdate)
            {
                projectOptions_ModelIcon.sprite = statusIcon_Download;
            }
        }


        // Show is passed the inverse flag, so reloads after polling or uploads reopen the dialog
        // without animation.
        projectOptions.Show(!withoutAnimation);                          
    }

    public void OnClick_Project_DownloadIFC()
    {
        if (_selectedProjectPermissions.ModelPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        // On iPhone the file picker permission is requested before saving; if it is refused the
        // download is cancelled without a message.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            if (NativeFilePicker.CheckPermission(false) != NativeFilePicker.Permission.Granted)
            {
                if (NativeFilePicker.RequestPermission(false) != NativeFilePicker.Permission.Granted)
                {
                    return;
                }
            }
        }

        // Builds a file name from the project name: spaces become underscores and only the listed
        // letters, digits and underscores are kept. For example, "Site A #2" becomes "Site_A_2"; a
        // name with no allowed characters leaves it empty.
        string name = "";
        string projName = _selectedProject.Name.Replace(' ', '_');
        for (int i = 0; i < projName.Length; i++)
        {
            char c = projName[i];
            if ("abcdefghijklmnopqrstuvwxyzÄÖÜABCDEFGHIJKLMNOPQRSTUVWXYZßäöü0123456789_".Contains(c.ToString()))
            {
                name += c.ToString();
            }
        }

        // The suggested name is the cleaned project name, the current date as _yyyy_MM_dd, and
        // .ifc.
        BimApp.current.fileBrowser.SaveFileDialog(name + System.DateTime.Now.ToString("_yyyy_MM_dd") + ".ifc",
            filepath =>
            {
                // The target folder is created if it is missing, so the download can write to the
                // chosen path.
                string dir = Path.GetDirectoryName(filepath);
                if (Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }

                BimApp.current.loader.SetActive(true);
                BimApp.current.network.DownloadFile("DownloadIfc", _selectedProject.ID, filepath,
                () =>
                {
                    BimApp.current.loader.SetActive(false);

                    // On iPhone the downloaded file is passed to the native export sheet; other
                    // platforms only show its path.
                    if (Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        NativeFilePicker.ExportFile(filepath);
                    }
                    else
                    {
                        AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", filepath);
                    }
                },
                error =>
                {
                    BimApp.current.loader.SetActive(false);
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
                });
            });
    }

    public void OnClick_Project_UploadIFC()
    {
        // Uploading requires model write permission; onProjectClick also reaches this method for
        // projects without a ready model.
        if (_selectedProjectPermissions.ModelPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        if (Application.platform == RuntimePlatform.IPhonePlayer ||
            Application.platform == RuntimePlatform.Android)
        {
            if (NativeFilePicker.CheckPermission(false) != NativeFilePicker.Permission.Granted)
            {
                if (NativeFilePicker.RequestPermission(false) != NativeFilePicker.Permission.Granted)
                {
                    return;
                }
            }

            // Android accepts any file type; iPhone is limited to the two type identifiers below.
            string[] ext = new[] { "*/*" };
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                ext = new[] { "com.buildingsmart.ifc", "de.lorretro.sfbim" };
            }

            NativeFilePicker.PickFile(file =>
                {
                    // An empty path means the picker was cancelled, so nothing is uploaded.
                    if (string.IsNullOrEmpty(file))
                    {
                        return;
                    }

                    BimApp.current.loader.SetActive(true);                
                    NetworkScript.current.UploadFile("UploadIfc", _selectedProject, file,
                    () =>
                    {
                        BimApp.current.loader.SetActive(false);
                        // After a successful upload the list is reloaded with the project's ID, so
                        // its options dialog reopens and shows the new conversion status.
                        LoadProjects(_selectedProject.ID);
                    },
                    error =>
                    {
                        BimApp.current.loader.SetActive(false);
                        AppCanvas.current.ShowInfoPopup("ERROR", error + "\n\n" + file);
                    });
                }, ext);
        }
        else
        {
            // Desktop platforms use the app's own file browser, filtered to .ifc and .sfbim files.
            BimApp.current.fileBrowser.Browse("*.ifc|*.sfbim",
                file =>
                {
                    BimApp.current.loader.SetActive(true);
                    NetworkScript.current.UploadFile("UploadIfc", _selectedProject, file,
                    () =>
                    {
                        BimApp.current.loader.SetActive(false);
                        LoadProjects(_selectedProject.ID);
                    },
                    error =>
                    {
                        BimApp.current.loader.SetActive(false);
                        AppCanvas.current.ShowInfoPopup("ERROR", error);
                    });
                });
        }
    }

    public void OnClick_Project_Share()
    {
        // Only the e-mail field is cleared; the other share inputs keep their values from the
        // previous use.
        shareProjectDialog_EMail.text = "";
        shareProjectDialog.Show();
    }

    /// <summary>
    /// Requires at least model read access, then follows the same rules as a direct click: ignore
    /// while converting, download if outdated, open if current, otherwise upload.
    /// </summary>
    public void OnClick_Project_Model()
    {
        if (_selectedProjectPermissions.ModelPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        projectOptions.Hide();
        onProjectClick(_selectedProject);
    }

    /// <summary>
    /// After the read-access check this handler only hides the options dialog.
    /// </summary>
    public void OnClick_Project_Reports()
    {
        if (_selectedProjectPermissions.ReportsPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }        

        projectOptions.Hide();
    }

    /// <summary>
    /// Photos, documents and daily reports each load the selected project into their page before
    /// fading to it.
    /// </summary>
    public void OnClick_Project_Photos()
    {
        if (_selectedProjectPermissions.PhotosPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        projectOptions.Hide();
        BimApp.current.photosPage.LoadProject(_selectedProject);
        AppCanvas.current.FadePages(this, BimApp.current.photosPage);
    }

    public void OnClick_Project_Documents()
    {
        if (_selectedProjectPermissions.PhotosPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        projectOptions.Hide();
        BimApp.current.documentsPage.LoadProject(_selectedProject);
        AppCanvas.current.FadePages(this, BimApp.current.documentsPage);
    }

    public void OnClick_Project_DailyReports()
    {
        if (_selectedProjectPermissions.ReportsPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        projectOptions.Hide();
        BimApp.current.reportsPage.LoadProject(_selectedProject);
        AppCanvas.current.FadePages(this, BimApp.current.reportsPage);
    }

    /// <summary>
    /// Opens the project settings in the system browser, with the escaped e-mail, the key derived
    /// by BimApp.ToDailyKey from the password hash and the project ID as query parameters.
    /// </summary>
    public void OnClick_Project_Settings()
    {
        if (_selectedProjectPermissions.SettingsPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        projectOptions.Hide();
        string usr = Uri.EscapeDataString(AppData.current.User.EMail);
        string key = BimApp.ToDailyKey(AppData.current.User.PasswordHash);
        string resultUrl = NetworkScript.BASE_LINKURL + "User/ProjectSettings?auth_usr=" + usr + "&auth_key=" + key + "&id=" + _selectedProject.ID;
        Application.OpenURL(resultUrl);        
    }

    /// <summary>
    /// Renewal needs settings write; the options dialog is hidden before the purchase dialog opens
    /// for the selected project.
    /// </summary>
    public void OnClick_Project_ExtendLicense()
    {
        if (_selectedProjectPermissions.SettingsPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        projectOptions.Hide();
        ShowLicenseDialog(_selectedProject);
    }

    /// <summary>
    /// Asks for the project's photos as a PDF by passing a document with the ID picturesPDF and a
    /// dated file name to BimApp.DownloadDocument.
    /// </summary>
    public void OnClick_Project_PhotosPDF()
    {
        if (_selectedProjectPermissions.PhotosPermission == Permission.None)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        AppDocument doc = new AppDocument();
        doc.ID = "picturesPDF";
        doc.Filename = "photos_" + System.DateTime.Now.ToString("yyyy_MM_dd") + ".pdf";

        BimApp.current.DownloadDocument(_selectedProject, doc);
    }
    #endregion

    #region Share Project Options
    /// <summary>
    /// Builds a share request from the dialog; only users with settings write can share, although
    /// the share button itself is shown only to owners.
    /// </summary>
    public void OnClick_Share_Submit()
    {
        if (_selectedProjectPermissions.SettingsPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        AppProjectShare share = new AppProjectShare();
        share.ProjectID = _selectedProject.ID;
        share.EMail = shareProjectDialog_EMail.text;
        share.ContractNo = shareProjectDialog_ContractNo.text;

        share.ModelPermission = getPermission(shareProjectDialog_Model_Read, shareProjectDialog_Model_Write);
        share.CommentsPermission = getPermission(shareProjectDialog_Comments_Read, shareProjectDialog_Comments_Write);
        share.PhotosPermission = getPermission(shareProjectDialog_Photos_Read, shareProjectDialog_Photos_Write);
        share.ReportsPermission = getPermission(shareProjectDialog_Reports_Read, shareProjectDialog_Reports_Write);
        share.BcfPermission = getPermission(shareProjectDialog_BCF_Read, shareProjectDialog_BCF_Write);
        // Settings have only a write toggle, so it is passed as both read and write, which gives
        // either Write or None.
        share.SettingsPermission = getPermission(shareProjectDialog_Settings_Write, shareProjectDialog_Settings_Write);

        // The owner radio wins over contractor; if neither is on, the role falls back to Planner.
        if (shareProjectDialog_Radio_Owner.isOn)
        {
            share.UserRole = Role.OwnerOrSupervision;
        }
        else if (shareProjectDialog_Radio_Contractor.isOn)
        {
            share.UserRole = Role.Contractor;
        }
        else
        {
            share.UserRole = Role.Planner;
        }


        // On success both dialogs close and the list is reloaded; on error the share dialog stays
        // open with its inputs kept.
        BimApp.current.network.SendRequest<AppProjectShare>("ShareProject", share, s =>
        {
            shareProjectDialog.Hide();
            projectOptions.Hide();
            LoadProjects();

        }, error =>
        {
            AppCanvas.current.ShowInfoPopup("ERROR", error);
        }, false);
    }

    /// <summary>
    /// Write takes precedence over read. For example, w on and r off gives Write, w off and r on
    /// gives Read, both off give None.
    /// </summary>
    private Permission getPermission(Toggle r, Toggle w)
    {
        if (w.isOn)
        {
            return Permission.Write;
        }
        else if (r.isOn)
        {
            return Permission.Read;
        }
        return Permission.None;
    }
    #endregion

    /// <summary>
    /// Starts at 10, so the first conversion poll runs about ten seconds after a server list has
    /// been loaded.
    /// </summary>
    private float _refreshTimer = 10;
}
