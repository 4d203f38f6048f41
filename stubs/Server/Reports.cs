// Stand-in for the BIM web service: daily site reports, their signing, and the PDFs of reports and of a project's photos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

public partial class BimService
{
    private List<AppReport> loadReports(AppProject project) => load<List<AppReport>>(projectFile(project, "reports.xml"));

    private AppReport findReport(AppProject project, string id)
    {
        var report = loadReports(project).FirstOrDefault(r => r.ID == id);
        if (report == null)
            throw new ServiceException(404, "Not Found: unknown report");
        return report;
    }

    private object getReports(Call call)
    {
        var list = new AppReportInfoList();
        foreach (var r in loadReports(call.Project).OrderBy(r => r.Number))
            list.ReportInfos.Add(new AppReportInfo { ID = r.ID, CreatedBy = r.CreatedBy, CreatedDate = r.CreatedDate, Date = r.Date, Status = r.Status, Number = r.Number });
        return list;
    }

    private object getReport(Call call)
    {
        return findReport(call.Project, call.Read<AppReportInfo>().ID);
    }

    private object saveReport(Call call)
    {
        requireWrite(call.Project, call.User, s => s.ReportsPermission);
        var report = call.Read<AppReport>();
        if (string.IsNullOrEmpty(report.ID))
            report.ID = Guid.NewGuid().ToString();
        if (string.IsNullOrEmpty(report.CreatedBy))
            report.CreatedBy = call.User.EMail;
        var reports = loadReports(call.Project);
        int index = reports.FindIndex(r => r.ID == report.ID);
        if (index >= 0)
        {
            report.Number = reports[index].Number;
            reports[index] = report;
        }
        else
        {
            report.Number = reports.Count == 0 ? 1 : reports.Max(r => r.Number) + 1;
            reports.Add(report);
        }
        save(projectFile(call.Project, "reports.xml"), reports);
        foreach (string recipient in report.EMailRecipients.Where(r => !string.IsNullOrWhiteSpace(r)))
            print($"MAIL to {recipient}: daily report {report.Number} of {report.Date:yyyy-MM-dd}, project {call.Project.Name}");
        return report;
    }

    private object signReport(Call call)
    {
        return setReportStatus(call, AppReportStatus.Confirmed);
    }

    private object rejectReport(Call call)
    {
        return setReportStatus(call, AppReportStatus.Rejected);
    }

    /** Only the owner or a share with the role OwnerOrSupervision may confirm or reject a report. */
    private AppReport setReportStatus(Call call, AppReportStatus status)
    {
        if (!isOwner(call.Project, call.User) && shareOf(call.Project, call.User)?.UserRole != Role.OwnerOrSupervision)
            throw new ServiceException(403, "Forbidden: only the owner or supervision may sign or reject");
        var request = call.Read<AppReport>();
        var reports = loadReports(call.Project);
        var report = reports.FirstOrDefault(r => r.ID == request.ID);
        if (report == null)
            throw new ServiceException(404, "Not Found: unknown report");
        report.Status = status;
        report.StatusBy = string.IsNullOrEmpty(request.StatusBy) ? call.User.EMail : request.StatusBy;
        report.StatusDate = request.StatusDate == DateTime.MinValue ? DateTime.Now : request.StatusDate;
        report.StatusReason = request.StatusReason;
        report.ConfirmationSignature = status == AppReportStatus.Confirmed ? request.ConfirmationSignature : null;
        save(projectFile(call.Project, "reports.xml"), reports);
        return report;
    }

