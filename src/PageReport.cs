/*
 * Lets the user view and edit one report: header fields, weather, and lists of workers, equipment,
 * activities, obstructions, special events, work changes and pictures. LoadReport stores the
 * project and report, copies the report's fields into the inputs, and builds one row per list
 * entry under content. Each row is placed just above its section's add button. The add dialogs and
 * row remove buttons change the UI row and the report's list together, so those edits land in the
 * report object at once. Click_Save checks the temperatures, asks for a signature, copies the
 * header and weather inputs back, reopens the report and sends it to the server, caching it
 * offline on a connection error. LoadReport must run before any Click handler, since project and
 * report are set only there.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using System.Linq;

public class PageReport : PageScript
{
    /// <summary>
    /// Parent of every instantiated row. Rows are placed by taking an add button's sibling index,
    /// so the add buttons need to be children of this same container.
    /// </summary>
    public RectTransform content;
    public Text rejectionInfo;
    public Text dateLabel;
    /// <summary>
    /// Shown only when the loaded report's status is Confirmed.
    /// </summary>
    public GameObject alreadyComfirmedInfo;

    public InputField input_recipients;
    public InputField input_projectManager;
    public InputField input_siteManager;

    [Header("weather input")]
    public InputField input_minTemp;
    public InputField input_maxTemp;
    public Toggle toggle_sunny;
    public Toggle toggle_rain;
    public Toggle toggle_frost;
    public Toggle toggle_wind;
    public Toggle toggle_snow;

    [Header("add buttons")]
    public GameObject btn_new_worker;
    public GameObject btn_new_equipment;
    public GameObject btn_new_workPerformed;
    public GameObject btn_new_obstruction;
    public GameObject btn_new_specialEvent;
    public GameObject btn_new_workChange;
    public GameObject btn_new_Picture;

    [Header("prefabs")]
    public GameObject resourceRowPrefab;
    public GameObject commentRowPrefab;
    public GameObject pictureRowPrefab;

    [Header("worker")]
    public FadePanel dialog_Worker;
    public Dropdown dialog_Worker_Qualification;
    public InputField dialog_Worker_Company;
    public InputField dialog_Worker_Count;
    public InputField dialog_Worker_Hours;
    public Button dialog_Worker_Apply;

    [Header("equipment")]
    public FadePanel dialog_Equipment;
    public InputField dialog_Equipment_Name;
    public InputField dialog_Equipment_Company;
    public InputField dialog_Equipment_Count;
    public InputField dialog_Equipment_Hours;
    public Button dialog_Equipment_Apply;

    [Header("comment")]
    public FadePanel dialog_Comment;
    public InputField dialog_Comment_Text;
    public Button dialog_Comment_Apply;

    [Header("activity")]
    public FadePanel dialog_Activity;
    public InputField dialog_Activity_Text;
    public Text dialog_Activity_TaskButton;
    public Button dialog_Activity_Apply;
    /// <summary>
    /// Task chosen through Click_SelectActivity. It is reset to null each time the activity dialog
    /// opens, and the dialog's apply handler reads it.
    /// </summary>
    string selectedTaskID;

    /// <summary>
    /// Every row built for the current report. resetView destroys only these, so a row not added
    /// here would survive loading another report. Each remove handler also takes its row out of
    /// this list.
    /// </summary>
    private List<GameObject> dynamicObjects = new List<GameObject>();

    private AppProject project;
    private AppReport report;
    /// <summary>
    /// Set by LoadReport as well as Start. If LoadReport runs first, Start skips appending the full
    /// qualification list to LoadReport's role-filtered one.
    /// </summary>
    private bool initialized;

    // Use this for initialization
    void Start()
    {
        if (!initialized)
        {
            initialized = true;
            foreach (Qualification q in System.Enum.GetValues(typeof(Qualification)))
            {
                addQualificationOption(q);
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    private void resetView()
    {
        // The list is cleared after the loop because removing entries during foreach would throw.
        foreach (GameObject go in dynamicObjects)
        {
            Destroy(go);
        }
        dynamicObjects.Clear();
    }

    private void addQualificationOption(Qualification q)
    {
        // The option text starts with the enum's integer value and a colon, for example value 3
        // gives "3: " plus the localized name. Click_New_Worker parses that prefix back into the
        // enum, so this format must not change.
        dialog_Worker_Qualification.options.Add(new Dropdown.OptionData()
        {
            image = null,
            text = ((int)q).ToString()+": "+LocalizedStrings.GetQualificationString(q),
        });
    }

    /// <summary>
    /// Edits the given report object in place. Rows added or removed later change its lists
    /// directly, while header and weather inputs are copied back only in Click_Save.
    /// </summary>
    public void LoadReport(AppProject appProject, AppReport appReport)
    {
        project = appProject;
        report = appReport;
        initialized = true;
        // The user's role in this project decides which qualifications the worker dialog offers.
        AppProjectShare permissions = AppData.GetProjectPermissions(project);

        // Cleared so that loading a report again does not stack options on the previous ones.
        dialog_Worker_Qualification.options.Clear();

        if (permissions.UserRole == Role.Planner)
        {
            addQualificationOption(Qualification.BusinessManager);
            addQualificationOption(Qualification.ProjectManager);
            addQualificationOption(Qualification.ProjectEngineer);
            addQualificationOption(Qualification.Architect);
            addQualificationOption(Qualification.TechnicalEmployee);
            addQualificationOption(Qualification.Backoffice);
        }
        else if (permissions.UserRole == Role.Contractor)
        {
            addQualificationOption(Qualification.SkilledWorker);
            addQualificationOption(Qualification.LeadWorker);
            addQualificationOption(Qualification.Foreman);
            addQualificationOption(Qualification.UnskilledWorker);
            addQualificationOption(Qualification.MachineOperator);
            addQualificationOption(Qualification.Driver);
            addQualificationOption(Qualification.SiteManager);
        }
        else
        {
            foreach (Qualification q in System.Enum.GetValues(typeof(Qualification)))
            {
                addQualificationOption(q);
            }
        }
        // Selects the first entry of the rebuilt list, because the old index may not fit the new
        // options.
        dialog_Worker_Qualification.value = 0;

        // Rows of the previously shown report are removed before this report's rows are built.
        resetView();

        if (report.Status == AppReportStatus.Rejected)
        {
            // Shows who set the status and on which date, then the reason on its own line.
            rejectionInfo.text = string.Format("{0}, {1}:\n{2}", report.StatusBy, report.StatusDate.ToShortDateString(), report.StatusReason);
            rejectionInfo.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            rejectionInfo.transform.parent.gameObject.SetActive(false);
        }
        // A report numbered 12 shows "#12  " before the date. A number of 0 or less shows the date
        // alone.
        dateLabel.text = (report.Number > 0 ? "#" + report.Number + "  " : "") + report.Date.ToShortDateString();
        
        alreadyComfirmedInfo.SetActive(report.Status == AppReportStatus.Confirmed);

        input_recipients.text = report.GetRecipientsString();
        input_projectManager.text = report.ProjectManager;
        input_siteManager.text = report.SiteManager;

        // Temperatures are shown as integers. Click_Save reads them back with int.TryParse.
        input_maxTemp.text = report.WeatherTemperatureMax.ToString();
        input_minTemp.text = report.WeatherTemperatureMin.ToString();
        toggle_frost.isOn = report.WeatherFrost;
        toggle_rain.isOn = report.WeatherRain;
        toggle_snow.isOn = report.WeatherSnow;
        toggle_sunny.isOn = report.WeatherSunny;
        toggle_wind.isOn = report.WeatherWind;
        
        foreach (AppReportWorker item in report.Workers)
        {
            addWorkerToUI(item);
        }

        foreach (AppReportEquipment item in report.Equipment)
        {
            addEquipmentToUI(item);
        }

        foreach (AppReportActivity item in report.Activities)
        {
            addActivityToUI(item, btn_new_workPerformed);
        }

        foreach (string item in report.Obstructions)
        {
            // The list itself is passed so the row's remove button deletes from the section it
            // belongs to.
            addCommentToUI(item, btn_new_obstruction, report.Obstructions);
        }

        foreach (string item in report.SpecialEvents)
        {
            addCommentToUI(item, btn_new_specialEvent, report.SpecialEvents);
        }

        foreach (var item in report.WorkChanges)
        {
            addCommentToUI(item, btn_new_workChange, report.WorkChanges);
        }

        // Pictures are added only after the project's attachments reload and this callback runs.
        // Each stored picture ID is looked up among those attachments.
        AppData.ReloadAttachments(project.ID, (AppAttachmentList attachments) =>
        {
            foreach (string item in report.Pictures)
            {
                addPictureToUI(item, attachments.Pictures);
            }
        });
    }

    void addWorkerToUI(AppReportWorker item)
    {
        // The prefab must have children named Cell0 to Cell3, each holding a Text.
        var go = Instantiate(resourceRowPrefab, content);
        go.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.GetQualificationString(item.Qualification);
        go.transform.Find("Cell1").GetComponent<Text>().text = item.Company;
        go.transform.Find("Cell2").GetComponent<Text>().text = item.Count.ToString();
        // Hours are shown with one decimal, for example 8 shows as "8.0".
        go.transform.Find("Cell3").GetComponent<Text>().text = item.Hours.ToString("0.0");
        // Removal asks for confirmation first. It then untracks and destroys the row and removes
        // this exact item object from the report.
        go.GetComponentInChildren<Button>().onClick.AddListener(() =>
        {
            AppCanvas.current.ShowConfirmDialog("?", LocalizedStrings.current.Question_RemoveElement.ToString(), () =>
            {
                dynamicObjects.Remove(go);
                Destroy(go);
                report.Workers.Remove(item);
            });
        });
        dynamicObjects.Add(go);
        // The row is created last under content and then moved to the button's index, which pushes
        // the button down by one. For example, with the button at index 5, the row takes 5 and the
        // button moves to 6, so rows stay in the order they were added.
        go.transform.SetSiblingIndex(btn_new_worker.transform.GetSiblingIndex());

    }

    void addEquipmentToUI(AppReportEquipment item)
    {
        var go = Instantiate(resourceRowPrefab, content);
        go.transform.Find("Cell0").GetComponent<Text>().text = item.Name;
        go.transform.Find("Cell1").GetComponent<Text>().text = item.Company;
        go.transform.Find("Cell2").GetComponent<Text>().text = item.Count.ToString();
        go.transform.Find("Cell3").GetComponent<Text>().text = item.Hours.ToString("0.0");
        go.GetComponentInChildren<Button>().onClick.AddListener(() =>
        {
            AppCanvas.current.ShowConfirmDialog("?", LocalizedStrings.current.Question_RemoveElement.ToString(), () =>
            {
                dynamicObjects.Remove(go);
                Destroy(go);
                report.Equipment.Remove(item);
            });
        });
        dynamicObjects.Add(go);
        go.transform.SetSiblingIndex(btn_new_equipment.transform.GetSiblingIndex());
    }

    void addCommentToUI(string comment, GameObject addButton, List<string> commentsList)
    {
        var go = Instantiate(commentRowPrefab, content);
        go.transform.Find("Cell").GetComponent<Text>().text = comment;
        go.GetComponentInChildren<Button>().onClick.AddListener(() =>
        {
            AppCanvas.current.ShowConfirmDialog("?", LocalizedStrings.current.Question_RemoveElement.ToString(), () =>
            {
                dynamicObjects.Remove(go);
                Destroy(go);
                // List.Remove deletes the first equal string. With two identical comments, the
                // first matching entry goes, which may not be this row's.
                commentsList.Remove(comment);
            });
        });
        dynamicObjects.Add(go);
        go.transform.SetSiblingIndex(addButton.transform.GetSiblingIndex());
    }

    void addPictureToUI(string item, List<AppPicture> projectPictures)
    {
        // pic is null when no project picture has this ID. The row is still created.
        var pic = projectPictures.FirstOrDefault((AppPicture p) => p.ID == item);

        addPictureToUI(item, pic);
    }

    /// <summary>
    /// Adds the picture to UI.
    /// </summary>
    /// <param name="pictureID">Picture ID (needs to be known to remove it from the report</param>
    /// <param name="pic">Picture.</param>
    void addPictureToUI(string pictureID, AppPicture pic)
    {
        var go = Instantiate(pictureRowPrefab, content);

        go.GetComponentInChildren<Image>().sprite = PagePhotos.getSprite(pic);
        
        go.GetComponentInChildren<Button>().onClick.AddListener(() =>
        {
            AppCanvas.current.ShowConfirmDialog("?", LocalizedStrings.current.Question_RemoveElement.ToString(), () =>
            {
                dynamicObjects.Remove(go);
                Destroy(go);
                // Removes by ID string, the first matching entry in the report's picture list.
                report.Pictures.Remove(pictureID);
            });
        });
        dynamicObjects.Add(go);
        go.transform.SetSiblingIndex(btn_new_Picture.transform.GetSiblingIndex());
    }

    void addActivityToUI(AppReportActivity activity, GameObject addButton)
    {
        var go = Instantiate(commentRowPrefab, content); //Comment works equally for activity
        // A null or empty TaskID shows the comment alone. Otherwise the task ID is shown in
        // brackets before the comment.
        if (activity.TaskID == null || activity.TaskID == "")
        {
            go.transform.Find("Cell").GetComponent<Text>().text = activity.Comment;
        }
        else
        {
            go.transform.Find("Cell").GetComponent<Text>().text = string.Format("[{0}] {1}",activity.TaskID, activity.Comment);
        }
        go.GetComponentInChildren<Button>().onClick.AddListener(() =>
        {
            AppCanvas.current.ShowConfirmDialog("?", LocalizedStrings.current.Question_RemoveElement.ToString(), () =>
            {
                dynamicObjects.Remove(go);
                Destroy(go);
                // Removed by reference, so only this activity object leaves the list.
                report.Activities.Remove(activity);
            });
        });
        dynamicObjects.Add(go);
        go.transform.SetSiblingIndex(addButton.transform.GetSiblingIndex());

    }



    public void Click_New_Worker()
    {
        // Prefilled from the same PlayerPrefs key that both the worker and equipment dialogs
        // write, so either dialog suggests the company last entered in either.
        dialog_Worker_Company.text = PlayerPrefs.GetString("report_lastCompany", "");
        dialog_Worker.Show(true);
        // The dialog object is reused. Without clearing, each opening would add another handler,
        // and one Apply click would add the item several times.
        dialog_Worker_Apply.onClick.RemoveAllListeners();
        dialog_Worker_Apply.onClick.AddListener(() =>
        {
            AppReportWorker newItem = new AppReportWorker();

            // Takes the integer before the first colon of the selected option text and casts it
            // back to the enum. This relies on the format built in addQualificationOption.
            newItem.Qualification = (Qualification)int.Parse(dialog_Worker_Qualification.options[dialog_Worker_Qualification.value].text.Split(new char[]{':'})[0]);
            newItem.Company = dialog_Worker_Company.text;
            // On invalid input an error popup appears and the dialog stays open with nothing
            // added. float.TryParse uses the current culture's decimal separator.
            if (!int.TryParse(dialog_Worker_Count.text, out int count) || !float.TryParse(dialog_Worker_Hours.text, out float hours))
            {
                AppCanvas.current.ShowInfoPopup("ERROR", "Count and hours must be numbers.");
                return;
            }
            newItem.Count = count;
            newItem.Hours = hours;

            addWorkerToUI(newItem);
            // The row and the report list are updated together, so the report already holds the
            // item before any save.
            report.Workers.Add(newItem);

            dialog_Worker.Hide();

            //remember the last company for next dialog convinience
            PlayerPrefs.SetString("report_lastCompany", newItem.Company);
            PlayerPrefs.Save();
        });

    }

    public void Click_New_Equipment()
    {
        // Shares the last-company key with the worker dialog.
        dialog_Equipment_Company.text = PlayerPrefs.GetString("report_lastCompany", "");
        dialog_Equipment.Show(true);
        // Listeners are cleared for the same reason as in the worker dialog.
        dialog_Equipment_Apply.onClick.RemoveAllListeners();
        dialog_Equipment_Apply.onClick.AddListener(() =>
        {
            AppReportEquipment newItem = new AppReportEquipment();

            newItem.Name = dialog_Equipment_Name.text;
            newItem.Company = dialog_Equipment_Company.text;
            if (!int.TryParse(dialog_Equipment_Count.text, out int count) || !float.TryParse(dialog_Equipment_Hours.text, out float hours))
            {
                AppCanvas.current.ShowInfoPopup("ERROR", "Count and hours must be numbers.");
                return;
            }
            newItem.Count = count;
            newItem.Hours = hours;

            addEquipmentToUI(newItem);
            report.Equipment.Add(newItem);

            dialog_Equipment.Hide();

            //remember the last company for next dialog convinience
            PlayerPrefs.SetString("report_lastCompany", newItem.Company);
            PlayerPrefs.Save();
        });

    }

    public void Click_SelectActivity()
    {
        BimApp.current.taskSelectDialog.ShowDialog(project, (AppTask task) =>
        {
            // A null task leaves the earlier selection and button label unchanged.
            if (task != null)
            {
                selectedTaskID = task.ID;
                dialog_Activity_TaskButton.text = string.Format("{0} [{1}]", task.Name, task.ID);
            }
        });
    }

    public void Click_New_WorkPerformed()
    {
        // Reset so a task picked in an earlier opening does not carry over.
        selectedTaskID = null;
        dialog_Activity_TaskButton.text = "...";
        dialog_Activity.Show(true);
        dialog_Activity_Apply.onClick.RemoveAllListeners();
        dialog_Activity_Apply.onClick.AddListener(() =>
        {
            AppReportActivity newItem = new AppReportActivity();
            newItem.Comment = dialog_Activity_Text.text;
            // Stays null when no task was chosen, so the row shows only the comment.
            newItem.TaskID = selectedTaskID;
            addActivityToUI(newItem, btn_new_workPerformed);
            report.Activities.Add(newItem);

            dialog_Activity.Hide();
        });
    }

    public void Click_New_Obstruction()
    {
        // Obstructions, special events and work changes share this one comment dialog. Replacing
        // the apply listener makes it write to the section whose add button was clicked last.
        dialog_Comment.Show(true);
        dialog_Comment_Apply.onClick.RemoveAllListeners();
        dialog_Comment_Apply.onClick.AddListener(() =>
        {
            string newItem = dialog_Comment_Text.text;

            addCommentToUI(newItem, btn_new_obstruction, report.Obstructions);
            report.Obstructions.Add(newItem);

            dialog_Comment.Hide();
        });
    }

    public void Click_New_SpecialEvent()
    {
        dialog_Comment.Show(true);
        dialog_Comment_Apply.onClick.RemoveAllListeners();
        dialog_Comment_Apply.onClick.AddListener(() =>
        {
            string newItem = dialog_Comment_Text.text;

            addCommentToUI(newItem, btn_new_specialEvent, report.SpecialEvents);
            report.SpecialEvents.Add(newItem);

            dialog_Comment.Hide();
        });
    }

    public void Click_New_WorkChange()
    {
        dialog_Comment.Show(true);
        dialog_Comment_Apply.onClick.RemoveAllListeners();
        dialog_Comment_Apply.onClick.AddListener(() =>
        {
            string newItem = dialog_Comment_Text.text;

            addCommentToUI(newItem, btn_new_workChange, report.WorkChanges);
            report.WorkChanges.Add(newItem);

            dialog_Comment.Hide();
        });
    }

    public void Click_New_Picture()
    {
        // Switches to the photos page. Its callback adds the picked picture's ID to the report and
        // then builds the row.
        AppCanvas.current.FadePages(this, BimApp.current.photosPage, false);

        BimApp.current.photosPage.LoadProject(project, (AppPicture pic) =>
        {
            report.Pictures.Add(pic.ID);
            addPictureToUI(pic.ID, pic);

        }, this);

    }

    public void Click_Cancel()
    {
        // Cancel does nothing while the photo dialog is open.
        if (BimApp.current.photoDialog.gameObject.activeSelf)
        {
            return;
        }

        // Leaves without copying the header and weather inputs. Rows added or removed before this
        // are already in the report's lists.
        AppCanvas.current.FadePages(this, BimApp.current.reportsPage, true);
    }

    public void Click_Save()
    {
        // Checked before the signature is requested. Both values must be whole numbers, so input
        // such as "3.5" is rejected.
        if (!int.TryParse(input_minTemp.text, out int minTemp) || !int.TryParse(input_maxTemp.text, out int maxTemp))
        {
            AppCanvas.current.ShowInfoPopup("ERROR", "Temperature must be a whole number.");
            return;
        }

        //sign report to make it valid
        BimApp.current.signatureDialog.ShowDialog((signature) =>
        {
            //save authorSignature and data from our UI
            report.AuthorSignature = signature;
            // The header and weather inputs are written to the report only once a signature is
            // supplied.
            report.SetRecipientsString(input_recipients.text);
            report.ProjectManager = input_projectManager.text;
            report.SiteManager = input_siteManager.text;
            report.WeatherFrost = toggle_frost.isOn;
            report.WeatherRain = toggle_rain.isOn;
            report.WeatherSnow = toggle_snow.isOn;
            report.WeatherSunny = toggle_sunny.isOn;
            report.WeatherWind = toggle_wind.isOn;
            report.WeatherTemperatureMin = minTemp;
            report.WeatherTemperatureMax = maxTemp;
            // Saving clears the status author and confirmation signature and sets the status to
            // Open, so a rejected or confirmed report becomes open again.
            report.StatusBy = null;
            report.Status = AppReportStatus.Open;
            report.StatusDate = System.DateTime.Now;
            report.ConfirmationSignature = null;

            // These defaults are stored here but not read in this class.
            PlayerPrefs.SetString("report_recipients", report.GetRecipientsString());
            PlayerPrefs.SetString("report_projectManager", report.ProjectManager);
            PlayerPrefs.SetString("report_siteManager", report.SiteManager);
            PlayerPrefs.Save();

            //send report to server
            NetworkScript.current.SendRequest<AppReport>(project.ID, "SaveReport", report, (AppReport result) =>
                {
                    // On success the page returns to the reports list and asks it to reload.
                    AppCanvas.current.FadePages(this, BimApp.current.reportsPage, true);
                    BimApp.current.reportsPage.OnProjectAddedContent();
                    BimApp.current.reportsPage.ReloadReports();
                }, (string error) =>
                {
                    BimApp.current.loader.SetActive(false);

                    // Only a connection error takes the offline path. Any other error is shown,
                    // and the page stays open with the report already updated in memory.
                    if (error == "CONNECTION_ERROR")
                    {
                        // Removing first keeps a report that is already cached from being listed
                        // twice when it is saved again offline.
                        AppData.GetOfflineCache(project.ID).Reports.Remove(report);
                        AppData.GetOfflineCache(project.ID).Reports.Add(report);

                        // The offline cache is persisted before returning to the reports page,
                        // which then reloads to include the cached report.
                        AppData.current.Save();

                        AppCanvas.current.FadePages(this, BimApp.current.reportsPage, true);
                        BimApp.current.reportsPage.ReloadReports();
                    }
                    else
                    {
                        AppCanvas.current.ShowInfoPopup("ERROR", error, null);
                    }

                }, false);
        });
    }


}
