// Stand-in for UnityEngine (rendering): plain working behaviour written from the mod's callers; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{

public enum LineAlignment { View = 0, TransformZ = 1 }
public enum LightType { Spot = 0, Directional = 1, Point = 2 }
public enum LightShadows { None = 0 }

public class Renderer : Component
{
    Material[] mats = new Material[0];
    bool own;
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material[] sharedMaterials
    {
        get => (Material[])mats.Clone();
        set { mats = value != null ? (Material[])value.Clone() : new Material[0]; own = false; }
    }
    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set
        {
            if (mats.Length == 0) mats = new Material[1];
            mats[0] = value;
            own = false;
        }
    }
    public Material[] materials
    {
        get
        {
            if (!own)
            {
                for (int i = 0; i < mats.Length; i++) if (mats[i] != null) mats[i] = new Material(mats[i]);
                own = true;
            }
            return (Material[])mats.Clone();
        }
        set => sharedMaterials = value;
    }
    public Material material
    {
        get
        {
            var m = materials;
            return m.Length > 0 ? m[0] : null;
        }
        set => sharedMaterial = value;
    }
    public Bounds bounds
    {
        get
        {
            var pts = new List<Vector3>();
            var mesh = this is MeshRenderer ? GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh != null)
            {
                Vector3 c = mesh.bounds.center, e = mesh.bounds.extents;
                for (int i = 0; i < 8; i++)
                    pts.Add(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            }
            else if (this is LineRenderer line && line.positionCount > 0)
                for (int i = 0; i < line.positionCount; i++)
                    pts.Add(line.useWorldSpace ? line.GetPosition(i) : transform.TransformPoint(line.GetPosition(i)));
            else pts.Add(transform.position);
            return Shape.Around(pts);
        }
    }
}

public class MeshRenderer : Renderer {}
/// <summary>
/// Its bounds come out as a single point at the transform position here, since only MeshRenderer
/// reads a mesh; Unity bounds a skinned renderer by its skinned mesh.
/// </summary>
public class SkinnedMeshRenderer : Renderer {}

public class LineRenderer : Renderer
{
    Vector3[] points = new Vector3[0];
    public int positionCount
    {
        get => points.Length;
        set => System.Array.Resize(ref points, System.Math.Max(0, value));
    }
    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public LineAlignment alignment { get; set; }
    public int numCapVertices { get; set; }
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }
    public Gradient colorGradient { get; set; }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Vector3 GetPosition(int index) => points[index];
    public void SetPositions(Vector3[] positions)
    {
        System.Array.Copy(positions, points, System.Math.Min(positions.Length, points.Length));
    }
    public int GetPositions(Vector3[] positions)
    {
        int n = System.Math.Min(positions.Length, points.Length);
        System.Array.Copy(points, positions, n);
        return n;
    }
}

public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float minVertexDistance { get; set; } = 0.1f;
    public bool emitting { get; set; } = true;
    public LineAlignment alignment { get; set; }
    public int numCapVertices { get; set; }
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }
    public Gradient colorGradient { get; set; }
    public void Clear() { }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class LODGroup : Component
{
    public bool enabled { get; set; } = true;
}

public class Shader : Object
{
    internal static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
    /// <summary>
    /// Any name yields a shader here, created once and cached in Found; Unity returns null when no
    /// shader of that name is found.
    /// </summary>
    public static Shader Find(string name)
    {
        if (!Found.TryGetValue(name, out var s)) Found[name] = s = new Shader { name = name };
        return s;
    }
}

public class Material : Object
{
    readonly Dictionary<string, object> props = new Dictionary<string, object>();
    readonly List<string> keywords = new List<string>();
    public Shader shader { get; set; }
    public int renderQueue { get; set; } = -1;
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        shader = source.shader;
        renderQueue = source.renderQueue;
        name = source.name;
        foreach (var kv in source.props) props[kv.Key] = kv.Value;
        keywords.AddRange(source.keywords);
    }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); keywords.AddRange(value); } }
    public bool HasProperty(string name) => props.ContainsKey(name);
    public void SetColor(string name, Color value) => props[name] = value;
    public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
    public void SetFloat(string name, float value) => props[name] = value;
    public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
    public void SetTexture(string name, Texture value) => props[name] = value;
    public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
    public void EnableKeyword(string keyword)
    {
        if (!keywords.Contains(keyword)) keywords.Add(keyword);
    }
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
}

public sealed class Mesh : Object
{
    Vector3[] verts = new Vector3[0], norms = new Vector3[0];
    Vector2[] uvs = new Vector2[0];
    Color[] cols = new Color[0];
    int[] tris = new int[0];
    public IndexFormat indexFormat { get; set; }
    public Bounds bounds { get; set; }
    public int vertexCount => verts.Length;
    public Vector3[] vertices
    {
        get => (Vector3[])verts.Clone();
        set
        {
            verts = (Vector3[])value.Clone();
            RecalculateBounds();
        }
    }
    public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
    public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])value.Clone(); }
    public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
    public void SetNormals(List<Vector3> inNormals) => norms = inNormals.ToArray();
    /// <summary>
    /// Channels other than 0 are dropped here, where Unity stores UVs for each of its channels.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> uvs)
    {
        if (channel == 0) this.uvs = uvs.ToArray();
    }
    /// <summary>
    /// The submesh argument is ignored and the list replaces all triangles, whereas Unity sets only
    /// that submesh's triangles.
    /// </summary>
    public void SetTriangles(List<int> triangles, int submesh) => tris = triangles.ToArray();
    public void RecalculateBounds() => bounds = verts.Length > 0 ? Shape.Around(new List<Vector3>(verts)) : default;
    public void RecalculateNormals()
    {
        norms = new Vector3[verts.Length];
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            var n = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
            for (int k = 0; k < 3; k++) norms[tris[i + k]] += n;
        }
        for (int i = 0; i < norms.Length; i++) norms[i] = norms[i].normalized;
    }
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
}

public sealed class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    /// <summary>
    /// The first enabled camera on an active object is returned here; Unity picks an enabled camera
    /// tagged MainCamera.
    /// </summary>
    public static Camera main
    {
        get
        {
            foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c.enabled && c.gameObject.activeInHierarchy) return c;
            return null;
        }
    }
    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float f = Screen.height * 0.5f / System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
        return new Vector3(Screen.width * 0.5f + l.x * f / z, Screen.height * 0.5f + l.y * f / z, l.z);
    }
}

public static class Graphics
{
    /// <summary>
    /// Pixels are copied by nearest-neighbour index scaling, for example a 4-wide source into a
    /// 2-wide target reads source columns 0 and 2; Unity draws the copy on the GPU through a
    /// material.
    /// </summary>
    public static void Blit(Texture source, RenderTexture dest)
    {
        for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                dest.pixels[y * dest.width + x] = source.pixels.Length == 0 ? default : source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var root in Transform.s_roots.ToArray())
            foreach (var c in root.gameObject.Down(true))
                if (c is T t) found.Add(t);
        foreach (var w in Object.s_assets.ToArray())
            if (w.TryGetTarget(out var o) && o && o is T t) found.Add(t);
        return found.ToArray();
    }
}
}
