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
 * Reads the entities of an IFC file (STEP text) and writes the binary files the app loads. Geometry: one box per
 * rectangle extrusion, placed by its local placement chain. Anything it cannot read throws.
 */
public class IfcConverter
{
    private class Ref
    {
        public int Id;
    }

    private class EnumValue
    {
        public string Value;
    }

    private class Number
    {
        public string Raw;
        public double Value;
    }

    private class Typed
    {
        public string Type;
        public List<object> Args;
    }

    private class Entity
    {
        public int Id;
        public string Type;
        public List<object> Args;
    }

    private static readonly string[] typeNames = ("IfcProject IfcSite IfcBuilding IfcBuildingStorey IfcSpace IfcWall IfcWallStandardCase IfcSlab "
        + "IfcRoof IfcBeam IfcColumn IfcDoor IfcWindow IfcStair IfcStairFlight IfcRailing IfcCovering IfcPlate IfcMember IfcFooting IfcPile "
        + "IfcRamp IfcRampFlight IfcCurtainWall IfcBuildingElementProxy IfcFurnishingElement IfcFurniture IfcFlowTerminal IfcFlowSegment "
        + "IfcFlowFitting IfcChimney IfcShadingDevice IfcElementAssembly IfcBuildingElementPart IfcDistributionElement IfcOpeningElement "
        + "IfcTransportElement IfcVirtualElement IfcGeographicElement IfcCivilElement IfcSanitaryTerminal IfcLightFixture").Split(' ');

    private Dictionary<int, Entity> entities = new Dictionary<int, Entity>();
    private Dictionary<int, List<int>> children = new Dictionary<int, List<int>>();
    private List<int> products = new List<int>();
    private Dictionary<int, double[]> placements = new Dictionary<int, double[]>();

    /**
     * Converts the IFC file to the app's files in outDir; returns the meter factor.
     */
    public static float Convert(string ifcFile, string outDir)
    {
        var converter = new IfcConverter();
        converter.parse(File.ReadAllText(ifcFile, Encoding.UTF8));
        return converter.write(outDir);
    }

    private void parse(string text)
    {
        if (!text.TrimStart().StartsWith("ISO-10303-21;"))
            throw new InvalidDataException("not a STEP file");
        int header = text.IndexOf("ENDSEC;", StringComparison.Ordinal);
        int data = header < 0 ? -1 : text.IndexOf("DATA;", header, StringComparison.Ordinal);
        if (data < 0)
            throw new InvalidDataException("no DATA section");
        int pos = data + 5;
        while (true)
        {
            skipSpace(text, ref pos);
            if (pos >= text.Length || string.CompareOrdinal(text, pos, "ENDSEC", 0, 6) == 0)
                break;
            if (text[pos] != '#')
                throw new InvalidDataException("entity expected at " + pos);
            pos++;
            int id = int.Parse(readWhile(text, ref pos, char.IsDigit), CultureInfo.InvariantCulture);
            skipSpace(text, ref pos);
            expect(text, ref pos, '=');
            skipSpace(text, ref pos);
            string type = readWhile(text, ref pos, c => char.IsLetterOrDigit(c) || c == '_').ToUpperInvariant();
            skipSpace(text, ref pos);
            var args = parseList(text, ref pos);
            skipSpace(text, ref pos);
            expect(text, ref pos, ';');
            entities[id] = new Entity { Id = id, Type = type, Args = args };
        }
    }

    private static void skipSpace(string text, ref int pos)
    {
        while (pos < text.Length)
        {
            if (char.IsWhiteSpace(text[pos]))
                pos++;
            else if (text[pos] == '/' && pos + 1 < text.Length && text[pos + 1] == '*')
            {
                int end = text.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                pos = end < 0 ? text.Length : end + 2;
            }
            else
                break;
        }
    }

    private static string readWhile(string text, ref int pos, Func<char, bool> accept)
    {
        int start = pos;
        while (pos < text.Length && accept(text[pos]))
            pos++;
        return text.Substring(start, pos - start);
    }

    private static void expect(string text, ref int pos, char c)
    {
        if (pos >= text.Length || text[pos] != c)
            throw new InvalidDataException("'" + c + "' expected at " + pos);
        pos++;
    }

