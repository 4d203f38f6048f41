// Stand-in for the Unity engine: Camera, textures, sprites, materials, shaders and meshes. Nothing is drawn:
// Camera.Render() does nothing, but the camera's projection (ScreenPointToRay, WorldToScreenPoint) is real.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2
    }

    public enum ShadowSamplingMode
    {
        None = 2
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum CameraClearFlags
    {
        Color = 2,
        Nothing = 4
    }

    public enum RenderTextureFormat
    {
        Default = 7
    }

    public enum RenderTextureMemoryless
    {
        MSAA = 4
    }

    public enum VRTextureUsage
    {
        None
    }

    public enum TextureFormat
    {
        RGB24 = 3
    }

    public enum SpriteMeshType
    {
        Tight = 1
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public int volumeDepth { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public TextureDimension dimension { get; set; }
        public bool enableRandomWrite { get; set; }
        public int msaaSamples { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }
        public bool sRGB { get; set; }
        public ShadowSamplingMode shadowSamplingMode { get; set; }
        public bool useMipMap { get; set; }
        public VRTextureUsage vrUsage { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is dropped and only width and height are kept, while Unity's
        /// RenderTexture keeps it as its depth buffer bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Empty in this stub, whereas Unity frees the texture's hardware resources here.
        /// </summary>
        public void Release()
        {
        }
    }

    // Pixels are kept as RGBA bytes, row 0 at the bottom like Unity's.
    public class Texture2D : Texture
    {
        byte[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGB24, true)
        {
        }

        /// <summary>
        /// textureFormat and mipChain are ignored, and pixels are always stored as four RGBA bytes,
        /// whereas Unity's texture uses the format asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new byte[w * h * 4];
        }

        // PNG or JPEG; false (and the texture unchanged) for other data.
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Data == null)
            {
                return false;
            }
            Resize(img.Width, img.Height);
            FlipRows(img.Data, pixels, img.Width, img.Height);
            return true;
        }

        static void FlipRows(byte[] from, byte[] to, int w, int h)
        {
            int row = w * 4;
            for (int y = 0; y < h; y++)
            {
                Buffer.BlockCopy(from, y * row, to, (h - 1 - y) * row, row);
            }
        }

        byte[] TopDown()
        {
            byte[] data = new byte[pixels.Length];
            FlipRows(pixels, data, width, height);
            return data;
        }

        public byte[] EncodeToPNG()
        {
            using MemoryStream ms = new MemoryStream();
            new ImageWriter().WritePng(TopDown(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public byte[] EncodeToJPG(int quality)
        {
            using MemoryStream ms = new MemoryStream();
            new ImageWriter().WriteJpg(TopDown(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }

        // There is no renderer: the pixels read are blank (opaque black).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, Color.black);
                }
            }
        }

        /// <summary>
        /// Empty here because no pixels go to a GPU, whereas in Unity this uploads the changed
        /// pixels.
        /// </summary>
        public void Apply()
        {
        }

        Color GetPixel(int x, int y)
        {
            int i = (y * width + x) * 4;
            return new Color(pixels[i] / 255f, pixels[i + 1] / 255f, pixels[i + 2] / 255f, pixels[i + 3] / 255f);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            int i = (y * width + x) * 4;
            pixels[i] = ToByte(color.r);
            pixels[i + 1] = ToByte(color.g);
            pixels[i + 2] = ToByte(color.b);
            pixels[i + 3] = ToByte(color.a);
        }

        static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public Color[] GetPixels()
        {
            Color[] result = new Color[width * height];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = GetPixel(i % width, i / width);
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                SetPixel(i % width, i / width, colors[i]);
            }
        }
    }

    // Sprite.Create gives a sprite with an empty name, like Unity; set name to have `show` print one.
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            // pivot, pixelsPerUnit, extrude and meshType are dropped, so the sprite keeps only its
            // texture and rect, unlike Unity's, which exposes pivot and pixelsPerUnit.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    /// <summary>
    /// Shader.Find never gives null in this stub: any name gives a new Shader, whereas Unity gives
    /// null for a shader it cannot find.
    /// </summary>
    public class Shader : Object
    {
        // A shader of that name (for building the scene in code).
        public static Shader Find(string name) => new Shader { name = name };

        // Nothing is rendered, so the shaders' globals are not kept.
        public static void SetGlobalVector(string name, Vector4 value)
        {
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        internal Vector3 boundsMin;
        internal Vector3 boundsMax;

        public Rendering.IndexFormat indexFormat { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                boundsMin = boundsMax = Vector3.zero;
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 v = verts[i];
                    if (i == 0)
                    {
                        boundsMin = boundsMax = v;
                    }
                    boundsMin = new Vector3(Math.Min(boundsMin.x, v.x), Math.Min(boundsMin.y, v.y), Math.Min(boundsMin.z, v.z));
                    boundsMax = new Vector3(Math.Max(boundsMax.x, v.x), Math.Max(boundsMax.y, v.y), Math.Max(boundsMax.z, v.z));
                }
            }
        }

        internal Vector3[] vertexArray => verts;
        public Vector3[] normals { get; set; } = new Vector3[0];
        /// <summary>
        /// Indices are not checked against the vertex count, unlike Unity, which rejects triangle
        /// indices that are out of range.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
    }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }

        // Unity gives this renderer its own copy; here it is the shared material.
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Color;
        [field: SerializeField] public RenderTexture targetTexture { get; set; }

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// This is read-only here and always the target's or the screen's width over height,
        /// whereas Unity lets a script set Camera.aspect.
        /// </summary>
        public float aspect => PixelHeight > 0 ? (float)PixelWidth / PixelHeight : 1f;

        public void Render()
        {
        }

        // Screen position in target pixels, origin bottom-left; the ray starts on the near plane.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = 2f * pos.x / PixelWidth - 1f;
            float ny = 2f * pos.y / PixelHeight - 1f;
            Quaternion rot = transform.rotation;
            Vector3 eye = transform.position;
            if (orthographic)
            {
                Vector3 local = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(eye + rot * local, rot * Vector3.forward);
            }
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            Vector3 dir = new Vector3(nx * tan * aspect, ny * tan, 1f);
            return new Ray(eye + rot * (dir * nearClipPlane), rot * dir);
        }

        // x, y in target pixels (origin bottom-left), z the depth along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float nx;
            float ny;
            if (orthographic)
            {
                nx = local.x / (orthographicSize * aspect);
                ny = local.y / orthographicSize;
            }
            else
            {
                float tan = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                nx = local.x / (local.z * tan * aspect);
                ny = local.y / (local.z * tan);
            }
            return new Vector3((nx + 1f) * 0.5f * PixelWidth, (ny + 1f) * 0.5f * PixelHeight, local.z);
        }
    }
}
