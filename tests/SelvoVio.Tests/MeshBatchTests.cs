/*
 * Checks the meshes MeshBatch builds: boxes, prisms, frustums, rods, quads and triangles, plus the
 * kitchen room built from them. Most tests build one shape, then run the mesh through CheckFaces,
 * which asserts per-triangle normals, winding and outward facing and returns the distinct face
 * directions. Has and the face counts then show which sides exist. TopAt looks for an upward face
 * at a given height under a point, which places the mug and candle on the kitchen worktop.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SelvoVio.Tests
{
    // The procedural mesh builder every model uses, and the kitchen room built with it.
    public class MeshBatchTests
    {
        /// <summary>
        /// Only the length of the colour array is checked, so any opaque colour serves.
        /// </summary>
        static readonly Color32 Grey = new Color32(128, 128, 128, 255);

        // Every triangle: unit normals, one normal for its three corners, wound so that
        // Cross(b - a, c - a) agrees with the normal, and, for a convex solid around axisA-axisB,
        // facing away from that axis. Returns the distinct face normals.
        static System.Collections.Generic.List<Vector3> CheckFaces(Mesh m, Vector3 axisA, Vector3 axisB, bool solid)
        {
            Vector3[] v = m.vertices, n = m.normals;
            int[] t = m.triangles;
            // Each vertex must carry a normal, a colour and a UV, or the per-triangle lookups
            // below could run past the shorter arrays.
            Assert.Equal(v.Length, n.Length);
            Assert.Equal(v.Length, m.colors32.Length);
            Assert.Equal(v.Length, m.uv.Length);
            var faces = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i < t.Length; i += 3)
            {
                // The normal is read from the first corner only; the next two asserts then require
                // flat shading, with no vertex shared across faces of different direction.
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]], f = n[t[i]];
                Assert.InRange(f.magnitude, 0.999f, 1.001f);
                Assert.Equal(f, n[t[i + 1]]);
                Assert.Equal(f, n[t[i + 2]]);
                // The test uses >= rather than >, so degenerate triangles with a zero cross
                // product pass, such as those from the zero-width quad and the zero-length rod.
                Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), f) >= 0f, "winding against the normal at triangle " + i / 3);
                if (solid)
                {
                    Vector3 mid = (a + b + c) / 3f, axis = axisB - axisA;
                    // The centroid is projected onto the segment and clamped to 0..1, so a face
                    // beyond either end is measured from that end. Example: the prism's top cap
                    // has its centroid at y 2.5 on the axis 1.5..2.5, so s is 1 and the offset
                    // from (1, 2.5, 3) is zero. A zero-length axis collapses to the point axisA.
                    float s = axis.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(mid - axisA, axis) / axis.sqrMagnitude) : 0f;
                    // The small negative tolerance lets a cap whose centroid sits on the axis pass
                    // with a dot of about zero.
                    Assert.True(Vector3.Dot(mid - (axisA + axis * s), f) > -1e-6f, "inward face at triangle " + i / 3);
                }
                // A dot above 0.9999 merges directions within about a degree, so the returned
                // count is the number of distinct face directions, for example 6 for a box.
                if (!faces.Exists(x => Vector3.Dot(x, f) > 0.9999f)) faces.Add(f);
            }
            return faces;
        }

        static bool Has(System.Collections.Generic.List<Vector3> faces, Vector3 dir)
        {
            // The direction is normalized here, so callers may pass a vector of any length.
            return faces.Exists(x => Vector3.Dot(x, dir.normalized) > 0.9999f);
        }

        [Fact]
        public void BoxesFaceOutwardAlongTheirTurnedAxesAndKeepOnlyMaskedFaces()
        {
            var b = new MeshBatch();
            // Mask 63 sets all six bits: six faces of 4 corners each, hence 24 vertices.
            b.BoxYaw(Vector3.zero, new Vector3(2f, 1f, 0.5f), 30f, Grey, 63);
            Mesh all = b.Build("all");
            Assert.Equal(24, all.vertices.Length);
            var faces = CheckFaces(all, Vector3.zero, Vector3.zero, true);
            Assert.Equal(6, faces.Count);
            // Yaw in the sense of Quaternion.Euler(0, yaw, 0): the long side lies along the turned +X.
            Vector3 x = Quaternion.Euler(0f, 30f, 0f) * Vector3.right;
            Assert.True(Has(faces, x) && Has(faces, -x) && Has(faces, Vector3.up) && Has(faces, Vector3.down));
            // With size (2, 1, 0.5), every corner lies exactly 1 from the centre along the turned
            // X, so size is the full extent.
            foreach (Vector3 p in all.vertices) Assert.Equal(1f, Mathf.Abs(Vector3.Dot(p, x)), 4);

            b = new MeshBatch();
            // Mask 55 is 63 with the bit of value 8 cleared, and the check below shows that this
            // drops the bottom face.
            b.BoxYaw(Vector3.zero, Vector3.one, 0f, Grey, 55);
            faces = CheckFaces(b.Build("open"), Vector3.zero, Vector3.zero, true);
            Assert.Equal(5, faces.Count);
            Assert.False(Has(faces, Vector3.down));

            b = new MeshBatch();
            // Mask 4 keeps only the top face: 4 vertices and a single up normal.
            b.BoxYaw(new Vector3(0f, 0.59f, 0f), new Vector3(0.36f, 0.006f, 0.34f), 0f, Grey, 4);
            Mesh top = b.Build("sheet");
            Assert.Equal(4, top.vertices.Length);
            Assert.Equal(new[] { Vector3.up }, CheckFaces(top, Vector3.zero, Vector3.zero, false).ToArray());

            // The hand's palm crease: far under a millimetre on two axes, still unit normals.
            b = new MeshBatch();
            // The size works out to about 0.056 by 0.0012 by 0.0025, so normals come from edges
            // about a millimetre long.
            b.Box(new Vector3(0.01f, -0.012f, 0.013f), new Vector3(.05f, .0011f, .0022f) * 1.12f, Grey);
            Assert.Equal(6, CheckFaces(b.Build("crease"), new Vector3(0.01f, -0.012f, 0.013f), new Vector3(0.01f, -0.012f, 0.013f), true).Count);
        }

        [Fact]
        public void PrismsFrustumsAndRodsFaceOutwardWithCapsOnTheAxis()
        {
            var b = new MeshBatch();
            // Eight side normals plus two caps give 10 directions. Centre y 2 and length 1 put the
            // axis ends at y 1.5 and 2.5.
            b.Prism(new Vector3(1f, 2f, 3f), Vector3.up, 0.5f, 1f, 8, Grey, true);
            var faces = CheckFaces(b.Build("prism"), new Vector3(1f, 1.5f, 3f), new Vector3(1f, 2.5f, 3f), true);
            Assert.Equal(10, faces.Count);
            Assert.True(Has(faces, Vector3.up) && Has(faces, Vector3.down));

            // Along Vector3.down, r0 sits at center - axis * len / 2, the upper end, and only the top
            // cap (the lower end, facing down) is built.
            b = new MeshBatch();
            b.Frustum(new Vector3(0f, -0.34f, 0f), Vector3.down, 0.085f, 0.062f, 0.68f, 7, Grey, bottomCap: false, topCap: true);
            Mesh sleeve = b.Build("sleeve");
            faces = CheckFaces(sleeve, Vector3.zero, new Vector3(0f, -0.68f, 0f), true);
            Assert.True(Has(faces, Vector3.down) && !Has(faces, Vector3.up));
            foreach (Vector3 p in sleeve.vertices)
            {
                float r = new Vector2(p.x, p.z).magnitude;
                // The ends lie at y 0 and -0.68, so the midpoint -0.34 separates the r0 ring from
                // the r1 ring.
                Assert.Equal(p.y > -0.34f ? 0.085f : 0.062f, r, 4);
            }

            // A tapered rod at a slant, a zero-length rod (Decor's zero-length wires) and a
            // sub-millimetre cone tip.
            b = new MeshBatch();
            b.Rod(new Vector3(0.3f, 4.3f, 0.2f), new Vector3(1.1f, 4.6f, -0.4f), 0.05f, 6, Grey);
            CheckFaces(b.Build("rod"), new Vector3(0.3f, 4.3f, 0.2f), new Vector3(1.1f, 4.6f, -0.4f), true);
            b = new MeshBatch();
            Vector3 w = new Vector3(5f, 3f, 7f);
            // With from equal to to, the rod still has triangles; it gets only the normal and
            // winding checks.
            b.Rod(w, w, 0.018f, 4, Grey);
            Mesh zero = b.Build("wire");
            Assert.NotEmpty(zero.triangles);
            CheckFaces(zero, w, w, false);
            b = new MeshBatch();
            b.Frustum(Vector3.zero, new Vector3(0.3f, 1f, 0.2f), 0.0006f, 0.0002f, 0.0005f, 8, Grey, true, true);
            CheckFaces(b.Build("tip"), Vector3.zero, Vector3.zero, false);
        }

        [Fact]
        public void QuadsAndTrianglesFaceTheCrossOfTheirFirstEdges()
        {
            var b = new MeshBatch();
            // Cross(c1 - a, c2 - a) = (0,1,0) × (-1,1,0) = (0,0,1), so the quad faces forward.
            Vector3 a = new Vector3(0f, 0f, 0f), c1 = new Vector3(0f, 1f, 0f), c2 = new Vector3(-1f, 1f, 0f), d = new Vector3(-1f, 0f, 0f);
            b.Quad(a, c1, c2, d, Grey);
            b.Tri(a, c2, c1, Grey);
            b.QuadUV(a, c1, c2, d, new Vector2(0.1f, 0.2f), new Vector2(0.1f, 0.4f), new Vector2(0.3f, 0.4f), new Vector2(0.3f, 0.2f), Grey);
            // SignQuad with a vertical normal: a quad of no width.
            b.Quad(a, c1, c1, a, Grey);
            Mesh m = b.Build("quads");
            Vector3[] v = m.vertices, n = m.normals;
            int[] t = m.triangles;
            CheckFaces(m, Vector3.zero, Vector3.zero, false);
            // The quad is a-b-c then a-c-d, facing Cross(b - a, c - a) = +z; the reversed triangle faces -z.
            Assert.Equal(new[] { a, c1, c2, a, c2, d }, new[] { v[t[0]], v[t[1]], v[t[2]], v[t[3]], v[t[4]], v[t[5]] });
            Assert.Equal(Vector3.forward, n[0]);
            // The quad takes vertices 0–3, so vertex 4 is the first corner of the reversed
            // triangle.
            Assert.Equal(Vector3.back, n[4]);
            Vector2[] uv = m.uv;
            // QuadUV starts at vertex 7 (4 + 3), so uv[8] is its second corner and uv[10] its
            // fourth. The plain Quad at vertex 0 gets zero UVs.
            Assert.Equal(new Vector2(0.1f, 0.4f), uv[8]);
            Assert.Equal(new Vector2(0.3f, 0.2f), uv[10]);
            Assert.Equal(Vector2.zero, uv[0]);
        }

        [Fact]
        public void LargeBatchesBuildWithThirtyTwoBitIndices()
        {
            var b = new MeshBatch();
            // 2800 boxes × 24 = 67200 vertices, beyond what a 16-bit index can address.
            for (int i = 0; i < 2800; i++) b.Box(new Vector3(i, 0f, 0f), Vector3.one, Grey);
            Mesh m = b.Build("chunk");
            Assert.Equal(2800 * 24, m.vertices.Length);
            Assert.Equal(IndexFormat.UInt32, m.indexFormat);
            // The last index must reach the last vertex, which the 16-bit format could not hold.
            Assert.Equal(m.vertices.Length - 1, m.triangles[m.triangles.Length - 1]);
            Assert.True(m.isReadable);
        }

        [Fact]
        public void CurtainsHangAboveTheWindowsill()
        {
            // Both report values are formatted with the same "0.000" pattern, so the match does
            // not depend on the culture's decimal sign.
            Assert.Equal(0f, Kitchen.CurtainSillOverlap());
            string report = Kitchen.CurtainReport();
            Assert.Contains(0.995f.ToString("0.000"), report);
            Assert.Contains(0.985f.ToString("0.000"), report);
        }

        // An upward face of the mesh at height y whose outline covers p seen from above.
        static bool TopAt(Mesh m, float y, Vector3 p)
        {
            Vector3[] v = m.vertices, n = m.normals;
            int[] t = m.triangles;
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                // The test skips faces that do not point straight up, or whose first corner is not
                // at height y.
                if (n[t[i]].y < 0.999f || Mathf.Abs(a.y - y) > 1e-4f) continue;
                // These are the signs of p against each edge, seen in x–z. All of one sign, for
                // either winding, means p lies inside the triangle or on its edge.
                float s1 = (b.x - a.x) * (p.z - a.z) - (b.z - a.z) * (p.x - a.x);
                float s2 = (c.x - b.x) * (p.z - b.z) - (c.z - b.z) * (p.x - b.x);
                float s3 = (a.x - c.x) * (p.z - c.z) - (a.z - c.z) * (p.x - c.x);
                if ((s1 >= 0f && s2 >= 0f && s3 >= 0f) || (s1 <= 0f && s2 <= 0f && s3 <= 0f)) return true;
            }
            return false;
        }

        [Fact]
        public void KitchenRoomHasItsWorktopAtTableTopUnderTheMugAndCandle()
        {
            using (var run = new GameRun())
            {
                // The kitchen is taken from the intro, inside a running game, so it is built as
                // the game builds it.
                Kitchen k = run.Gm.Intro.AcquireKitchen();
                Mesh room = null;
                int meshes = 0;
                foreach (Transform c in k.Root)
                {
                    MeshFilter f = c.GetComponent<MeshFilter>();
                    // Children without a mesh, or whose mesh has no normals, do not count toward
                    // the total.
                    if (f == null || f.sharedMesh == null || f.sharedMesh.normals.Length == 0) continue;
                    meshes++;
                    foreach (Vector3 nn in f.sharedMesh.normals) Assert.InRange(nn.magnitude, 0.999f, 1.001f);
                    if (c.name == "Room") room = f.sharedMesh;
                }
                Assert.NotNull(room);
                // At least four meshed children must exist, and one of them must be named Room.
                Assert.True(meshes >= 4, meshes + " kitchen meshes");
                Assert.True(TopAt(room, Kitchen.TableTop, Kitchen.MugRest), "no worktop under the mug");
                Assert.True(TopAt(room, Kitchen.TableTop, Kitchen.CandleBase), "no worktop under the candle");
            }
        }
    }
}
