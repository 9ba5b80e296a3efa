/*
 * Builds the city's static dressing from the grid map and a seeded random source: three light
 * vaults with their seals and mirrors, shop and house faces, roof clutter, street and alley
 * furniture, and hand-set plaza scenes. Place is the shared gate for furniture. It sizes each
 * piece, refuses it when Room finds no space, draws it into a mesh batch, records its footprint in
 * furniture and adds a static box for solid pieces. Face checks those footprints through Crowded,
 * so plaza sets placed first keep doors and shops away. All placement draws from the same rng, so
 * any change to the order or number of draws moves everything placed after it.
 */
using UnityEngine;

namespace SelvoVio
{
    // The light vaults and what dresses the city: facades, roofs, street furniture and the sets of
    // the six plazas.
    public static partial class LevelBuilder
    {
        // ---------------------------------------------------------------- vaults

        /// <summary>
        /// A vault in its own frame: the gate at the origin, outward along +z, the closet behind
        /// it (z -4.3..0). Mirror normals come in 45° steps, so every leg of the beam runs on a
        /// diagonal: stand → mirror(s) → seal, the lens on the last leg.
        /// </summary>
        struct VaultPlan
        {
            /// <summary>
            /// Mirror positions in the vault's local frame, where the gate is the origin.
            /// </summary>
            public Vector3[] Mirrors;
            /// <summary>
            /// Per mirror, the base turn index of its solution; BuildVault adds the vault's yaw in
            /// 45° steps and keeps the result in 0..3.
            /// </summary>
            public int[] Solution;
            /// <summary>
            /// A zero x means the vault has no lens (the first plan leaves it unset), so a lens
            /// must sit off local x = 0.
            /// </summary>
            public Vector3 Lens;
            /// <summary>
            /// Where the beam's source stands. In plan 0 it is (4.243, 4.243) from the mirror at
            /// (-5, 5), a 6 m diagonal leg.
            /// </summary>
            public Vector3 Stand;
        }

        /// <summary>
        /// The closet's depth. Gates are set back from the wall line by this much: vault 0 at yaw
        /// 180 has its gate at z 175.7, and its closet's local z -4.3 maps to world z 180.
        /// </summary>
        const float Depth = 4.3f;
        // Against the pilot post's north wall, the park's and the airport's east walls, all 45 m
        // or more from the walls of Darkness.
        static readonly Vector3[] VaultGates = { new Vector3(42f, 0f, 180f - Depth), new Vector3(228f - Depth, 0f, 180f), new Vector3(228f - Depth, 0f, 306f) };
        /// <summary>
        /// One yaw per gate, in the same order as VaultGates and Plans; the index i ties all three
        /// together.
        /// </summary>
        static readonly float[] VaultYaws = { 180f, 270f, 270f };
        /// <summary>
        /// Ordered by tier: plain mirror, then mirror with lens, then two mirrors with lens. In
        /// plan 2 every leg is diagonal: stand to (-1, 9), then (-5, 5), then the lens at (-2.5,
        /// 2.5), then the gate.
        /// </summary>
        static readonly VaultPlan[] Plans =
        {
            new VaultPlan { Mirrors = new[] { new Vector3(-5f, 0f, 5f) }, Solution = new[] { 2 }, Stand = new Vector3(-0.757f, 0f, 9.243f) },
            new VaultPlan { Mirrors = new[] { new Vector3(-5f, 0f, 5f) }, Solution = new[] { 2 }, Lens = new Vector3(-2.5f, 0f, 2.5f), Stand = new Vector3(-0.757f, 0f, 9.243f) },
            new VaultPlan { Mirrors = new[] { new Vector3(-1f, 0f, 9f), new Vector3(-5f, 0f, 5f) }, Solution = new[] { 2, 2 },
                            Lens = new Vector3(-2.5f, 0f, 2.5f), Stand = new Vector3(-5.243f, 0f, 13.243f) },
        };

        /// <summary>
        /// Turns a local point by the vault's yaw and moves it to its gate. At yaw 180 the rotation
        /// sends (x, z) to (-x, -z), so vault 0's centre (0, 0, -2) lands at (42, 0, 177.7).
        /// </summary>
        static Vector3 VaultPoint(int i, Vector3 local) { return VaultGates[i] + Models.RotY(local, VaultYaws[i]); }

        /// <summary>
        /// Each wall piece is both drawn into the props batch nearest its world position and given
        /// a static box of the same size and yaw named VaultWall.
        /// </summary>
        static void VaultBox(int i, Vector3 local, Vector3 size, Color32 col)
        {
            Vector3 w = VaultPoint(i, local);
            Batch(Props, w).BoxYaw(w, size, VaultYaws[i], col, 63);
            Gfx.StaticBox(root, w, size, "VaultWall", VaultYaws[i]);
        }

