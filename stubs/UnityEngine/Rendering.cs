// Stand-in for the Unity engine: meshes, materials, shaders, textures, sprites, renderers, lights, particles; they keep their settings and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Holds rendering settings only, and nothing is drawn, uploaded or simulated. Shader.Find serves a
/// fixed table of shader names with their property lists, which Material.HasProperty checks;
/// materials keep their colours, floats, textures and keywords in dictionaries. Mesh copies its
/// arrays on read and write and bumps m_version on every geometry change, so MeshCollider can
/// rebuild its triangle grid. Renderer.material copies the shared material on first access.
/// Primitives builds cached meshes plus a matching collider for CreatePrimitive.
/// </summary>
public enum LightType { Spot, Directional, Point, Area }
public enum LightShadows { None, Hard, Soft }
public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle, Edge }

/// <summary>
/// SystemInfo.graphicsDeviceType is GraphicsDeviceType.Null when the process was started with
/// -nographics or -batchmode, else Vulkan. Its public setter lets a host run headless in-process (stand-in only).
/// </summary>
public static class SystemInfo
{
    public static GraphicsDeviceType graphicsDeviceType { get; set; } = FromCommandLine();

    static GraphicsDeviceType FromCommandLine()
    {
        foreach (string arg in Environment.GetCommandLineArgs())
            if (string.Equals(arg, "-nographics", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "-batchmode", StringComparison.OrdinalIgnoreCase))
                return GraphicsDeviceType.Null;
        return GraphicsDeviceType.Vulkan;
    }
}

public class Shader : Object
{
    /// <summary>
    /// Only these names are found, so every other name gives null, while Unity's Shader.Find also
    /// finds other shaders included in the build.
    /// </summary>
    static readonly Dictionary<string, string[]> s_builtIn = new Dictionary<string, string[]>
    {
        ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap" },
        ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
        ["Particles/Standard Unlit"] = new[] { "_MainTex", "_Color", "_EmissionColor" },
        ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
        ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
        ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
        ["Unlit/Color"] = new[] { "_Color" },
        ["Unlit/Texture"] = new[] { "_MainTex" },
        ["Hidden/InternalErrorShader"] = new string[0],
    };
    static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();

    internal HashSet<string> m_properties;

    Shader() { }

    /// <summary>A built-in shader by name, or null.</summary>
    public static Shader Find(string name)
    {
        if (name == null || !s_builtIn.TryGetValue(name, out string[] props)) return null;
        if (!s_found.TryGetValue(name, out Shader s) || s.m_destroyed)
            s_found[name] = s = new Shader { m_name = name, m_properties = new HashSet<string>(props) };
        return s;
    }
}

public class Material : Object
{
    Shader m_shader;
    internal Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
    internal Dictionary<string, float> m_floats = new Dictionary<string, float>();
    internal Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
    internal HashSet<string> m_keywords = new HashSet<string>();

    public Material(Shader shader)
    {
        m_shader = shader;
        m_name = shader != null ? shader.name : "";
    }

    public Material(Material source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        m_name = source.m_name;
        m_shader = source.m_shader;
        CopyFrom(source);
    }

    void CopyFrom(Material source)
    {
        m_colors = new Dictionary<string, Color>(source.m_colors);
        m_floats = new Dictionary<string, float>(source.m_floats);
        m_textures = new Dictionary<string, Texture>(source.m_textures);
        m_keywords = new HashSet<string>(source.m_keywords);
    }

    internal override void OnCloned() => CopyFrom(this);

    public Shader shader { get => m_shader; set => m_shader = value; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    /// <summary>Whether the material's shader declares the property.</summary>
    public bool HasProperty(string name) => name != null && m_shader?.m_properties != null && m_shader.m_properties.Contains(name);

    public void SetColor(string name, Color value) => m_colors[name] = value;
    public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : (name == "_Color" ? Color.white : Color.clear);
    public void SetFloat(string name, float value) => m_floats[name] = value;
    public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;
    public void SetTexture(string name, Texture value) => m_textures[name] = value;
    public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
}

public class Texture : Object
{
    internal int m_width, m_height;