    private static List<object> parseList(string text, ref int pos)
    {
        var list = new List<object>();
        expect(text, ref pos, '(');
        skipSpace(text, ref pos);
        if (pos < text.Length && text[pos] == ')')
        {
            pos++;
            return list;
        }
        while (true)
        {
            skipSpace(text, ref pos);
            list.Add(parseValue(text, ref pos));
            skipSpace(text, ref pos);
            if (pos < text.Length && text[pos] == ',')
            {
                pos++;
                continue;
            }
            expect(text, ref pos, ')');
            return list;
        }
    }

    private static object parseValue(string text, ref int pos)
    {
        if (pos >= text.Length)
            throw new InvalidDataException("unexpected end");
        char c = text[pos];
        if (c == '$' || c == '*')
        {
            pos++;
            return null;
        }
        if (c == '(')
            return parseList(text, ref pos);
        if (c == '#')
        {
            pos++;
            return new Ref { Id = int.Parse(readWhile(text, ref pos, char.IsDigit), CultureInfo.InvariantCulture) };
        }
        if (c == '.')
        {
            pos++;
            string value = readWhile(text, ref pos, ch => ch != '.');
            expect(text, ref pos, '.');
            return new EnumValue { Value = value };
        }
        if (c == '\'')
            return parseString(text, ref pos);
        if (c == '"')
        {
            pos++;
            string hex = readWhile(text, ref pos, ch => ch != '"');
            expect(text, ref pos, '"');
            return hex;
        }
        if (char.IsDigit(c) || c == '-' || c == '+')
        {
            string raw = readWhile(text, ref pos, ch => char.IsDigit(ch) || "+-.eE".IndexOf(ch) >= 0);
            return new Number { Raw = raw, Value = double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture) };
        }
        if (char.IsLetter(c))
        {
            string type = readWhile(text, ref pos, ch => char.IsLetterOrDigit(ch) || ch == '_').ToUpperInvariant();
            skipSpace(text, ref pos);
            return new Typed { Type = type, Args = parseList(text, ref pos) };
        }
        throw new InvalidDataException("unexpected '" + c + "' at " + pos);
    }

    private static string parseString(string text, ref int pos)
    {
        var sb = new StringBuilder();
        pos++;
        while (true)
        {
            if (pos >= text.Length)
                throw new InvalidDataException("unterminated string");
            char c = text[pos++];
            if (c == '\'')
            {
                if (pos < text.Length && text[pos] == '\'')
                {
                    sb.Append('\'');
                    pos++;
                    continue;
                }
                return sb.ToString();
            }
            if (c == '\\' && text.IndexOf("X2\\", pos, StringComparison.Ordinal) == pos)
            {
                int end = text.IndexOf("\\X0\\", pos, StringComparison.Ordinal);
                string hex = text.Substring(pos + 3, end - pos - 3);
                for (int i = 0; i + 4 <= hex.Length; i += 4)
                    sb.Append((char)System.Convert.ToInt32(hex.Substring(i, 4), 16));
                pos = end + 4;
            }
            else if (c == '\\' && text.IndexOf("X\\", pos, StringComparison.Ordinal) == pos)
            {
                sb.Append((char)System.Convert.ToInt32(text.Substring(pos + 2, 2), 16));
                pos += 4;
            }
            else if (c == '\\' && text.IndexOf("S\\", pos, StringComparison.Ordinal) == pos)
            {
                sb.Append((char)(text[pos + 2] + 128));
                pos += 3;
            }
            else
                sb.Append(c);
        }
    }

    private Entity get(object value)
    {
        var r = value as Ref;
        return r != null && entities.TryGetValue(r.Id, out Entity e) ? e : null;
    }

    private static object arg(Entity e, int i)
    {
        return e != null && i < e.Args.Count ? e.Args[i] : null;
    }

    private static List<object> listArg(Entity e, int i)
    {
        return arg(e, i) as List<object> ?? new List<object>();
    }

    private static double num(object value)
    {
        var n = value as Number;
        if (n == null && value is Typed t && t.Args.Count > 0)
            n = t.Args[0] as Number;
        return n == null ? 0 : n.Value;
    }

    private static string typeName(string upper)
    {
        var known = typeNames.FirstOrDefault(n => n.ToUpperInvariant() == upper);
        if (known != null)
            return known;
        return upper.Length > 3 ? "Ifc" + upper.Substring(3, 1) + upper.Substring(4).ToLowerInvariant() : upper;
    }

    private static string clean(string value)
    {
        return (value ?? "").Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');
    }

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
        using (var tree = new BinaryWriterBE(Path.Combine(outDir, "tree.bin")))
        {
            tree.Int(1);
            writeNode(tree, project, new HashSet<int>());
        }
        writeData(Path.Combine(outDir, "data.bin"));
        float meterFactor = getMeterFactor();
        writeModel(Path.Combine(outDir, "model.bin"), meterFactor);
        writeSchedule(Path.Combine(outDir, "schedule.bin"));
        return meterFactor;
    }

    private void link(object parent, List<object> related)
    {
        var r = parent as Ref;
        if (r == null)
            return;
        if (!children.ContainsKey(r.Id))
            children[r.Id] = new List<int>();
        foreach (var child in related.OfType<Ref>())
            children[r.Id].Add(child.Id);
    }

    private void writeNode(BinaryWriterBE tree, Entity e, HashSet<int> visited)
    {
        visited.Add(e.Id);
        products.Add(e.Id);
        tree.String(arg(e, 2) as string ?? typeName(e.Type));
        tree.Int(e.Id);
        var kids = (children.TryGetValue(e.Id, out List<int> list) ? list : new List<int>())
            .Where(id => !visited.Contains(id) && entities.ContainsKey(id) && arg(entities[id], 0) is string).Distinct().ToList();
        foreach (int id in kids)
            visited.Add(id);
        tree.Int(kids.Count);
        foreach (int id in kids)
            writeNode(tree, entities[id], visited);
    }

    private void writeData(string file)
    {
        var sets = new Dictionary<int, List<Entity>>();
        foreach (var rel in entities.Values.Where(e => e.Type == "IFCRELDEFINESBYPROPERTIES").OrderBy(e => e.Id))
        {
            var set = get(arg(rel, 5));
            if (set == null || set.Type != "IFCPROPERTYSET")
                continue;
            foreach (var r in listArg(rel, 4).OfType<Ref>())
            {
                if (!sets.ContainsKey(r.Id))
                    sets[r.Id] = new List<Entity>();
                sets[r.Id].Add(set);
            }
        }
        using (var data = new BinaryWriterBE(file))
        {
            foreach (int id in products)
            {
                var e = entities[id];
                var sb = new StringBuilder();
                sb.Append("Global ID;;").Append(clean(arg(e, 0) as string)).Append('\n');
                sb.Append("Name;;").Append(clean(arg(e, 2) as string)).Append('\n');
                sb.Append("Type;;").Append(typeName(e.Type)).Append('\n');
                foreach (var set in sets.TryGetValue(id, out List<Entity> s) ? s : new List<Entity>())
                {
                    sb.Append(clean(arg(set, 2) as string ?? "Properties")).Append('\n');
                    foreach (var prop in listArg(set, 4).Select(get).Where(p => p != null && p.Type == "IFCPROPERTYSINGLEVALUE"))
                        sb.Append(clean(arg(prop, 0) as string)).Append(";;").Append(clean(valueText(arg(prop, 2)))).Append('\n');
                }
                byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                data.Int(id);
                data.Int(bytes.Length);
                data.Bytes(bytes);
            }
        }
    }

    private static string valueText(object value)
    {
        if (value is Typed t)
            return t.Args.Count > 0 ? valueText(t.Args[0]) : "";
        if (value is Number n)
            return n.Raw;
        if (value is EnumValue en)
            return en.Value;
        if (value is List<object> list)
            return string.Join(", ", list.Select(valueText));
        return value as string ?? "";
    }

    private float getMeterFactor()
    {
        foreach (var unit in entities.Values.Where(e => e.Type == "IFCSIUNIT").OrderBy(e => e.Id))
        {
            if ((arg(unit, 1) as EnumValue)?.Value != "LENGTHUNIT")
                continue;
            switch ((arg(unit, 2) as EnumValue)?.Value)
            {
                case "MILLI": return 0.001f;
                case "CENTI": return 0.01f;
                case "DECI": return 0.1f;
                case "KILO": return 1000f;
                default: return 1f;
            }
        }
        return 1f;
    }

    private void writeModel(string file, float meterFactor)
    {
        var meshes = new List<Tuple<int, List<double[]>, List<double[]>>>();
        var materialTypes = new List<string>();
        var instances = new List<int[]>();
        foreach (int id in products)
        {
            var e = entities[id];
            var vertices = new List<double[]>();
            var normals = new List<double[]>();
            double[] placement = getPlacement(get(arg(e, 5)), 0);
            foreach (var rep in listArg(get(arg(e, 6)), 2).Select(get).Where(r => r != null))
            {
                foreach (var item in listArg(rep, 3).Select(get).Where(i => i != null && i.Type == "IFCEXTRUDEDAREASOLID"))
                    addBox(item, placement, vertices, normals);
            }
            if (vertices.Count == 0)
                continue;
            string type = typeName(e.Type);
            if (!materialTypes.Contains(type))
                materialTypes.Add(type);
            instances.Add(new[] { meshes.Count, id, materialTypes.IndexOf(type) });
            meshes.Add(Tuple.Create(meshes.Count, vertices, normals));
        }
        using (var model = new BinaryWriterBE(file))
        {
            model.Float(meterFactor);
            model.Float(0);
            model.Float(0);
            model.Float(0);
            model.Int(meshes.Count);
            foreach (var mesh in meshes)
            {
                model.Int(mesh.Item1);
                model.Int(mesh.Item2.Count);
                foreach (var v in mesh.Item2)
                    model.Vector(v);
                model.Int(mesh.Item3.Count);
                foreach (var n in mesh.Item3)
                    model.Vector(n);
                model.Int(mesh.Item2.Count / 4 * 6);
                for (int q = 0; q < mesh.Item2.Count; q += 4)
                    foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
                        model.Int(q + i);
            }
            model.Int(materialTypes.Count);
            for (int i = 0; i < materialTypes.Count; i++)
            {
                model.Int(i);
                foreach (float c in colorOf(materialTypes[i]))
                    model.Float(c);
            }
            model.Int(instances.Count);
            foreach (var instance in instances)
            {
                model.Int(instance[0]);
                model.Int(instance[1]);
                model.Int(instance[2]);
                for (int i = 0; i < 16; i++)
                    model.Float(i % 5 == 0 ? 1 : 0);
            }
        }
    }

    private static float[] colorOf(string type)
    {
        if (type.StartsWith("IfcWall"))
            return new[] { 0.75f, 0.75f, 0.75f, 1f };
        if (type == "IfcSlab" || type == "IfcCovering")
            return new[] { 0.9f, 0.9f, 0.85f, 1f };
        if (type == "IfcWindow")
            return new[] { 0.6f, 0.8f, 1f, 0.4f };
        if (type == "IfcDoor")
            return new[] { 0.6f, 0.4f, 0.2f, 1f };
        if (type == "IfcRoof")
            return new[] { 0.7f, 0.3f, 0.2f, 1f };
        if (type == "IfcBeam" || type == "IfcColumn" || type == "IfcMember")
            return new[] { 0.6f, 0.6f, 0.65f, 1f };
        return new[] { 0.8f, 0.8f, 0.8f, 1f };
    }

    // Matrices are 4x4 row-major arrays: element (r, c) at r * 4 + c.
    private static double[] identity()
    {
        return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    }

    private static double[] multiply(double[] a, double[] b)
    {
        var m = new double[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                for (int k = 0; k < 4; k++)
                    m[r * 4 + c] += a[r * 4 + k] * b[k * 4 + c];
        return m;
    }

    private static double[] transform(double[] m, double x, double y, double z, double w)
    {
        var v = new[] { x, y, z, w };
        var result = new double[3];
        for (int r = 0; r < 3; r++)
            result[r] = m[r * 4] * v[0] + m[r * 4 + 1] * v[1] + m[r * 4 + 2] * v[2] + m[r * 4 + 3] * v[3];
        return result;
    }

    private static double[] normalize(double[] v)
    {
        double length = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        return length < 1e-12 ? v : new[] { v[0] / length, v[1] / length, v[2] / length };
    }

    private static double[] cross(double[] a, double[] b)
    {
        return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }

    private double[] coordinates(object point, int count)
    {
        var list = listArg(get(point), 0);
        var v = new double[count];
        for (int i = 0; i < count && i < list.Count; i++)
            v[i] = num(list[i]);
        return v;
    }

    private double[] axisPlacement(Entity p)
    {
        if (p == null)
            return identity();
        bool is2D = p.Type == "IFCAXIS2PLACEMENT2D";
        double[] location = coordinates(arg(p, 0), 3);
        double[] z = is2D || get(arg(p, 1)) == null ? new double[] { 0, 0, 1 } : normalize(coordinates(arg(p, 1), 3));
        var refDir = get(arg(p, is2D ? 1 : 2));
        double[] x = refDir == null ? new double[] { 1, 0, 0 } : coordinates(arg(p, is2D ? 1 : 2), 3);
        if (refDir == null && Math.Abs(z[0]) > 0.9)
            x = new double[] { 0, 1, 0 };
        double dot = x[0] * z[0] + x[1] * z[1] + x[2] * z[2];
        x = normalize(new[] { x[0] - dot * z[0], x[1] - dot * z[1], x[2] - dot * z[2] });
        double[] y = cross(z, x);
        return new[] { x[0], y[0], z[0], location[0], x[1], y[1], z[1], location[1], x[2], y[2], z[2], location[2], 0, 0, 0, 1 };
    }

    private double[] getPlacement(Entity p, int depth)
    {
        if (p == null || p.Type != "IFCLOCALPLACEMENT" || depth > 100)
            return identity();
        if (placements.TryGetValue(p.Id, out double[] known))
            return known;
        double[] m = multiply(getPlacement(get(arg(p, 0)), depth + 1), axisPlacement(get(arg(p, 1))));
        placements[p.Id] = m;
        return m;
    }

    private void addBox(Entity solid, double[] placement, List<double[]> vertices, List<double[]> normals)
    {
        var profile = get(arg(solid, 0));
        if (profile == null || profile.Type != "IFCRECTANGLEPROFILEDEF")
            return;
        double[] m = multiply(multiply(placement, axisPlacement(get(arg(solid, 1)))), axisPlacement(get(arg(profile, 2))));
        double[] solidPos = multiply(placement, axisPlacement(get(arg(solid, 1))));
        double[] dir = get(arg(solid, 2)) == null ? new double[] { 0, 0, 1 } : normalize(coordinates(arg(solid, 2), 3));
        double depth = num(arg(solid, 3));
        double[] extrusion = transform(solidPos, dir[0] * depth, dir[1] * depth, dir[2] * depth, 0);
        double hx = num(arg(profile, 3)) / 2, hy = num(arg(profile, 4)) / 2;
        var corners = new List<double[]>();
        foreach (var c in new[] { new[] { -hx, -hy }, new[] { hx, -hy }, new[] { hx, hy }, new[] { -hx, hy } })
            corners.Add(transform(m, c[0], c[1], 0, 1));
        for (int i = 0; i < 4; i++)
            corners.Add(new[] { corners[i][0] + extrusion[0], corners[i][1] + extrusion[1], corners[i][2] + extrusion[2] });
        var center = new double[3];
        foreach (var c in corners)
            for (int k = 0; k < 3; k++)
                center[k] += c[k] / 8;
        int[][] faces = { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
        foreach (var face in faces)
        {
            var q = face.Select(i => corners[i]).ToList();
            double[] n = normalize(cross(sub(q[1], q[0]), sub(q[2], q[0])));
            double[] faceCenter = new double[3];
            foreach (var c in q)
                for (int k = 0; k < 3; k++)
                    faceCenter[k] += c[k] / 4;
            double[] outward = sub(faceCenter, center);
            if (n[0] * outward[0] + n[1] * outward[1] + n[2] * outward[2] < 0)
            {
                q.Reverse();
                n = new[] { -n[0], -n[1], -n[2] };
            }
            foreach (var c in q)
            {
                vertices.Add(new[] { -c[0], c[2], c[1] });
                normals.Add(new[] { -n[0], n[2], n[1] });
            }
        }
    }

    private static double[] sub(double[] a, double[] b)
    {
        return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    }

    private void writeSchedule(string file)
    {
        var schedule = new AppSchedule();
        var productSet = new HashSet<int>(products);
        foreach (var task in entities.Values.Where(e => e.Type == "IFCTASK").OrderBy(e => e.Id))
        {
            var time = get(arg(task, 11));
            if (time == null || !(arg(time, 5) is string start) || !(arg(time, 6) is string finish))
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

    /**
     * Writes big-endian integers, floats and length-prefixed UTF-8 strings.
     */
    private class BinaryWriterBE : IDisposable
    {
        private FileStream stream;

        public BinaryWriterBE(string file)
        {
            stream = new FileStream(file, FileMode.Create);
        }

        public void Int(int value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            Bytes(bytes);
        }

        public void Float(float value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteSingleBigEndian(bytes, value);
            Bytes(bytes);
        }

        public void Vector(double[] v)
        {
            Float((float)v[0]);
            Float((float)v[1]);
            Float((float)v[2]);
        }

        public void String(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            Int(bytes.Length);
            Bytes(bytes);
        }

        public void Bytes(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
