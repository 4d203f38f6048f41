// Stand-in for the BIM web service: the BCF issues of a project, kept as the app's BCF class and exchanged as BCF 2.1 .bcfzip files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Ionic.Zip;

public partial class BimService
{
    private static readonly string[][] defaultValues =
    {
        new[] { "Error", "Warning", "Info", "Request" },
        new[] { "Open", "In Progress", "Closed" },
        new[] { "High", "Normal", "Low" },
        new[] { "Design", "Construction" },
        new[] { "Architecture", "Structure", "MEP" }
    };

    private static List<BcfValue>[] valueLists(BCF bcf) => new[] { bcf.Types, bcf.Status, bcf.Priorities, bcf.Stages, bcf.Labels };

    private static readonly BcfValueType[] valueTypes = { BcfValueType.Type, BcfValueType.Status, BcfValueType.Priority, BcfValueType.Stage, BcfValueType.Label };

    /** The project's BCF; value lists never set get the defaults. */
    private BCF loadBcf(AppProject project)
    {
        var bcf = load<BCF>(projectFile(project, "bcf.xml"));
        var lists = valueLists(bcf);
        for (int i = 0; i < lists.Length; i++)
            if (lists[i].Count == 0)
                lists[i].AddRange(defaultValues[i].Select(v => new BcfValue { ID = $"{valueTypes[i]}-{v}", Type = valueTypes[i], Value = v }));
        return bcf;
    }

    /** Merges topics, comments and viewpoints by ID; value lists sent replace the stored ones. */
    private void mergeBcf(AppProject project, BCF update, bool addMissingValues)
    {
        var bcf = loadBcf(project);
        replaceByID(bcf.Topics, update.Topics, e => e.ID);
        replaceByID(bcf.Comments, update.Comments, e => e.ID);
        replaceByID(bcf.Viewpoints, update.Viewpoints, e => e.ID);
        var lists = valueLists(bcf);
        var updates = valueLists(update);
        for (int i = 0; i < lists.Length; i++)
        {
            if (updates[i].Count > 0)
            {
                lists[i].Clear();
                lists[i].AddRange(updates[i].Select(v => new BcfValue { ID = v.ID, Type = valueTypes[i], Value = v.Value }));
            }
        }
        if (addMissingValues)
        {
            foreach (var topic in update.Topics)
            {
                var values = new[] { new[] { topic.TopicType }, new[] { topic.TopicStatus }, new[] { topic.Priority }, new[] { topic.Stage }, topic.GetLabels().ToArray() };
                for (int i = 0; i < lists.Length; i++)
                    foreach (string value in values[i].Where(v => !string.IsNullOrEmpty(v) && !lists[i].Any(l => l.Value == v)))
                        lists[i].Add(new BcfValue { Type = valueTypes[i], Value = value });
            }
        }
        save(projectFile(project, "bcf.xml"), bcf);
    }

    private object getBcf(Call call)
    {
        return loadBcf(call.Project);
    }

    private object saveBcf(Call call)
    {
        requireWrite(call.Project, call.User, s => s.BcfPermission);
        mergeBcf(call.Project, call.Read<BCF>(), false);
        return call.Project;
    }

    private object uploadBcf(Call call)
    {
        requireWrite(call.Project, call.User, s => s.BcfPermission);
        BCF imported;
        try
        {
            imported = readBcfZip(call.Body, meterFactor(call.Project));
        }
        catch (Exception e) when (e is ZipException || e is XmlException || e is IOException || e is FormatException || e is ArgumentException)
        {
            throw new ServiceException(400, "Bad Request: not a readable .bcfzip");
        }
        mergeBcf(call.Project, imported, true);
        return call.Project;
    }

    private object downloadBcf(Call call)
    {
        return writeBcfZip(loadBcf(call.Project), call.Project, meterFactor(call.Project));
    }

    // The .bcfzip: bcf.version, project.bcfp and a folder per topic with markup.bcf, viewpoints (.bcfv) and snapshots.
    // Viewpoint coordinates: the app keeps them in the model's space (IFC point (X,Y,Z) in IFC units as (-X,Z,Y));
    // the file has BCF world coordinates in metres.