    public int width => m_width;
    public int height => m_height;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
}

public class Texture2D : Texture
{
    Color[] m_pixels;
    static Texture2D s_white;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        m_width = Math.Max(1, width);
        m_height = Math.Max(1, height);
        format = textureFormat;
        m_pixels = new Color[m_width * m_height];
    }

    internal override void OnCloned() => m_pixels = (Color[])m_pixels.Clone();

    public TextureFormat format { get; }

    /// <summary>A shared 4x4 white texture.</summary>
    public static Texture2D whiteTexture
    {
        get
        {
            if (s_white == null)
            {
                s_white = new Texture2D(4, 4) { m_name = "UnityWhite" };
                Array.Fill(s_white.m_pixels, Color.white);
            }
            return s_white;
        }
    }

    /// <summary>
    /// Coordinates outside the texture are ignored here, whereas Unity clamps or repeats them
    /// according to the wrap mode.
    /// </summary>
    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color;
    }


    public void SetPixels(Color[] colors)
    {
        if (colors == null || colors.Length != m_pixels.Length)
            throw new ArgumentException("Array size must be at least width*height");
        Array.Copy(colors, m_pixels, m_pixels.Length);
    }


    /// <summary>
    /// Nothing is uploaded: the pixels live only in m_pixels, while Unity's Apply sends them to the
    /// GPU.
    /// </summary>
    public void Apply() { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }

    Sprite() { }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
        new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
}

public class Mesh : Object
{
    internal Vector3[] m_vertices = new Vector3[0];
    internal Vector3[] m_normals = new Vector3[0];
    internal Vector2[] m_uv = new Vector2[0];
    internal int[] m_triangles = new int[0];
    Bounds m_bounds;
    /// <summary>Bumped on every geometry change, so colliders can rebuild what they cache.</summary>
    internal int m_version;

    public Mesh() { }

    internal override void OnCloned()
    {
        m_vertices = (Vector3[])m_vertices.Clone();
        m_normals = (Vector3[])m_normals.Clone();
        m_uv = (Vector2[])m_uv.Clone();
        m_triangles = (int[])m_triangles.Clone();
    }

    public Bounds bounds { get => m_bounds; set => m_bounds = value; }

