// Stand-in for the BIM web service's IFC converter: turns the plainest part of an IFC STEP file into model.bin, tree.bin, data.bin and schedule.bin.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

/**
 * Reads the entities of an IFC file (STEP text) and writes the files the app loads (big-endian binaries, see
 * PageProject.LoadTree and ModelScript.loadBinary). Geometry: a box per rectangle extrusion, placed by its local
 * placement chain and baked into the mesh as the app's (-X, Z, Y). Anything it cannot read throws.
 */
public class IfcConverter
{
    private record Ref(int Id);
    private record EnumValue(string Value);
    private record Number(string Raw, double Value);
    private record Typed(string Type, List<object> Args);
    private record Entity(int Id, string Type, List<object> Args);

    private static readonly string[] typeNames = ("Project Site Building BuildingStorey Space Wall WallStandardCase Slab Roof Beam Column Door "
        + "Window Stair StairFlight Railing Covering Plate Member Footing Pile Ramp RampFlight CurtainWall BuildingElementProxy FurnishingElement "
        + "Furniture FlowTerminal FlowSegment FlowFitting Chimney ShadingDevice ElementAssembly BuildingElementPart DistributionElement "
        + "OpeningElement TransportElement VirtualElement GeographicElement CivilElement SanitaryTerminal LightFixture").Split(' ');

    private string text;
    private int pos;
    private Dictionary<int, Entity> entities = new Dictionary<int, Entity>();
    private Dictionary<int, List<int>> children = new Dictionary<int, List<int>>();
    private List<int> products = new List<int>();
    private Dictionary<int, double[]> placements = new Dictionary<int, double[]>();

    /**
     * Converts the IFC file to the app's files in outDir; returns the meter factor.
     */
    public static float Convert(string ifcFile, string outDir)
    {
        var converter = new IfcConverter { text = File.ReadAllText(ifcFile, Encoding.UTF8) };
        converter.parse();
        return converter.write(outDir);
    }

    // STEP text (ISO 10303-21): #N=TYPE(args); with strings, .ENUMS., $, *, #refs, numbers, TYPED(values) and lists.

    private void parse()
    {
        if (!text.TrimStart().StartsWith("ISO-10303-21;"))
            throw new InvalidDataException("not a STEP file");
        int header = text.IndexOf("ENDSEC;", StringComparison.Ordinal);
        pos = header < 0 ? -1 : text.IndexOf("DATA;", header, StringComparison.Ordinal);
        if (pos < 0)
            throw new InvalidDataException("no DATA section");
        pos += 5;
        while (!at("ENDSEC"))
        {
            expect('#');
            int id = int.Parse(readWhile(char.IsDigit), CultureInfo.InvariantCulture);
            expect('=');
            string type = readWhile(c => char.IsLetterOrDigit(c) || c == '_').ToUpperInvariant();
            var args = parseList();
            expect(';');
            entities[id] = new Entity(id, type, args);
        }
    }