    private object downloadReport(Call call)
    {
        var r = findReport(call.Project, call.Header("X-DailyReport"));
        var p = call.Project;
        var pictures = loadAttachments(p).Pictures;
        var taskNames = new Dictionary<string, string>();
        string scheduleFile = Path.Combine(modelDir(p), "schedule.bin");
        if (File.Exists(scheduleFile))
        {
            using (var stream = File.OpenRead(scheduleFile))
                foreach (var task in ((AppSchedule)new XmlSerializer(typeof(AppSchedule)).Deserialize(stream)).Tasks)
                    taskNames[task.ID] = task.Name;
        }
        var pdf = new PdfText();
        pdf.Title($"Daily report No. {r.Number}");
        pdf.Field("Project", p.Name);
        pdf.Field("Address", p.ProjectAddress);
        pdf.Field("Client", p.ProjectOwner);
        pdf.Field("Date", r.Date.ToString("yyyy-MM-dd"));
        pdf.Field("Number", r.Number.ToString());
        pdf.Field("Created", $"{r.CreatedBy}, {r.CreatedDate:yyyy-MM-dd HH:mm}");
        pdf.Field("Project manager", r.ProjectManager);
        pdf.Field("Site manager", r.SiteManager);
        pdf.Field("Recipients", r.GetRecipientsString());
        pdf.Heading("Weather");
        var weather = new[] { r.WeatherSunny ? "sunny" : null, r.WeatherRain ? "rain" : null, r.WeatherFrost ? "frost" : null,
            r.WeatherWind ? "wind" : null, r.WeatherSnow ? "snow" : null, r.WeatherOther }.Where(w => !string.IsNullOrEmpty(w));
        pdf.Field("Conditions", string.Join(", ", weather));
        pdf.Field("Temperature", $"{r.WeatherTemperatureMin} to {r.WeatherTemperatureMax} °C");
        pdf.Heading("Workers");
        foreach (var w in r.Workers)
            pdf.Line($"{w.Count} x {w.Qualification}, {hours(w.Hours)} h, {w.Company}");
        pdf.Heading("Equipment");
        foreach (var e in r.Equipment)
            pdf.Line($"{e.Count} x {e.Name}, {hours(e.Hours)} h, {e.Company}");
        pdf.Heading("Activities");
        foreach (var a in r.Activities)
            pdf.Line($"{a.TaskID}{(a.TaskID != null && taskNames.TryGetValue(a.TaskID, out string name) ? " " + name : "")}: {a.Comment}");
        pdf.Heading("Obstructions");
        r.Obstructions.ForEach(pdf.Line);
        pdf.Heading("Special events");
        r.SpecialEvents.ForEach(pdf.Line);
        pdf.Heading("Work changes");
        r.WorkChanges.ForEach(pdf.Line);
        pdf.Heading("Pictures");
        foreach (string id in r.Pictures)
        {
            var picture = pictures.FirstOrDefault(x => x.ID == id);
            if (picture == null)
            {
                pdf.Line($"(picture {id} not found)");
                continue;
            }
            pdf.Image(readFile(attachmentFile(p, id)), 240);
            pdf.Line($"{picture.Filename}: {picture.Description}");
        }
        pdf.Heading("Status");
        pdf.Field("Status", r.Status.ToString());
        if (r.Status != AppReportStatus.Open)
        {
            pdf.Field("By", $"{r.StatusBy}, {r.StatusDate:yyyy-MM-dd HH:mm}");
            pdf.Field("Reason", r.StatusReason);
        }
        pdf.Heading("Signatures");
        pdf.Line($"Author: {r.CreatedBy}");
        pdf.Image(fromBase64(r.AuthorSignature), 80);
        pdf.Line($"Confirmation: {(r.Status == AppReportStatus.Confirmed ? r.StatusBy : "")}");
        pdf.Image(fromBase64(r.ConfirmationSignature), 80);
        return pdf.Build();
    }

    private static string hours(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static byte[] readFile(string file) => File.Exists(file) ? File.ReadAllBytes(file) : null;

    private static byte[] fromBase64(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return Convert.FromBase64String(text.Substring(text.IndexOf(',') + 1).Trim());
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private byte[] picturesPdf(AppProject project)
    {
        var pdf = new PdfText();
        pdf.Title($"Photos of project {project.Name}");
        foreach (var picture in loadAttachments(project).Pictures.OrderBy(x => x.CreatedDate))
        {
            pdf.Heading(picture.Filename);
            pdf.Image(readFile(attachmentFile(project, picture.ID)), 300);
            pdf.Field("Date", picture.CreatedDate.ToString("yyyy-MM-dd HH:mm"));
            pdf.Field("Author", picture.CreatedBy);
            pdf.Field("Description", picture.Description);
        }
        return pdf.Build();
    }
}
