/*
 * Builds a single mesh of window quads plus haze sprites and a ground edge quad under a root that
 * starts inactive; SetWave then sweeps a blackout front along z. Windows at or beyond the front,
 * in +z, go black, windows more than 22 units behind it stay fully lit, and those in between
 * flicker; LampMask applies the same rule to any point with a 24-unit band. windowZ, windowBright
 * and windowColor hold one entry per window, and vcols holds four entries per window in the same
 * order the quads were emitted. Build must run before SetWave, and Destroy releases the root and
 * the mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelvoVio
{
    // Intro blackout wave: window quads on the street's buildings change light state as a front
    // moves along z. Windows near the front flicker (Perlin); haze sprites and a violet edge
    // quad ride along with the front.
    public class StreetBlackout
    {
        /// <summary>
        /// The city grid's cell size, used to turn cell indices into world positions.
        /// </summary>
        private const float C = CityMap.Cell;

        public Transform Root;
        /// <summary>
        /// The far default means LampMask returns 1 for street points until SetWave moves the
        /// front.
        /// </summary>
        public float Front = 9999f;

        private float time;
        private float[] windowZ;
        private float[] windowBright;
        private Color32[] windowColor;
        private int count;
        private Color32[] vcols;
        private Mesh mesh;
        private Material hazeMat;
        private Transform[] haze;
        private Material edgeMat;
        private Transform edge;

        // Deterministic 0..1 integer hash, stable across platforms.
        private static float Hash01(int a, int b, int s)
        {
            // Integer products may wrap around; masking with int.MaxValue clears the sign bit so
            // the value stays non-negative before it is scaled into 0..1.
            int h = a * 73856093 ^ b * 19349663 ^ s * 83492791;
            int m = (h ^ h >> 13) * 1540483477;
            return ((m ^ m >> 15) & int.MaxValue) / 2.1474836e+09f;
        }

        private static Color32 Rgb(int r, int g, int b)
        {
            return new Color32((byte)r, (byte)g, (byte)b, 255);
        }

        public static StreetBlackout Build()
        {
            // Windows are built before the front, and the root is left inactive so nothing shows
            // until the caller enables it.
            StreetBlackout o = new StreetBlackout();
            GameObject go = new GameObject("IntroStreetBlackout");
            o.Root = go.transform;
            o.BuildWindows();
            o.BuildFront();
            go.SetActive(false);
            return o;
        }

        public void Destroy()
        {
            if (Root != null) Object.Destroy(Root.gameObject);
            // The mesh is created in code, so it is destroyed explicitly along with the root.
            if (mesh != null) Object.Destroy(mesh);
        }

        // Window quads on every building face that meets a road: two per face, one per
        // storey from the first floor up, thinned by hashes, skipping ground-floor windows
        // next to entrances.
        private void BuildWindows()
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            List<float> zList = new List<float>();
            List<float> brightList = new List<float>();
            List<Color32> colorList = new List<Color32>();
            Color32[] sodium = { Rgb(255, 196, 112), Rgb(255, 178, 92), Rgb(255, 210, 140), Rgb(255, 188, 104), Rgb(190, 214, 255) };
            Vector2 mid = new Vector2(0.5f, 0.5f);
            // dx steps c and dz steps r. Sides 0 and 1 face along x, and sides 2 and 3 face along
            // z.
            int[] dx = { 1, -1, 0, 0 };
            int[] dz = { 0, 0, 1, -1 };
            // Scans rows 6..33 and columns 0..15. Only cells of Kind 0 with a building at least 6
            // units tall get windows; a 10-unit building has 3 floors, which gives windows on
            // floors 1 and 2.
            for (int r = 6; r < 34; r++)
            {
                for (int c = 0; c < 16; c++)
                {
                    if (CityMap.Kind[c, r] != 0) continue;
                    float bh = LevelBuilder.BuildingHeight[c, r];
                    if (bh < 6f) continue;
                    int district = CityMap.District[c, r];
                    // The salt depends on the district, so the gate pattern differs between
                    // districts.
                    int salt = 100 + district * 37;
                    int floors = Mathf.FloorToInt(bh / 3f);
                    for (int side = 0; side < 4; side++)
                    {
                        // Only faces whose neighbouring cell is road get windows.
                        if (!CityMap.IsRoadCell(c + dx[side], r + dz[side])) continue;
                        Vector3 o = new Vector3(dx[side], 0f, dz[side]);
                        Vector3 across = dx[side] != 0 ? Vector3.forward : Vector3.right;
                        for (int k = 0; k < 2; k++)
                        {
                            // The two windows sit at the face start and 3 units along it. phase
                            // repeats every 8 steps of 3 units, so the gate pattern tiles along
                            // the street.
                            float along = (dx[side] != 0 ? r : c) * C + k * 3f;
                            int phase = Mathf.FloorToInt(along / 3f) & 7;
                            // baseP lies on the face plane: the far cell edge for +x or +z sides,
                            // the near edge for -x or -z.
                            Vector3 baseP = dx[side] != 0
                                ? new Vector3(((dx[side] > 0 ? c + 1 : c)) * C, 0f, along)
                                : new Vector3(along, 0f, ((dz[side] > 0 ? r + 1 : r)) * C);
                            for (int f = 1; f < floors; f++)
                            {
                                // A gate in [0.46, 0.72) or at 0.86 or above drops the window.
                                // Windows sharing phase, floor and district share the gate, so
                                // whole bands go dark together; a per-window hash above 0.62 then
                                // thins the rest.
                                float gate = Noise.Hash(phase, f & 7, salt + 7);
                                if (gate >= 0.46f && gate < 0.72f) continue;
                                if (gate >= 0.86f) continue;
                                int key = ((c * 977 + r * 313 + side * 53 + k * 17 + f * 7));
                                if (Hash01(key, 1, 11) > 0.62f) continue;
                                // Placed a quarter cell along the face and 0.04 out from the wall.
                                // With the 0.891 by 0.844 half-size quad, floor 1 spans heights
                                // 3.797 to 5.485.
                                Vector3 pos = baseP + across * (C * 0.25f) + o * (0.04f)
                                    + new Vector3(0f, 3.0f * f + 0.797f + 0.844f, 0f);
                                // f == 1 is the lowest storey that gets windows, so that is the
                                // one checked against entrances.
                                if (f == 1 && NearEntrance(pos, 2.5f)) continue;
                                int vb = verts.Count;
                                verts.Add(pos - across * 0.891f - Vector3.up * 0.844f);
                                verts.Add(pos - across * 0.891f + Vector3.up * 0.844f);
                                verts.Add(pos + across * 0.891f + Vector3.up * 0.844f);
                                verts.Add(pos + across * 0.891f - Vector3.up * 0.844f);
                                for (int v = 0; v < 4; v++) uvs.Add(mid);
                                tris.Add(vb);
                                tris.Add(vb + 1);
                                tris.Add(vb + 2);
                                tris.Add(vb);
                                tris.Add(vb + 2);
                                tris.Add(vb + 3);
                                // Each window switches at its own z, jittered by up to ±7, so the
                                // front does not cut a straight line.
                                zList.Add(pos.z + (Hash01(key, 2, 5) - 0.5f) * 14f);
                                // Brightness ranges over 0.32 to 0.72. The % on the colour index
                                // keeps it in range if the hash reaches 1.
                                brightList.Add(0.32f + 0.4f * Hash01(key, 3, 9));
                                colorList.Add(sodium[Mathf.FloorToInt(Hash01(key, 4, 13) * sodium.Length) % sodium.Length]);
                            }
                        }
                    }
                }
            }
            count = zList.Count;
            windowZ = zList.ToArray();
            windowBright = brightList.ToArray();
            windowColor = colorList.ToArray();
            vcols = new Color32[verts.Count];
            // Every window starts black until the first SetWave.
            for (int i = 0; i < vcols.Length; i++) vcols[i] = new Color32(0, 0, 0, 255);
            // 32-bit indices allow more than 65535 vertices.
            mesh = new Mesh { name = "PG_StreetWindows", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.colors32 = vcols;
            // Fixed bounds covering the whole street, so the mesh is never culled while the
            // vertex colours change.
            mesh.bounds = new Bounds(new Vector3(40f, 15f, 120f), new Vector3(220f, 60f, 260f));
            Gfx.MeshObject(Root, mesh,
                OwnedResources.Keep(Root.gameObject, Gfx.Unlit(Color.white, Gfx.TexHalo, true, false, 0.5f)),
                "StreetWindows");
        }

        private static bool NearEntrance(Vector3 p, float r)
        {
            IList<Vector3> e = LevelBuilder.Entrances;
            for (int i = 0; i < e.Count; i++)
            {
                float dx = e[i].x - p.x;
                float dz = e[i].z - p.z;
                // Only horizontal distance counts; the 2.5 radius ignores height.
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        private void BuildFront()
        {
            hazeMat = OwnedResources.Keep(Root.gameObject, Gfx.Unlit(new Color(0.10f, 0.04f, 0.17f, 0f), Gfx.TexHalo, false, true, 0f));
            // Queue 3200 draws after Unity's default transparent queue of 3000. The haze alpha
            // starts at 0, and SetWave sets it.
            hazeMat.renderQueue = 3200;
            int n = 3 * 3;   // 3 columns * 3 rows of haze
            haze = new Transform[n];
            GameObject edgeQuad;
            for (int i = 0; i < n; i++)
            {
                // These positions are placeholders that SetWave overwrites.
                GameObject go = Gfx.Sprite(Root, new Vector3(36f, 14f, 100f), new Vector2(22f, 36f), hazeMat, true);
                go.name = "StreetHaze";
                haze[i] = go.transform;
            }
            edgeMat = OwnedResources.Keep(Root.gameObject, Gfx.Unlit(new Color(0.55f, 0.26f, 0.95f, 0f), Gfx.TexHalo, true, false, 0f));
            edgeQuad = Gfx.Prim(PrimitiveType.Quad, Root, new Vector3(36f, 0.35f, 100f), new Vector3(30f, 20f, 1f), edgeMat, false);
            edgeQuad.name = "StreetEdge";
            // The 90° turn about x lays the quad flat on the ground.
            edgeQuad.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            edge = edgeQuad.transform;
        }

        // 0 at and beyond the front, 1 well behind it, flickering within 24 units of it.
        public float LampMask(Vector3 p)
        {
            // The jitter is ±6, chosen per 1/3-unit cell of x and z. Example: p.z = 90 with front
            // 100 and no jitter gives behind = -10, s ≈ 0.42 and a threshold of about 0.56; Perlin
            // above that returns 1, and below it returns a dim 0.1 rather than 0.
            float jitter = (Hash01((int)(p.x * 3f), (int)(p.z * 3f), 5) - 0.5f) * 12f;
            float behind = p.z + jitter - Front;
            if (behind >= 0f) return 0f;
            if (behind > -24f)
            {
                float s = -behind / 24f;
                return Mathf.PerlinNoise(p.x * 0.7f + p.z * 0.31f, time * 12f) > 0.82f - 0.62f * s ? 1f : 0.1f;
            }
            return 1f;
        }

        // Moves the front, recolours the windows and places haze and edge; hazeAlpha drives
        // the haze and edge opacity.
        public void SetWave(float front, float t, float hazeAlpha)
        {
            Front = front;
            // Stored so that LampMask's flicker runs on the same clock as the windows.
            time = t;
            for (int i = 0; i < count; i++)
            {
                float behind = windowZ[i] - front;
                float lit;
                if (behind >= 0f) lit = 0f;
                else if (behind > -22f)
                {
                    float s = -behind / 22f;
                    // The noise is keyed by window index rather than position, so each window
                    // flickers on its own. The threshold falls from 0.8 at the front to 0.16 at 22
                    // behind, so windows stay lit more often further behind it.
                    lit = Mathf.PerlinNoise(i * 0.37f, t * 11f) > 0.8f - 0.64f * s ? 1f : 0.1f;
                }
                else lit = 1f;
                float b = windowBright[i] * lit;
                Color32 c = windowColor[i];
                // b is at most 0.72, so each scaled channel stays within a byte.
                Color32 v = new Color32((byte)(c.r * b), (byte)(c.g * b), (byte)(c.b * b), 255);
                // Vertices were added four per window in the same order as windowZ, so i*4 addresses
                // window i's quad.
                int k = i * 4;
                vcols[k] = v;
                vcols[k + 1] = v;
                vcols[k + 2] = v;
                vcols[k + 3] = v;
            }
            // The whole colour array is uploaded again on every call.
            mesh.colors32 = vcols;
            hazeMat.SetColor("_Color", new Color(0.10f, 0.04f, 0.17f, hazeAlpha));
            for (int i = 0; i < haze.Length; i++)
            {
                int column = i % 3;  // three columns side by side
                int row = i / 3;     // three rows rising one above the other
                float breath = Mathf.Sin(t * 0.9f + i * 1.9f) * 1.5f;
                // A 3 by 3 grid at x 27, 36 and 45 and heights 10, 19 and 28, set 3, 7 and 11
                // units ahead of the front with a ±1.5 sway, so the haze sits over the dark side.
                haze[i].localPosition = new Vector3(36f + (column - 1) * 9f, 10f + row * 9f, front + 3f + row * 4f + breath);
            }
            // The edge alpha pulses between 0.4 and 1.0 times hazeAlpha.
            edgeMat.SetColor("_Color", new Color(0.55f, 0.26f, 0.95f, hazeAlpha * (0.7f + 0.3f * Mathf.Sin(t * 9f))));
            edge.localPosition = new Vector3(36f, 0.35f, front + 2f);
        }
    }
}
