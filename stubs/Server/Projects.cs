// Stand-in for the BIM web service: projects, licences, sharing, notices and the project's IFC model and its conversion.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ionic.Zip;

public partial class BimService
{
    private static readonly string[] modelFiles = { "model.bin", "tree.bin", "data.bin", "schedule.bin" };
    private Dictionary<string, int> conversionNumbers = new Dictionary<string, int>();
    private List<Thread> conversions = new List<Thread>();

    private object listProjects(Call call)
    {
        joinTokens(call.User, call.Read<AppUser>());
        saveUser(call.User);
        var list = new AppProjectList();
        foreach (string dir in Directory.GetDirectories(Path.Combine(dataDir, "projects")))
        {
            var project = loadProject(Path.GetFileName(dir));
            if (project != null && (isOwner(project, call.User) || shareOf(project, call.User) != null))
                list.Projects.Add(project);
        }
        list.Projects = list.Projects.OrderBy(p => p.Name).ThenBy(p => p.ID).ToList();
        return list;
    }

    private object createProject(Call call)
    {
        var request = call.Read<AppProject>();
        var project = new AppProject
        {
            ID = Guid.NewGuid().ToString(),
            Name = request.Name ?? "",
            Type = request.Type,
            Status = AppProjectStatus.NoFileUploaded,
            OwnerEMail = call.User.EMail.ToLowerInvariant(),
            LicenseExpirationDate = DateTime.Today.AddYears(1),
            LastUpdate = DateTime.Now,
            ProjectAddress = request.ProjectAddress,
            ProjectOwner = request.ProjectOwner
        };
        saveProject(project);
        return project;
    }

    private object extendProjectLicense(Call call)
    {
        var request = call.Read<AppProject>();
        var project = memberProject(request.ID, call.User);
        requireWrite(project, call.User, s => s.SettingsPermission);
        project.Type = request.Type;
        var from = project.LicenseExpirationDate < DateTime.Today ? DateTime.Today : project.LicenseExpirationDate;
        project.LicenseExpirationDate = from.AddYears(1);
        saveProject(project);
        return project;
    }

    private object shareProject(Call call)
    {
        var share = call.Read<AppProjectShare>();
        var project = memberProject(share.ProjectID, call.User);
        requireWrite(project, call.User, s => s.SettingsPermission);
        if (string.IsNullOrWhiteSpace(share.EMail) || sameMail(share.EMail, project.OwnerEMail))
            throw new ServiceException(400, "Bad Request: no e-mail or the owner's e-mail");
        share.EMail = share.EMail.Trim();
        project.Shares.RemoveAll(s => sameMail(s.EMail, share.EMail));
        project.Shares.Add(share);
        saveProject(project);
        print($"MAIL to {share.EMail}: project {project.Name} was shared with you by {call.User.EMail}");
        return share;
    }

    private object sendFeedback(Call call)
    {
        var feedback = call.Read<AppDocumentContent>();
        string text = feedback.Content == null ? "" : Encoding.UTF8.GetString(feedback.Content);
        print($"FEEDBACK from {feedback.ID}: {text.Replace("\r", "").Replace("\n", " / ")}");
        return feedback;
    }

    private object notifyNewProjectContent(Call call)
    {
        notifyMembers(call.Project, call.User, $"new content in project {call.Project.Name}");
        return call.Project;
    }

    /** Prints a push notice for every member of the project but the sender. */
    private void notifyMembers(AppProject project, AppUser sender, string text)
    {
        var members = new List<string> { project.OwnerEMail };
        members.AddRange(project.Shares.Select(s => s.EMail));
        foreach (string email in members.Where(m => !sameMail(m, sender.EMail)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var tokens = findUser(email)?.MobileTokens ?? new List<string>();
            print($"PUSH to {email} [{string.Join(",", tokens)}]: {text}");
        }
    }

    private string modelDir(AppProject project) => projectFile(project, "model");

    private object uploadIfc(Call call)
    {
        requireWrite(call.Project, call.User, s => s.ModelPermission);
        string format = (call.Header("X-Format") ?? "").ToLowerInvariant();
        if (format != "ifc" && format != "sfbim")
            throw new ServiceException(400, "Bad Request: X-Format must be ifc or sfbim");
        string dir = modelDir(call.Project);
        Directory.CreateDirectory(dir);
        foreach (string old in Directory.GetFiles(dir, "source.*"))
            File.Delete(old);
        File.WriteAllBytes(Path.Combine(dir, "source." + format), call.Body);
        call.Project.Status = AppProjectStatus.ConversionInProgress;
        saveProject(call.Project);
        startConversion(call.Project.ID);
        return call.Project;
    }

    private string sourceFile(AppProject project)
    {
        string dir = modelDir(project);
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "source.*").FirstOrDefault() : null;
    }