    private void skipSpace()
    {
        while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || matches("/*")))
        {
            if (text[pos] == '/')
            {
                int end = text.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                pos = end < 0 ? text.Length : end + 2;
            }
            else
                pos++;
        }
    }

    private bool matches(string s) => pos < text.Length && string.CompareOrdinal(text, pos, s, 0, s.Length) == 0;

    private bool at(string s)
    {
        skipSpace();
        if (pos >= text.Length)
            throw new InvalidDataException("unexpected end");
        return matches(s);
    }

    private string readWhile(Func<char, bool> accept)
    {
        skipSpace();
        int start = pos;
        while (pos < text.Length && accept(text[pos]))
            pos++;
        return text.Substring(start, pos - start);
    }

    private void expect(char c)
    {
        if (!at(c.ToString()))
            throw new InvalidDataException($"'{c}' expected at {pos}");
        pos++;
    }

    private List<object> parseList()
    {
        var list = new List<object>();
        expect('(');
        if (at(")"))
        {
            pos++;
            return list;
        }
        while (true)
        {
            list.Add(parseValue());
            if (!at(","))
                break;
            pos++;
        }
        expect(')');
        return list;
    }

    private object parseValue()
    {
        skipSpace();
        char c = pos < text.Length ? text[pos] : ';';
        if (c == '$' || c == '*')
        {
            pos++;
            return null;
        }
        if (c == '(')
            return parseList();
        if (c == '\'')
            return parseString();
        pos++;
        if (c == '#')
            return new Ref(int.Parse(readWhile(char.IsDigit), CultureInfo.InvariantCulture));
        if (c == '.' || c == '"')
        {
            string value = readWhile(ch => ch != c);
            pos++;
            return c == '.' ? new EnumValue(value) : value;
        }
        pos--;
        if (char.IsDigit(c) || c == '-' || c == '+')
        {
            string raw = readWhile(ch => char.IsDigit(ch) || "+-.eE".IndexOf(ch) >= 0);
            return new Number(raw, double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture));
        }
        if (char.IsLetter(c))
            return new Typed(readWhile(ch => char.IsLetterOrDigit(ch) || ch == '_').ToUpperInvariant(), parseList());
        throw new InvalidDataException($"unexpected '{c}' at {pos}");
    }

    /** A string in '', with '' for ' and the escapes \X2\hhhh...\X0\, \X\hh and \S\c. */
    private string parseString()
    {
        var sb = new StringBuilder();
        for (pos++; ; )
        {
            if (pos >= text.Length)
                throw new InvalidDataException("unterminated string");
            if (matches("''"))
            {
                sb.Append('\'');
                pos += 2;
            }
            else if (text[pos] == '\'')
            {
                pos++;
                return sb.ToString();
            }
            else if (matches("\\X2\\"))
            {
                int end = text.IndexOf("\\X0\\", pos, StringComparison.Ordinal);
                for (int i = pos + 4; i + 4 <= end; i += 4)
                    sb.Append((char)System.Convert.ToInt32(text.Substring(i, 4), 16));
                pos = end + 4;
            }
            else if (matches("\\X\\"))
            {
                sb.Append((char)System.Convert.ToInt32(text.Substring(pos + 3, 2), 16));
                pos += 5;
            }
            else if (matches("\\S\\"))
            {
                sb.Append((char)(text[pos + 3] + 128));
                pos += 4;
            }
            else
                sb.Append(text[pos++]);
        }
    }

    private Entity get(object value) => value is Ref r && entities.TryGetValue(r.Id, out Entity e) ? e : null;

    private static object arg(Entity e, int i) => e != null && i < e.Args.Count ? e.Args[i] : null;

    private static List<object> listArg(Entity e, int i) => arg(e, i) as List<object> ?? new List<object>();

    private static double num(object value) => value is Number n ? n.Value : value is Typed t && t.Args.Count > 0 ? num(t.Args[0]) : 0;

    private static string typeName(string upper)
    {
        string known = typeNames.FirstOrDefault(n => "IFC" + n.ToUpperInvariant() == upper);
        return known != null ? "Ifc" + known : upper.Length > 4 ? "Ifc" + upper.Substring(3, 1) + upper.Substring(4).ToLowerInvariant() : upper;
    }

    private static string clean(string value) => (value ?? "").Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');

    private float write(string outDir)
    {
        var project = entities.Values.Where(e => e.Type == "IFCPROJECT").OrderBy(e => e.Id).FirstOrDefault();
        if (project == null)
            throw new InvalidDataException("no IfcProject");
        foreach (var e in entities.Values.OrderBy(e => e.Id))
        {
            if (e.Type == "IFCRELAGGREGATES")
                link(arg(e, 4), listArg(e, 5));
            else if (e.Type == "IFCRELCONTAINEDINSPATIALSTRUCTURE")
                link(arg(e, 5), listArg(e, 4));
        }
        Directory.CreateDirectory(outDir);
        var tree = new MemoryStream();
        putInt(tree, 1);
        writeNode(tree, project, new HashSet<int>());
        File.WriteAllBytes(Path.Combine(outDir, "tree.bin"), tree.ToArray());
        writeData(Path.Combine(outDir, "data.bin"));
        float meterFactor = getMeterFactor();
        writeModel(Path.Combine(outDir, "model.bin"), meterFactor);
        writeSchedule(Path.Combine(outDir, "schedule.bin"));
        return meterFactor;
    }

    private void link(object parent, List<object> related)
    {
        if (!(parent is Ref r))
            return;
        if (!children.ContainsKey(r.Id))
            children[r.Id] = new List<int>();
        children[r.Id].AddRange(related.OfType<Ref>().Select(c => c.Id));
    }

    /** A tree node: name, product id, child count, children; the products are the nodes, in this order. */
    private void writeNode(Stream tree, Entity e, HashSet<int> visited)
    {
        visited.Add(e.Id);
        products.Add(e.Id);
        putString(tree, arg(e, 2) as string ?? typeName(e.Type));
        putInt(tree, e.Id);
        var kids = (children.TryGetValue(e.Id, out List<int> list) ? list : new List<int>())
            .Where(id => !visited.Contains(id) && entities.ContainsKey(id) && arg(entities[id], 0) is string).Distinct().ToList();
        kids.ForEach(id => visited.Add(id));
        putInt(tree, kids.Count);
        foreach (int id in kids)
            writeNode(tree, entities[id], visited);
    }

    /** Per product: id, length, lines "Global ID;;", "Name;;", "Type;;", then each property set's name and "NAME;;VALUE" lines. */
    private void writeData(string file)
    {
        var sets = new Dictionary<int, List<Entity>>();
        foreach (var rel in entities.Values.Where(e => e.Type == "IFCRELDEFINESBYPROPERTIES").OrderBy(e => e.Id))
        {
            var set = get(arg(rel, 5));
            foreach (var r in listArg(rel, 4).OfType<Ref>().Where(r => set?.Type == "IFCPROPERTYSET"))
            {
                if (!sets.ContainsKey(r.Id))
                    sets[r.Id] = new List<Entity>();
                sets[r.Id].Add(set);
            }
        }
        var data = new MemoryStream();
        foreach (int id in products)
        {
            var e = entities[id];
            var sb = new StringBuilder($"Global ID;;{clean(arg(e, 0) as string)}\nName;;{clean(arg(e, 2) as string)}\nType;;{typeName(e.Type)}\n");
            foreach (var set in sets.TryGetValue(id, out List<Entity> s) ? s : new List<Entity>())
            {
                sb.Append(clean(arg(set, 2) as string ?? "Properties")).Append('\n');
                foreach (var prop in listArg(set, 4).Select(get).Where(p => p?.Type == "IFCPROPERTYSINGLEVALUE"))
                    sb.Append($"{clean(arg(prop, 0) as string)};;{clean(valueText(arg(prop, 2)))}\n");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            putInt(data, id);
            putInt(data, bytes.Length);
            data.Write(bytes);
        }
        File.WriteAllBytes(file, data.ToArray());
    }

    private static string valueText(object value)
    {
        if (value is Typed t)
            return t.Args.Count > 0 ? valueText(t.Args[0]) : "";
        if (value is List<object> list)
            return string.Join(", ", list.Select(valueText));
        return value is Number n ? n.Raw : value is EnumValue en ? en.Value : value as string ?? "";
    }

    private float getMeterFactor()
    {
        var unit = entities.Values.Where(e => e.Type == "IFCSIUNIT" && (arg(e, 1) as EnumValue)?.Value == "LENGTHUNIT").OrderBy(e => e.Id).FirstOrDefault();
        switch ((arg(unit, 2) as EnumValue)?.Value)
        {
            case "MILLI": return 0.001f;
            case "CENTI": return 0.01f;
            case "DECI": return 0.1f;
            case "KILO": return 1000f;
            default: return 1f;
        }
    }

    /** Meter factor, position, meshes (one per product), materials (one per IFC type), instances with identity matrices. */
    private void writeModel(string file, float meterFactor)
    {
        var meshes = new List<List<double[]>>();
        var types = new List<string>();
        var model = new MemoryStream();
        foreach (float f in new[] { meterFactor, 0, 0, 0 })
            putFloat(model, f);
        var instances = new MemoryStream();
        foreach (int id in products)
        {
            var e = entities[id];
            var quads = new List<double[]>();
            double[] placement = getPlacement(get(arg(e, 5)), 0);
            foreach (var rep in listArg(get(arg(e, 6)), 2).Select(get).Where(r => r != null))
                foreach (var item in listArg(rep, 3).Select(get).Where(i => i?.Type == "IFCEXTRUDEDAREASOLID"))
                    addBox(item, placement, quads);
            if (quads.Count == 0)
                continue;
            string type = typeName(e.Type);
            if (!types.Contains(type))
                types.Add(type);
            foreach (int value in new[] { meshes.Count, id, types.IndexOf(type) })
                putInt(instances, value);
            for (int i = 0; i < 16; i++)
                putFloat(instances, i % 5 == 0 ? 1 : 0);
            meshes.Add(quads);
        }
        putInt(model, meshes.Count);
        for (int m = 0; m < meshes.Count; m++)
        {
            var vertices = meshes[m];
            putInt(model, m);
            for (int part = 0; part < 2; part++)
            {
                putInt(model, vertices.Count / 2);
                for (int i = part; i < vertices.Count; i += 2)
                    foreach (double v in vertices[i])
                        putFloat(model, (float)v);
            }
            putInt(model, vertices.Count / 8 * 6);
            for (int q = 0; q < vertices.Count / 2; q += 4)
                foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
                    putInt(model, q + i);
        }
        putInt(model, types.Count);
        for (int i = 0; i < types.Count; i++)
        {
            putInt(model, i);
            foreach (float c in colorOf(types[i]))
                putFloat(model, c);
        }
        putInt(model, meshes.Count);
        instances.WriteTo(model);
        File.WriteAllBytes(file, model.ToArray());
    }

    private static float[] colorOf(string type)
    {
        if (type.StartsWith("IfcWall"))
            return new[] { 0.75f, 0.75f, 0.75f, 1f };
        switch (type)
        {
            case "IfcSlab": case "IfcCovering": return new[] { 0.9f, 0.9f, 0.85f, 1f };
            case "IfcWindow": return new[] { 0.6f, 0.8f, 1f, 0.4f };
            case "IfcDoor": return new[] { 0.6f, 0.4f, 0.2f, 1f };
            case "IfcRoof": return new[] { 0.7f, 0.3f, 0.2f, 1f };
            case "IfcBeam": case "IfcColumn": case "IfcMember": return new[] { 0.6f, 0.6f, 0.65f, 1f };
            default: return new[] { 0.8f, 0.8f, 0.8f, 1f };
        }
    }

    // Matrices: 4x4 row-major arrays, element (r, c) at r * 4 + c; IFC coordinates.

    private static double[] identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    private static double[] multiply(double[] a, double[] b)
    {
        var m = new double[16];
        for (int i = 0; i < 64; i++)
            m[i / 16 * 4 + i % 4] += a[i / 16 * 4 + i / 4 % 4] * b[i / 4 % 4 * 4 + i % 4];
        return m;
    }

    private static double[] transform(double[] m, double x, double y, double z, double w)
    {
        return Enumerable.Range(0, 3).Select(r => m[r * 4] * x + m[r * 4 + 1] * y + m[r * 4 + 2] * z + m[r * 4 + 3] * w).ToArray();
    }

    private static double dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    private static double[] normalize(double[] v)
    {
        double length = Math.Sqrt(dot(v, v));
        return length < 1e-12 ? v : v.Select(c => c / length).ToArray();
    }

    private static double[] cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

    private static double[] sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

    /** The coordinates of an IfcCartesianPoint or the ratios of an IfcDirection, padded to 3; null when absent. */
    private double[] coordinates(object value)
    {
        var e = get(value);
        if (e == null)
            return null;
        var list = listArg(e, 0);
        return Enumerable.Range(0, 3).Select(i => i < list.Count ? num(list[i]) : 0).ToArray();
    }

    /** IfcAxis2Placement3D (Location, Axis, RefDirection) or IfcAxis2Placement2D (Location, RefDirection). */
    private double[] axisPlacement(Entity p)
    {
        if (p == null)
            return identity();
        bool is2D = p.Type == "IFCAXIS2PLACEMENT2D";
        double[] location = coordinates(arg(p, 0)) ?? new double[3];
        double[] z = (is2D ? null : coordinates(arg(p, 1))) ?? new double[] { 0, 0, 1 };
        z = normalize(z);
        double[] x = coordinates(arg(p, is2D ? 1 : 2)) ?? (Math.Abs(z[0]) > 0.9 ? new double[] { 0, 1, 0 } : new double[] { 1, 0, 0 });
        double d = dot(x, z);
        x = normalize(new[] { x[0] - d * z[0], x[1] - d * z[1], x[2] - d * z[2] });
        double[] y = cross(z, x);
        return new[] { x[0], y[0], z[0], location[0], x[1], y[1], z[1], location[1], x[2], y[2], z[2], location[2], 0, 0, 0, 1 };
    }

    /** IfcLocalPlacement (PlacementRelTo, RelativePlacement), resolved to the world. */
    private double[] getPlacement(Entity p, int depth)
    {
        if (p == null || p.Type != "IFCLOCALPLACEMENT" || depth > 100)
            return identity();
        if (!placements.TryGetValue(p.Id, out double[] m))
            placements[p.Id] = m = multiply(getPlacement(get(arg(p, 0)), depth + 1), axisPlacement(get(arg(p, 1))));
        return m;
    }

    /**
     * IfcExtrudedAreaSolid (SweptArea, Position, ExtrudedDirection, Depth) of an IfcRectangleProfileDef
     * (ProfileType, ProfileName, Position, XDim, YDim): six quads, each vertex followed by its face normal, as (-X, Z, Y).
     */
    private void addBox(Entity solid, double[] placement, List<double[]> quads)
    {
        var profile = get(arg(solid, 0));
        if (profile?.Type != "IFCRECTANGLEPROFILEDEF")
            return;
        double[] solidPos = multiply(placement, axisPlacement(get(arg(solid, 1))));
        double[] m = multiply(solidPos, axisPlacement(get(arg(profile, 2))));
        double[] dir = normalize(coordinates(arg(solid, 2)) ?? new double[] { 0, 0, 1 });
        double depth = num(arg(solid, 3));
        double[] extrusion = transform(solidPos, dir[0] * depth, dir[1] * depth, dir[2] * depth, 0);
        double hx = num(arg(profile, 3)) / 2, hy = num(arg(profile, 4)) / 2;
        var corners = new List<double[]>();
        foreach (var c in new[] { new[] { -hx, -hy }, new[] { hx, -hy }, new[] { hx, hy }, new[] { -hx, hy } })
            corners.Add(transform(m, c[0], c[1], 0, 1));
        for (int i = 0; i < 4; i++)
            corners.Add(new[] { corners[i][0] + extrusion[0], corners[i][1] + extrusion[1], corners[i][2] + extrusion[2] });
        double[] center = Enumerable.Range(0, 3).Select(k => corners.Average(c => c[k])).ToArray();
        int[][] faces = { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
        foreach (var face in faces)
        {
            var q = face.Select(i => corners[i]).ToList();
            double[] n = normalize(cross(sub(q[1], q[0]), sub(q[2], q[0])));
            double[] faceCenter = Enumerable.Range(0, 3).Select(k => q.Average(c => c[k])).ToArray();
            if (dot(n, sub(faceCenter, center)) < 0)
            {
                q.Reverse();
                n = n.Select(c => -c).ToArray();
            }
            foreach (var c in q)
            {
                quads.Add(new[] { -c[0], c[2], c[1] });
                quads.Add(new[] { -n[0], n[2], n[1] });
            }
        }
    }

    /** The XML of AppSchedule: IfcTask (Identification at 5, TaskTime at 11) with IfcTaskTime ScheduleStart/Finish, products by IfcRelAssignsToProcess. */
    private void writeSchedule(string file)
    {
        var schedule = new AppSchedule();
        var productSet = new HashSet<int>(products);
        foreach (var task in entities.Values.Where(e => e.Type == "IFCTASK").OrderBy(e => e.Id))
        {
            var time = get(arg(task, 11));
            if (!(arg(time, 5) is string start) || !(arg(time, 6) is string finish))
                continue;
            string id = arg(task, 5) as string ?? arg(task, 2) as string ?? "#" + task.Id;
            var appTask = new AppTask { ID = id, Name = arg(task, 2) as string ?? id };
            appTask.Start = DateTime.Parse(start, CultureInfo.InvariantCulture);
            appTask.End = DateTime.Parse(finish, CultureInfo.InvariantCulture);
            foreach (var rel in entities.Values.Where(e => e.Type == "IFCRELASSIGNSTOPROCESS" && (arg(e, 6) as Ref)?.Id == task.Id).OrderBy(e => e.Id))
                appTask.Products.AddRange(listArg(rel, 4).OfType<Ref>().Select(r => r.Id).Where(productSet.Contains));
            schedule.Tasks.Add(appTask);
        }
        if (schedule.Tasks.Count == 0)
            return;
        using (var stream = new FileStream(file, FileMode.Create))
            new XmlSerializer(typeof(AppSchedule)).Serialize(stream, schedule);
    }

    private static void putInt(Stream stream, int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void putFloat(Stream stream, float value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteSingleBigEndian(bytes, value);
        stream.Write(bytes);
    }

    private static void putString(Stream stream, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
        putInt(stream, bytes.Length);
        stream.Write(bytes);
    }
}