        /// <summary>
        /// A stone closet with the seal in its gate and four shards inside; the mirrors start a
        /// turn or two off their solution (the first vault's single mirror one turn).
        /// </summary>
        static void BuildVault(int i)
        {
            // The plan, gate and yaw all come from index i, so i must be 0..2.
            VaultPlan plan = Plans[i];
            float yaw = VaultYaws[i];
            // Yaw in 45° steps: 180 gives 4 and 270 gives 6. BuildVault adds this to each base
            // solution.
            int turn = Mathf.RoundToInt(yaw / 45f);
            var v = new LightVault { Tier = i, Gate = VaultGates[i], Center = VaultPoint(i, new Vector3(0f, 0f, -2f)) };
            Color32 stone = Models.Col(58, 54, 62);
            // Back wall, two side walls spanning z -4.3..0, two jambs at x ±1.8, a lintel and a
            // roof. The jambs cover 1.3..2.3 on each side, leaving a 2.6 m opening that matches
            // the seal's 2.6 width.
            VaultBox(i, new Vector3(0f, 1.7f, -4.15f), new Vector3(4.6f, 3.4f, 0.3f), stone);
            VaultBox(i, new Vector3(-2.15f, 1.7f, -2.15f), new Vector3(0.3f, 3.4f, 4.3f), stone);
            VaultBox(i, new Vector3(2.15f, 1.7f, -2.15f), new Vector3(0.3f, 3.4f, 4.3f), stone);
            VaultBox(i, new Vector3(-1.8f, 1.7f, 0f), new Vector3(1f, 3.4f, 0.3f), stone);
            VaultBox(i, new Vector3(1.8f, 1.7f, 0f), new Vector3(1f, 3.4f, 0.3f), stone);
            VaultBox(i, new Vector3(0f, 3.3f, 0f), new Vector3(2.6f, 0.2f, 0.3f), stone);
            VaultBox(i, new Vector3(0f, 3.5f, -2.15f), new Vector3(4.9f, 0.2f, 4.6f), Models.Dim(stone, 0.8f));
            // Each tier's seal gets larger numbers: 90, 130 and 170 for the third argument, and
            // 10, 11 and 12 for the last.
            v.Seal = Growth.CreateSeal(root, v.Gate, yaw, new Vector2(2.6f, 0.5f), 90f + 40f * i, 10 + i);
            Vector3 centre = v.Center;
            // The lambda captures the local copies centre and yaw, not the struct fields. It
            // releases four orbs at the corners of a 1.4 m square about the centre: k 0..3 gives
            // (-0.7,-0.7), (-0.7,0.7), (0.7,-0.7), (0.7,0.7), each turned by the yaw.
            v.Seal.OnDeath = () =>
            {
                for (int k = 0; k < 4; k++)
                    LightOrb.Spawn(centre + Models.RotY(new Vector3(k < 2 ? -0.7f : 0.7f, 0f, (k & 1) == 0 ? -0.7f : 0.7f), yaw), 8f);
                var gm = GameManager.Instance;
                // The notification is skipped when no GameManager instance exists, for example
                // while the level is built without one.
                if (gm != null) gm.Notify("Печать сгорела: свет хранилища на свободе");
            };
            for (int m = 0; m < plan.Mirrors.Length; m++)
            {
                // The & 3 keeps the stored solution in 0..3. For vault 0, (2 + 4) & 3 = 2; for
                // vault 1, (2 + 6) & 3 = 0.
                int sol = (plan.Solution[m] + turn) & 3;
                // The start turn is sol + 3 - m and is not masked. Vault 0 starts its mirror at 5
                // against a solution of 2; vault 2 starts at 3 and 2 against solutions of 0 and 0.
                v.Mirrors.Add(LightOptic.Create(root, OpticKind.Mirror, VaultPoint(i, plan.Mirrors[m]), sol + 3 - m));
                v.Solution.Add(sol);
            }
            // Optional lens: v.Lens is left unset for the lens-less plan.
            if (plan.Lens.x != 0f) v.Lens = LightOptic.Create(root, OpticKind.Lens, VaultPoint(i, plan.Lens), 0);
            Vector3 stand = VaultPoint(i, plan.Stand);
            // The stand is pinned to 0.1 m above the ground whatever the plan's y.
            v.Stand = new Vector3(stand.x, 0.1f, stand.z);
            // Aimed level with the eye, so every leg keeps to about 1.6 m: over the optics' bases,
            // through the lens, into the seal.
            v.StandAim = v.Mirrors[0].transform.position + Vector3.up * 1.6f;

            // Holds the halo sprite at the closet's centre. VaultGlow gets both the seal and the
            // vault so it can read their state.
            var glow = new GameObject("VaultGlow" + i);
            glow.transform.SetParent(root, false);
            glow.transform.position = centre;
            var g = glow.AddComponent<VaultGlow>();
            // The halo material starts with zero alpha. Keep ties it to the root object so it is
            // owned with the level.
            g.Halo = OwnedResources.Keep(root.gameObject, Gfx.Unlit(new Color(1f, 0.82f, 0.45f, 0f), Gfx.TexHalo, true, false, 0.1f));
            g.Seal = v.Seal;
            g.Vault = v;
            Gfx.Sprite(glow.transform, Vector3.up * 2.2f, new Vector2(5f, 5f), g.Halo);
            // Registered last, after its mirrors, lens, stand and aim are all set.
            Vaults.Add(v);
        }

        // ---------------------------------------------------------------- facades and roofs

        static readonly string[] ShopNames = { "ПРОДУКТЫ", "ХЛЕБ", "АПТЕКА", "ЦВЕТЫ", "ПОДАРКИ", "ТОРТЫ", "ВИНО", "ФАРФОР",
            "КНИГИ", "ОБУВЬ", "ОДЕЖДА", "ЧАСЫ", "ПОЧТА", "ИГРУШКИ", "ПЛАСТИНКИ", "ПАРИКМАХЕРСКАЯ" };
        /// <summary>
        /// Names for the small shopfronts beside doors; one is drawn at random per small shop.
        /// </summary>
        static readonly string[] SmallNames = { "КАФЕ", "БАР", "РЕМОНТ", "ТАБАК", "ОПТИКА", "ЛОМБАРД", "ПРАЧЕЧНАЯ", "ФОТО" };
        /// <summary>
        /// Palettes drawn through Pick for awnings, shopfronts, bins, cars and stalls, shop boards,
        /// sign ink and door or window trim.
        /// </summary>
        static readonly Color32[] Paints = { Models.Col(120, 40, 36), Models.Col(46, 70, 110), Models.Col(60, 96, 62),
            Models.Col(150, 118, 46), Models.Col(96, 60, 110), Models.Col(150, 70, 40) };
        static readonly Color32[] Boards = { Models.Col(30, 56, 48), Models.Col(120, 30, 28), Models.Col(28, 40, 80), Models.Col(190, 170, 120) };
        static readonly Color32[] Inks = { Models.Col(236, 222, 180), Models.Col(250, 240, 220), Models.Col(230, 200, 90) };
        static readonly Color32[] Trims = { Models.Col(70, 52, 40), Models.Col(40, 50, 46), Models.Col(90, 86, 80) };
        static readonly Color32 Wood = Models.Col(96, 70, 46), Concrete = Models.Col(104, 100, 94);
        static readonly Color32 Leaf = Models.Col(44, 70, 40);

