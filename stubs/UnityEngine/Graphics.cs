// Stand-in for Unity's textures, sprites, image decoding (through StbImageSharp), shaders, materials, renderers and meshes.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        DXT1 = 10,
        DXT5 = 12,
        BC7 = 25
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual bool isReadable => true;
        public virtual int mipmapCount => 1;
    }

    public partial class Texture2D : Texture
    {
        private byte[] m_data;
        private bool m_mipChain;
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// linear is ignored here. Unity uses it to mark the texture's data as linear rather than
        /// sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public TextureFormat format { get; private set; }
        public override bool isReadable => m_readable;
        public override int mipmapCount => m_mipChain ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) + 1 : 1;

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.m_data = (byte[])m_data.Clone();
            return copy;
        }

        // Bytes of the top mip level: RGBA32 4 per pixel, BC7 16 per 4x4 block.
        private static int DataSize(int w, int h, TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.BC7:
                case TextureFormat.DXT5:
                    return ((w + 3) / 4) * ((h + 3) / 4) * 16;
                case TextureFormat.DXT1:
                    return ((w + 3) / 4) * ((h + 3) / 4) * 8;
                case TextureFormat.Alpha8:
                    return w * h;
                case TextureFormat.RGB24:
                    return w * h * 3;
                default:
                    return w * h * 4;
            }
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, m_mipChain);

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive (" + width + "x" + height + ")");
            this.width = width;
            this.height = height;
            this.format = format;
            m_mipChain = hasMipMap;
            // Only the top level is held here, even when hasMipMap is set. Unity's raw data
            // includes every mip level, so GetRawTextureData returns fewer bytes here than Unity
            // would.
            m_data = new byte[DataSize(width, height, format)];
            return true;
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        private void CheckReadable()
        {
            if (!m_readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        private void CheckRgba(string call)
        {
            // Unity's pixel calls also read formats such as RGB24 and Alpha8. Here every format
            // other than RGBA32 and ARGB32 throws.
            if (format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32)
            {
                throw new UnityException(call + " is not supported for the format " + format + " in this stand-in");
            }
        }

        // Rows run bottom-up, as in Unity.
        public Color32[] GetPixels32()
        {
            CheckReadable();
            CheckRgba("GetPixels32");
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = ReadPixel(i);
            return pixels;
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            CheckRgba("SetPixels32");
            if (colors == null || colors.Length != width * height) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            for (int i = 0; i < colors.Length; i++) WritePixel(i, colors[i]);
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            CheckRgba("GetPixel");
            // Out-of-range coordinates are always clamped here. Unity clamps or repeats them
            // according to wrapMode.
            return ReadPixel(Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1));
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            CheckRgba("SetPixel");
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            WritePixel(y * width + x, color);
        }

        private Color32 ReadPixel(int i)
        {
            int o = i * 4;
            return format == TextureFormat.ARGB32
                ? new Color32(m_data[o + 1], m_data[o + 2], m_data[o + 3], m_data[o])
                : new Color32(m_data[o], m_data[o + 1], m_data[o + 2], m_data[o + 3]);
        }

        private void WritePixel(int i, Color32 c)
        {
            int o = i * 4;
            if (format == TextureFormat.ARGB32)
            {
                m_data[o] = c.a; m_data[o + 1] = c.r; m_data[o + 2] = c.g; m_data[o + 3] = c.b;
            }
            else
            {
                m_data[o] = c.r; m_data[o + 1] = c.g; m_data[o + 2] = c.b; m_data[o + 3] = c.a;
            }
        }

        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            if (data == null || data.Length < m_data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, 0, m_data, 0, m_data.Length);
        }

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            return (byte[])m_data.Clone();
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        // No GPU: makeNoLongerReadable drops the CPU copy's readability, as Unity does.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_readable = false;
        }

        internal void SetDecoded(int w, int h, byte[] rgbaTopDown, bool markNonReadable)
        {
            Reinitialize(w, h, TextureFormat.RGBA32, m_mipChain);
            int row = w * 4;
            for (int y = 0; y < h; y++) Buffer.BlockCopy(rgbaTopDown, (h - 1 - y) * row, m_data, y * row, row);
            m_readable = !markNonReadable;
        }
    }

    public static partial class ImageConversion
    {
        // PNG or JPG through StbImageSharp; the texture becomes RGBA32 with rows bottom-up. False on bad data.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                // JPG data also becomes RGBA32 here, whereas Unity loads JPG into RGB24.
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch
            {
                // On bad data the texture is left as it was here, whereas Unity replaces it with a
                // small red question-mark image.
                return false;
            }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.SetDecoded(image.Width, image.Height, image.Data, markNonReadable);
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            // Unity keeps the pivot in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private readonly List<string> m_propertyNames = new List<string>();
        private readonly List<Rendering.ShaderPropertyType> m_propertyTypes = new List<Rendering.ShaderPropertyType>();

        // One shader per name, made on first use (there are no shader assets to miss).
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity returns null for a name it cannot find. Here any non-empty name yields a
            // shader, so a misspelt name never gives null.
            if (!s_shaders.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader { name = name };
                s_shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_ids.Count + 1;
                    s_ids[name] = id;
                }
                return id;
            }
        }

        // The shader's properties are the ones its materials have set.
        internal void NoteProperty(string name, Rendering.ShaderPropertyType type)
        {
            if (!m_propertyNames.Contains(name))
            {
                m_propertyNames.Add(name);
                m_propertyTypes.Add(type);
            }
        }

        internal bool HasPropertyNamed(string name) => m_propertyNames.Contains(name);

        public int GetPropertyCount() => m_propertyNames.Count;
        public string GetPropertyName(int propertyIndex) => m_propertyNames[propertyIndex];
        public Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => m_propertyTypes[propertyIndex];
        public string GetPropertyDescription(int propertyIndex) => m_propertyNames[propertyIndex];
        public int FindPropertyIndex(string propertyName) => m_propertyNames.IndexOf(propertyName);
    }

    public partial class Material : Object
    {
        private Dictionary<string, object> m_props = new Dictionary<string, object>();
        private HashSet<string> m_keywords = new HashSet<string>();
        private Shader m_shader;

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_props = new Dictionary<string, object>(source.m_props);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.m_props = new Dictionary<string, object>(m_props);
            copy.m_keywords = new HashSet<string>(m_keywords);
            return copy;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get; set; } = -1;

        /// <summary>
        /// color and mainTexture always use _Color and _MainTex here. Unity uses the shader's
        /// [MainColor] and [MainTexture] properties when the shader declares them, such as
        /// _BaseColor and _BaseMap in URP shaders.
        /// </summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        private void Set(string name, object value, Rendering.ShaderPropertyType type)
        {
            m_props[name] = value;
            m_shader?.NoteProperty(name, type);
        }

        private T Get<T>(string name, T fallback) => m_props.TryGetValue(name, out object v) && v is T t ? t : fallback;

        /// <summary>
        /// _MainTex and _Color always count as present here, whatever the shader, whereas Unity
        /// asks the shader itself.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name) || name == "_MainTex" || name == "_Color" || (m_shader != null && m_shader.HasPropertyNamed(name));

        public void SetTexture(string name, Texture value) => Set(name, value, Rendering.ShaderPropertyType.Texture);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public bool HasTexture(string name) => m_props.TryGetValue(name, out object v) && v is Texture;
        public void SetFloat(string name, float value) => Set(name, value, Rendering.ShaderPropertyType.Float);
        public float GetFloat(string name) => m_props.TryGetValue(name, out object v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => Set(name, (float)value, Rendering.ShaderPropertyType.Int);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => Set(name, value, Rendering.ShaderPropertyType.Color);
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Vector4 vec ? (Color)vec : Get(name, name == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f));
        public void SetVector(string name, Vector4 value) => Set(name, value, Rendering.ShaderPropertyType.Vector);
        public Vector4 GetVector(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? (Vector4)c : Get(name, Vector4.zero);
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = GetVector(name + "_ST"); SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = GetVector(name + "_ST"); SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_props = new Dictionary<string, object>();

        public bool isEmpty => m_props.Count == 0;

        public void Clear() => m_props.Clear();

        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetVector(string name, Vector4 value) => m_props[name] = value;
        public Vector4 GetVector(string name) => m_props.TryGetValue(name, out object v) && v is Vector4 vec ? vec : Vector4.zero;
        public void SetColor(string name, Color value) => m_props[name] = (Vector4)value;
        public Color GetColor(string name) => GetVector(name);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }

    public partial class Renderer : Component
    {
        private MaterialPropertyBlock m_block;
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;

        // Nothing is drawn; "visible" means it would be drawn.
        public bool isVisible => enabled && gameObject && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        // The stand-in shares the one instance rather than copying it on first access.
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        /// <summary>
        /// Unity's materials getter instantiates copies of the materials for this renderer. Here
        /// the same instances come back in a new array, so edits reach every renderer that shares
        /// them.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public virtual Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }

        // The block's values are copied in, as Unity does.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_block = null;
                return;
            }
            m_block = new MaterialPropertyBlock { m_props = new Dictionary<string, object>(properties.m_props) };
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_props = m_block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(m_block.m_props);
        }

        public bool HasPropertyBlock() => m_block != null && !m_block.isEmpty;

        internal override Component CloneComponent()
        {
            var copy = (Renderer)base.CloneComponent();
            copy.m_materials = (Material[])m_materials.Clone();
            copy.m_block = null;
            if (m_block != null) copy.SetPropertyBlock(m_block);
            return copy;
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class ParticleSystemRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter instantiates a copy owned by this filter on first access. Here it
        /// returns the shared mesh, so edits reach every filter that uses it.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private int[] m_triangles = new int[0];

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        // Triangle indices must lie within the vertices, as Unity checks.
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                int[] t = value ?? new int[0];
                // Only the index range is checked here. Unity also rejects an index count that is
                // not a multiple of 3.
                foreach (int i in t)
                {
                    if (i < 0 || i >= m_vertices.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Length + ", VertexCount: " + m_vertices.Length);
                        return;
                    }
                }
                m_triangles = (int[])t.Clone();
                RecalculateBounds();
            }
        }

        /// <summary>
        /// Any length is accepted here, whereas Unity rejects uv, normals and colors arrays whose
        /// length differs from the vertex count.
        /// </summary>
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals, summed per vertex (Unity's winding: clockwise faces the viewer).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                Vector3 a = m_vertices[m_triangles[i]], b = m_vertices[m_triangles[i + 1]], c = m_vertices[m_triangles[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                n[m_triangles[i]] += face;
                n[m_triangles[i + 1]] += face;
                n[m_triangles[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_triangles = new int[0];
            uv = new Vector2[0];
            normals = new Vector3[0];
            colors = new Color[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        internal static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Quad:
                    // Faces -Z, as Unity's quad.
                    mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                    mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                    mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
                    break;
                // Only four corners are used here. Unity's plane is also 10 by 10 units, but it is
                // subdivided into a 10 by 10 grid of 121 vertices.
                case PrimitiveType.Plane:
                    mesh.vertices = new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) };
                    mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                    mesh.triangles = new[] { 0, 2, 3, 0, 3, 1 };
                    break;
                // Every other type, Sphere, Capsule and Cylinder included, gets this eight-vertex
                // cube without uvs, whereas Unity builds the real shape. Unity's cube has 24
                // vertices, so each face has its own normals. Here the shared corners make
                // RecalculateNormals average three faces, so each normal points diagonally.
                default:
                    var v = new Vector3[8];
                    for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    mesh.vertices = v;
                    mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
                    break;
            }
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine.Networking
{
    // Only named as a type by the plugin; no requests are made.
    public partial class UnityWebRequest : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
