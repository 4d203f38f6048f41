/*
 * Builds a read-only view of one site report by instantiating row prefabs under a content
 * container, then offers download, sign or reject actions for it. LoadReport must run first,
 * because it stores the project and report that the weather helper and every click handler read or
 * change. Each section is a title prefab followed by one row per entry, and a section with an
 * empty list is skipped. Sign and reject change status fields on the stored report object and send
 * it through NetworkScript; on success they reload the reports page and fade back to it. Download
 * fetches the PDF into a temp folder, then uses a native export on mobile or a save dialog
 * elsewhere.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PageViewreport : PageScript
{
    public RectTransform content;
    public Text dateLabel;
    /// <summary>
    /// Set by LoadReport and read by getWeatherString and the click handlers; they stay null until
    /// LoadReport has run.
    /// </summary>
    AppProject project;
    AppReport report;

    public GameObject btn_download, btn_sign, btn_reject;
    public InputField rejectionReason;

    [Header("prefabs")]
    public GameObject titlePrefab;
    /// <summary>
    /// Rows are filled by looking up children named Cell0 to Cell3, so row1 needs Cell0, row2 needs
    /// Cell0 and Cell1, and row4 needs Cell0 through Cell3; a missing child makes Find return null
    /// and the text assignment throw.
    /// </summary>
    public GameObject row1Prefab, row2Prefab, row4Prefab;
    public GameObject picPrefab;
    /// <summary>
    /// Must carry a SignaturesRowScript component, which LoadReport fetches with GetComponent and
    /// fills through SetData.
    /// </summary>
    public GameObject signaturesPrefab;

    /// <summary>
    /// Clears and rebuilds the whole content list on every call, so it can be called again for
    /// another report; attachments is only used to find already cached picture sprites.
    /// </summary>
    public void LoadReport(AppProject appProject, AppReport appReport, AppAttachmentList attachments)
    {
        project = appProject;
        report = appReport;

        //Delete Content
        foreach (Transform child in content)
            Destroy(child.gameObject);

        // Header text is '#', the report number, two spaces, then the date in the current
        // culture's short date format, e.g. number 12 gives "#12  " followed by the date.
        dateLabel.text = "#" + report.Number + "  " + report.Date.ToShortDateString();

        // A rejected report opens with an orange note reading "StatusBy, date:" and the rejection
        // reason on the next line, so the reason is seen before the content.
        if (report.Status == AppReportStatus.Rejected)
        {
            Text statusComment = Instantiate(row1Prefab, content).transform.Find("Cell0").GetComponent<Text>();
            statusComment.text = string.Format("{0}, {1}:\n{2}", report.StatusBy, report.StatusDate.ToShortDateString(), report.StatusReason);
            statusComment.color = new Color(1f, 0.566f, 0f);
        }

        //General Info
        {
            //Project
            GameObject rowProject = Instantiate(row2Prefab, content);
            // Each info row pairs a localized label with a colon added in Cell0 and the raw value
            // in Cell1.
            rowProject.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Project.ToString() + ":";
            rowProject.transform.Find("Cell1").GetComponent<Text>().text = project.Name;

            //Project Address
            GameObject rowAddress = Instantiate(row2Prefab, content);
            rowAddress.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Address.ToString() + ":";
            rowAddress.transform.Find("Cell1").GetComponent<Text>().text = project.ProjectAddress;

            //Owner
            GameObject rowOwner = Instantiate(row2Prefab, content);
            rowOwner.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Owner.ToString() + ":";
            rowOwner.transform.Find("Cell1").GetComponent<Text>().text = project.ProjectOwner;
        }

        //General
        {
            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_General.ToString();

            //Project Manager
            GameObject rowPM = Instantiate(row2Prefab, content);
            rowPM.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.current.Label_Report_ProjectManager.ToString() + ":";
            rowPM.transform.Find("Cell1").GetComponent<Text>().text = report.ProjectManager;

            //Site Manager
            GameObject rowSM = Instantiate(row2Prefab, content);
            rowSM.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.current.Label_Report_SiteManager.ToString() + ":";
            rowSM.transform.Find("Cell1").GetComponent<Text>().text = report.SiteManager;

            //Weather
            GameObject rowWeather = Instantiate(row2Prefab, content);
            rowWeather.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Weather.ToString() + ":";
            // Cell1 gets the active weather flags as one comma separated list built by
            // getWeatherString.
            rowWeather.transform.Find("Cell1").GetComponent<Text>().text = getWeatherString();

            //Temperatures
            GameObject rowTemperatures = Instantiate(row2Prefab, content);
            rowTemperatures.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.current.Weather_Temperature.ToString() + ":";
            // Shown as min/max with no unit, e.g. min 3 and max 12 give "3/12".
            rowTemperatures.transform.Find("Cell1").GetComponent<Text>().text = string.Format("{0}/{1}", report.WeatherTemperatureMin, report.WeatherTemperatureMax);
        }

        //Workers
        if (report.Workers.Count > 0)
        {
            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Worker.ToString();
            foreach (AppReportWorker worker in report.Workers)
            {
                GameObject rowWorker = Instantiate(row4Prefab, content);
                // Columns are qualification (translated through LocalizedStrings), company, count
                // and hours; hours use the "0.0" format, so 7.5 shows as "7.5h" and 8 as "8.0h".
                rowWorker.transform.Find("Cell0").GetComponent<Text>().text = LocalizedStrings.GetQualificationString(worker.Qualification);
                rowWorker.transform.Find("Cell1").GetComponent<Text>().text = worker.Company;
                rowWorker.transform.Find("Cell2").GetComponent<Text>().text = worker.Count.ToString();
                rowWorker.transform.Find("Cell3").GetComponent<Text>().text = worker.Hours.ToString("0.0") + "h";
            }
        }

        //Equipment
        if (report.Equipment.Count > 0)
        {
            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Equipment.ToString();
            foreach (AppReportEquipment equipment in report.Equipment)
            {
                GameObject rowEquip = Instantiate(row4Prefab, content);
                rowEquip.transform.Find("Cell0").GetComponent<Text>().text = equipment.Name;
                rowEquip.transform.Find("Cell1").GetComponent<Text>().text = equipment.Company;
                rowEquip.transform.Find("Cell2").GetComponent<Text>().text = equipment.Count.ToString();
                rowEquip.transform.Find("Cell3").GetComponent<Text>().text = equipment.Hours.ToString("0.0") + "h";
            }
        }

        //Activities
        if (report.Activities.Count > 0)
        {
            // The schedule is loaded once per call, and only when there are activities, so
            // activities can be matched to tasks by ID.
            AppSchedule schedule = AppData.LoadSchedule(project);

            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Activities.ToString();
            foreach (AppReportActivity activity in report.Activities)
            {
                AppTask task = null;
                // A blank TaskID skips the lookup, and an ID with no matching task leaves task
                // null; in both cases only the comment is shown, otherwise the row reads e.g. "T1
                // [Name]" with the comment on the next line.
                if (!string.IsNullOrWhiteSpace(activity.TaskID))
                    task = schedule.Tasks.FirstOrDefault(t => t.ID == activity.TaskID);
                GameObject rowActivity = Instantiate(row1Prefab, content);
                rowActivity.transform.Find("Cell0").GetComponent<Text>().text = task == null ? activity.Comment : string.Format("{0} [{1}]\n{2}", task.ID, task.Name, activity.Comment);
            }
        }

        //Obstructions
        if (report.Obstructions.Count > 0)
        {
            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Obstructions.ToString();
            foreach (string text in report.Obstructions)
                Instantiate(row1Prefab, content).GetComponentInChildren<Text>().text = text;
        }

        //SpecialEvents
        if (report.SpecialEvents.Count > 0)
        {
            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_SpecialEvents.ToString();
            foreach (string text in report.SpecialEvents)
                Instantiate(row1Prefab, content).GetComponentInChildren<Text>().text = text;
        }

        //Work Changes
        if (report.WorkChanges.Count > 0)
        {
            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_WorkChanges.ToString();
            foreach (string text in report.WorkChanges)
                Instantiate(row1Prefab, content).GetComponentInChildren<Text>().text = text;
        }

        //Pictures
        if (report.Pictures.Count > 0)
        {
            Instantiate(titlePrefab, content).GetComponent<Text>().text = LocalizedStrings.current.Label_Report_Pictures.ToString();
            foreach (string pictureID in report.Pictures)
            {
                // If no attachment has this ID, FirstOrDefault passes null to getSprite; a
                // non-null cached sprite is shown at once as a placeholder.
                Sprite cachedSprite = PagePhotos.getSprite(attachments.Pictures.FirstOrDefault(p => p.ID == pictureID));

                GameObject picRow = Instantiate(picPrefab, content);
                if (cachedSprite != null) picRow.GetComponentInChildren<Image>().sprite = cachedSprite;

                // The callback swaps in a sprite loaded from the downloaded file's bytes; picRow
                // is declared inside the loop, so each callback updates its own row.
                AppData.GetPictureContent(project.ID, pictureID, file =>
                {
                    picRow.GetComponentInChildren<Image>().sprite = PagePhotos.loadSprite(File.ReadAllBytes(file));
                });
            }
        }

        //Signatures
        {
            //Created By
            string createdBy = string.Format("{0}\n{1}\n{2}", LocalizedStrings.current.Label_Report_CreatedBy, report.CreatedBy, report.CreatedDate.ToShortDateString());
            // Stays null unless the report is confirmed, because only a confirmed report has a
            // second signer.
            string signedBy = null;

            //Signed By
            if (report.Status == AppReportStatus.Confirmed)
            {
                signedBy = string.Format("{0}\n{1}\n{2}", LocalizedStrings.current.Label_Report_ConfirmedBy, report.StatusBy, report.StatusDate.ToShortDateString());
            }

            SignaturesRowScript signatures = Instantiate(signaturesPrefab, content).GetComponent<SignaturesRowScript>();

            // Non-confirmed reports pass empty strings for the confirmation signature and its
            // caption, so only the author side is filled.
            if (report.Status == AppReportStatus.Confirmed)
                signatures.SetData(report.AuthorSignature, createdBy, report.ConfirmationSignature, signedBy);
            else
                signatures.SetData(report.AuthorSignature, createdBy, "", "");
        }

        //Buttons
        if (report.Status == AppReportStatus.Open && BimApp.current.reportsPage.projectPermissions.UserRole == Role.OwnerOrSupervision)
        {
            // Sign and reject are offered only for an open report when the reports page grants the
            // OwnerOrSupervision role; every other case shows only download.
            btn_download.SetActive(false);
            btn_sign.SetActive(true);
            btn_reject.SetActive(true);
        }
        else
        {
            btn_download.SetActive(true);
            btn_sign.SetActive(false);
            btn_reject.SetActive(false);
        }
    }

    /// <summary>
    /// Appends ", label" for each set flag, then trims leading commas and whitespace, e.g. sunny
    /// and wind give ", Sunny, Wind" and return "Sunny, Wind"; with no flags set it returns an
    /// empty string.
    /// </summary>
    string getWeatherString()
    {
        string w = "";
        if (report.WeatherSunny) w += ", " + LocalizedStrings.current.Weather_Sunny.ToString();
        if (report.WeatherRain) w += ", " + LocalizedStrings.current.Weather_Rain.ToString();
        if (report.WeatherFrost) w += ", " + LocalizedStrings.current.Weather_Frost.ToString();
        if (report.WeatherWind) w += ", " + LocalizedStrings.current.Weather_Wind.ToString();
        if (report.WeatherSnow) w += ", " + LocalizedStrings.current.Weather_Snow.ToString();
        return w.Trim(',').Trim();
    }

    /// <summary>
    /// Returns to the reports page without sending anything.
    /// </summary>
    public void Click_Cancel()
    {
        AppCanvas.current.FadePages(this, BimApp.current.reportsPage, true);
    }

    public void Click_Download()
    {
        // On Android and iOS the file picker permission is checked and requested if needed; if it
        // is still not granted the method returns without downloading.
        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            NativeFilePicker.Permission permission = NativeFilePicker.CheckPermission();
            if (permission != NativeFilePicker.Permission.Granted)
                if (NativeFilePicker.RequestPermission() != NativeFilePicker.Permission.Granted)
                    return;
        }

        // The name comes only from the report date in yyyy_MM_dd form, so reports with the same
        // date map to the same temp path, and a newer download overwrites an older one.
        string filename = report.Date.ToString("yyyy_MM_dd") + ".pdf";
        string tempFile = Path.Combine(Application.persistentDataPath, "temp", filename);


        string folder = Path.GetDirectoryName(tempFile);
        // Creates the temp folder under persistentDataPath when missing, so the network call has
        // somewhere to write.
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

        // The loader stays visible until either the success or the error callback hides it.
        BimApp.current.loader.SetActive(true);
        BimApp.current.network.DownloadReportPdf(project.ID, report.ID, tempFile, () =>
        {
            BimApp.current.loader.SetActive(false);

            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // Mobile hands the temp file to the native exporter; the completion popup shows
                // only when the export reports success.
                NativeFilePicker.ExportFile(tempFile, (success) =>
                {
                    if (success)
                        AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", filename);
                });
            }
            else
            {
                // Desktop asks for a target path, creates its folder if needed, copies the temp
                // file over any existing file, and offers to open it from the popup.
                BimApp.current.fileBrowser.SaveFileDialog(filename, (filepath) =>
                {
                    string filefolder = Path.GetDirectoryName(filepath);
                    if (!Directory.Exists(filefolder)) Directory.CreateDirectory(filefolder);

                    File.Copy(tempFile, filepath, true);
                    AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", filepath, () =>
                    {
                        tryOpenFile(filepath);
                    });
                });
            }
        }, error =>
        {
            BimApp.current.loader.SetActive(false);
            AppCanvas.current.ShowInfoPopup("ERROR", error);
        });
    }

    void tryOpenFile(string file)
    {
        try
        {
            if (Application.platform == RuntimePlatform.Android)
                Application.OpenURL("content://" + file);
            else
                Application.OpenURL("file:///" + file);
        }
        catch { }
    }

    /// <summary>
    /// Changes the stored report in place before sending: clears the confirmation signature, sets
    /// the current user's email and local time as status fields, marks it rejected and takes the
    /// reason from the input field.
    /// </summary>
    public void Click_Reject()
    {
        report.ConfirmationSignature = null;
        report.StatusBy = AppData.current.User.EMail;
        report.StatusDate = DateTime.Now;
        report.Status = AppReportStatus.Rejected;
        report.StatusReason = rejectionReason.text;

        // Sent as "RejectReport"; on success the reports list is reloaded before fading back, so
        // the new status appears there, and on error a popup shows the message.
        NetworkScript.current.SendRequest<AppReport>(project.ID, "RejectReport", report, result =>
        {
            BimApp.current.reportsPage.ReloadReports();
            AppCanvas.current.FadePages(this, BimApp.current.reportsPage, true);
        }, error =>
        {
            AppCanvas.current.ShowInfoPopup("ERROR", error);
        });
    }

    public void Click_Sign()
    {
        // Nothing changes until the signature dialog returns a signature; then the status fields
        // are set as in Click_Reject, but marked confirmed and keeping the signature.
        BimApp.current.signatureDialog.ShowDialog(signature =>
        {
            report.ConfirmationSignature = signature;
            report.StatusBy = AppData.current.User.EMail;
            report.StatusDate = DateTime.Now;
            report.Status = AppReportStatus.Confirmed;

            // Sent as "SignReport" with the same success and error handling as rejection.
            NetworkScript.current.SendRequest<AppReport>(project.ID, "SignReport", report, result =>
            {
                BimApp.current.reportsPage.ReloadReports();
                AppCanvas.current.FadePages(this, BimApp.current.reportsPage, true);
            }, error =>
            {
                AppCanvas.current.ShowInfoPopup("ERROR", error);
            });
        });
    }
}
