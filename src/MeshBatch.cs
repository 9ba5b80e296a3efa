using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Vertex-coloured mesh builder for the procedural models. Boxes, prisms, frustums, rods,
    /// quads and triangles go into one list each of vertices, normals, colours and uvs; Build
    /// turns them into a mesh. Every face has its own vertices and one flat normal, so each face
    /// is shaded on its own. A face shows from the side its normal points to: for Quad and Tri
    /// that is Cross(b - a, c - a); the solids face outward.
    /// </summary>
    public class MeshBatch
    {
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector3> norms = new List<Vector3>();
        readonly List<Color32> cols = new List<Color32>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> tris = new List<int>();

        /// <summary>Axis-aligned box with all six faces.</summary>
        public void Box(Vector3 center, Vector3 size, Color32 col)
        {
            BoxYaw(center, size, 0f, col, 63);
        }

        /// <summary>
        /// Box turned by yawDeg about +Y (the sense of Models.RotY). faceMask has one bit a face, in
        /// the box's own axes: 1 +X, 2 -X, 4 +Y, 8 -Y, 16 +Z, 32 -Z. So 63 is all of them, 55 all
        /// but the bottom and 4 the top alone. Face normals are the box axes themselves, so even a
        /// box thinner than a millimetre gets unit normals.
        /// </summary>
        public void BoxYaw(Vector3 center, Vector3 size, float yawDeg, Color32 col, int faceMask)
        {
            Vector3 x = Models.RotY(Vector3.right, yawDeg), y = Vector3.up, z = Models.RotY(Vector3.forward, yawDeg);
            Vector3 hx = x * (size.x * 0.5f), hy = y * (size.y * 0.5f), hz = z * (size.z * 0.5f);
            // Each face passes (v, u) with Cross(v, u) along its outward normal.
            if ((faceMask & 1) != 0) Face(center + hx, hy, hz, x, col);
            if ((faceMask & 2) != 0) Face(center - hx, hz, hy, -x, col);
            if ((faceMask & 4) != 0) Face(center + hy, hz, hx, y, col);
            if ((faceMask & 8) != 0) Face(center - hy, hx, hz, -y, col);
            if ((faceMask & 16) != 0) Face(center + hz, hx, hy, z, col);
            if ((faceMask & 32) != 0) Face(center - hz, hy, hx, -z, col);
        }

        void Face(Vector3 f, Vector3 v, Vector3 u, Vector3 n, Color32 col)
        {
            Add(f - u - v, f - u + v, f + u + v, f + u - v, n, col);
        }

        /// <summary>N-sided cylinder centred on center along axis; caps closes both ends.</summary>
        public void Prism(Vector3 center, Vector3 axis, float r, float len, int sides, Color32 col, bool caps)
        {
            Frustum(center, axis, r, r, len, sides, col, caps, caps);
        }

        /// <summary>
        /// N-sided truncated cone centred on center along axis: radius r0 at the bottom end,
        /// center - axis * len / 2, and r1 at the top end. The caps face away along -axis and +axis.
        /// </summary>
        public void Frustum(Vector3 center, Vector3 axis, float r0, float r1, float len, int sides, Color32 col, bool bottomCap, bool topCap)
        {
            Vector3 a = Unit(axis, Vector3.up);
            // u and v span the ring; v = Cross(u, a) makes the side quads below face outward.
            Vector3 u = Unit(Vector3.Cross(Mathf.Abs(a.y) < 0.9f ? Vector3.up : Vector3.right, a), Vector3.forward);
            Vector3 v = Vector3.Cross(u, a);
            Vector3 s = center - a * (len * 0.5f), e = center + a * (len * 0.5f);
            float step = 2f * Mathf.PI / sides;
            var ring = new Vector3[sides];
            for (int i = 0; i < sides; i++) ring[i] = u * Mathf.Cos(i * step) + v * Mathf.Sin(i * step);
            for (int i = 0; i < sides; i++)
            {
                Vector3 d0 = ring[i], d1 = ring[(i + 1) % sides];
                Vector3 s0 = s + d0 * r0, s1 = s + d1 * r0, e0 = e + d0 * r1, e1 = e + d1 * r1;
                // A side of no area (zero length and equal radii, as in a zero-length rod) takes
                // the outward direction through its middle.
                Vector3 mid = u * Mathf.Cos((i + 0.5f) * step) + v * Mathf.Sin((i + 0.5f) * step);
                Add(s0, e0, e1, s1, Unit(Vector3.Cross(e1 - s0, s1 - e0), mid), col);
            }
            // Caps are fans over the ring with the axis as their normal.
            for (int i = 1; i + 1 < sides; i++)
            {
                if (bottomCap) AddTri(s + ring[0] * r0, s + ring[i] * r0, s + ring[i + 1] * r0, -a, col);
                if (topCap) AddTri(e + ring[0] * r1, e + ring[i + 1] * r1, e + ring[i] * r1, a, col);
            }
        }

        /// <summary>Capped cylinder from a to b; a == b gives a zero-length rod with unit normals.</summary>
        public void Rod(Vector3 a, Vector3 b, float r, int sides, Color32 col)
        {
            Frustum((a + b) * 0.5f, b - a, r, r, (b - a).magnitude, sides, col, true, true);
        }

        /// <summary>Triangles a-b-c and a-c-d, facing Cross(b - a, c - a).</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 col)
        {
            // The cross of the diagonals sums both triangles, so a quad with one collapsed edge
            // still gets the direction of its other half.
            Add(a, b, c, d, Unit(Vector3.Cross(c - a, d - b), Vector3.up), col);
        }

        /// <summary>Quad with atlas uvs ua..ud at its corners.</summary>
        public void QuadUV(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Color32 col)
        {
            Quad(a, b, c, d, col);
            int i = uvs.Count - 4;
            uvs[i] = ua; uvs[i + 1] = ub; uvs[i + 2] = uc; uvs[i + 3] = ud;
        }

        /// <summary>Triangle facing Cross(b - a, c - a).</summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Color32 col)
        {
            AddTri(a, b, c, Unit(Vector3.Cross(b - a, c - a), Vector3.up), col);
        }

        /// <summary>
        /// A readable mesh with vertices, normals, colours, uvs and triangles; 32-bit indices once
        /// it passes 65535 vertices.
        /// </summary>
        public Mesh Build(string name)
        {
            var m = new Mesh();
            m.name = name;
            // The format has to be set before the vertices go in.
            if (verts.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = verts.ToArray();
            m.normals = norms.ToArray();
            m.colors32 = cols.ToArray();
            m.uv = uvs.ToArray();
            m.triangles = tris.ToArray();
            return m;
        }

        void Add(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Color32 col)
        {
            int i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            for (int k = 0; k < 4; k++) { norms.Add(n); cols.Add(col); uvs.Add(Vector2.zero); }
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
        }

        void AddTri(Vector3 a, Vector3 b, Vector3 c, Vector3 n, Color32 col)
        {
            int i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c);
            for (int k = 0; k < 3; k++) { norms.Add(n); cols.Add(col); uvs.Add(Vector2.zero); }
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
        }

        /// <summary>
        /// n scaled to unit length in doubles. Vector3.normalized gives zero below a length of
        /// 1e-5, which the sub-millimetre hand faces reach; only a face of no area takes fallback.
        /// </summary>
        static Vector3 Unit(Vector3 n, Vector3 fallback)
        {
            double x = n.x, y = n.y, z = n.z;
            double m = System.Math.Sqrt(x * x + y * y + z * z);
            if (m == 0.0) return fallback;
            return new Vector3((float)(x / m), (float)(y / m), (float)(z / m));
        }
    }
}
