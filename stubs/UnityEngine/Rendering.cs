// Stand-in for UnityEngine's rendering objects: materials keep their properties, textures keep real pixel arrays, meshes keep their data. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // An unknown name creates and caches a new shader here; Unity returns null for a
            // shader it cannot find.
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            foreach (string k in source.m_keywords) m_keywords.Add(k);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// The answer here depends only on what has been set, plus the two built-in names; Unity
        /// answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string n) => m_props.ContainsKey(n) || n == "_Color" || n == "_MainTex";
        public void SetFloat(string n, float v) => m_props[n] = v;
        public float GetFloat(string n) => m_props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public void SetInt(string n, int v) => m_props[n] = (float)v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetColor(string n, Color c) => m_props[n] = c;
        public Color GetColor(string n) => m_props.TryGetValue(n, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string n, Texture t) => m_props[n] = t;
        public Texture GetTexture(string n) => m_props.TryGetValue(n, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        internal Color[] m_pixels = new Color[0];
        internal void Resize(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Resize(width, height); format = TextureFormat.RGBA32; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public TextureFormat format { get; private set; }

        /// <summary>
        /// Out-of-range coordinates always clamp here, whatever wrapMode is; Unity clamps or
        /// repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            Array.Copy(colors, m_pixels, colors.Length);
        }
        /// <summary>
        /// These bodies are empty; Unity uploads the changed pixels to the GPU in Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Reads the pixels of the active render texture in the given rectangle into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height) continue;
                    SetPixel(destX + x, destY + y, src.m_pixels[sy * src.width + sx]);
                }
        }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);

        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);

        internal void SetDecoded(int w, int h, byte[] rgba)
        {
            Resize(w, h);
            // Decoded rows run top to bottom; texture rows run bottom to top.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    m_pixels[y * w + x] = new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);
                }
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.SetDecoded(img.Width, img.Height, img.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => LoadImage(tex, data);
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depth) => new RenderTexture(width, height, depth);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture temp) { if (active == temp) active = null; }
        public bool Create() => true;
        public void Release() { }
    }

    public static partial class Graphics
    {
        /// <summary>Copies the source pixels into the destination, scaling by nearest sample when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = source.width == 0 ? 0 : x * source.width / dest.width;
                    int sy = source.height == 0 ? 0 : y * source.height / dest.height;
                    dest.m_pixels[y * dest.width + x] = source.m_pixels.Length == 0 ? Color.clear : source.m_pixels[sy * source.width + sx];
                }
        }
        /// <summary>
        /// The material is ignored and no shader runs; Unity draws the source through the
        /// material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        /// <summary>
        /// The pixelsPerUnit argument is ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int vertexCount => m_vertices.Length;
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        private int[] m_triangles = new int[0];
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                if (value.Any(i => i < 0 || i >= m_vertices.Length)) throw new ArgumentException("Triangle index out of the vertex range.");
                m_triangles = (int[])value.Clone();
            }
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                Vector3 a = m_vertices[m_triangles[i]], b = m_vertices[m_triangles[i + 1]], c = m_vertices[m_triangles[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[m_triangles[i]] += f; n[m_triangles[i + 1]] += f; n[m_triangles[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter returns the shared mesh itself; Unity's MeshFilter.mesh gives the filter its
        /// own copy on first read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => m_materials.FirstOrDefault(); set => m_materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }

        /// <summary>As in the engine, reading material(s) gives this renderer its own copies.</summary>
        public Material material
        {
            get { if (m_materials.Length == 0) return null; MakeOwn(); return m_materials[0]; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { MakeOwn(); return (Material[])m_materials.Clone(); }
            set => m_materials = (Material[])value.Clone();
        }

        private bool m_ownsMaterials;
        private void MakeOwn()
        {
            if (m_ownsMaterials) return;
            m_materials = m_materials.Select(m => m == null ? null : new Material(m)).ToArray();
            m_ownsMaterials = true;
        }

        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
