// Stand-in for Unity's engine: meshes and renderers. They keep their data; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    /// <summary>
    /// Unity also has TwoSided and ShadowsOnly, which this stub lacks.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect }

    public sealed class Mesh : Object
    {
        // The getters hand out copies and the setters take copies, as Unity's do.
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color32[] cols = new Color32[0];
        int[] tris = new int[0];

        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } set { uvs = (Vector2[])value.Clone(); } }
        public Color32[] colors32 { get { return (Color32[])cols.Clone(); } set { cols = (Color32[])value.Clone(); } }
        // Setting triangles recalculates the bounds, as in Unity.
        public int[] triangles { get { return (int[])tris.Clone(); } set { tris = (int[])value.Clone(); RecalculateBounds(); } }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here; in Unity it is false for a mesh imported without Read/Write enabled.
        /// </summary>
        public bool isReadable => true;

        public void SetVertices(List<Vector3> inVertices) { verts = inVertices.ToArray(); }

        /// <summary>
        /// The submesh argument is ignored and the whole triangle list is replaced, whereas Unity
        /// keeps a separate list for each submesh and reports an error for a submesh index the mesh
        /// does not have.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }

        // Only UV channel 0 is used by the game.
        public void SetUVs(int channel, List<Vector2> inUvs) { if (channel == 0) uvs = inUvs.ToArray(); }

        // A hint for the GPU upload; there is none here.
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            for (int i = 1; i < verts.Length; i++)
            {
                Vector3 v = verts[i];
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Smooth normals: each vertex gets the area-weighted mean of the faces that share it.
        // Front faces wind clockwise seen from the front, so a face's normal is (b-a) x (c-a).
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] = n[a] + face; n[b] = n[b] + face; n[c] = n[c] + face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        // Per-renderer overrides, copied from the last block set.
        internal Dictionary<string, Color> blockColors = new Dictionary<string, Color>();

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // Passing null throws here, while Unity treats null as clearing the renderer's block.
            blockColors = new Dictionary<string, Color>(properties.colors);
        }

        // World-space box around the mesh's bounds as placed by the transform.
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                // A SpriteRenderer has no MeshFilter, so here it gets zero-size bounds at its
                // position, while Unity sizes a sprite renderer's bounds from its sprite.
                if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = f.sharedMesh.bounds;
                Vector3 c = local.center, e = local.extents;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(c + new Vector3(
                        (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (i == 0) { min = p; max = p; continue; }
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
                                    uint extrude, SpriteMeshType meshType)
        {
            // Extrude and meshType are ignored, and the pivot is kept as given, normalised to the
            // rect, whereas Unity's Sprite.pivot reports it in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    // The shared meshes of GameObject.CreatePrimitive, at Unity's sizes: cube 1, sphere diameter 1,
    // cylinder height 2 and diameter 1, quad 1x1 in XY facing -Z.
    internal static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> made = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// Unity's primitives also carry UVs and tangents, but these meshes have none. The sphere
        /// and cylinder use this stub's own tessellation, so their vertex counts need not match
        /// Unity's.
        /// </summary>
        internal static Mesh Get(PrimitiveType t)
        {
            Mesh m;
            if (made.TryGetValue(t, out m) && m != null) return m;
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<int> tri = new List<int>();
            if (t == PrimitiveType.Cube)
            {
                Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 f in axes)
                {
                    Vector3 up = f.y == 0f ? Vector3.up : Vector3.forward;
                    Face(v, n, tri, f * 0.5f, Vector3.Cross(f, up) * 0.5f, up * 0.5f, f);
                }
            }
            else if (t == PrimitiveType.Quad)
                Face(v, n, tri, Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f, Vector3.back);
            else if (t == PrimitiveType.Sphere)
            {
                const int lat = 16, lon = 24;
                for (int y = 0; y <= lat; y++)
                    for (int x = 0; x <= lon; x++)
                    {
                        float th = Mathf.PI * y / lat, ph = 2f * Mathf.PI * x / lon;
                        Vector3 d = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                        v.Add(d * 0.5f); n.Add(d);
                        if (y > 0 && x > 0)
                        {
                            int c = y * (lon + 1) + x, l = c - 1, u = c - lon - 1, ul = u - 1;
                            if (y > 1) tri.AddRange(new[] { ul, u, l });
                            if (y < lat) tri.AddRange(new[] { u, c, l });
                        }
                    }
            }
            else
            {
                // Cylinder: a smooth side and two flat caps.
                const int seg = 20;
                for (int i = 0; i <= seg; i++)
                {
                    float a = 2f * Mathf.PI * i / seg;
                    Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v.Add(d * 0.5f + Vector3.down); n.Add(d);
                    v.Add(d * 0.5f + Vector3.up); n.Add(d);
                    if (i > 0) { int k = 2 * i; tri.AddRange(new[] { k - 2, k - 1, k, k, k - 1, k + 1 }); }
                }
                for (int side = -1; side <= 1; side += 2)
                {
                    int centre = v.Count;
                    Vector3 up = Vector3.up * side;
                    v.Add(up); n.Add(up);
                    for (int i = 0; i < seg; i++)
                    {
                        float a = 2f * Mathf.PI * i / seg;
                        v.Add(new Vector3(Mathf.Cos(a) * 0.5f, side, Mathf.Sin(a) * 0.5f)); n.Add(up);
                        int p = centre + 1 + i, q = centre + 1 + (i + 1) % seg;
                        if (side > 0) tri.AddRange(new[] { centre, q, p });
                        else tri.AddRange(new[] { centre, p, q });
                    }
                }
            }
            m = new Mesh();
            m.name = t.ToString();
            m.SetVertices(v);
            m.normals = n.ToArray();
            m.SetTriangles(tri, 0);
            made[t] = m;
            return m;
        }

        // A square centred on c with half-axes u (right) and v (up), facing normal.
        static void Face(List<Vector3> v, List<Vector3> n, List<int> tri, Vector3 c, Vector3 u, Vector3 up, Vector3 normal)
        {
            int k = v.Count;
            v.Add(c - u - up); v.Add(c + u - up); v.Add(c - u + up); v.Add(c + u + up);
            for (int i = 0; i < 4; i++) n.Add(normal);
            tri.AddRange(new[] { k, k + 2, k + 1, k + 2, k + 3, k + 1 });
        }
    }
}