    private object downloadIfc(Call call)
    {
        string file = sourceFile(call.Project);
        if (file == null)
            throw new ServiceException(404, "Not Found: no model uploaded");
        return File.ReadAllBytes(file);
    }

    private object downloadZip(Call call)
    {
        if (call.Project.Status != AppProjectStatus.Ready)
            throw new ServiceException(404, "Not Found: the model is not ready");
        using (var zip = new ZipFile())
        {
            foreach (string name in modelFiles)
            {
                string file = Path.Combine(modelDir(call.Project), name);
                if (File.Exists(file))
                    zip.AddEntry(name, File.ReadAllBytes(file));
            }
            var stream = new MemoryStream();
            zip.Save(stream);
            return stream.ToArray();
        }
    }

    /** The meter factor of the project's converted model (first float of model.bin), 1 without a model. */
    private double meterFactor(AppProject project)
    {
        string file = Path.Combine(modelDir(project), "model.bin");
        if (project.Status != AppProjectStatus.Ready || !File.Exists(file))
            return 1;
        using (var stream = File.OpenRead(file))
        {
            var bytes = new byte[4];
            stream.ReadExactly(bytes, 0, 4);
            float factor = System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(bytes);
            return double.Parse(factor.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }

    private void startConversion(string projectID)
    {
        conversionNumbers.TryGetValue(projectID, out int number);
        conversionNumbers[projectID] = ++number;
        var thread = new Thread(() => convert(projectID, number)) { IsBackground = true, Name = "IFC conversion" };
        lock (conversions)
        {
            conversions.RemoveAll(t => !t.IsAlive);
            conversions.Add(thread);
        }
        thread.Start();
    }

    private void resumeConversions()
    {
        lock (sync)
        {
            foreach (string dir in Directory.GetDirectories(Path.Combine(dataDir, "projects")))
            {
                var project = loadProject(Path.GetFileName(dir));
                if (project != null && project.Status == AppProjectStatus.ConversionInProgress)
                    startConversion(project.ID);
            }
        }
    }

    private void waitForConversions()
    {
        Thread[] threads;
        lock (conversions)
            threads = conversions.ToArray();
        foreach (var thread in threads)
            thread.Join(10000);
    }

    /** Converts after about two seconds; only the latest upload of a project sets its status. */
    private void convert(string projectID, int number)
    {
        if (stopping.WaitOne(2000))
            return;
        string work = Path.Combine(projectDir(projectID), "converting" + number);
        string source;
        lock (sync)
        {
            if (conversionNumbers[projectID] != number)
                return;
            var project = loadProject(projectID);
            source = project == null ? null : sourceFile(project);
            if (source == null)
                return;
            Directory.CreateDirectory(work);
            File.Copy(source, Path.Combine(work, Path.GetFileName(source)), true);
            source = Path.Combine(work, Path.GetFileName(source));
        }
        bool converted = false;
        try
        {
            if (!source.EndsWith(".ifc"))
                throw new InvalidDataException("only IFC STEP files can be converted");
            IfcConverter.Convert(source, work);
            converted = true;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"conversion of project {projectID} failed: {e.Message}");
        }
        lock (sync)
        {
            var project = loadProject(projectID);
            if (project != null && conversionNumbers[projectID] == number)
            {
                string dir = modelDir(project);
                foreach (string name in modelFiles)
                {
                    File.Delete(Path.Combine(dir, name));
                    if (converted && File.Exists(Path.Combine(work, name)))
                        File.Move(Path.Combine(work, name), Path.Combine(dir, name));
                }
                project.Status = converted ? AppProjectStatus.Ready : AppProjectStatus.ConversionError;
                if (converted)
                    project.LastUpdate = DateTime.Now;
                saveProject(project);
            }
            Directory.Delete(work, true);
        }
    }
}
