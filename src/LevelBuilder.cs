using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Строит город по карте CityMap: землю, дома, фонари и очаги, людей, пиццы, генератор, стены
    /// и хранилища Тьмы, автобус с маяком, небо и убранство. Статичное копится в пачках по
    /// кварталам 8×8 клеток в мировых координатах; в конце стройки пачки становятся мешами,
    /// которые гасит по дальности ChunkCuller.
    /// </summary>
    public static partial class LevelBuilder
    {
        /// <summary>
        /// 0 in the classic city; city N of the endless run uses N - 1. The seed changes the
        /// dressing, the building heights and the lamp states, never the streets, the lamp spots,
        /// the survivors or the pizzas.
        /// </summary>
        public static int CitySeed;
        public static Vector3 StartPos;
        public static Vector3 StationPos;
        public static ChunkCuller Culler;
        public static int PizzasPlaced, PizzasMissed;
        public static readonly List<LightVault> Vaults = new List<LightVault>();
        /// <summary>Двери домов на фасадах (точка на плоскости стены).</summary>
        public static readonly List<Vector3> Entrances = new List<Vector3>();
        /// <summary>Высота дома в клетке [cx, cz], метры, этажи по 3 м; 0 вне домов.</summary>
        public static readonly float[,] BuildingHeight = new float[CityMap.W, CityMap.H];

        const float C = CityMap.Cell;
        const int Block = 8;
        const int BX = (CityMap.W + Block - 1) / Block, BZ = (CityMap.H + Block - 1) / Block;
        // Layers of a block's batches; each gets its own material in Flush.
        const int Props = 0, Signs = 1, Asphalt = 2, Pavement = 3, Grass = 4, Facade = 5, Layers = 9;
        /// <summary>
        /// Eye height of a player teleported to a point at y 0.1 (PlayerController's head base is
        /// 1.62 up).
        /// </summary>
        const float EyeY = 1.72f;
        static readonly int[] DX = { 1, -1, 0, 0 }, DZ = { 0, 0, 1, -1 };
        static readonly Color32 White = new Color32(255, 255, 255, 255);
        static readonly Color Warm = new Color(1f, 0.78f, 0.42f, 1f), Pale = new Color(1f, 0.88f, 0.66f, 1f);

        struct Spot
        {
            public Vector3 P;
            public float R;
            public string Name;
            public Spot(Vector3 p, float r, string name) { P = p; R = r; Name = name; }
        }

        static readonly MeshBatch[,,] batches = new MeshBatch[Layers, BX, BZ];
        static readonly List<Mesh> meshes = new List<Mesh>();
        static readonly List<GameObject> beacons = new List<GameObject>();
        // Footprints: tree trunks, street furniture, and what the facades put on the pavement.
        static readonly List<Spot> trunks = new List<Spot>(), furniture = new List<Spot>(), fronts = new List<Spot>();
        static readonly List<Vector3> lamps = new List<Vector3>();
        /// <summary>
        /// Ground kept clear. The first `hardKept` are the vaults and the bus, which the facades
        /// also stay out of; the rest are the start, hearths, survivors, pizzas and the generator.
        /// </summary>
        static readonly List<Rect> kept = new List<Rect>();
        static int hardKept;
        static readonly List<Vector3> survivorSpots = new List<Vector3>();
        // x, z and yaw of each pizza that found its place.
        static readonly List<Vector4> pizzaSpots = new List<Vector4>();
        static Vector3 generatorSpot;
        static Transform root;
        static System.Random rng;
        static bool building;

        public static void Build(Transform worldRoot)
        {
            for (int i = 0; i < meshes.Count; i++) if (meshes[i] != null) Object.Destroy(meshes[i]);
            meshes.Clear(); beacons.Clear(); Vaults.Clear(); Entrances.Clear();
            trunks.Clear(); furniture.Clear(); fronts.Clear(); lamps.Clear(); kept.Clear(); survivorSpots.Clear(); pizzaSpots.Clear();
            System.Array.Clear(batches, 0, batches.Length);
            PizzasPlaced = PizzasMissed = 0;
            root = worldRoot;
            CityMap.Build();
            rng = new System.Random(7919 * CitySeed + 1);
            building = true;
            SignAtlas.Begin();
            Culler = root.gameObject.AddComponent<ChunkCuller>();

            Pt s = CityMap.CenterOf(CityMap.StartX, CityMap.StartZ);
            StartPos = new Vector3(s.X, 0.1f, s.Z);
            Heights();
            KeepClear();
            Gfx.StaticBox(root, new Vector3(CityMap.W * C * 0.5f, -0.5f, CityMap.H * C * 0.5f),
                new Vector3(CityMap.W * C + 24f, 1f, CityMap.H * C + 24f), "Floor");
            Ground();
            Buildings();
            PlaceLamps();
            for (int i = 0; i < CityMap.Hearths.Count; i++)
                Lamp.Create(root, CellPoint(CityMap.Hearths[i]), Vector3.forward, 1f, false, false, true, Warm);
            // Walls come before the seals, so Growth.All starts with the road walls.
            for (int i = 0; i < CityMap.Walls.Count; i++) Growth.Create(root, CityMap.Walls[i], i);
            for (int i = 0; i < VaultGates.Length; i++) BuildVault(i);
            DressPlazas();
            Facades();
            Roofs();
            DressStreets();
            People();
            Station();
            Sky();
            Flush();
            building = false;
        }

        /// <summary>A mesh of this world, destroyed at the next build.</summary>
        public static void TrackMesh(Mesh m)
        {
            meshes.Add(m);
        }

        /// <summary>Пачка реквизита квартала с этой точкой, пока идёт стройка; иначе null.</summary>
        public static MeshBatch PropBatchAt(Vector3 worldPos)
        {
            if (!building || !CityMap.InGrid(CityMap.CX(worldPos.x), CityMap.CZ(worldPos.z))) return null;
            return Batch(Props, worldPos);
        }

        public static void SetBeaconVisible(bool on)
        {
            for (int i = 0; i < beacons.Count; i++) if (beacons[i] != null) beacons[i].SetActive(on);
        }

        /// <summary>
        /// The builder's own rule for a street lamp: the base stands on open ground 0.6 m clear of
        /// houses and walls of Darkness, the head over open ground too, no tree within 4.5 m (the
        /// crowns reach the lamp head) and no street furniture at its foot.
        /// </summary>
        public static bool LampHasRoom(Vector3 basePos, Vector3 armDir)
        {
            armDir.y = 0f;
            if (armDir.sqrMagnitude < 0.01f) armDir = Vector3.forward;
            Vector3 tip = basePos + armDir.normalized * 1.6f;
            if (!CityMap.CanStand(basePos.x, basePos.z, 0.6f, true) || !CityMap.CanStand(tip.x, tip.z, 0.3f, true)) return false;
            for (int i = 0; i < trunks.Count; i++)
                if (Dist(trunks[i].P, basePos) < 4.5f) return false;
            for (int i = 0; i < furniture.Count; i++)
                if (Dist(furniture[i].P, basePos) < furniture[i].R + 0.6f) return false;
            return true;
        }

        /// <summary>Сколько предметов уличной мебели стоят в стволе дерева; их имена — в report.</summary>
        public static int FurnitureInTrees(List<string> report)
        {
            int n = 0;
            for (int i = 0; i < furniture.Count; i++)
                for (int j = 0; j < trunks.Count; j++)
                    if (Dist(furniture[i].P, trunks[j].P) < furniture[i].R + trunks[j].R)
                    {
                        n++;
                        if (report != null) report.Add(furniture[i].Name + " at " + furniture[i].P.x.ToString("0.0") + ", " + furniture[i].P.z.ToString("0.0"));
                    }
            return n;
        }

        /// <summary>
        /// Turns the mirrors to the solution, traces the real beam from the stand toward the aim
        /// point and passes when a reflected leg reaches the seal (the rule of PalmShot's damage:
        /// within the leg plus 0.3 m); then puts the mirrors back.
        /// </summary>
        public static bool VaultSolvable(LightVault v)
        {
            if (v.Opened) return true;
            var was = new int[v.Mirrors.Count];
            for (int i = 0; i < was.Length; i++) { was[i] = v.Mirrors[i].Step; v.Mirrors[i].SetStep(v.Solution[i]); }
            Vector3 eye = new Vector3(v.Stand.x, EyeY, v.Stand.z);
            BeamTrace.Trace(eye, (v.StandAim - eye).normalized, GameConfig.CombatRange, ~0, false);
            bool hit = false;
            Bounds seal = v.Seal.WorldBounds;
            for (int i = 0; i < BeamTrace.Count && !hit; i++)
            {
                BeamSeg s = BeamTrace.Segs[i];
                float t;
                hit = s.Reflected && seal.IntersectRay(new Ray(s.O, s.D), out t) && t >= 0f && t < s.Len + 0.3f;
            }
            for (int i = 0; i < was.Length; i++) v.Mirrors[i].SetStep(was[i]);
            return hit;
        }

        // ---------------------------------------------------------------- blocks

        static MeshBatch Batch(int layer, Vector3 p)
        {
            int bx = Mathf.Clamp(CityMap.CX(p.x) / Block, 0, BX - 1), bz = Mathf.Clamp(CityMap.CZ(p.z) / Block, 0, BZ - 1);
            MeshBatch b = batches[layer, bx, bz];
            if (b == null) batches[layer, bx, bz] = b = new MeshBatch();
            return b;
        }

        // Every batch becomes one mesh object, which the culler switches by distance.
        static void Flush()
        {
            SignAtlas.End();
            var mats = new Material[Layers];
            mats[Props] = Gfx.Lit(Color.white);
            mats[Signs] = Gfx.LitWorld(SignAtlas.Tex, 0f, 0.25f, 0.1f, false);
            mats[Asphalt] = Gfx.LitWorld(Gfx.TexAsphalt, 12f, 0f, 0.35f, false, true);
            mats[Pavement] = Gfx.LitWorld(Gfx.TexPavement, 6f, 0f, 0.3f, false, true);
            mats[Grass] = Gfx.LitWorld(Gfx.TexGrass, 8f, 0f, 0.05f, false);
            for (int v = 0; v < 4; v++) mats[Facade + v] = Gfx.LitWorld(Gfx.TexFacade[v], 24f, 0f, 0.08f, true);
            for (int l = 0; l < Layers; l++)
                for (int x = 0; x < BX; x++)
                    for (int z = 0; z < BZ; z++)
                    {
                        MeshBatch b = batches[l, x, z];
                        if (b == null) continue;
                        Mesh m = b.Build("PG_Block" + l + "_" + x + "_" + z);
                        TrackMesh(m);
                        Culler.Add(Gfx.MeshObject(root, m, mats[l], "Block").GetComponent<Renderer>());
                    }
            System.Array.Clear(batches, 0, batches.Length);
        }

        // ---------------------------------------------------------------- helpers

        static Vector3 Centre(int cx, int cz) { return new Vector3((cx + 0.5f) * C, 0f, (cz + 0.5f) * C); }
        static Vector3 CellPoint(CellPos c) { return Centre(c.X, c.Z); }
        static float Dist(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
        static float Yaw(Vector3 dir) { return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg; }
        static float Jitter(float a) { return ((float)rng.NextDouble() * 2f - 1f) * a; }
        static Color32 Pick(Color32[] a) { return a[rng.Next(a.Length)]; }
        static Rect Around(Vector3 p, float r) { return new Rect(p.x - r, p.z - r, r * 2f, r * 2f); }

        static bool Kept(Vector3 p, float r, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Rect k = kept[i];
                float dx = p.x - Mathf.Clamp(p.x, k.x, k.xMax), dz = p.z - Mathf.Clamp(p.z, k.y, k.yMax);
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        static bool Crowded(List<Spot> list, Vector3 p, float r)
        {
            for (int i = 0; i < list.Count; i++)
                if (Dist(list[i].P, p) < r + list[i].R + 0.2f) return true;
            return false;
        }

        /// <summary>
        /// Room for a piece of footprint radius r: open ground (0.6 r from houses, so pieces may
        /// back onto a wall), outside the kept places, clear of lamp feet and of other pieces.
        /// </summary>
        static bool Room(Vector3 p, float r)
        {
            if (!CityMap.CanStand(p.x, p.z, r * 0.6f, true) || Kept(p, r, kept.Count)) return false;
            for (int i = 0; i < lamps.Count; i++) if (Dist(lamps[i], p) < r + 0.8f) return false;
            return !Crowded(trunks, p, r) && !Crowded(furniture, p, r) && !Crowded(fronts, p, r);
        }

        /// <summary>Ставит предмет с радиусом следа r, если ему есть место.</summary>
        static void Put(string name, Vector3 p, float r, System.Action<MeshBatch> draw)
        {
            if (!Room(p, r)) return;
            draw(Batch(Props, p));
            furniture.Add(new Spot(p, r, name));
        }

        /// <summary>
        /// A tree where its crown has room: 2.8 m (scaled) from houses, 4.5 m from lamps, 3.5 m
        /// from other trunks. kind -1 is a dead tree. The trunk gets a collider and a footprint.
        /// </summary>
        static bool PutTree(Vector3 p, int kind, float s, Color32 leaf)
        {
            if (!CityMap.CanStand(p.x, p.z, 2.8f * s, true) || Kept(p, 1f, kept.Count)) return false;
            for (int i = 0; i < lamps.Count; i++) if (Dist(lamps[i], p) < 4.5f) return false;
            for (int i = 0; i < trunks.Count; i++) if (Dist(trunks[i].P, p) < 3.5f) return false;
            for (int i = 0; i < furniture.Count; i++) if (Dist(furniture[i].P, p) < furniture[i].R + 1.2f) return false;
            for (int i = 0; i < fronts.Count; i++) if (Dist(fronts[i].P, p) < fronts[i].R + 1.2f) return false;
            MeshBatch b = Batch(Props, p);
            if (kind < 0) Models.DeadTree(b, p, rng);
            else if (kind == 0 && rng.Next(3) == 0)
                Decor.Tree(b, p, rng, 0, leaf, s, new Vector3(Jitter(0.9f), 0f, Jitter(0.9f)), 0.8f + 0.4f * (float)rng.NextDouble());
            else Decor.Tree(b, p, rng, kind, leaf, s);
            float r = kind < 0 ? 0.42f : (kind == 0 ? 0.36f : 0.16f) * s;
            trunks.Add(new Spot(p, r, kind < 0 ? "DeadTree" : "Tree"));
            Gfx.StaticBox(root, p + Vector3.up * 1.5f, new Vector3(r * 1.4f, 3f, r * 1.4f), "Trunk");
            return true;
        }

        // ---------------------------------------------------------------- layout

        // Heights by district, smooth over blocks of cells and varied by the seed: 2 to 10 storeys.
        static void Heights()
        {
            for (int x = 0; x < CityMap.W; x++)
                for (int z = 0; z < CityMap.H; z++)
                {
                    if (CityMap.Kind[x, z] != CityMap.Building) { BuildingHeight[x, z] = 0f; continue; }
                    int d = CityMap.District[x, z];
                    float n = Noise.Value(x * 0.45f, z * 0.45f, 31 + CitySeed) * (3 + d) + Noise.Hash(x, z, CitySeed) * 1.5f;
                    BuildingHeight[x, z] = Mathf.Min(10, 2 + d + Mathf.FloorToInt(n)) * 3f;
                }
        }

        /// <summary>
        /// Places that stay clear: the vault grounds and the bus with its ring and exit road (hard:
        /// the facades stay out too), then the start and its lane north, the hearths, survivors,
        /// pizzas and the generator, so each wins the player's gaze on its own.
        /// </summary>
        static void KeepClear()
        {
            for (int i = 0; i < VaultGates.Length; i++)
            {
                float x0 = 1e9f, z0 = 1e9f, x1 = -1e9f, z1 = -1e9f;
                VaultPlan plan = Plans[i];
                var pts = new List<Vector3>(plan.Mirrors);
                pts.Add(plan.Stand); pts.Add(plan.Lens);
                pts.Add(new Vector3(-2.4f, 0f, -4.4f)); pts.Add(new Vector3(2.4f, 0f, 0.3f));
                for (int k = 0; k < pts.Count; k++)
                {
                    Vector3 w = VaultPoint(i, pts[k]);
                    x0 = Mathf.Min(x0, w.x); z0 = Mathf.Min(z0, w.z); x1 = Mathf.Max(x1, w.x); z1 = Mathf.Max(z1, w.z);
                }
                kept.Add(new Rect(x0 - 2f, z0 - 2f, x1 - x0 + 4f, z1 - z0 + 4f));
            }
            kept.Add(new Rect(57f, 368f, 18f, 44f));
            hardKept = kept.Count;
            kept.Add(new Rect(StartPos.x - 8f, StartPos.z - 8f, 16f, 25f));
            for (int i = 0; i < CityMap.Hearths.Count; i++) kept.Add(Around(CellPoint(CityMap.Hearths[i]), 5f));

            // The generator shares its cell with a survivor: the generator goes one step toward the
            // dead end, the survivor one step toward the way out.
            generatorSpot = CityMap.Generators.Count > 0 ? CellPoint(CityMap.Generators[0]) : Vector3.zero;
            for (int i = 0; i < CityMap.Survivors.Count; i++)
            {
                CellPos c = CityMap.Survivors[i];
                Vector3 p = CellPoint(c);
                for (int g = 0; g < CityMap.Generators.Count; g++)
                {
                    if (CityMap.Generators[g].X != c.X || CityMap.Generators[g].Z != c.Z) continue;
                    for (int s = 0; s < 4; s++)
                        if (CityMap.IsRoadCell(c.X + DX[s], c.Z + DZ[s]))
                        {
                            Vector3 o = new Vector3(DX[s], 0f, DZ[s]) * 1.5f;
                            generatorSpot = p - o;
                            p += o;
                            break;
                        }
                }
                survivorSpots.Add(p);
                kept.Add(Around(p, 4.5f));
            }
            kept.Add(Around(generatorSpot, 3f));

            // A pizza leans on a house of its cell, 1.5 m off the wall, the open box toward the
            // alley, away from the survivors.
            for (int i = 0; i < CityMap.Pizzas.Count; i++)
            {
                CellPos c = CityMap.Pizzas[i];
                for (int s = 0; s < 4; s++)
                {
                    if (CityMap.IsRoadCell(c.X + DX[s], c.Z + DZ[s])) continue;
                    Vector3 n = new Vector3(DX[s], 0f, DZ[s]);
                    Vector3 p = CellPoint(c) + n * 1.5f;
                    bool free = CityMap.CanStand(p.x, p.z, 0.6f, true);
                    for (int k = 0; k < survivorSpots.Count; k++) free &= Dist(survivorSpots[k], p) > 4.5f;
                    if (!free) continue;
                    pizzaSpots.Add(new Vector4(p.x, p.z, Yaw(-n), 0f));
                    kept.Add(Around(p, 4.5f));
                    break;
                }
            }
            PizzasMissed = CityMap.Pizzas.Count - pizzaSpots.Count;
        }

        static void Ground()
        {
            Color32 curb = Models.Col(70, 70, 72);
            for (int x = 0; x < CityMap.W; x++)
                for (int z = 0; z < CityMap.H; z++)
                {
                    byte k = CityMap.Kind[x, z];
                    if (k == CityMap.Building) continue;
                    Vector3 c = Centre(x, z);
                    // The park is lawn, but for its promenade (the east street's line) and the path
                    // from the embankment.
                    bool lawn = k == CityMap.Plaza && x >= 30 && x <= 37 && z >= 24 && z <= 31 && x != 33 && x != 34 && z != 27 && z != 28;
                    Flat(Batch(k == CityMap.Plaza ? (lawn ? Grass : Pavement) : Asphalt, c), x * C, z * C, (x + 1) * C, (z + 1) * C, 0f);
                    if (k != CityMap.Street && k != CityMap.Tunnel) continue;
                    // Streets get a 2 m pavement along each house and a curb on its edge; where two
                    // pavements meet in a corner the curb stops at the other one.
                    for (int s = 0; s < 4; s++)
                    {
                        if (CityMap.IsRoadCell(x + DX[s], z + DZ[s])) continue;
                        Vector3 n = new Vector3(DX[s], 0f, DZ[s]), t = Vector3.Cross(n, Vector3.up);
                        Vector3 w = c + n * 3f;
                        Vector3 a = w - t * 3f, b = w + t * 3f - n * 2f;
                        Flat(Batch(Pavement, c), Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z), 0.03f);
                        float lo = CityMap.IsRoad(c.x - t.x * 3.5f, c.z - t.z * 3.5f, false) ? -3f : -1f;
                        float hi = CityMap.IsRoad(c.x + t.x * 3.5f, c.z + t.z * 3.5f, false) ? 3f : 1f;
                        Vector3 size = Abs(t) * (hi - lo) + Abs(n) * 0.18f + Vector3.up * 0.14f;
                        Batch(Props, c).Box(w - n * 2f + t * ((lo + hi) * 0.5f) + Vector3.up * 0.07f, size, curb);
                    }
                }
        }

        static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }

        // Up-facing quad over [x0, x1] × [z0, z1] at height y.
        static void Flat(MeshBatch b, float x0, float z0, float x1, float z1, float y)
        {
            b.Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z1), new Vector3(x1, y, z1), new Vector3(x1, y, z0), White);
        }

        // Vertical quad from p0 to p1 between heights y0 and y1, facing Cross(up, p1 - p0).
        static void Side(MeshBatch b, Vector3 p0, Vector3 p1, float y0, float y1)
        {
            b.Quad(new Vector3(p0.x, y0, p0.z), new Vector3(p0.x, y1, p0.z), new Vector3(p1.x, y1, p1.z), new Vector3(p1.x, y0, p1.z), White);
        }

        /// <summary>
        /// Each house cell is a 6 m block of its height with the facade texture (3 m a window
        /// cell, world-aligned, so the intro's lit windows land on the texture's). A wall is drawn
        /// wherever the neighbour is lower. Houses along the open ground get colliders, merged
        /// along each row.
        /// </summary>
        static void Buildings()
        {
            for (int x = 0; x < CityMap.W; x++)
                for (int z = 0; z < CityMap.H; z++)
                {
                    float h = BuildingHeight[x, z];
                    if (h <= 0f) continue;
                    Vector3 c = Centre(x, z);
                    MeshBatch b = Batch(Facade + (int)(Noise.Hash(x >> 1, z >> 1, 7 + CitySeed) * 3.999f), c);
                    Flat(b, x * C, z * C, (x + 1) * C, (z + 1) * C, h);
                    for (int s = 0; s < 4; s++)
                    {
                        int nx = x + DX[s], nz = z + DZ[s];
                        float hn = CityMap.InGrid(nx, nz) ? BuildingHeight[nx, nz] : 0f;
                        if (hn >= h) continue;
                        Vector3 n = new Vector3(DX[s], 0f, DZ[s]), t = Vector3.Cross(n, Vector3.up);
                        Side(b, c + n * 3f - t * 3f, c + n * 3f + t * 3f, hn, h);
                    }
                }
            for (int z = 0; z < CityMap.H; z++)
                for (int x = 0; x < CityMap.W; x++)
                {
                    if (!Exposed(x, z)) continue;
                    int x1 = x;
                    float top = BuildingHeight[x, z];
                    while (x1 + 1 < CityMap.W && Exposed(x1 + 1, z)) { x1++; top = Mathf.Max(top, BuildingHeight[x1, z]); }
                    Gfx.StaticBox(root, new Vector3((x + x1 + 1) * 0.5f * C, top * 0.5f, (z + 0.5f) * C),
                        new Vector3((x1 - x + 1) * C, top, C), "House");
                    x = x1;
                }
            Tunnel();
        }

        // A house cell with open ground among its eight neighbours.
        static bool Exposed(int x, int z)
        {
            if (CityMap.Kind[x, z] != CityMap.Building) return false;
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    if (CityMap.IsRoadCell(x + i, z + j)) return true;
            return false;
        }

        /// <summary>
        /// The tunnel is the street under a house: a block from 5.4 m to 12 m over the tunnel
        /// cells, open at its portals.
        /// </summary>
        static void Tunnel()
        {
            const float y0 = 5.4f, y1 = 12f;
            float x0 = 1e9f, z0 = 1e9f, x1 = -1e9f, z1 = -1e9f;
            for (int x = 0; x < CityMap.W; x++)
                for (int z = 0; z < CityMap.H; z++)
                {
                    if (CityMap.Kind[x, z] != CityMap.Tunnel) continue;
                    Vector3 c = Centre(x, z);
                    MeshBatch b = Batch(Facade + 3, c);
                    Flat(b, x * C, z * C, (x + 1) * C, (z + 1) * C, y1);
                    b.Quad(new Vector3(x * C, y0, z * C), new Vector3((x + 1) * C, y0, z * C),
                        new Vector3((x + 1) * C, y0, (z + 1) * C), new Vector3(x * C, y0, (z + 1) * C), White);
                    for (int s = 0; s < 4; s++)
                    {
                        int nx = x + DX[s], nz = z + DZ[s];
                        if (!CityMap.IsRoadCell(nx, nz) || CityMap.Kind[nx, nz] == CityMap.Tunnel) continue;
                        Vector3 n = new Vector3(DX[s], 0f, DZ[s]), t = Vector3.Cross(n, Vector3.up);
                        Side(b, c + n * 3f - t * 3f, c + n * 3f + t * 3f, y0, y1);
                    }
                    x0 = Mathf.Min(x0, x * C); z0 = Mathf.Min(z0, z * C); x1 = Mathf.Max(x1, (x + 1) * C); z1 = Mathf.Max(z1, (z + 1) * C);
                }
            if (x1 > x0) Gfx.StaticBox(root, new Vector3((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, (z0 + z1) * 0.5f), new Vector3(x1 - x0, y1 - y0, z1 - z0), "Tunnel");
        }

        /// <summary>
        /// One candidate per house edge of every open cell, 1.6 m off the wall with the arm toward
        /// the open side, taken in map order when it keeps 16 m (13 m in alleys) from the lamps
        /// already placed. The spots never depend on the seed; the states do: dead, flickering or
        /// a will-o'-the-wisp, more of them the further the endless run goes, and most lamps near
        /// the generator dead so that it has something to relight.
        /// </summary>
        static void PlaceLamps()
        {
            var stateRng = new System.Random(7919 * CitySeed + 3);
            float wear = (float)GameDifficulty.LampWearBonus;
            for (int z = 0; z < CityMap.H; z++)
                for (int x = 0; x < CityMap.W; x++)
                {
                    if (!CityMap.IsRoadCell(x, z)) continue;
                    float gap = CityMap.Kind[x, z] == CityMap.Alley ? 13f : 16f;
                    for (int s = 0; s < 4; s++)
                    {
                        if (CityMap.IsRoadCell(x + DX[s], z + DZ[s])) continue;
                        Vector3 n = new Vector3(DX[s], 0f, DZ[s]);
                        Vector3 p = Centre(x, z) + n * 1.4f;
                        bool near = false;
                        for (int i = 0; i < lamps.Count && !near; i++) near = Dist(lamps[i], p) < gap;
                        if (near || Kept(p, 0.8f, kept.Count) || !LampHasRoom(p, -n)) continue;
                        lamps.Add(p);
                        double r = stateRng.NextDouble();
                        float charge = 0.82f + 0.2f * (float)stateRng.NextDouble();
                        Color tint = stateRng.NextDouble() < 0.2 ? Pale : Warm;
                        bool decoy = CityMap.Progress(p.x, p.z) > 0.3f && r < 0.05 + wear * 0.5f;
                        bool dead = !decoy && r < (Dist(p, generatorSpot) < Generator.Reach ? 0.45 : 0.12) + wear;
                        bool unstable = !decoy && !dead && r < 0.36 + wear;
                        Lamp.Create(root, p, -n, dead ? 0f : charge, unstable, decoy, false, tint);
                    }
                }
        }

        // Survivors in the map's order, the pizzas and the generator.
        static void People()
        {
            for (int i = 0; i < survivorSpots.Count; i++) Survivor.Create(root, survivorSpots[i], i);
            for (int i = 0; i < pizzaSpots.Count; i++)
            {
                Vector4 q = pizzaSpots[i];
                Pizza.Create(root, new Vector3(q.x, 0f, q.y), q.z);
                PizzasPlaced++;
            }
            if (CityMap.Generators.Count > 0) Generator.Create(root, generatorSpot);
        }

        /// <summary>
        /// The bus stands in the station on the line of the exit road (x 66, also the ending's
        /// road), facing +z; the player's station spot is in its door ring; a pillar of light
        /// stands over it.
        /// </summary>
        static void Station()
        {
            Pt bc = CityMap.CenterOf(CityMap.BusX, CityMap.BusZ);
            Bus bus = Bus.Create(root, new Vector3(CityMap.ExitRoad.Center.X, 0f, bc.Z));
            StationPos = bus.DoorPos + new Vector3(-1.5f, 0.1f, 0f);
            Material m = OwnedResources.Keep(root.gameObject, Gfx.Unlit(new Color(1f, 0.86f, 0.58f, 0.3f), null, true, false, 0f));
            GameObject pillar = Gfx.Prim(PrimitiveType.Cylinder, root, bus.StartPos + Vector3.up * 45f, new Vector3(2.6f, 45f, 2.6f), m, false);
            pillar.name = "Beacon";
            pillar.AddComponent<BeaconFade>();
            beacons.Add(pillar);
        }

        /// <summary>
        /// Sky dome and the horizon glow toward +z (the way out), both riding with the camera, and
        /// the dust around it.
        /// </summary>
        static void Sky()
        {
            var sky = new GameObject("Sky").transform;
            sky.SetParent(root, false);
            sky.gameObject.AddComponent<SkyFollow>();
            Material dome = OwnedResources.Keep(root.gameObject, Gfx.SkyMaterial());
            if (dome != null) Gfx.Prim(PrimitiveType.Sphere, sky, Vector3.zero, Vector3.one * 1000f, dome, false).name = "SkyDome";
            Material glow = OwnedResources.Keep(root.gameObject, Gfx.Unlit(new Color(1f, 0.64f, 0.36f, 0.5f), Gfx.TexHorizon, true, false, 0f));
            Gfx.Prim(PrimitiveType.Quad, sky, new Vector3(0f, 38f, 470f), new Vector3(1000f, 150f, 1f), glow, false).name = "HorizonGlow";
            var dust = new GameObject("Dust");
            dust.transform.SetParent(root, false);
            dust.AddComponent<DustMotes>().Init();
        }
    }
}