    public Vector3[] vertices
    {
        get => (Vector3[])m_vertices.Clone();
        set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); m_version++; RecalculateBounds(); }
    }

    public Vector3[] normals
    {
        get => (Vector3[])m_normals.Clone();
        set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone();
    }


    public int[] triangles
    {
        get => (int[])m_triangles.Clone();
        set => SetTriangles(value ?? new int[0], 0);
    }

    public void Clear()
    {
        m_vertices = new Vector3[0];
        m_normals = new Vector3[0];
        m_uv = new Vector2[0];
        m_triangles = new int[0];
        m_bounds = default;
        m_version++;
    }

    public void SetVertices(List<Vector3> inVertices)
    {
        m_vertices = inVertices.ToArray();
        m_version++;
        RecalculateBounds();
    }

    public void SetUVs(int channel, List<Vector2> uvs)
    {
        // Only channel 0 is kept here, while Unity also stores the other UV channels.
        if (channel == 0) m_uv = uvs.ToArray();
    }

    public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);

    /// <summary>
    /// The submesh argument is ignored, so one index list serves the whole mesh, whereas Unity sets
    /// the indices of that submesh only.
    /// </summary>
    public void SetTriangles(int[] inTriangles, int submesh)
    {
        if (inTriangles.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3");
        foreach (int i in inTriangles)
            if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Triangle index out of range of the vertices");
        m_triangles = (int[])inTriangles.Clone();
        m_version++;
        RecalculateBounds();
    }

    public void RecalculateBounds()
    {
        if (m_vertices.Length == 0) { m_bounds = default; return; }
        Vector3 lo = m_vertices[0], hi = m_vertices[0];
        foreach (Vector3 v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
        var b = new Bounds();
        b.SetMinMax(lo, hi);
        m_bounds = b;
    }

    /// <summary>Area-weighted vertex normals from the triangles (front faces wind clockwise).</summary>
    public void RecalculateNormals()
    {
        var n = new Vector3[m_vertices.Length];
        for (int i = 0; i + 2 < m_triangles.Length; i += 3)
        {
            int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
            Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
            n[a] += face;
            n[b] += face;
            n[c] += face;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        m_normals = n;
    }
}

public class Renderer : Component
{
    Material m_sharedMaterial;
    bool m_materialInstanced;

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;

    public Material sharedMaterial
    {
        get => m_sharedMaterial;
        set { m_sharedMaterial = value; m_materialInstanced = false; }
    }

    /// <summary>The renderer's own copy of its material, made on first access.</summary>
    public Material material
    {
        get
        {
            if (!m_materialInstanced && m_sharedMaterial != null)
            {
                m_sharedMaterial = new Material(m_sharedMaterial) { name = m_sharedMaterial.name + " (Instance)" };
                m_materialInstanced = true;
            }
            return m_sharedMaterial;
        }
        set => sharedMaterial = value;
    }


    internal override void OnCloned() => m_materialInstanced = false;
}

public class MeshRenderer : Renderer { }

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// Returns the shared mesh itself, while Unity's mesh getter gives the filter its own copy on
    /// first access; edits made here therefore reach every user of the mesh.
    /// </summary>
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public class LineRenderer : Renderer
{
    Vector3[] m_positions = new Vector3[2];

    public bool useWorldSpace { get; set; } = true;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public bool loop { get; set; }

    public int positionCount
    {
        get => m_positions.Length;
        set => Array.Resize(ref m_positions, Math.Max(0, value));
    }

    public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    public Vector3 GetPosition(int index) => m_positions[index];

    internal override void OnCloned()
    {
        base.OnCloned();
        m_positions = (Vector3[])m_positions.Clone();
    }
}

public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float minVertexDistance { get; set; } = 0.1f;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public bool emitting { get; set; } = true;

    /// <summary>
    /// Does nothing, since no trail points are ever recorded.
    /// </summary>
    public void Clear() { }
}

public class ParticleSystemRenderer : Renderer { }

public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public Color color { get; set; } = Color.white;
    public LightShadows shadows { get; set; } = LightShadows.None;
}

public class ParticleSystem : Component
{
    // Module settings live here; the module structs read and write them through their reference.
    bool m_loop = true;
    bool m_playOnAwake = true;
    ParticleSystemSimulationSpace m_simulationSpace;
    MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_gravityModifier = 0f, m_rateOverTime = 10f;
    MinMaxGradient m_startColor = Color.white;
    int m_maxParticles = 1000;
    ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
    float m_shapeAngle = 25f, m_shapeRadius = 1f;
    bool m_playing;

    internal override void OnAdded()
    {
        if (m_gameObject.GetComponent<ParticleSystemRenderer>() == null) m_gameObject.AddComponent<ParticleSystemRenderer>();
    }

    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public ShapeModule shape => new ShapeModule(this);

    public bool isPlaying => m_playing;

    /// <summary>
    /// Play and Stop only set the flag. No particles are emitted, and playOnAwake never starts
    /// playback the way it does in Unity.
    /// </summary>
    public void Play() => m_playing = true;
    public void Stop() => m_playing = false;
    public void Clear() { }

    public struct MinMaxCurve
    {
        public float constantMin;
        public float constantMax;

        public MinMaxCurve(float constant) { constantMin = constant; constantMax = constant; }
        public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

        public float constant { get => constantMax; set { constantMin = value; constantMax = value; } }

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public struct MinMaxGradient
    {
        public Color color;

        public MinMaxGradient(Color color) { this.color = color; }

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
    }

    public struct MainModule
    {
        readonly ParticleSystem m_ps;
        internal MainModule(ParticleSystem ps) { m_ps = ps; }