        /// <summary>Every house face toward a street, alley or plaza, save the tunnel's and the walls' of Darkness.</summary>
        static void Facades()
        {
            // Walks every grid cell. Only cells with a positive building height have faces.
            for (int x = 0; x < CityMap.W; x++)
                for (int z = 0; z < CityMap.H; z++)
                {
                    if (BuildingHeight[x, z] <= 0f) continue;
                    for (int s = 0; s < 4; s++)
                    {
                        int nx = x + DX[s], nz = z + DZ[s];
                        // A face is made only toward an open, unblocked road cell that is not the
                        // tunnel.
                        if (!CityMap.IsRoadCell(nx, nz) || CityMap.Kind[nx, nz] == CityMap.Tunnel || CityMap.Blocked[nx, nz]) continue;
                        Vector3 n = new Vector3(DX[s], 0f, DZ[s]);
                        Vector3 c = Centre(x, z) + n * 3f;
                        // c is 3 m out from the cell centre, on the shared wall. Kept is asked
                        // about the point 1 m further out in front of it, with a 1 m radius, and a
                        // face is skipped when it answers true.
                        if (!Kept(c + n, 1f, hardKept)) Face(c, n, BuildingHeight[x, z], CityMap.Kind[nx, nz]);
                    }
                }
        }

        /// <summary>
        /// One 6 m face, c on the wall at the ground, n outward: a stocked shop window with its sign,
        /// or a door in one of the two window slots (StreetBlackout keeps the lit windows off it)
        /// with a small shop or a poster beside it; balconies over the door, a downpipe, and in
        /// alleys pipes and ivy.
        /// </summary>
        static void Face(Vector3 c, Vector3 n, float h, byte k)
        {
            // t runs along the wall. For n = (0, 0, 1), Cross gives t = (-1, 0, 0), so the slots
            // at ±1.5 sit 1.5 m either side of c along x.
            Vector3 t = Vector3.Cross(n, Vector3.up), up = Vector3.up;
            float yaw = Yaw(n);
            MeshBatch pb = Batch(Props, c), sb = Batch(Signs, c);
            // r and slot are drawn before any test, so every face consumes the same draws
            // whichever branch it takes.
            double r = rng.NextDouble();
            float slot = rng.Next(2) == 0 ? -1.5f : 1.5f;
            // Doors and shops keep clear of the plaza sets put up before them.
            bool shop = k != CityMap.Alley && r < 0.2 && !Crowded(furniture, c + n * 0.4f, 2.3f);
            // About 20% of non-alley faces try to be shops. When the shop is refused (alley or
            // crowded) with r < 0.2, the door branch below still sees r < 0.55 and runs.
            if (shop)
            {
                // The same index picks the sign's name and is passed to ShopWindow with the
                // window.
                int kind = rng.Next(ShopNames.Length);
                string name = ShopNames[kind];
                Color32 board = Pick(Boards), ink = Pick(Inks);
                Decor.ShopWindow(pb, c, yaw, kind, Pick(Trims), rng);
                if (rng.Next(2) == 0) Decor.StripedAwning(pb, c, yaw, 4.4f, Pick(Paints));
                Decor.WallSign(pb, sb, c + up * 3.2f, n, name, board, ink, 2, 0.55f, 4f);
                // The shop's door is at its local x 1.5, that is -t.
                Entrances.Add(c - t * 1.5f);
                // The blade sign hangs 2.75 m along t, 0.25 m inside the 3 m half-width. It is
                // dropped when a lamp stands within 2.5 m of the point 1 m out from it.
                Vector3 blade = c + t * 2.75f;
                if (!LampNear(blade + n, 2.5f)) Decor.BladeSign(pb, sb, blade + up * 3.6f, n, t, name, board, ink, 0.45f);
                // One shop in three gets a sandwich board 1.35 m out, set side-on with yaw + 90.
                if (rng.Next(3) == 0)
                {
                    Vector3 p = c + n * 1.35f + t * Jitter(1.2f);
                    Put("SandwichBoard", p, 0.45f, b => Decor.SandwichBoard(b, Batch(Signs, p), p, yaw + 90f, name, board, ink));
                }
                // The shop's footprint goes into fronts, separate from furniture.
                fronts.Add(new Spot(c + n * 0.4f, 2.3f, "ShopWindow"));
            }
            else if (r < 0.55 && !Crowded(furniture, c + t * slot + n * 0.5f, 1.1f))
            {
                // d is the door slot and o is the other slot on the same face, used for a small
                // shop or a poster.
                Vector3 d = c + t * slot, o = c - t * slot;
                Models.Door(pb, d, yaw, Pick(Trims));
                Entrances.Add(d);
                fronts.Add(new Spot(d + n * 0.5f, 1.1f, "Door"));
                double r2 = rng.NextDouble();
                // Plaza faces never get the small shop. For them r2 < 0.55 gives a poster;
                // elsewhere r2 < 0.3 gives a small shop and 0.3..0.55 a poster.
                if (k != CityMap.Plaza && r2 < 0.3)
                {
                    Models.Shopfront(pb, o, yaw, 2.3f, Pick(Paints));
                    Decor.WallSign(pb, sb, o + up * 3.15f, n, SmallNames[rng.Next(SmallNames.Length)], Pick(Boards), Pick(Inks), 1, 0.4f, 2.4f);
                    fronts.Add(new Spot(o + n * 0.6f, 1.4f, "Shopfront"));
                }
                else if (r2 < 0.55) Decor.PosterOnWall(sb, o + up * 1.7f, n, rng.Next(SignAtlas.PosterVariants), 0.9f);
            }
            else if (rng.Next(4) == 0) Decor.PosterOnWall(sb, c + t * slot + up * 1.7f, n, rng.Next(SignAtlas.PosterVariants), 0.9f);

            // Whole 3 m storeys: h = 12 gives 4.
            int floors = (int)(h / 3f);
            // One tall face in four gets balconies above the door slot, each storey with a
            // two-in-three chance. For h = 12 they sit at 3, 6 and 9 m. Shops start at the second
            // storey, keeping clear the first, where the wall sign hangs at 3.2 m.
            if (floors >= 3 && rng.Next(4) == 0)
                for (int f = shop ? 2 : 1; f < floors; f++)
                    if (rng.Next(3) > 0) Models.Balcony(pb, c + t * slot + up * (3f * f), yaw, 2.2f);
            // The downpipe sits 2.85 m along t, 0.15 m in from the face's edge, and runs the full
            // height h.
            if (rng.Next(6) == 0) Models.Downpipe(pb, c + t * 2.85f + n * 0.12f, h);
            // Alley faces alone may get a pipe across the whole face at 3.4 m (one in eight) or
            // ivy capped at 7 m (one in seven).
            if (k == CityMap.Alley)
            {
                if (rng.Next(8) == 0) Models.WallPipe(pb, c - t * 2.9f + n * 0.2f + up * 3.4f, c + t * 2.9f + n * 0.2f + up * 3.4f, 0.09f);
                if (rng.Next(7) == 0) Decor.Ivy(pb, c, n, t, Mathf.Min(h, 7f), rng);
            }
        }

