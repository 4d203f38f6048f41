/*
 * Runs a project's reports page: it fetches the project's report summaries, highlights their dates
 * on a calendar and fills a list of rows filtered by date, status and the user's role. LoadProject
 * must run first, because it sets project and projectPermissions, which every later path reads.
 * ReloadReports asks the network for the reports and, on any error, rebuilds the list from the
 * offline cache; both branches then refresh the calendar and call loadList. Row buttons open the
 * viewer, open the editor or download a PDF, and editing falls back to cached data when the
 * connection fails. A hasNewContent flag raised by OnProjectAddedContent makes closing the page
 * send a notification request.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PageReports : PageScript
{
    private AppReportInfoList reportList = new AppReportInfoList();
    /// <summary>
    /// Date last picked on the calendar; it starts as today with no time part and becomes the Date
    /// of any new report.
    /// </summary>
    private DateTime currentDate = DateTime.Now.Date;
    public AppProject project;
    public AppProjectShare projectPermissions;
	/// <summary>
	/// Cleared on open and after a successful notification; a connection error leaves it set, so a
	/// later close sends again.
	/// </summary>
	private bool hasNewContent = false;

    //UI
    public CalendarScript calendar;
    public RectTransform list;
	public GameObject rowPrefab;
    public Text listLabel;
    public GameObject newReportButton;

    public void OnProjectOpened()
    {
        hasNewContent = false;
    }

    public void OnProjectClosed()
    {
        if (hasNewContent)
        {
            BimApp.current.network.SendRequest<AppProject>(project.ID, "NotifyNewProjectContent",project, (result) =>
            {
                hasNewContent = false;
            }, (error) =>
            {
                // Connection errors are silent here; other errors are shown to the user.
                if (error != "CONNECTION_ERROR")
                {
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
                }
            });
        }
    }

    public void OnProjectAddedContent()
    {
        hasNewContent = true;
    }

    void Start()
    {
        // Clears every listener on DateSelected, including any set up elsewhere, so that only
        // OnDateClick handles a date selection.
        calendar.DateSelected.RemoveAllListeners();
        calendar.DateSelected.AddListener(OnDateClick);
    }

    void Update()
    {

    }

    public void LoadProject(AppProject appProject)
    {
        this.project = appProject;
        // Permissions are set before the reload because loadList, run from the request callbacks,
        // checks the user's role.
        projectPermissions = AppData.GetProjectPermissions(appProject);

        ReloadReports();

		// Runs right after the request is sent, before its reply arrives.
		OnProjectOpened();
	}

	public void ReloadReports()
	{
		NetworkScript.current.SendRequest<AppReportInfoList>(project.ID, "GetReports", project, (result) =>
		{
			reportList = result;

			var dates = new List<DateTime>();
            foreach (var info in reportList.ReportInfos) dates.Add(info.Date);

            calendar.highlightDates = dates;
            calendar.ReloadCalendar();
            loadList();
		}, (error) =>
		{
			// Any error, not only a connection error, falls back to the offline cache, and only
			// the summary fields of each cached report are copied.
			reportList = new AppReportInfoList();
            var cache = AppData.GetOfflineCache(project.ID);
            foreach (var rep in cache.Reports)
            {
                reportList.ReportInfos.Add(new AppReportInfo()
                {
                    ID = rep.ID,
                    CreatedBy = rep.CreatedBy,
                    Date = rep.Date,
                    Status = rep.Status,
                    CreatedDate = rep.CreatedDate,
                    Number = rep.Number,
                });
            }

            // Same refresh as the success branch, so the calendar highlights the cached dates.
            var dates = new List<DateTime>();
            foreach (var info in reportList.ReportInfos) dates.Add(info.Date);

            calendar.highlightDates = dates;
            calendar.ReloadCalendar();
            loadList();
        });
    }

    /// <summary>
    /// Rebuilds the rows from scratch each time; with no arguments it lists every visible report,
    /// and with only a status it lists the reports of that status across all dates.
    /// </summary>
    void loadList(DateTime? date = null, AppReportStatus? status = null)
    {
        foreach (Transform child in list)
            Destroy(child.gameObject);

        // The date filter compares whole DateTime values, so a report with a time part does not
        // match a calendar day. OrderBy followed by Reverse puts the newest date first.
        foreach (var info in reportList.ReportInfos.Where(k => date == null || k.Date == date.Value).OrderBy(k => k.Date).Reverse())
        {
            // Users whose role is not OwnerOrSupervision see only the reports they created,
            // matched by email.
            if (projectPermissions.UserRole != Role.OwnerOrSupervision && info.CreatedBy != AppData.current.User.EMail) continue;
            if (status != null && info.Status != status.Value) continue;

            var row = Instantiate(rowPrefab, list);
            // Number 0 is shown as NEW; for example, Number 5 shows as "#5 - " followed by the
            // long date.
            if (info.Number == 0)
            {
                row.transform.Find("Text").GetComponent<Text>().text = string.Format("NEW - {0}", info.Date.ToLongDateString());
            }
            else
            { 
                row.transform.Find("Text").GetComponent<Text>().text = string.Format("#{0} - {1}", info.Number, info.Date.ToLongDateString());
            }
            row.transform.Find("Description").GetComponent<Text>().text = string.Format("{0}, {1}", info.CreatedDate.ToShortDateString(), info.CreatedBy);
            row.transform.Find("Signed").gameObject.SetActive(info.Status == AppReportStatus.Confirmed);
            row.transform.Find("Rejected").gameObject.SetActive(info.Status == AppReportStatus.Rejected);
            // Only the creator gets an edit button, while view and download are wired for every
            // listed row; each lambda captures that row's own info.
            if (info.CreatedBy == AppData.current.User.EMail)
            {
                row.transform.Find("ButtonEdit").GetComponent<Button>().onClick.AddListener(() => editReport(info));
            }
            else
            {
                row.transform.Find("ButtonEdit").gameObject.SetActive(false);
            }
            row.transform.Find("ButtonView").GetComponent<Button>().onClick.AddListener(() => viewReport(info));
            row.transform.Find("ButtonDownload").GetComponent<Button>().onClick.AddListener(() => downloadReport(info));
            row.transform.Find("Signed").gameObject.SetActive(info.Status == AppReportStatus.Confirmed);
        }

        // A status filter sets the label first; otherwise it shows the selected date or the "all"
        // label.
        if (status != null)
        {
            listLabel.text = LocalizedStrings.GetReportStatusString(status.Value);
        }
        else
        {
            listLabel.text = date != null ? date.Value.ToLongDateString() : LocalizedStrings.current.Label_ReportStatus_All.ToString();
        }

        // The new-report button appears only when a single date is selected, the date
        // OnClick_NewReport uses through currentDate.
        newReportButton.SetActive(date != null);
    }

    public void OnDateClick(DateTime date)
    {
        currentDate = date;
        loadList(date);
    }

    public void BackClick()
    {
        AppCanvas.current.FadePages(this, BimApp.current.projectsPage);
        // The page fade starts before the notification request is sent.
        OnProjectClosed();
    }

    public void OnClick_ListAll()
    {
        loadList();
    }

    public void OnClick_ListOpen()
    {
        loadList(null, AppReportStatus.Open);
    }

    public void OnClick_ListRejected()
    {
        loadList(null, AppReportStatus.Rejected);
    }

    public void OnClick_NewReport()
    {
        // Needs Write permission on reports. The new report gets a fresh GUID and recipient and
        // manager defaults read from PlayerPrefs, and it is not sent anywhere here, only handed to
        // the editor.
        if (projectPermissions.ReportsPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        var report = new AppReport();
        report.Date = currentDate.Date;
        report.CreatedDate = DateTime.Now;
        report.CreatedBy = AppData.current.User.EMail;
        report.ID = Guid.NewGuid().ToString();
        report.SetRecipientsString(PlayerPrefs.GetString("report_recipients"));
        report.ProjectManager = PlayerPrefs.GetString("report_projectManager");
        report.SiteManager = PlayerPrefs.GetString("report_siteManager");
        showReportEditor(report);
    }

	private void viewReport(AppReportInfo info)
    {
		// Unlike editReport, every error just shows a popup, with no offline fallback.
		NetworkScript.current.SendRequest<AppReport>(project.ID, "GetReport", info, (result) =>
		{
			showReportViewer(result);
		}, (error) =>
		{
			AppCanvas.current.ShowInfoPopup("ERROR", error);
		});
    }

    private void editReport(AppReportInfo info)
    {
        if (projectPermissions.ReportsPermission != Permission.Write)
        {
            AppCanvas.current.ShowInfoPopup("NOT AUTHORIZED", LocalizedStrings.current.Permission_Denied.ToString());
            return;
        }

        NetworkScript.current.SendRequest<AppReport>(project.ID, "GetReport", info, (result) =>
        {
            showReportEditor(result);
        }, (error) => 
        {
            // Only a connection error tries the offline cache, and a report missing from the cache
            // still shows the error.
            if (error == "CONNECTION_ERROR")
            {
                var cache = AppData.GetOfflineCache(project.ID);
                var cachedReport = cache.Reports.FirstOrDefault(r => r.ID == info.ID);
                if (cachedReport == null)
                {
                    AppCanvas.current.ShowInfoPopup("ERROR", error);
                    return;
                }
                showReportEditor(cachedReport);
            }
            else
            {
                AppCanvas.current.ShowInfoPopup("ERROR", error);
            }
        });
    }

    private void downloadReport(AppReportInfo info)
    {
        // On Android and iOS, a refused file permission ends the download with no message.
        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            if (NativeFilePicker.CheckPermission() != NativeFilePicker.Permission.Granted)
            {
                if (NativeFilePicker.RequestPermission() != NativeFilePicker.Permission.Granted)
                {
                    return;
                }
            }
        }

        // The file name comes from the report date alone, so two reports of the same day share one
        // name.
        string filename = info.Date.ToString("yyyy_MM_dd") + ".pdf";
        string tempFile = Path.Combine(Application.persistentDataPath, "temp", filename);
        string tempDirPath = Path.GetDirectoryName(tempFile);
        if (!Directory.Exists(tempDirPath)) Directory.CreateDirectory(tempDirPath);

        // The loader shows during the download and is hidden in both the success and the error
        // callback.
        BimApp.current.loader.SetActive(true);
        BimApp.current.network.DownloadReportPdf(project.ID, info.ID,  tempFile, () =>
        {
            BimApp.current.loader.SetActive(false);

            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // Mobile builds hand the temp file to the native export dialog, and the popup
                // appears only when the export succeeds.
                NativeFilePicker.ExportFile(tempFile, (success) => 
                {
                    if (success)
                        AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", filename);
                });
            }
            else
            {
                BimApp.current.fileBrowser.SaveFileDialog(filename, (string filepath) =>
                { 
                    string dirPath = Path.GetDirectoryName(filepath);
                    if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);

                    // Overwrites any file already at the chosen path.
                    File.Copy(tempFile, filepath, true);

                    // Closing the popup tries to open the saved file.
                    AppCanvas.current.ShowInfoPopup("DOWNLOAD COMPLETED", filepath, () =>
                    {
                        tryOpenFile(filepath);
                    });
                });
		    }
        }, (error) =>
        {
            BimApp.current.loader.SetActive(false);
            AppCanvas.current.ShowInfoPopup("ERROR", error);
        });
    }

    private void tryOpenFile(string file)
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
        catch { }
    }

    private void showReportEditor(AppReport report)
    {
        AppCanvas.current.FadePages(this, BimApp.current.reportPage);
        // The fade starts before the report is loaded into the editor page.
        BimApp.current.reportPage.LoadReport(project, report);
    }

    private void showReportViewer(AppReport report)
    {
		// Attachments are reloaded first, and the viewer page opens only in the callback, so it
		// receives them with the report.
		AppData.ReloadAttachments(project.ID, attachments =>
		{
			AppCanvas.current.FadePages(this, BimApp.current.viewReportPage);
			BimApp.current.viewReportPage.LoadReport(project, report, attachments);
		});
    }
}