        public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
        public bool playOnAwake { get => m_ps.m_playOnAwake; set => m_ps.m_playOnAwake = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => m_ps.m_simulationSpace; set => m_ps.m_simulationSpace = value; }
        public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
        public MinMaxCurve startSpeed { get => m_ps.m_startSpeed; set => m_ps.m_startSpeed = value; }
        public MinMaxCurve startSize { get => m_ps.m_startSize; set => m_ps.m_startSize = value; }
        public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
        public MinMaxCurve gravityModifier { get => m_ps.m_gravityModifier; set => m_ps.m_gravityModifier = value; }
        public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
    }

    public struct EmissionModule
    {
        readonly ParticleSystem m_ps;
        internal EmissionModule(ParticleSystem ps) { m_ps = ps; }

        public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
    }

    public struct ShapeModule
    {
        readonly ParticleSystem m_ps;
        internal ShapeModule(ParticleSystem ps) { m_ps = ps; }

        public ParticleSystemShapeType shapeType { get => m_ps.m_shapeType; set => m_ps.m_shapeType = value; }
        public float angle { get => m_ps.m_shapeAngle; set => m_ps.m_shapeAngle = value; }
        public float radius { get => m_ps.m_shapeRadius; set => m_ps.m_shapeRadius = value; }
    }
}

/// <summary>CreatePrimitive: a MeshFilter with a simple mesh, a MeshRenderer with the default material, and a collider.</summary>
static class Primitives
{
    static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new Dictionary<PrimitiveType, Mesh>();
    static Material s_default;

    internal static GameObject Create(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
        if (s_default == null) s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        go.AddComponent<MeshRenderer>().sharedMaterial = s_default;
        switch (type)
        {
            case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Capsule:
            case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            default: go.AddComponent<MeshCollider>().sharedMesh = MeshFor(type); break;
        }
        return go;
    }

    static Mesh MeshFor(PrimitiveType type)
    {
        if (s_meshes.TryGetValue(type, out Mesh m) && m != null) return m;
        m = new Mesh { name = type.ToString() };
        switch (type)
        {
            case PrimitiveType.Plane: Quad(m, 10f, horizontal: true); break;
            case PrimitiveType.Quad: Quad(m, 1f, horizontal: false); break;
            case PrimitiveType.Cube: Box(m, Vector3.one); break;
            // Sphere, capsule and cylinder meshes are boxes here (1 by 2 by 1 for the last two),
            // unlike Unity's rounded primitive meshes.
            case PrimitiveType.Sphere: Box(m, Vector3.one); break;
            default: Box(m, new Vector3(1f, 2f, 1f)); break;
        }
        m.RecalculateNormals();
        s_meshes[type] = m;
        return m;
    }

    static void Quad(Mesh m, float size, bool horizontal)
    {
        float h = size * 0.5f;
        m.SetVertices(horizontal
            ? new List<Vector3> { new Vector3(-h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h), new Vector3(h, 0f, -h) }
            : new List<Vector3> { new Vector3(-h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f), new Vector3(h, -h, 0f) });
        m.SetUVs(0, new List<Vector2> { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
        m.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
    }

    /// <summary>A box of the given size centred on the origin, faces wound clockwise seen from outside.</summary>
    static void Box(Mesh m, Vector3 size)
    {
        Vector3 e = size * 0.5f;
        var verts = new List<Vector3>();
        var tris = new List<int>();
        Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Vector3 n in normals)
        {
            // Two axes spanning the face, chosen so that (u x v) points along n.
            Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 v = Vector3.Cross(n, u);
            u = Vector3.Cross(v, n);
            Vector3 c = Vector3.Scale(n, e);
            Vector3 du = Vector3.Scale(u, e), dv = Vector3.Scale(v, e);
            int i = verts.Count;
            verts.Add(c - du - dv);
            verts.Add(c - du + dv);
            verts.Add(c + du + dv);
            verts.Add(c + du - dv);
            // Cross(b-a, c-a) = Cross(2dv, 2du+2dv) ~ Cross(v,u) = -n with this order, so wind a,c,b.
            tris.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }
        m.SetVertices(verts);
        m.SetTriangles(tris, 0);
    }
}