        /// <summary>
        /// True as soon as any recorded lamp lies closer than r; the test is strict and scans the
        /// whole list.
        /// </summary>
        static bool LampNear(Vector3 p, float r)
        {
            for (int i = 0; i < lamps.Count; i++) if (Dist(lamps[i], p) < r) return true;
            return false;
        }

        /// <summary>
        /// Roofs along the open ground get air conditioners, hatches, water tanks on the taller
        /// houses and antennas with a red blinking light on the tallest.
        /// </summary>
        static void Roofs()
        {
            // Created on the first antenna only, then shared. One material and one RoofBlink
            // object serve every red light.
            Material blink = null;
            Transform lights = null;
            for (int x = 0; x < CityMap.W; x++)
                for (int z = 0; z < CityMap.H; z++)
                {
                    float h = BuildingHeight[x, z];
                    // Only roofs at least 6 m high that Exposed accepts can get anything.
                    if (h < 6f || !Exposed(x, z)) continue;
                    double r = rng.NextDouble();
                    // 30% of roofs get one item. r picks it: below 0.11 an air conditioner, to
                    // 0.17 a hatch, to 0.24 a tank (only when h ≥ 12), to 0.3 an antenna (only
                    // when h ≥ 15). Shorter roofs in the last two bands stay bare.
                    if (r >= 0.3) continue;
                    Vector3 p = Centre(x, z) + new Vector3(Jitter(1.1f), h, Jitter(1.1f));
                    MeshBatch b = Batch(Props, p);
                    float yaw = rng.Next(4) * 90f;
                    // The jittered position and the 90° yaw are drawn before the type check, so
                    // bare roofs still use them up.
                    if (r < 0.11) Models.RoofAC(b, p, yaw);
                    else if (r < 0.17) Models.RoofHatch(b, p, yaw);
                    else if (r < 0.24) { if (h >= 12f) Models.WaterTank(b, p); }
                    else if (h >= 15f)
                    {
                        // Antenna height between 4 and 8 m. The sphere is put 0.1 m above its top.
                        float ah = 4f + (float)rng.NextDouble() * 4f;
                        Models.Antenna(b, p, ah);
                        if (blink == null)
                        {
                            blink = OwnedResources.Keep(root.gameObject, Gfx.Unlit(new Color(1f, 0.12f, 0.08f, 1f), null, false, false, 0.1f));
                            lights = new GameObject("RoofBlink").transform;
                            lights.SetParent(root, false);
                            lights.gameObject.AddComponent<RoofBlink>().Mat = blink;
                        }
                        // Each light is a separate 0.35 m sphere parented under the shared
                        // RoofBlink object.
                        Gfx.Prim(PrimitiveType.Sphere, lights, p + Vector3.up * (ah + 0.1f), Vector3.one * 0.35f, blink, false);
                    }
                }
        }

        // ---------------------------------------------------------------- street furniture

        enum Piece
        {
            /// <summary>
            /// Kinds of furniture Place knows. Each has a footprint radius there, and Shrub alone
            /// falls to the default 0.9 m.
            /// </summary>
            TrashCan, Hydrant, Mailbox, Bench, Planter, BikeRack, StreetSign, PhoneBooth, Dumpster, Barrel, Crate, Cone,
            Rubble, Car, Barrier, Kiosk, Vending, PosterColumn, TrafficLight, Cafe, Stall, Shelter, Fountain, Gazebo,
            Swing, Slide, Sandbox, Carousel, FlowerBed, Hedge, Shrub, Mannequin, Topiary
        }

