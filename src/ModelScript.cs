/*
 * Builds a Unity object hierarchy from a big-endian binary model file. LoadLocalModel clears the
 * old children and starts loadLocalFile, which opens the file and starts loadBinary. loadBinary
 * reads, in order, a unit factor and origin, a mesh table, a material table and an instance table,
 * and creates one child GameObject per instance that shares the table's meshes and materials. The
 * read helpers consume the stream in sequence, so every field must be read in file order even when
 * its value is discarded. At the end it fills instances and productElements, sets loaded, and
 * invokes onLoaded and then finishedHandler.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System;
using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class ModelScript : MonoBehaviour
{
    /// <summary>
    /// Maps each product ID to every instance object created for it. loadBinary rebuilds it and
    /// UnloadModel empties it.
    /// </summary>
    Dictionary<int, List<GameObject>> productElements = new Dictionary<int, List<GameObject>>();
    bool loaded;
    public Material mat;
    public MeshRenderer[] instances;
    public UnityEngine.Events.UnityEvent onLoaded;
    public Shader shader_opaque;
    public Shader shader_transparent;

    public bool IsLoaded()
    {
        return loaded;
    }

    public Dictionary<int, List<GameObject>> GetProductElementsDict()
    {
        return productElements;
    }

    /// <summary>
    /// Unknown IDs get a new empty list, so callers never receive null. Known IDs get the stored
    /// list itself.
    /// </summary>
    public List<GameObject> GetProductInstances(int productID)
    {
        if (!productElements.ContainsKey(productID))
            return new List<GameObject>();

        return productElements[productID];
    }

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void LoadLocalModel(string filepath, Action finishedHandler)
    {
        instances = null;

        foreach (Transform child in transform)
            Destroy(child.gameObject);

        loaded = false;
        StartCoroutine(loadLocalFile(filepath, finishedHandler));
    }

    public void UnloadModel()
    {
        loaded = false;
        instances = null;
        productElements.Clear();

        foreach (Transform child in transform)
            Destroy(child.gameObject);
    }

    IEnumerator loadBinary(Stream stream, Action finishedHandler)
    {
        Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        Dictionary<int, Material> materials = new Dictionary<int, Material>();
        List<MeshRenderer> instanceList = new List<MeshRenderer>();

        // Meter
        float meterFactor = readBigEndianFloat(stream);
        // Example: meterFactor 0.001 and a stored origin of (1000, 2000, 3000) give (1, 2, 3).
        // That point is placed at (1, -3, 2) because y and z swap and the new y is negated. The
        // negative x scale mirrors all children.
        Vector3 position = new Vector3(readBigEndianFloat(stream), readBigEndianFloat(stream), readBigEndianFloat(stream)) * meterFactor;
        transform.position = new Vector3(position.x, -position.z, position.y);
        transform.localScale = new Vector3(-meterFactor, meterFactor, meterFactor);

        // Meshes 
        int count = readBigEndianCount(stream, 16);
        for (int i = 0; i < count; i++)
        {
            int meshID = readBigEndianInt(stream);
            meshes.Add(meshID, loadBinaryMesh(stream));

            // Yields after mesh 0, 100, 200 and so on, which spreads a large file over several
            // frames.
            if (i % 100 == 0)
                yield return null;
        }

        // Materials
        count = readBigEndianCount(stream, 20);
        for (int i = 0; i < count; i++)
        {
            int matID = readBigEndianInt(stream);
            materials.Add(matID, loadBinaryMaterial(stream));
        }

        yield return null;

        // Instances
        productElements.Clear();
        // 76 bytes is the smallest instance record: three ints followed by sixteen floats.
        count = readBigEndianCount(stream, 76);
        for (int i = 0; i < count; i++)
        {
            int meshID = readBigEndianInt(stream);
            int productID = readBigEndianInt(stream);
            int matID = readBigEndianInt(stream);

            // The matrix is read before the mesh lookup, so a skipped instance still consumes its
            // whole record and the next one starts aligned.
            Matrix4x4 matrix = loadBinaryMatrix(stream);

            // An instance whose mesh ID is not in the mesh table is dropped. An unknown material
            // ID falls back to mat instead.
            if (!meshes.TryGetValue(meshID, out Mesh instanceMesh))
                continue;

            GameObject obj = new GameObject();
            obj.tag = "Product";
            obj.layer = 6;
            obj.name = productID.ToString();

            obj.transform.SetParent(transform);
            obj.transform.localPosition = ExtractPosition(matrix, meterFactor);
            obj.transform.localRotation = ExtractRotation(matrix);

            obj.transform.localScale = ExtractScale(matrix);
            MeshFilter meshFilter = obj.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = instanceMesh;

            MeshRenderer meshRenderer = obj.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = materials.ContainsKey(matID) ? materials[matID] : mat;
            instanceList.Add(meshRenderer);

            MeshCollider meshCollider = obj.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = instanceMesh;

            ProductScript productScript = obj.AddComponent<ProductScript>();
            productScript.instanceMaterial = meshRenderer.sharedMaterial;

            if (!productElements.ContainsKey(productID))
                productElements.Add(productID, new List<GameObject>());

            productElements[productID].Add(obj);
        }

        yield return null;

        stream.Close();
        stream.Dispose();

        // Reorder instances with alpha
        instances = instanceList.OrderBy(Key => 1 - Key.material.color.a).ToArray();
        // If a count check throws, the coroutine ends before this line, so loaded stays false and
        // neither onLoaded nor finishedHandler runs.
        loaded = true;
        onLoaded.Invoke();

        finishedHandler();
    }

    Mesh loadBinaryMesh(Stream stream)
    {
        int count = readBigEndianCount(stream, 12);
        Vector3[] vertices = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            vertices[i] = new Vector3(readBigEndianFloat(stream), readBigEndianFloat(stream), readBigEndianFloat(stream));
        }

        count = readBigEndianCount(stream, 12);
        Vector3[] normals = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            normals[i] = new Vector3(readBigEndianFloat(stream), readBigEndianFloat(stream), readBigEndianFloat(stream));
        }

        count = readBigEndianCount(stream, 4);
        int[] triangles = new int[count];
        for (int i = 0; i < count; i++)
        {
            triangles[i] = readBigEndianInt(stream);
        }

        // 16-bit indices cannot address more than 65535 vertices. The initializer assigns members
        // in the order written, so indexFormat is set before the triangles.
        return new Mesh
        {
            indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
            vertices = vertices,
            normals = normals,
            triangles = triangles
        };
    }

    Material loadBinaryMaterial(Stream stream)
    {
        Color color = new Color();
        color.r = readBigEndianFloat(stream);
        color.g = readBigEndianFloat(stream);
        color.b = readBigEndianFloat(stream);
        color.a = readBigEndianFloat(stream);

        // Any alpha below 1 selects the transparent shader: 0.5 is drawn transparent and 1 opaque.
        if (color.a < 1)
        {
            return new Material(shader_transparent) { color = color };
        }
        else
        {
            return new Material(shader_opaque) { color = color };
        }
    }

    Matrix4x4 loadBinaryMatrix(Stream stream)
    {
        Matrix4x4 matrix = new Matrix4x4();

        matrix.m00 = readBigEndianFloat(stream);
        matrix.m01 = readBigEndianFloat(stream);
        matrix.m02 = readBigEndianFloat(stream);
        matrix.m03 = readBigEndianFloat(stream);
        matrix.m10 = readBigEndianFloat(stream);
        matrix.m11 = readBigEndianFloat(stream);
        matrix.m12 = readBigEndianFloat(stream);
        matrix.m13 = readBigEndianFloat(stream);
        matrix.m20 = readBigEndianFloat(stream);
        matrix.m21 = readBigEndianFloat(stream);
        matrix.m22 = readBigEndianFloat(stream);
        matrix.m23 = readBigEndianFloat(stream);
        matrix.m30 = readBigEndianFloat(stream);
        matrix.m31 = readBigEndianFloat(stream);
        matrix.m32 = readBigEndianFloat(stream);
        matrix.m33 = readBigEndianFloat(stream);

        // Each group of four floats goes into a row, and the transpose turns it into a column, so
        // the file is column-major. The 13th to 15th floats end up in m03, m13 and m23, the
        // translation.
        return matrix.transpose;
    }

    IEnumerator loadLocalFile(string filepath, Action finishedHandler)
    {
        yield return null;

        // FileMode.Open throws if the file is absent. loadBinary closes the stream once loading
        // completes.
        FileStream stream = new FileStream(filepath, FileMode.Open);
        StartCoroutine(loadBinary(stream, finishedHandler));
    }

    public static Quaternion ExtractRotation(Matrix4x4 matrix)
    {
        Vector3 forward;
        // Column 2 serves as forward and column 1 as up. LookRotation uses only their directions,
        // so scale in the matrix does not change the result.
        forward.x = matrix.m02;
        forward.y = matrix.m12;
        forward.z = matrix.m22;

        Vector3 upwards;
        upwards.x = matrix.m01;
        upwards.y = matrix.m11;
        upwards.z = matrix.m21;

        return Quaternion.LookRotation(forward, upwards);
    }

    public static Quaternion ExtractRotation2(Matrix4x4 m)
    {
        Quaternion q = new Quaternion();
        // Each component comes from a signed sum of the diagonal, and Max(0, ...) keeps rounding
        // from feeding a negative value to Sqrt. For the identity matrix, w = sqrt(4)/2 = 1 and x,
        // y, z are 0. The off-diagonal differences below then give x, y and z their signs.
        q.w = Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] + m[1, 1] + m[2, 2])) / 2;
        q.x = Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] - m[1, 1] - m[2, 2])) / 2;
        q.y = Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] + m[1, 1] - m[2, 2])) / 2;
        q.z = Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] - m[1, 1] + m[2, 2])) / 2;
        q.x *= Mathf.Sign(q.x * (m[2, 1] - m[1, 2]));
        q.y *= Mathf.Sign(q.y * (m[0, 2] - m[2, 0]));
        q.z *= Mathf.Sign(q.z * (m[1, 0] - m[0, 1]));
        return q;
    }

    public static Vector3 ExtractPosition(Matrix4x4 matrix, float meterFactor)
    {
        Vector3 position;
        // The translation is copied unscaled. The parent's localScale of meterFactor turns it into
        // world units.
        position.x = matrix.m03;
        position.y = matrix.m13;
        position.z = matrix.m23;
        return position;
    }

    public static Vector3 ExtractScale(Matrix4x4 matrix)
    {
        Vector3 scale;
        // Each axis is the length of one column, so a column of (2, 0, 0, 0) gives 2. The fourth
        // row is part of that length.
        scale.x = new Vector4(matrix.m00, matrix.m10, matrix.m20, matrix.m30).magnitude;
        scale.y = new Vector4(matrix.m01, matrix.m11, matrix.m21, matrix.m31).magnitude;
        scale.z = new Vector4(matrix.m02, matrix.m12, matrix.m22, matrix.m32).magnitude;
        return scale;
    }

    public static float readBigEndianFloat(Stream stream)
    {
        byte[] f = new byte[4];
        stream.Read(f, 0, f.Length);

        if (BitConverter.IsLittleEndian)
            f = f.Reverse().ToArray();

        return BitConverter.ToSingle(f, 0);
    }

    public static int readBigEndianInt(Stream stream)
    {
        byte[] bytes = new byte[4];
        stream.Read(bytes, 0, bytes.Length);

        // On little-endian hosts the bytes are reversed first, so 00 00 00 2A reads as 42.
        if (BitConverter.IsLittleEndian)
            bytes = bytes.Reverse().ToArray();

        return BitConverter.ToInt32(bytes, 0);
    }

    public static long readBigEndianLong(Stream stream)
    {
        byte[] bytes = new byte[8];
        stream.Read(bytes, 0, bytes.Length);

        if (BitConverter.IsLittleEndian)
            bytes = bytes.Reverse().ToArray();

        return BitConverter.ToInt64(bytes, 0);
    }

    /// <summary>
    /// Rejects negative counts, and on seekable streams rejects counts whose minimum size exceeds
    /// the bytes left. elementSize is the smallest size of one element: 16 for a mesh (an ID plus
    /// three empty counts) and 20 for a material (an ID plus four color floats). The long cast
    /// stops a product such as 100,000,000 × 76 from overflowing int.
    /// </summary>
    static int readBigEndianCount(Stream stream, int elementSize)
    {
        int count = readBigEndianInt(stream);
        if (count < 0 || (stream.CanSeek && (long)count * elementSize > stream.Length - stream.Position))
            throw new InvalidDataException("Invalid element count in model file.");
        return count;
    }

    public static string readBigEndianString(Stream stream)
    {
        // The length prefix is checked at one byte per element, so it cannot exceed the bytes left
        // in a seekable stream.
        int length = readBigEndianCount(stream, 1);
        byte[] utf = new byte[length];

        stream.Read(utf, 0, utf.Length);

        return Encoding.UTF8.GetString(utf);
    }
}