    private static string xmlDate(DateTime date) => XmlConvert.ToString(date, XmlDateTimeSerializationMode.RoundtripKind);

    private static string xmlNumber(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static byte[] xmlBytes(XElement root)
    {
        var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            new XDocument(root).Save(writer);
        return stream.ToArray();
    }

    private static XElement optional(string name, string value) => value == null ? null : new XElement(name, value);

    /** A point or vector of the viewpoint (properties NAME_X, _Y, _Z in the model's space) as BCF world coordinates. */
    private static XElement point(string name, BcfViewpoint v, string property, double factor)
    {
        double get(char axis) => (double)typeof(BcfViewpoint).GetProperty(property + "_" + axis).GetValue(v) * factor;
        return new XElement(name, new XElement("X", xmlNumber(-get('X'))), new XElement("Y", xmlNumber(get('Z'))), new XElement("Z", xmlNumber(get('Y'))));
    }

    private static byte[] writeBcfZip(BCF bcf, AppProject project, double factor)
    {
        using (var zip = new ZipFile())
        {
            zip.AddEntry("bcf.version", xmlBytes(new XElement("Version", new XAttribute("VersionId", "2.1"), new XElement("DetailedVersion", "2.1"))));
            zip.AddEntry("project.bcfp", xmlBytes(new XElement("ProjectExtension",
                new XElement("Project", new XAttribute("ProjectId", project.ID), new XElement("Name", project.Name)), new XElement("ExtensionSchema"))));
            foreach (var topic in bcf.Topics)
            {
                string guid = string.IsNullOrEmpty(topic.Guid) ? topic.ID : topic.Guid;
                var markup = new XElement("Markup", new XElement("Topic",
                    new XAttribute("Guid", guid), new XAttribute("TopicType", topic.TopicType ?? ""), new XAttribute("TopicStatus", topic.TopicStatus ?? ""),
                    optional("Title", topic.Title), optional("Priority", topic.Priority),
                    topic.GetLabels().Select(l => new XElement("Labels", l)),
                    new XElement("CreationDate", xmlDate(topic.CreationDate)), optional("CreationAuthor", topic.CreationAuthor),
                    new XElement("ModifiedDate", xmlDate(topic.ModifiedDate)), optional("ModifiedAuthor", topic.ModifiedAuthor),
                    new XElement("DueDate", xmlDate(topic.DueDate)), optional("AssignedTo", topic.AssignedTo),
                    optional("Stage", topic.Stage), optional("Description", topic.Description)));
                foreach (var comment in bcf.Comments.Where(c => c.TopidID == topic.ID))
                {
                    markup.Add(new XElement("Comment", new XAttribute("Guid", string.IsNullOrEmpty(comment.Guid) ? comment.ID : comment.Guid),
                        new XElement("Date", xmlDate(comment.Date)), optional("Author", comment.Author), optional("Comment", comment.Comment)));
                }
                foreach (var viewpoint in bcf.Viewpoints.Where(v => v.TopidID == topic.ID))
                {
                    string vguid = string.IsNullOrEmpty(viewpoint.Guid) ? viewpoint.ID : viewpoint.Guid;
                    var entry = new XElement("Viewpoints", new XAttribute("Guid", vguid), new XElement("Viewpoint", vguid + ".bcfv"));
                    if (viewpoint.Snapshot != null && viewpoint.Snapshot.Length > 0)
                    {
                        string snapshot = vguid + (viewpoint.Snapshot[0] == 0xFF ? ".jpg" : ".png");
                        entry.Add(new XElement("Snapshot", snapshot));
                        zip.AddEntry(guid + "/" + snapshot, viewpoint.Snapshot);
                    }
                    markup.Add(entry);
                    zip.AddEntry(guid + "/" + vguid + ".bcfv", xmlBytes(writeViewpoint(viewpoint, vguid, factor)));
                }
                zip.AddEntry(guid + "/markup.bcf", xmlBytes(markup));
            }
            var stream = new MemoryStream();
            zip.Save(stream);
            return stream.ToArray();
        }
    }

    private static XElement writeViewpoint(BcfViewpoint v, string guid, double factor)
    {
        var camera = new XElement(v.Perspective ? "PerspectiveCamera" : "OrthogonalCamera",
            point("CameraViewPoint", v, "CameraViewPoint", factor), point("CameraDirection", v, "CameraDirection", factor),
            point("CameraUpVector", v, "CameraUpVector", factor),
            v.Perspective ? new XElement("FieldOfView", xmlNumber(v.Perspective_FieldOfView)) : new XElement("ViewToWorldScale", xmlNumber(v.Orthogonal_ViewToWorldScale)),
            new XElement("AspectRatio", xmlNumber(v.AspectRatio)));
        var root = new XElement("VisualizationInfo", new XAttribute("Guid", guid),
            new XElement("Components", new XElement("Visibility", new XAttribute("DefaultVisibility", v.DefaultVisibility ? "true" : "false"),
                new XElement("Exceptions", v.GetVisibilityExceptions().Select(g => new XElement("Component", new XAttribute("IfcGuid", g)))))),
            camera);
        if (v.ClippingPlane)
        {
            root.Add(new XElement("ClippingPlanes", new XElement("ClippingPlane",
                point("Location", v, "ClippingPlaneLocation", factor), point("Direction", v, "ClippingPlaneDirection", factor))));
        }
        return root;
    }

    private static string text(XElement parent, string name) => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

    private static XElement child(XElement parent, string name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    private static DateTime date(XElement parent, string name, DateTime fallback)
    {
        string value = text(parent, name);
        return value == null ? fallback : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind);
    }

    /** value / factor, preferring the float or 15-digit value that the export (value * factor) came from. */
    private static double unscale(double value, double factor)
    {
        double result = value / factor;
        double g15 = double.Parse(result.ToString("G15", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        foreach (double candidate in new[] { (float)result, g15, result, Math.BitDecrement(result), Math.BitIncrement(result) })
            if (candidate * factor == value)
                return candidate;
        return result;
    }

    /** Sets the viewpoint's properties NAME_X, _Y, _Z from a BCF point or vector. */
    private static void readPoint(XElement element, BcfViewpoint v, string property, double factor)
    {
        if (element == null)
            return;
        double get(string axis) => unscale(double.Parse(text(element, axis) ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture), factor);
        var values = new[] { -get("X"), get("Z"), get("Y") };
        for (int i = 0; i < 3; i++)
            typeof(BcfViewpoint).GetProperty(property + "_" + "XYZ"[i]).SetValue(v, values[i]);
    }

    private static BCF readBcfZip(byte[] data, double factor)
    {
        var bcf = new BCF();
        using (var zip = ZipFile.Read(new MemoryStream(data)))
        {
            var files = zip.Entries.Where(e => !e.IsDirectory).ToDictionary(e => e.FileName.Replace('\\', '/'), e => e);
            byte[] read(string name)
            {
                if (!files.TryGetValue(name, out ZipEntry entry))
                    return null;
                var stream = new MemoryStream();
                entry.Extract(stream);
                return stream.ToArray();
            }
            foreach (string markupName in files.Keys.Where(n => n.EndsWith("/markup.bcf")).ToList())
            {
                string folder = markupName.Substring(0, markupName.Length - "markup.bcf".Length);
                var markup = XDocument.Load(new MemoryStream(read(markupName))).Root;
                var t = child(markup, "Topic");
                string guid = t.Attribute("Guid")?.Value ?? folder.TrimEnd('/');
                var topic = new BcfTopic
                {
                    ID = guid, Guid = guid, ServerAssignedId = guid,
                    TopicType = t.Attribute("TopicType")?.Value ?? "", TopicStatus = t.Attribute("TopicStatus")?.Value ?? "",
                    Title = text(t, "Title"), Priority = text(t, "Priority"),
                    CreationDate = date(t, "CreationDate", DateTime.Now), CreationAuthor = text(t, "CreationAuthor"),
                    ModifiedDate = date(t, "ModifiedDate", date(t, "CreationDate", DateTime.Now)), ModifiedAuthor = text(t, "ModifiedAuthor"),
                    DueDate = date(t, "DueDate", DateTime.Now), AssignedTo = text(t, "AssignedTo"),
                    Stage = text(t, "Stage"), Description = text(t, "Description")
                };
                topic.SetLabels(t.Elements().Where(e => e.Name.LocalName == "Labels").Select(e => e.Value).ToList());
                bcf.Topics.Add(topic);
                foreach (var c in markup.Elements().Where(e => e.Name.LocalName == "Comment"))
                {
                    string cguid = c.Attribute("Guid")?.Value ?? Guid.NewGuid().ToString();
                    bcf.Comments.Add(new BcfComment
                    {
                        ID = cguid, Guid = cguid, TopidID = topic.ID, Date = date(c, "Date", DateTime.Now), Author = text(c, "Author"), Comment = text(c, "Comment")
                    });
                }
                var viewpoints = markup.Elements().Where(e => e.Name.LocalName == "Viewpoints")
                    .Select(e => Tuple.Create(e.Attribute("Guid")?.Value, text(e, "Viewpoint"), text(e, "Snapshot"))).ToList();
                if (viewpoints.Count == 0 && files.ContainsKey(folder + "viewpoint.bcfv"))
                    viewpoints.Add(Tuple.Create((string)null, "viewpoint.bcfv", files.ContainsKey(folder + "snapshot.png") ? "snapshot.png" : null));
                foreach (var entry in viewpoints)
                {
                    var file = entry.Item2 == null ? null : read(folder + entry.Item2);
                    var root = file == null ? null : XDocument.Load(new MemoryStream(file)).Root;
                    string vguid = entry.Item1 ?? root?.Attribute("Guid")?.Value ?? Guid.NewGuid().ToString();
                    var viewpoint = readViewpoint(root, factor);
                    viewpoint.ID = vguid;
                    viewpoint.Guid = vguid;
                    viewpoint.TopidID = topic.ID;
                    viewpoint.Snapshot = entry.Item3 == null ? null : read(folder + entry.Item3);
                    bcf.Viewpoints.Add(viewpoint);
                }
            }
        }
        return bcf;
    }

    private static BcfViewpoint readViewpoint(XElement root, double factor)
    {
        var v = new BcfViewpoint();
        if (root == null)
            return v;
        var visibility = child(child(root, "Components"), "Visibility");
        if (visibility != null)
        {
            v.DefaultVisibility = visibility.Attribute("DefaultVisibility")?.Value != "false";
            var exceptions = child(visibility, "Exceptions");
            if (exceptions != null)
                v.SetVisibilityExceptions(exceptions.Elements().Select(e => e.Attribute("IfcGuid")?.Value).Where(g => !string.IsNullOrEmpty(g)).ToList());
        }
        var camera = child(root, "PerspectiveCamera") ?? child(root, "OrthogonalCamera");
        if (camera != null)
        {
            v.Perspective = camera.Name.LocalName == "PerspectiveCamera";
            foreach (string property in new[] { "CameraViewPoint", "CameraDirection", "CameraUpVector" })
                readPoint(child(camera, property), v, property, factor);
            double number(string name) => double.Parse(text(camera, name) ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture);
            v.Perspective_FieldOfView = number("FieldOfView");
            v.Orthogonal_ViewToWorldScale = number("ViewToWorldScale");
            v.AspectRatio = number("AspectRatio");
        }
        var plane = child(child(root, "ClippingPlanes"), "ClippingPlane");
        if (plane != null)
        {
            v.ClippingPlane = true;
            readPoint(child(plane, "Location"), v, "ClippingPlaneLocation", factor);
            readPoint(child(plane, "Direction"), v, "ClippingPlaneDirection", factor);
        }
        return v;
    }
}