        /// <summary>
        /// Sets a piece at p facing yaw (its local +z) when it has room, records its footprint and
        /// gives the solid ones a collider.
        /// </summary>
        static bool Place(Piece k, Vector3 p, float yaw)
        {
            // r is the footprint radius used for the room test and the recorded spot. solid stays
            // zero for pieces that get no collider.
            float r;
            Vector3 solid = Vector3.zero;
            switch (k)
            {
                case Piece.TrashCan: case Piece.Barrel: r = 0.35f; break;
                case Piece.Hydrant: case Piece.Cone: case Piece.StreetSign: case Piece.TrafficLight: case Piece.Mannequin: r = 0.3f; break;
                case Piece.Mailbox: r = 0.45f; break;
                case Piece.Bench: case Piece.BikeRack: r = 1f; break;
                // A topiary shares the planter's footprint and box; it only adds a leaf blob on
                // top.
                case Piece.Planter: case Piece.Topiary: r = 0.95f; solid = new Vector3(1.7f, 0.72f, 1.7f); break;
                case Piece.PhoneBooth: r = 0.75f; solid = new Vector3(0.98f, 2.4f, 0.98f); break;
                case Piece.Dumpster: r = 1.05f; solid = new Vector3(1.95f, 1.25f, 1.05f); break;
                case Piece.Crate: r = 0.8f; break;
                case Piece.Rubble: r = 2.2f; break;
                case Piece.Car: r = 2.2f; solid = new Vector3(1.9f, 1.5f, 4.3f); break;
                case Piece.Barrier: r = 1.55f; solid = new Vector3(0.64f, 0.8f, 3f); break;
                case Piece.Kiosk: r = 1.3f; solid = new Vector3(1.8f, 2.4f, 1.5f); break;
                case Piece.Vending: r = 0.65f; solid = new Vector3(0.95f, 1.8f, 0.8f); break;
                case Piece.PosterColumn: r = 0.75f; solid = new Vector3(1.2f, 2.8f, 1.2f); break;
                case Piece.Cafe: r = 1.4f; break;
                case Piece.Stall: r = 1.9f; solid = new Vector3(3.3f, 2.2f, 2.4f); break;
                case Piece.Shelter: r = 1.9f; break;
                case Piece.Fountain: r = 2.9f; solid = new Vector3(5.2f, 0.7f, 5.2f); break;
                case Piece.Gazebo: case Piece.Hedge: r = 2.9f; break;
                case Piece.Swing: case Piece.Slide: r = 2f; break;
                case Piece.Sandbox: case Piece.FlowerBed: r = 1.8f; break;
                case Piece.Carousel: r = 1.1f; break;
                default: r = 0.9f; break;
            }
            // When there is no room nothing is drawn or recorded and no random numbers are used,
            // so later draws are not shifted by this piece.
            if (!Room(p, r)) return false;
            MeshBatch b = Batch(Props, p);
            switch (k)
            {
                case Piece.TrashCan: Models.TrashCan(b, p, Pick(Paints)); break;
                case Piece.Hydrant: Models.Hydrant(b, p); break;
                case Piece.Mailbox: Decor.Mailbox(b, p, yaw); break;
                case Piece.Bench: Models.Bench(b, p, yaw, Wood); break;
                case Piece.Planter: Models.Planter(b, p, Concrete); break;
                case Piece.Topiary:
                    Models.Planter(b, p, Concrete);
                    Decor.Blob(b, p + Vector3.up * 1.15f, 0.62f, 0.55f, 0.62f, Leaf, rng, 7, 4, 0.12f);
                    break;
                case Piece.BikeRack: Decor.BikeRack(b, p, yaw); break;
                case Piece.StreetSign: Models.StreetSign(b, p, yaw, Pick(Boards)); break;
                case Piece.PhoneBooth: Decor.PhoneBooth(b, p, yaw); break;
                case Piece.Dumpster: Models.Dumpster(b, p, yaw, Pick(Paints)); break;
                case Piece.Barrel: Models.Barrel(b, p, Pick(Paints)); break;
                case Piece.Crate:
                    {
                        // A crate is 0.8..1.1 m. Half get a second crate stacked exactly on top at
                        // height s, 0.8 times the size, with its yaw varied by Jitter(20).
                        float s = 0.8f + (float)rng.NextDouble() * 0.3f;
                        Models.Crate(b, p, yaw, s, Wood);
                        if (rng.Next(2) == 0) Models.Crate(b, p + Vector3.up * s, yaw + Jitter(20f), s * 0.8f, Models.Dim(Wood, 1.1f));
                        break;
                    }
                case Piece.Cone: Models.Cone(b, p); break;
                case Piece.Rubble: Models.Rubble(b, p, rng, 5 + rng.Next(4)); break;
                case Piece.Car: Models.Car(b, p, yaw, Pick(Paints)); break;
                case Piece.Barrier: Models.JerseyBarrier(b, p, yaw, Concrete); break;
                case Piece.Kiosk: Decor.Kiosk(b, p, yaw, Pick(Paints), rng); break;
                case Piece.Vending: Decor.Vending(b, p, yaw, Pick(Paints)); break;
                case Piece.PosterColumn:
                    Decor.PosterColumn(b, p);
                    for (int i = 0; i < 3; i++)
                    {
                        // Three posters 120° apart start at the piece's yaw. At 0.62 m out they
                        // sit just past the column box's 0.6 m half-width, 1.4 m up.
                        Vector3 n = Models.RotY(Vector3.forward, yaw + i * 120f);
                        Decor.PosterOnWall(Batch(Signs, p), p + n * 0.62f + Vector3.up * 1.4f, n, rng.Next(SignAtlas.PosterVariants), 0.8f);
                    }
                    break;
                case Piece.TrafficLight: Decor.TrafficLight(b, p, yaw); break;
                case Piece.Cafe: Decor.CafeSet(b, p, yaw, rng, Pick(Paints), rng.Next(3) > 0); break;
                case Piece.Stall: Models.Stall(b, p, yaw, Pick(Paints), rng.Next(3)); break;
                case Piece.Shelter: Models.BusShelter(b, p, yaw); break;
                case Piece.Fountain: Decor.Fountain(b, p); break;
                case Piece.Gazebo: Decor.Gazebo(b, p); break;
                case Piece.Swing: Decor.Swing(b, p, yaw); break;
                case Piece.Slide: Decor.Slide(b, p, yaw); break;
                case Piece.Sandbox: Decor.Sandbox(b, p, yaw); break;
                case Piece.Carousel: Decor.MerryGoRound(b, p); break;
                case Piece.FlowerBed: Decor.FlowerBed(b, p, yaw, 3f, 1.4f, rng); break;
                case Piece.Hedge: Decor.Hedge(b, p, yaw, 5.5f, 1.1f, rng, Leaf); break;
                case Piece.Shrub: Decor.Shrub(b, p, rng, 0.8f, Leaf); break;
                case Piece.Mannequin: Decor.Mannequin(b, p, yaw, Pick(Paints), rng.Next(2) == 0, rng); break;
            }
            // Every placed piece is recorded with its radius and kind name. Face's Crowded checks
            // and later Room tests read this list.
            furniture.Add(new Spot(p, r, k.ToString()));
            // Pieces with a nonzero solid size get a static box centred at half its height, so it
            // stands on the ground.
            if (solid.x > 0f)
            {
                Gfx.StaticBox(root, p + Vector3.up * (solid.y * 0.5f), solid, k.ToString(), yaw);
                // The round basin: a second box turned 45° makes an octagon.
                if (k == Piece.Fountain) Gfx.StaticBox(root, p + Vector3.up * (solid.y * 0.5f), solid, k.ToString(), yaw + 45f);
            }
            // Callers here ignore the result. A refused piece is simply absent.
            return true;
        }

        // A place with a little seeded wander.
        static Vector3 At(float x, float z) { return new Vector3(x + Jitter(0.35f), 0f, z + Jitter(0.35f)); }

        /// <summary>Seeded tree tries inside a rectangle; kind -1 in kinds gives a dead tree.</summary>
        static void Trees(float x0, float z0, float x1, float z1, int tries, int[] kinds)
        {
            // Each try picks a uniform point in the rectangle, a kind, a scale of 0.85..1.2 and a
            // leaf shade of 0.8..1.3 times the dimmed Leaf. A kind listed twice, as in {1, 1, 0},
            // is drawn two times in three.
            for (int i = 0; i < tries; i++)
            {
                Vector3 p = new Vector3(Mathf.Lerp(x0, x1, (float)rng.NextDouble()), 0f, Mathf.Lerp(z0, z1, (float)rng.NextDouble()));
                PutTree(p, kinds[rng.Next(kinds.Length)], 0.85f + (float)rng.NextDouble() * 0.35f, Models.Dim(Leaf, 0.8f + (float)rng.NextDouble() * 0.5f));
            }
        }

        /// <summary>
        /// Pavement pieces along the streets' houses, junk in the straight alleys and the dead ends,
        /// laundry and wires high over the alleys. The pieces keep within 2 m of the walls, off the
        /// lines people walk; only rubble fills a dead end.
        /// </summary>
        static void DressStreets()
        {
            // Kerbside pool, drawn uniformly per wall side.
            Piece[] street = { Piece.TrashCan, Piece.Hydrant, Piece.Mailbox, Piece.Bench, Piece.Planter, Piece.BikeRack, Piece.StreetSign, Piece.PhoneBooth };
            // Alley pool. Barrel appears twice, so it is drawn one time in three.
            Piece[] alley = { Piece.Dumpster, Piece.TrashCan, Piece.Barrel, Piece.Crate, Piece.Cone, Piece.Barrel };
            for (int x = 0; x < CityMap.W; x++)
                for (int z = 0; z < CityMap.H; z++)
                {
                    byte k = CityMap.Kind[x, z];
                    // Only open street and alley cells are dressed. Plazas and the tunnel have
                    // their own sets.
                    if ((k != CityMap.Street && k != CityMap.Alley) || CityMap.Blocked[x, z]) continue;
                    Vector3 c = Centre(x, z);
                    // Counts road neighbours: 1 marks a dead end, and 2 with both on one axis
                    // marks a straight run.
                    int open = 0;
                    for (int s = 0; s < 4; s++) if (CityMap.IsRoadCell(x + DX[s], z + DZ[s])) open++;
                    bool ew = CityMap.IsRoadCell(x + 1, z) && CityMap.IsRoadCell(x - 1, z);
                    bool ns = CityMap.IsRoadCell(x, z + 1) && CityMap.IsRoadCell(x, z - 1);
                    bool straight = open == 2 && (ew || ns);
                    if (k == CityMap.Alley && straight)
                    {
                        // a is chosen from ns and, with a + 1, picks the two sides checked for
                        // house height. The lower of those houses must reach 9 m.
                        int a = ns ? 0 : 2;
                        float low = Mathf.Min(BuildingHeight[x + DX[a], z + DZ[a]], BuildingHeight[x + DX[a + 1], z + DZ[a + 1]]);
                        // One such alley in five gets laundry or a wire, half each.
                        if (low >= 9f && rng.Next(5) == 0)
                        {
                            Vector3 n = new Vector3(DX[a], 0f, DZ[a]), t = Vector3.Cross(n, Vector3.up) * Jitter(2f);
                            // The two ends are on the walls 3 m either side of the centre along n,
                            // at 5.9 m. Both are moved sideways by one shared jitter of up to 2 m.
                            Vector3 p1 = c + n * 3f + t + Vector3.up * 5.9f, p2 = c - n * 3f + t + Vector3.up * 5.9f;
                            if (rng.Next(2) == 0) Decor.Laundry(Batch(Props, c), p1, p2, rng);
                            else Decor.Wire(Batch(Props, c), p1 + Vector3.up, p2 + Vector3.up * 0.7f, 0.4f, Models.Col(22, 22, 24));
                        }
                    }
                    for (int s = 0; s < 4; s++)
                    {
                        // Pieces go only against sides that are walls, not openings.
                        if (CityMap.IsRoadCell(x + DX[s], z + DZ[s])) continue;
                        Vector3 n = new Vector3(DX[s], 0f, DZ[s]), t = Vector3.Cross(n, Vector3.up);
                        // 2.1 m toward the wall, 0.9 m short of it at 3 m, moved up to 2 m along
                        // it. yaw faces away from the wall, out to the road.
                        Vector3 p = c + n * 2.1f + t * Jitter(2f);
                        float yaw = Yaw(-n);
                        if (k == CityMap.Street && rng.NextDouble() < 0.3)
                        {
                            Piece pc = street[rng.Next(street.Length)];
                            // 30% per wall side on streets. Planters and benches are pulled 0.2 m
                            // back to 1.9 m, and street signs are turned side-on with yaw + 90.
                            Place(pc, pc == Piece.Planter || pc == Piece.Bench ? p - n * 0.2f : p, pc == Piece.StreetSign ? yaw + 90f : yaw);
                        }
                        else if (k == CityMap.Alley && open == 1 && rng.Next(3) == 0) Place(Piece.Rubble, c, 0f);
                        else if (k == CityMap.Alley && (straight || open == 1) && rng.NextDouble() < 0.35)
                        {
                            // The alley choices are 35% per wall side in straight runs and dead
                            // ends, after the dead end's one-in-three rubble at the cell centre.
                            Piece pc = alley[rng.Next(alley.Length)];
                            Place(pc, p + n * 0.1f, yaw);
                            // Trash cans and cones come in pairs, the second 0.9 m along the wall.
                            if (pc == Piece.TrashCan || pc == Piece.Cone) Place(pc, p + n * 0.1f + t * 0.9f, yaw);
                        }
                        // Wires between the houses across a street.
                        if (k == CityMap.Street && (s == 0 || s == 2) && CityMap.IsRoadCell(x - DX[s], z - DZ[s])
                            && !CityMap.IsRoadCell(x - 2 * DX[s], z - 2 * DZ[s]) && rng.Next(6) == 0
                            && Mathf.Min(BuildingHeight[x + DX[s], z + DZ[s]], BuildingHeight[x - 2 * DX[s], z - 2 * DZ[s]]) >= 9f)
                            Decor.Wire(Batch(Props, c), c + n * 3f + Vector3.up * 7.2f, c - n * 9f + Vector3.up * 7f, 0.6f, Models.Col(22, 22, 24));
                    }
                }
            // Road barriers and cones at the tunnel's north portal.
            Place(Piece.Barrier, At(199.4f, 268f), 0f);
            // The portal pieces are hand-set at jittered points after the grid pass, so they only
            // land where the pass left room.
            Place(Piece.Barrier, At(208.6f, 268f), 0f);
            Place(Piece.Cone, At(199.5f, 271.5f), 0f);
            Place(Piece.Cone, At(208.5f, 271.5f), 0f);
        }

        // ---------------------------------------------------------------- plazas

        /// <summary>
        /// Hand-set plaza sets (each piece skipped where its seeded place has no room): the home
        /// port's crates and cars, the pilot post's cafe, the park's fountain, gazebo and
        /// playground, the airport's parking and barriers, the centre's market and the station.
        /// </summary>
        static void DressPlazas()
        {
            // Home port: cargo along the south quay, cars and barriers by the east wall.
            for (int i = 0; i < 7; i++) Place(Piece.Crate, At(14.5f + i * 2.4f, 13.6f), Jitter(10f));
            // Home port crates run at 2.4 m steps from x 14.5 to 28.9; barrels at 1.05 m steps
            // from x 34 to 38.2.
            for (int i = 0; i < 5; i++) Place(Piece.Barrel, At(34f + i * 1.05f, 13.2f), 0f);
            Place(Piece.Dumpster, At(46f, 13.4f), 0f);
            // The first car is turned 90° with up to 8° of jitter; the second stays near yaw 0.
            Place(Piece.Car, At(53f, 19f), 90f + Jitter(8f));
            Place(Piece.Car, At(56.3f, 30f), Jitter(6f));
            // Barriers step 3.4 m in z, from 38 to 44.8. That is just over two of the barrier's
            // 1.55 m radii, with each 3 m box along local z.
            for (int i = 0; i < 3; i++) Place(Piece.Barrier, At(58.6f, 38f + i * 3.4f), 0f);
            Place(Piece.Cone, At(57.5f, 49f), 0f);
            Place(Piece.Cone, At(56.5f, 50.5f), 0f);
            Place(Piece.Rubble, At(50f, 47f), 0f);
            Place(Piece.Bench, At(20.3f, 45f), 90f);
            Place(Piece.StreetSign, At(43.4f, 52.8f), 180f);
            Place(Piece.Hydrant, At(48f, 52.8f), 0f);
            // Five tree tries on the port's west strip, kind 1 two times in three.
            Trees(13f, 16f, 24f, 52f, 5, new[] { 1, 1, 0 });

            // Pilot post: kiosk, cafe tables and a poster column around the hearth; vault 0 on
            // the north wall.
            Place(Piece.Kiosk, At(57f, 153f), 0f);
            Place(Piece.PhoneBooth, At(69.5f, 178.6f), 180f);
            // Cafe sets go 4 m east and 2.5 m south per step, each with a random turn.
            for (int i = 0; i < 3; i++) Place(Piece.Cafe, At(55f + i * 4f, 171f - i * 2.5f), Jitter(40f));
            Place(Piece.PosterColumn, At(30f, 166f), Jitter(60f));
            Place(Piece.FlowerBed, At(40f, 157f), 0f);
            Place(Piece.FlowerBed, At(58f, 158f), 0f);
            Place(Piece.Bench, At(21f, 166.5f), 180f);
            Place(Piece.BikeRack, At(70.8f, 158f), 270f);
            Place(Piece.Mailbox, At(12.6f, 170f), 90f);
            Place(Piece.TrafficLight, At(71.2f, 160.8f), 90f);
            // The pilot-post trees draw kind 0 two times in three and kind 2 otherwise.
            Trees(14f, 152f, 70f, 178f, 6, new[] { 0, 0, 2 });

            // Park: lawns around the promenade, the fountain and the gazebo in the north, the
            // playground in the south-east.
            Place(Piece.Fountain, At(189.5f, 181f), 0f);
            Place(Piece.Gazebo, At(219f, 188.4f), 0f);
            Place(Piece.Swing, At(215f, 149f), 0f);
            Place(Piece.Slide, At(224.5f, 156f), 270f);
            Place(Piece.Sandbox, At(215f, 156.5f), 0f);
            Place(Piece.Carousel, At(224.2f, 148.5f), 0f);
            Place(Piece.Bench, At(197.2f, 150f), 90f);
            Place(Piece.Bench, At(197.2f, 184f), 90f);
            Place(Piece.Bench, At(210.8f, 188f), 270f);
            Place(Piece.FlowerBed, At(192f, 188.6f), 0f);
            Place(Piece.FlowerBed, At(214f, 168f), 90f);
            Place(Piece.Hedge, At(182.2f, 187f), 90f);
            // Shrubs skip At and take a plain uniform point across the park's rectangle.
            for (int i = 0; i < 6; i++)
                Place(Piece.Shrub, new Vector3(Mathf.Lerp(181f, 227f, (float)rng.NextDouble()), 0f, Mathf.Lerp(145f, 191f, (float)rng.NextDouble())), 0f);
            // Eighteen live tries, then one separate try that can only give a dead tree.
            Trees(181f, 145f, 227f, 191f, 18, new[] { 0, 0, 1, 2, 0 });
            Trees(181f, 145f, 227f, 191f, 1, new[] { -1 });

            // Airport: cars by the north wall, barriers on the apron, the shuttle stop; vault 2 on
            // the east wall.
            for (int i = 0; i < 3; i++) Place(Piece.Car, At(187.5f + i * 5f, 320f), Jitter(6f));
            // Barriers step 3.8 m in x, turned 90° so their 3 m length runs east-west.
            for (int i = 0; i < 3; i++) Place(Piece.Barrier, At(200f + i * 3.8f, 316f), 90f);
            Place(Piece.Cone, At(198f, 313.5f), 0f);
            Place(Piece.Cone, At(211f, 313.8f), 0f);
            Place(Piece.Kiosk, At(216f, 291f), 0f);
            Place(Piece.Vending, At(222.5f, 289.5f), 0f);
            Place(Piece.Shelter, At(214f, 322.3f), 180f);
            Place(Piece.TrafficLight, At(196.8f, 289f), 180f);
            Place(Piece.StreetSign, At(211.2f, 289f), 90f);
            Place(Piece.Rubble, At(186f, 310f), 0f);
            Place(Piece.Rubble, At(204f, 296f), 0f);
            // The airport's three tree tries all draw kind -1, so only dead trees grow there.
            Trees(182f, 290f, 226f, 322f, 3, new[] { -1 });

            // Centre: two rows of market stalls with the lane between them free, cafe tables, a
            // kiosk and a poster column.
            for (int i = 0; i < 3; i++)
            {
                // Rows 27.6 m apart at 4.4 m steps, clearing the 3.8 m of two 1.9 m radii. The
                // rows are turned 90° and 270°, toward each other.
                Place(Piece.Stall, At(52.2f, 317f + i * 4.4f), 90f);
                Place(Piece.Stall, At(79.8f, 317f + i * 4.4f), 270f);
            }
            Place(Piece.Mannequin, At(55.3f, 312.5f), 90f);
            // (i & 1) zigzags the tables between z 293, 295.5 and 293.
            for (int i = 0; i < 3; i++) Place(Piece.Cafe, At(54f + i * 4.5f, 293f + (i & 1) * 2.5f), Jitter(40f));
            Place(Piece.Kiosk, At(76f, 291f), 0f);
            Place(Piece.PosterColumn, At(66f, 311f), Jitter(60f));
            Place(Piece.FlowerBed, At(66f, 321f), 0f);
            Place(Piece.Mailbox, At(48.6f, 322f), 90f);
            Place(Piece.PhoneBooth, At(83.2f, 330f), 270f);
            Place(Piece.BikeRack, At(74f, 334.8f), 180f);
            // The centre's five tree tries mix kinds 0 and 2 evenly.
            Trees(50f, 289f, 82f, 334f, 5, new[] { 0, 2 });

            // Station: shelters and kiosks along the north wall, topiary planters, cabs; the bus
            // lane to the exit road stays clear.
            Place(Piece.Shelter, At(48f, 393.6f), 180f);
            Place(Piece.Shelter, At(86f, 393.6f), 180f);
            Place(Piece.Vending, At(30f, 394.8f), 180f);
            Place(Piece.PhoneBooth, At(25f, 394.6f), 180f);
            Place(Piece.Kiosk, At(102f, 393.4f), 180f);
            Place(Piece.Bench, At(45f, 361.3f), 0f);
            Place(Piece.Bench, At(92f, 361.3f), 0f);
            Place(Piece.PosterColumn, At(40f, 378f), Jitter(60f));
            Place(Piece.PosterColumn, At(92f, 378f), Jitter(60f));
            // Topiary planters mark the four corners, at x 24 and 108 and at z 366 and 386.
            Place(Piece.Topiary, At(24f, 366f), 0f);
            Place(Piece.Topiary, At(24f, 386f), 0f);
            Place(Piece.Topiary, At(108f, 366f), 0f);
            Place(Piece.Topiary, At(108f, 386f), 0f);
            Place(Piece.TrafficLight, At(55.6f, 394.6f), 180f);
            Place(Piece.TrafficLight, At(76.4f, 394.6f), 180f);
            Place(Piece.StreetSign, At(74f, 361.6f), 90f);
            // Two cabs, one on each side, turned 90° with up to 5° of jitter.
            Place(Piece.Car, At(31f, 372f), 90f + Jitter(5f));
            Place(Piece.Car, At(100f, 372f), 90f + Jitter(5f));
            // The two tree rectangles cover x 20..54 and 80..112, leaving x 54..80 between them
            // without trees.
            Trees(20f, 362f, 54f, 394f, 4, new[] { 0, 1 });
            Trees(80f, 362f, 112f, 394f, 4, new[] { 0, 1 });
        }
    }
}
