/*
 * Builds low-poly art for a street scene by appending boxes, prisms, frustums, rods, quads and
 * triangles to a caller-supplied MeshBatch. Most builders take a base position and a yaw. They
 * express each part in local space (yaw 0 faces +Z) and map it to world space through RotY, either
 * directly or through the LBox, LBoxAll and LPrism helpers. The pizza, human, bus and generator
 * builders take no position and build around the batch origin, so the caller must place that
 * batch. Human parts share one look table, LookOf. Calls that pass the same index get matching
 * colours, so a body, its head, eyes, arms and legs built separately agree with each other.
 */
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// World art: street props, vehicles, stalls and human figures, built as
    /// plain mesh data into a MeshBatch.
    /// </summary>
    public static class Models
    {
        /// <summary>
        /// Passed as the last BoxYaw argument by LBox and by several direct BoxYaw calls, where
        /// LBoxAll passes 63 instead. Which variant a part uses is chosen per part below, so
        /// swapping the helper changes what BoxYaw emits for that part.
        /// </summary>
        const int NoBottom = 55;
        /// <summary>
        /// Height of the neck box and the head's pivot. HumanBody part 2 shifts the head down by
        /// this constant. Pass this value as pivotY to HumanEyes so the eyes land on that head.
        /// </summary>
        public const float HeadPivotY = 1.5f;

        /// <summary>
        /// Each channel is cast straight to byte with alpha fixed at 255. Every value passed in
        /// this class stays within 0..255.
        /// </summary>
        public static Color32 Col(int r, int g, int b) => new Color32((byte)r, (byte)g, (byte)b, 255);
        /// <summary>
        /// Scales each channel by k and clamps before the byte cast, so k above 1 lightens without
        /// wrapping. For example, Dim((200,100,50), 1.5) gives (255,150,75) and Dim(c, 0.5) halves
        /// every channel. Fractions are truncated, not rounded.
        /// </summary>
        public static Color32 Dim(Color32 c, float k) =>
            new Color32((byte)Mathf.Clamp(c.r * k, 0, 255), (byte)Mathf.Clamp(c.g * k, 0, 255), (byte)Mathf.Clamp(c.b * k, 0, 255), 255);

        /// <summary>Rotate a vector around Y by yaw degrees.</summary>
        public static Vector3 RotY(Vector3 v, float yawDeg)
        {
            // Rotates clockwise when seen from above, so yaw 90 maps +Z (0,0,1) to +X (1,0,0) and
            // +X to -Z. This is the same sense as Atan2(x, z) in LampPost, so a yaw taken from a
            // direction turns local +Z onto that direction.
            float r = yawDeg * Mathf.Deg2Rad;
            float cs = Mathf.Cos(r), sn = Mathf.Sin(r);
            return new Vector3(v.x * cs + v.z * sn, v.y, -v.x * sn + v.z * cs);
        }

        // local-space primitives for rotated models (yaw 0 = along +Z)
        static void LBox(MeshBatch b, Vector3 o, float yaw, Vector3 local, Vector3 size, Color32 col)
            => b.BoxYaw(o + RotY(local, yaw), size, yaw, col, NoBottom);
        /// <summary>
        /// Identical to LBox except that it passes 63 rather than NoBottom to BoxYaw. Both helpers
        /// rotate the local offset into place and then hand the same yaw to BoxYaw, so the box is
        /// both moved and turned.
        /// </summary>
        static void LBoxAll(MeshBatch b, Vector3 o, float yaw, Vector3 local, Vector3 size, Color32 col)
            => b.BoxYaw(o + RotY(local, yaw), size, yaw, col, 63);
        /// <summary>
        /// Rotates the prism's axis as well as its centre, unlike the direct b.Prism calls
        /// elsewhere, which take a world axis and ignore yaw.
        /// </summary>
        static void LPrism(MeshBatch b, Vector3 o, float yaw, Vector3 local, Vector3 axis, float r, float len, int sides, Color32 col, bool caps)
            => b.Prism(o + RotY(local, yaw), RotY(axis, yaw), r, len, sides, col, caps);

        // ------------------------------------------------------------------
        // Vehicles
        // ------------------------------------------------------------------

        public static void Car(MeshBatch b, Vector3 pos, float yaw, Color32 body)
        {
            // Fixed trim colours. Only the body colour is passed in, and the roof and hood panels
            // are shades of it made with Dim.
            var glassC = Col(16, 20, 28);
            var bumper = Col(26, 26, 30);
            var wheel = Col(14, 14, 16);
            var rim = Col(70, 70, 76);
            var bodyD = Dim(body, 0.92f);
            var bodyL = Col(34, 34, 38);
            // chassis
            LBox(b, pos, yaw, new Vector3(0, 0.58f, 0), new Vector3(1.8f, 0.5f, 4.2f), body);
            // A wider, darker skirt below the main body (1.82 versus 1.8 wide) so a dark strip
            // shows along the sills. It is shorter in z so it does not poke past the bumpers.
            LBox(b, pos, yaw, new Vector3(0, 0.34f, 0), new Vector3(1.82f, 0.18f, 3.7f), bodyL);
            // Hood and trunk lids. Dim with k above 1 lightens them slightly against the body so
            // the panel split reads.
            LBox(b, pos, yaw, new Vector3(0, 0.88f, 1.35f), new Vector3(1.72f, 0.14f, 1.4f), Dim(body, 1.06f));
            LBox(b, pos, yaw, new Vector3(0, 0.88f, -1.55f), new Vector3(1.72f, 0.14f, 1.0f), Dim(body, 1.02f));
            // cabin: glass greenhouse and roof
            LBox(b, pos, yaw, new Vector3(0, 1.18f, -0.18f), new Vector3(1.5f, 0.5f, 1.95f), glassC);
            // The roof is 0.06 wider and 0.1 longer than the glass box below it, so it overhangs
            // the greenhouse on every side.
            LBox(b, pos, yaw, new Vector3(0, 1.46f, -0.18f), new Vector3(1.56f, 0.07f, 2.05f), bodyD);
            // pillars (corner columns of the upper volume)
            float[] px = { -0.76f, 0.76f };
            // The front pillars sit at z 0.76 and the rear ones at z -1.12. This matches the glass
            // box, which is centred at -0.18 and 1.95 long, so it spans -1.155..0.795.
            float[] pz = { 0.76f, -1.12f };
            // Nested loops yield all four combinations of px and pz, one pillar per corner.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    LBox(b, pos, yaw, new Vector3(px[i], 1.18f, pz[j]), new Vector3(0.07f, 0.52f, 0.08f), body);
            // bumpers + headlights + tail lamps
            LBox(b, pos, yaw, new Vector3(0, 0.4f, 2.14f), new Vector3(1.74f, 0.2f, 0.14f), bumper);
            // The bumpers at z ±2.14 sit just beyond the 4.2-long chassis, whose ends are at ±2.1.
            LBox(b, pos, yaw, new Vector3(0, 0.4f, -2.14f), new Vector3(1.74f, 0.2f, 0.14f), bumper);
            // Headlights go on the +Z end, which is the car's front at yaw 0.
            LBox(b, pos, yaw, new Vector3(-0.6f, 0.66f, 2.1f), new Vector3(0.3f, 0.14f, 0.06f), Col(96, 98, 92));
            LBox(b, pos, yaw, new Vector3(0.6f, 0.66f, 2.1f), new Vector3(0.3f, 0.14f, 0.06f), Col(96, 98, 92));
            // Red tail lamps go on the -Z end, slightly wider apart and higher than the
            // headlights.
            LBox(b, pos, yaw, new Vector3(-0.64f, 0.68f, -2.1f), new Vector3(0.3f, 0.12f, 0.06f), Col(70, 16, 14));
            LBox(b, pos, yaw, new Vector3(0.64f, 0.68f, -2.1f), new Vector3(0.3f, 0.12f, 0.06f), Col(70, 16, 14));
            // wheels: tire prism + rim cap
            float[] wx = { -0.9f, 0.9f };
            // Four wheel centres at x ±0.9, z ±1.4, radius 0.33. The centre height equals the
            // radius, so the tyres touch y 0.
            float[] wz = { -1.4f, 1.4f };
            // Loops over all four wheels, building a tyre and then a rim cap for each.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                {
                    // side is -1 for left wheels and +1 for right ones. It pushes the rim cap 0.13
                    // outward from the tyre centre on both sides, so neither rim ends up buried on
                    // the inboard face.
                    float side = wx[i] < 0 ? -1f : 1f;
                    // The axis is local +X, so LPrism turns it with the car and the wheels stay
                    // perpendicular to the heading at any yaw.
                    LPrism(b, pos, yaw, new Vector3(wx[i], 0.33f, wz[j]), Vector3.right, 0.33f, 0.24f, 8, wheel, true);
                    LPrism(b, pos, yaw, new Vector3(wx[i] + side * 0.13f, 0.33f, wz[j]), Vector3.right, 0.16f, 0.04f, 8, rim, true);
                }
        }

        /// <summary>
        /// Returns the light position as an offset from p, not a world point, so the caller must
        /// add p itself. For armDir (3,0,4), the flattened unit direction is (0.6,0,0.8), the yaw
        /// is about 36.87 degrees, and the return value is (0.72, 4.30, 0.96).
        /// </summary>
        public static Vector3 LampPost(MeshBatch b, Vector3 p, Vector3 armDir)
        {
            // The vertical component is dropped so that a tilted direction still gives a level
            // arm. The length check is done only after flattening.
            armDir.y = 0;
            // A horizontal length below 0.1 (squared 0.01) is too small to normalise reliably, so
            // such input, including zero, falls back to +Z and gives yaw 0.
            if (armDir.sqrMagnitude < 0.01f) armDir = Vector3.forward;
            armDir.Normalize();
            // Atan2(x, z) measures the angle from +Z toward +X, which is the yaw RotY needs to
            // turn local +Z onto armDir.
            float yaw = Mathf.Atan2(armDir.x, armDir.z) * Mathf.Rad2Deg;
            var steel = Col(36, 36, 40);
            var dark = Col(22, 22, 26);
            // base + base ring
            b.BoxYaw(p + new Vector3(0, 0.06f, 0), new Vector3(0.56f, 0.12f, 0.56f), 0f, dark, NoBottom);
            // Base flare and a thin ring at its top. All mast parts are round about the vertical
            // and so ignore yaw.
            b.Frustum(p + new Vector3(0, 0.42f, 0), Vector3.up, 0.21f, 0.12f, 0.62f, 8, steel, false, false);
            b.Prism(p + new Vector3(0, 0.76f, 0), Vector3.up, 0.155f, 0.07f, 8, dark, true);
            // mast taper + collar
            b.Frustum(p + new Vector3(0, 2.55f, 0), Vector3.up, 0.095f, 0.064f, 3.55f, 8, steel, false, true);
            b.Prism(p + new Vector3(0, 2.0f, 0), Vector3.up, 0.11f, 0.05f, 8, dark, false);
            // arm: sweeps out from the mast top and kicks up
            Vector3 pivot = p + new Vector3(0, 4.30f, 0);
            Vector3 a1 = pivot + armDir * 0.24f + new Vector3(0, 0.28f, 0);
            Vector3 a2 = pivot + armDir * 0.74f + new Vector3(0, 0.37f, 0);
            Vector3 a3 = pivot + armDir * 1.14f + new Vector3(0, 0.20f, 0);
            b.Rod(pivot, a1, 0.052f, 6, steel);
            b.Rod(a1, a2, 0.046f, 6, steel);
            b.Rod(a2, a3, 0.042f, 6, steel);
            // lamp head at the arm end, turned along the arm
            Vector3 head = p + armDir * 1.2f + new Vector3(0, 4.42f, 0);
            b.BoxYaw(head, new Vector3(0.36f, 0.12f, 0.74f), yaw, steel, NoBottom);
            b.BoxYaw(head + new Vector3(0, 0.09f, 0), new Vector3(0.30f, 0.05f, 0.64f), yaw, dark, NoBottom);
            // A thin underside panel spanning 4.33..4.36 above the base. The returned light height
            // of 4.30 sits just beneath it.
            b.BoxYaw(head + new Vector3(0, -0.075f, 0), new Vector3(0.28f, 0.03f, 0.6f), yaw, dark, 63);
            // light position relative to the post base
            return armDir * 1.2f + new Vector3(0, 4.30f, 0);
        }

        public static void Brazier(MeshBatch b, Vector3 p)
        {
            // Rust body, scrap-metal hoops and a dim glow colour for the grate bars. Every part is
            // round or drawn as a rod, so the brazier takes no yaw.
            var rust = Col(74, 46, 34);
            var scrap = Col(40, 38, 40);
            var dark = Col(28, 22, 20);
            var glow = Col(60, 42, 28);
            // A slightly flared drum, 0.40 radius at one end and 0.46 at the other, 1.0 tall and
            // centred at 0.5, so it spans y 0..1.
            b.Frustum(p + new Vector3(0, 0.5f, 0), Vector3.up, 0.40f, 0.46f, 1.0f, 10, rust, false, false);
            b.Prism(p + new Vector3(0, 0.25f, 0), Vector3.up, 0.425f, 0.07f, 10, scrap, false);
            b.Prism(p + new Vector3(0, 0.74f, 0), Vector3.up, 0.45f, 0.07f, 10, scrap, false);
            b.Prism(p + new Vector3(0, 1.0f, 0), Vector3.up, 0.50f, 0.08f, 10, scrap, true);
            // A dark, slightly smaller capped disc just under the top rim, seen through the grate
            // as the inside of the drum.
            b.Prism(p + new Vector3(0, 0.97f, 0), Vector3.up, 0.42f, 0.04f, 10, dark, true);
            // grate bars
            b.Rod(p + new Vector3(-0.30f, 1.05f, -0.12f), p + new Vector3(0.30f, 1.10f, 0.10f), 0.06f, 5, glow);
            b.Rod(p + new Vector3(-0.12f, 1.05f, 0.30f), p + new Vector3(0.10f, 1.10f, -0.30f), 0.06f, 5, glow);
            b.Rod(p + new Vector3(-0.28f, 1.08f, 0.20f), p + new Vector3(0.30f, 1.08f, -0.16f), 0.05f, 5, glow);
            b.BoxYaw(p + new Vector3(0, 0.04f, 0), new Vector3(0.9f, 0.08f, 0.9f), 0f, scrap, NoBottom);
        }

        public static void TrashCan(MeshBatch b, Vector3 p, Color32 col)
        {
            // The body is centred at 0.4 and 0.8 tall. The lid sits at 0.84 with height 0.08, so
            // it covers 0.80..0.88 on top of the body.
            b.Frustum(p + new Vector3(0, 0.4f, 0), Vector3.up, 0.27f, 0.33f, 0.8f, 8, col, false, true);
            b.Frustum(p + new Vector3(0, 0.84f, 0), Vector3.up, 0.34f, 0.30f, 0.08f, 8, Dim(col, 0.8f), true, true);
            // Dim with 0.6 is darker than the lid's 0.8 and the band's 0.7, so each part of the
            // can is a different shade of the same base colour.
            b.Prism(p + new Vector3(0, 0.9f, 0), Vector3.up, 0.05f, 0.06f, 5, Dim(col, 0.6f), true); // dark lid nub
            b.Prism(p + new Vector3(0, 0.45f, 0), Vector3.up, 0.335f, 0.05f, 8, Dim(col, 0.7f), false); // band
        }

        public static void Dumpster(MeshBatch b, Vector3 p, float yaw, Color32 col)
        {
            // The lid colour is reused for the lid halves, the front ribs and the top rail, all
            // shades of the body colour.
            var dark = Col(24, 24, 26);
            var lid = Dim(col, 0.62f);
            LBox(b, p, yaw, new Vector3(0, 0.62f, 0), new Vector3(1.9f, 1.0f, 1.0f), col);
            LBox(b, p, yaw, new Vector3(0, 0.12f, 0), new Vector3(1.8f, 0.16f, 0.9f), dark);
            // Two lid halves. The right one is 0.06 higher than the left, which makes it look
            // propped open.
            LBox(b, p, yaw, new Vector3(-0.47f, 1.14f, 0), new Vector3(0.94f, 0.07f, 1.06f), lid);
            LBox(b, p, yaw, new Vector3(0.52f, 1.2f, 0), new Vector3(0.82f, 0.06f, 1.04f), lid);
            // i runs over -1, 0 and 1, placing three vertical ribs 0.62 apart on the +Z face, just
            // past the body front at 0.5.
            for (int i = -1; i <= 1; i++)
                LBox(b, p, yaw, new Vector3(i * 0.62f, 0.62f, 0.52f), new Vector3(0.09f, 0.92f, 0.05f), lid);
            LBox(b, p, yaw, new Vector3(0, 1.10f, 0.52f), new Vector3(1.94f, 0.08f, 0.07f), lid);
            // Two small casters at the +Z corners. Their axis is local +X, so they turn with the
            // dumpster.
            LPrism(b, p, yaw, new Vector3(-0.8f, 0.10f, 0.5f), Vector3.right, 0.10f, 0.06f, 6, Col(12, 12, 14), true);
            LPrism(b, p, yaw, new Vector3(0.8f, 0.10f, 0.5f), Vector3.right, 0.10f, 0.06f, 6, Col(12, 12, 14), true);
        }

        /// <summary>
        /// size is both the width and the height, so the crate is a cube resting on p. Every other
        /// dimension here is derived from it.
        /// </summary>
        public static void Crate(MeshBatch b, Vector3 p, float yaw, float size, Color32 wood)
        {
            // s is the half-size. For size 0.5, s = 0.25 and e = 0.21, so the corner posts are
            // centred 0.04 in from each edge.
            float h = size, s = size * 0.5f;
            LBoxAll(b, p, yaw, new Vector3(0, h * 0.5f, 0), new Vector3(size, h, size), wood);
            Color32 dark = Dim(wood, 0.62f);
            float e = s - 0.04f;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                {
                    float x = i == 0 ? -e : e, z = j == 0 ? -e : e;
                    // The corner posts are 0.02 taller than the crate and share its centre height,
                    // so they stand 0.01 proud at the top and the bottom.
                    LBox(b, p, yaw, new Vector3(x, h * 0.5f, z), new Vector3(0.09f, h + 0.02f, 0.09f), dark);
                }
            // slat marks on the faces
            LBox(b, p, yaw, new Vector3(0, h * 0.5f, s + 0.012f), new Vector3(size - 0.1f, 0.09f, 0.03f), Dim(wood, 0.8f));
            LBox(b, p, yaw, new Vector3(s + 0.012f, h * 0.5f, 0), new Vector3(0.03f, 0.09f, size - 0.1f), Dim(wood, 0.8f));
        }

        public static void Barrel(MeshBatch b, Vector3 p, Color32 col)
        {
            // The drum is centred at 0.45 and 0.9 tall, so it spans 0..0.9, with a capped dark top
            // disc at 0.9.
            b.Frustum(p + new Vector3(0, 0.45f, 0), Vector3.up, 0.27f, 0.30f, 0.9f, 10, col, false, true);
            // Two hoops at 0.2 and 0.7, each with a radius of 0.305, so they stand just proud of
            // the drum, whose radius is 0.27 at one end and 0.30 at the other.
            b.Prism(p + new Vector3(0, 0.2f, 0), Vector3.up, 0.305f, 0.06f, 10, Dim(col, 0.7f), false);
            b.Prism(p + new Vector3(0, 0.7f, 0), Vector3.up, 0.305f, 0.06f, 10, Dim(col, 0.7f), false);
            b.Prism(p + new Vector3(0, 0.9f, 0), Vector3.up, 0.29f, 0.04f, 10, Dim(col, 0.6f), true);
        }

        public static void Bench(MeshBatch b, Vector3 p, float yaw, Color32 wood)
        {
            var iron = Col(30, 30, 34);
            // Three seat slats 0.17 apart at z -0.18, -0.01 and 0.16. The back slats sit behind
            // them at z -0.27.
            for (int i = 0; i < 3; i++)
                LBox(b, p, yaw, new Vector3(0, 0.46f, -0.18f + i * 0.17f), new Vector3(1.9f, 0.05f, 0.14f), wood); // seat slats
            for (int i = 0; i < 2; i++)
                LBox(b, p, yaw, new Vector3(0, 0.70f + i * 0.17f, -0.27f), new Vector3(1.9f, 0.12f, 0.04f), Dim(wood, 0.92f)); // back slats
            // Two side frames at x ±0.85, inside the 1.9 seat length, each with a leg and a back
            // upright.
            LBox(b, p, yaw, new Vector3(-0.85f, 0.23f, 0), new Vector3(0.07f, 0.46f, 0.5f), iron);
            LBox(b, p, yaw, new Vector3(0.85f, 0.23f, 0), new Vector3(0.07f, 0.46f, 0.5f), iron);
            LBox(b, p, yaw, new Vector3(-0.85f, 0.62f, -0.27f), new Vector3(0.07f, 0.4f, 0.05f), iron);
            LBox(b, p, yaw, new Vector3(0.85f, 0.62f, -0.27f), new Vector3(0.07f, 0.4f, 0.05f), iron);
        }

        public static void Planter(MeshBatch b, Vector3 p, Color32 concrete)
        {
            // Yaw is fixed at 0, so the planter is always axis-aligned. Only the dead-bush rods
            // below vary in shape.
            LBoxAll(b, p, 0, new Vector3(0, 0.30f, 0), new Vector3(1.7f, 0.6f, 1.7f), concrete);
            // The soil top is a slightly smaller box that rises 0.06 above the concrete rim.
            LBoxAll(b, p, 0, new Vector3(0, 0.66f, 0), new Vector3(1.5f, 0.12f, 1.5f), Col(34, 30, 24));
            // sparse dead bushes
            b.Rod(p + new Vector3(0, 0.7f, 0), p + new Vector3(0.1f, 1.5f, 0.05f), 0.05f, 5, Col(40, 30, 24));
            b.Rod(p + new Vector3(0.05f, 1.2f, 0.03f), p + new Vector3(0.50f, 1.60f, 0.20f), 0.03f, 4, Col(40, 30, 24));
            b.Rod(p + new Vector3(0.05f, 1.1f, 0.03f), p + new Vector3(-0.40f, 1.55f, -0.10f), 0.03f, 4, Col(40, 30, 24));
        }

        public static void Hydrant(MeshBatch b, Vector3 p)
        {
            var red = Col(110, 28, 24);
            // Body, cap flange and top nut are all round about the vertical, so the hydrant takes
            // no yaw.
            b.Prism(p + new Vector3(0, 0.36f, 0), Vector3.up, 0.12f, 0.72f, 8, red, false);
            b.Prism(p + new Vector3(0, 0.76f, 0), Vector3.up, 0.15f, 0.08f, 8, Dim(red, 0.8f), true);
            b.Prism(p + new Vector3(0, 0.84f, 0), Vector3.up, 0.07f, 0.1f, 6, red, true);
            // Two side outlets with opposite axes, right and left, placed symmetrically at x
            // ±0.14.
            b.Prism(p + new Vector3(0.14f, 0.5f, 0), Vector3.right, 0.05f, 0.14f, 6, Dim(red, 0.9f), true);
            b.Prism(p + new Vector3(-0.14f, 0.5f, 0), Vector3.left, 0.05f, 0.14f, 6, Dim(red, 0.9f), true);
        }

        public static void StreetSign(MeshBatch b, Vector3 p, float yaw, Color32 board)
        {
            // The pole is centred at 1.3 and 2.6 long, so it stands from y 0 to 2.6 and is
            // unaffected by yaw. Only the board turns.
            b.Prism(p + new Vector3(0, 1.3f, 0), Vector3.up, 0.04f, 2.6f, 6, Col(60, 60, 64), true);
            LBoxAll(b, p, yaw, new Vector3(0, 2.35f, 0.05f), new Vector3(0.7f, 0.5f, 0.03f), board);
            // A grey backing plate 0.04 larger than the board, set 0.025 behind it in local z so
            // it frames the board's edges.
            LBoxAll(b, p, yaw, new Vector3(0, 2.35f, 0.025f), new Vector3(0.74f, 0.54f, 0.02f), Col(60, 60, 64));
        }

        public static void JerseyBarrier(MeshBatch b, Vector3 p, float yaw, Color32 concrete)
        {
            // Two stacked boxes approximate the sloped profile: a wide base and a narrow upper
            // block, both 3.0 long along local z.
            LBox(b, p, yaw, new Vector3(0, 0.17f, 0), new Vector3(0.64f, 0.34f, 3.0f), concrete); // base
            LBox(b, p, yaw, new Vector3(0, 0.55f, 0), new Vector3(0.36f, 0.42f, 3.0f), concrete); // taper
            // The top cap is slightly shorter and lightened with Dim 1.15.
            LBoxAll(b, p, yaw, new Vector3(0, 0.78f, 0), new Vector3(0.30f, 0.06f, 2.98f), Dim(concrete, 1.15f));
            // Orange stripes on both long sides at x ±0.19, just outside the 0.36-wide upper
            // block.
            LBox(b, p, yaw, new Vector3(0.19f, 0.6f, 0), new Vector3(0.02f, 0.18f, 0.5f), Col(150, 70, 28)); // paint stripes
            LBox(b, p, yaw, new Vector3(-0.19f, 0.6f, 0), new Vector3(0.02f, 0.18f, 0.5f), Col(150, 70, 28));
        }

        public static void Cone(MeshBatch b, Vector3 p)
        {
            var org = Col(190, 84, 24);
            // Square base tile, then a steep frustum body and a white reflective band around it.
            b.BoxYaw(p + new Vector3(0, 0.025f, 0), new Vector3(0.46f, 0.05f, 0.46f), 0, Dim(org, 0.5f), NoBottom);
            b.Frustum(p + new Vector3(0, 0.40f, 0), Vector3.up, 0.18f, 0.05f, 0.7f, 6, org, false, true);
            b.Prism(p + new Vector3(0, 0.36f, 0), Vector3.up, 0.12f, 0.10f, 6, Col(190, 190, 180), false);
        }

        // ------------------------------------------------------------------
        // Props and shops
        // ------------------------------------------------------------------

        public static void Rubble(MeshBatch b, Vector3 c, System.Random rng, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Each piece draws exactly five values in a fixed order: four here, then the
                // colour choice. The same seed and n therefore reproduce the same pile, and any
                // reordering changes the result. If n is 0 or below, nothing is drawn.
                float ox = (float)rng.NextDouble();
                float oz = (float)rng.NextDouble();
                float sr = (float)rng.NextDouble();
                float tint = (float)rng.NextDouble();
                // Piece size runs from 0.25 to 0.95. With height sx*0.7 centred at sx*0.35, each
                // piece's base rests on c.y.
                float sx = 0.25f + sr * 0.7f;
                // There is an even split between grey stone and reddish brick tones, and the same
                // tint value shades either choice.
                Color32 col = rng.NextDouble() < 0.5
                    ? Col(70 + (int)(tint * 24f), 66 + (int)(tint * 20f), 62 + (int)(tint * 18f))
                    : Col(88 + (int)(tint * 20f), 52 + (int)(tint * 12f), 40);
                // Offsets span ±1.8 around c in x and z. Yaw is tied to the x draw: ox = 0.5 gives
                // no x offset and a 90 degree turn.
                b.BoxYaw(c + new Vector3((ox - 0.5f) * 3.6f, sx * 0.35f, (oz - 0.5f) * 3.6f), new Vector3(sx, sx * 0.7f, sx * (0.7f + tint * 0.6f)), ox * 180f, col, NoBottom);
            }
        }

        // Pizza box: cardboard tray with four low walls and an open lid hinged at the back.
        public static void PizzaBox(MeshBatch b)
        {
            // Built at the batch origin with no position or yaw, so the caller places the batch.
            // The tray is 0.5 square and spans y 0..0.05.
            Color32 tray = Col(138, 100, 62);
            Color32 lid = Col(168, 126, 80);
            b.BoxYaw(new Vector3(0, 0.025f, 0), new Vector3(0.50f, 0.05f, 0.50f), 0, tray, NoBottom);
            // Four thin walls along the tray edges. The ±0.245 centres with 0.012 thickness keep
            // them inside the 0.25 half-width, and the side walls are 0.48 long to fit between
            // them.
            b.BoxYaw(new Vector3(0, 0.07f, 0.245f), new Vector3(0.50f, 0.04f, 0.012f), 0, Dim(tray, 1.08f), NoBottom);
            b.BoxYaw(new Vector3(0, 0.07f, -0.245f), new Vector3(0.50f, 0.04f, 0.012f), 0, Dim(tray, 0.95f), NoBottom);
            b.BoxYaw(new Vector3(0.245f, 0.07f, 0), new Vector3(0.012f, 0.04f, 0.48f), 0, Dim(tray, 1.0f), NoBottom);
            b.BoxYaw(new Vector3(-0.245f, 0.07f, 0), new Vector3(0.012f, 0.04f, 0.48f), 0, Dim(tray, 1.0f), NoBottom);
            // The lid opens 100 degrees from +Z. fwd = (0, sin 100°, cos 100°) × 0.5, which is
            // about (0, 0.492, -0.087), so the lid rises from the back edge and leans 10 degrees
            // back past vertical.
            float ang = 100f * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(0, Mathf.Sin(ang), Mathf.Cos(ang)) * 0.5f;
            Vector3 bl = new Vector3(-0.25f, 0.09f, -0.25f), br = new Vector3(0.25f, 0.09f, -0.25f);
            // Two quads share one set of corners in opposite winding order: lid colour on one side
            // and darker cardboard on the other. This lets the single-layer lid show from both
            // directions.
            b.Quad(bl, br, br + fwd, bl + fwd, lid);
            b.Quad(bl, bl + fwd, br + fwd, br, Dim(tray, 0.85f));
            // A panel inset 0.06 from each side runs from 35% to 57% of the lid height. A 0.004 z
            // nudge lifts it off the lid plane so the two do not coincide.
            Vector3 sbl = bl + fwd * 0.35f + new Vector3(0.06f, 0f, 0.004f);
            Vector3 sbr = br + fwd * 0.35f + new Vector3(-0.06f, 0f, 0.004f);
            b.Quad(sbl, sbr, sbr + fwd * 0.22f, sbl + fwd * 0.22f, Dim(lid, 0.78f));
        }

        // Point on the pizza at angle ang, radius r and height y.
        static Vector3 PizzaP(float ang, float r, float y)
            => new Vector3(Mathf.Cos(ang) * r, y, Mathf.Sin(ang) * r);

        // Two slices of the pizza for the given group, each with crust, cut faces and two pepperoni.
        public static void PizzaSlices(MeshBatch b, int group)
        {
            Color32 pizzaCream = Col(230, 172, 64);
            Color32 crustDark = Col(188, 120, 52);
            Color32 sauce = Col(152, 38, 30);
            for (int s = 0; s < 2; s++)
            {
                // Slices are 60 degree wedges numbered group*2 + s, so each group draws two
                // neighbours. For group 1, slices 2 and 3 cover 120..180 and 180..240 degrees.
                int slice = group * 2 + s;
                // Each wedge is trimmed by 1.5 degrees at both ends, leaving a 3 degree gap
                // between neighbours. For slice 3, a0 = 181.5° and a1 = 238.5°, converted to
                // radians for PizzaP.
                float a0 = (slice * 60f + 1.5f) * Mathf.Deg2Rad;
                float a1 = (slice * 60f + 58.5f) * Mathf.Deg2Rad;
                // Each wedge is split into three 19 degree sub-arcs. Each sub-arc emits a cheese
                // triangle from the centre out to radius 0.19, the crust top from 0.19 to 0.225,
                // the crust's outer wall and the inner step up from cheese to crust.
                for (int k = 0; k < 3; k++)
                {
                    float p0 = Mathf.Lerp(a0, a1, k / 3f), p1 = Mathf.Lerp(a0, a1, (k + 1) / 3f);
                    // Cheese is at height 0.072. The crust top at 0.088 stands 0.016 above it,
                    // which is why the inner wall quad is needed.
                    b.Tri(PizzaP(p0, 0, 0.072f), PizzaP(p1, 0.19f, 0.072f), PizzaP(p0, 0.19f, 0.072f), pizzaCream);
                    b.Quad(PizzaP(p0, 0.19f, 0.088f), PizzaP(p1, 0.19f, 0.088f), PizzaP(p1, 0.225f, 0.088f), PizzaP(p0, 0.225f, 0.088f), crustDark);
                    b.Quad(PizzaP(p0, 0.225f, 0.05f), PizzaP(p0, 0.225f, 0.088f), PizzaP(p1, 0.225f, 0.088f), PizzaP(p1, 0.225f, 0.05f), Dim(crustDark, 0.8f));
                    b.Quad(PizzaP(p0, 0.19f, 0.072f), PizzaP(p1, 0.19f, 0.072f), PizzaP(p1, 0.19f, 0.088f), PizzaP(p0, 0.19f, 0.088f), Dim(crustDark, 0.9f));
                }
                // Closes the two radial cut faces of the wedge. The e == 1 branch reverses the
                // vertex order because the face at a1 looks the other way from the face at a0.
                for (int e = 0; e < 2; e++)
                {
                    float a = e == 0 ? a0 : a1;
                    Vector3 i0 = PizzaP(a, 0, 0.05f), i1 = PizzaP(a, 0, 0.072f);
                    Vector3 j0 = PizzaP(a, 0.19f, 0.05f), j1 = PizzaP(a, 0.19f, 0.072f), jt = PizzaP(a, 0.19f, 0.088f);
                    Vector3 k0 = PizzaP(a, 0.225f, 0.05f), kt = PizzaP(a, 0.225f, 0.088f);
                    if (e == 1) { b.Quad(i0, j0, j1, i1, Dim(pizzaCream, 0.8f)); b.Quad(j0, k0, kt, jt, Dim(crustDark, 0.85f)); }
                    else { b.Quad(i0, i1, j1, j0, Dim(pizzaCream, 0.8f)); b.Quad(j0, jt, kt, k0, Dim(crustDark, 0.85f)); }
                }
                // Two pepperoni discs sit a little either side of the wedge's mid angle (offsets
                // in radians) at radii 0.095 and 0.16. They rest just above the 0.072 cheese.
                float midAng = (a0 + a1) * 0.5f;
                Vector3 t1 = PizzaP(midAng - 0.12f, 0.095f, 0.078f);
                Vector3 t2 = PizzaP(midAng + 0.09f, 0.16f, 0.078f);
                b.Frustum(t1, Vector3.up, 0.033f, 0.033f, 0.012f, 7, sauce, false, true); b.Frustum(t2, Vector3.up, 0.03f, 0.03f, 0.012f, 7, Dim(sauce, 1.08f), false, true);
            }
        }

        public static void DeadTree(MeshBatch b, Vector3 p, System.Random rng)
        {
            var bark = Col(38, 30, 26);
            // The trunk is centred at 2.0 and 4.0 long, tapering from 0.30 to 0.13, with a wider
            // flare at its foot. Both parts are round and take no yaw.
            b.Frustum(p + new Vector3(0, 2f, 0), Vector3.up, 0.30f, 0.13f, 4.0f, 7, bark, false, true);
            b.Frustum(p + new Vector3(0, 0.2f, 0), Vector3.up, 0.42f, 0.30f, 0.4f, 7, Dim(bark, 0.9f), false, false);
            // angled leafless boughs up high, two short rods each
            int boughs = 5 + rng.Next(3);
            for (int i = 0; i < boughs; i++)
            {
                // Each bough uses five draws in this order: direction over the full circle, height
                // 2.2..4.1, reach 1.0..2.3, rise 0.5..1.4 and a coin flip for the twig's turn.
                float ang = (float)rng.NextDouble() * 6.2831855f;
                float h = 2.2f + (float)rng.NextDouble() * 1.9f;
                float l = 1.0f + (float)rng.NextDouble() * 1.3f;
                Vector3 root = p + new Vector3(0, h, 0);
                Vector3 mid = root + new Vector3(Mathf.Cos(ang) * l, 0.5f + (float)rng.NextDouble() * 0.9f, Mathf.Sin(ang) * l);
                b.Rod(root, mid, 0.07f, 5, bark);
                // The outer twig turns 0.7 radians left or right of the bough direction, reaches
                // half the bough's horizontal length and climbs 0.35 more.
                float ang2 = ang + ((rng.NextDouble() < 0.5) ? 0.7f : -0.7f);
                Vector3 tip = mid + new Vector3(Mathf.Cos(ang2) * l * 0.5f, 0.35f, Mathf.Sin(ang2) * l * 0.5f);
                b.Rod(mid, tip, 0.04f, 4, bark);
            }
        }

        // A stack of n small boxes, slightly staggered — used for goods on stalls.
        static void Pile(MeshBatch b, Vector3 o, float yaw, Vector3 local, Color32 col, int n, float s)
        {
            for (int i = 0; i < n; i++)
            {
                // Alternate boxes shift ±0.03 diagonally so that the stack does not line up
                // perfectly.
                float jx = (i % 2 == 0 ? 0.03f : -0.03f), jz = (i % 2 == 0 ? -0.03f : 0.03f);
                // Boxes are s*0.9 tall and spaced s*0.9 apart, so they touch. For s 0.2 and n 3,
                // the centres are 0.10, 0.28 and 0.46 above local, with the first bottom 0.01 up.
                Vector3 pos = local + new Vector3(jx, s * 0.5f + i * s * 0.9f, jz);
                // Shades cycle 0.90, 0.95, 1.00 with i % 3, so neighbouring boxes differ in
                // brightness.
                LBoxAll(b, o, yaw, pos, new Vector3(s, s * 0.9f, s), Dim(col, 0.9f + 0.05f * (i % 3)));
            }
        }

        public static void Stall(MeshBatch b, Vector3 p, float yaw, Color32 awning, int variant)
        {
            // Wood and canvas colours shared by all three variants. Only the awning colour comes
            // from the caller.
            var wood = Col(98, 72, 44);
            var woodDark = Col(62, 46, 30);
            var canvas = Col(52, 54, 56);
            var canvasLight = Col(168, 158, 132);
            // counter with a darker top; counter runs at local z in [0.15, 0.95]
            LBoxAll(b, p, yaw, new Vector3(0, 0.52f, 0.55f), new Vector3(3.0f, 1.04f, 0.8f), wood);
            // The counter top overhangs the counter body by 0.06 on each side.
            LBoxAll(b, p, yaw, new Vector3(0, 1.065f, 0.55f), new Vector3(3.12f, 0.05f, 0.92f), woodDark);
            // Seven ribs 0.4 apart from x -1.2 to 1.2, at z 0.962, just past the counter front at
            // 0.95.
            for (int i = 0; i < 7; i++)
                LBox(b, p, yaw, new Vector3(-1.2f + i * 0.4f, 0.50f, 0.962f), new Vector3(0.03f, 0.96f, 0.02f), woodDark); // counter ribs
            // back panel with shelves
            LBoxAll(b, p, yaw, new Vector3(0, 1.20f, -1.02f), new Vector3(3.2f, 2.4f, 0.08f), woodDark);
            // Three shelves at heights 0.85, 1.35 and 1.85 in front of the back panel. Variants 0
            // to 2 put goods on the lowest one, at about 0.87..1.0.
            for (int i = 0; i < 3; i++)
                LBoxAll(b, p, yaw, new Vector3(0, 0.85f + i * 0.5f, -0.86f), new Vector3(3.0f, 0.04f, 0.30f), wood);
            // side panels
            for (int s = -1; s <= 1; s += 2)
                LBoxAll(b, p, yaw, new Vector3(s * 1.56f, 0.70f, -0.35f), new Vector3(0.05f, 1.4f, 1.5f), wood);
            // corner posts: front pair shorter than the back pair
            for (int sx = -1; sx <= 1; sx += 2)
            {
                // The front posts are 2.52 tall and the back ones 2.80. This matches the top rails
                // at 2.50 and 2.78 that slope the awning toward the customer.
                LBoxAll(b, p, yaw, new Vector3(sx * 1.58f, 1.26f, 1.2f), new Vector3(0.09f, 2.52f, 0.09f), canvas);
                LBoxAll(b, p, yaw, new Vector3(sx * 1.58f, 1.40f, -1.2f), new Vector3(0.09f, 2.80f, 0.09f), canvas);
            }
            // top rails
            LBoxAll(b, p, yaw, new Vector3(0, 2.50f, 1.2f), new Vector3(3.3f, 0.07f, 0.07f), canvas);
            LBoxAll(b, p, yaw, new Vector3(0, 2.78f, -1.2f), new Vector3(3.3f, 0.07f, 0.07f), canvas);
            // striped awning sloping down to the front, with a valance per fold
            int folds = 8;
            float fw = 3.50f / folds;
            for (int f = 0; f < folds; f++)
            {
                Color32 fc = (f & 1) == 0 ? awning : canvasLight;
                float x0 = -1.75f + f * fw, x1 = x0 + fw;
                // Each fold is a flat strip from the back edge, at height 2.85 and z -1.25, down
                // to the front edge, at height 2.56 and z 1.3. The corners are rotated here rather
                // than through LBox because quads take world points.
                Vector3 a0 = p + RotY(new Vector3(x0, 2.85f, -1.25f), yaw), a1 = p + RotY(new Vector3(x0, 2.56f, 1.3f), yaw);
                Vector3 a2 = p + RotY(new Vector3(x1, 2.56f, 1.3f), yaw), a3 = p + RotY(new Vector3(x1, 2.85f, -1.25f), yaw);
                b.Quad(a0, a1, a2, a3, fc);
                var drop = Vector3.down * 0.04f;
                // An underside copy 0.04 lower in reverse winding, darkened, so the awning also
                // shows from below.
                b.Quad(a0 + drop, a3 + drop, a2 + drop, a1 + drop, Dim(fc, 0.7f));
                // A valance hangs from each fold's front edge, 0.02 narrower than the fold so that
                // gaps show between the stripes.
                LBoxAll(b, p, yaw, new Vector3((x0 + x1) * 0.5f, 2.44f, 1.3f), new Vector3(fw - 0.02f, 0.24f, 0.03f), fc);
            }
            // Closes the two open ends of the awning with thin quads. The winding is flipped for s
            // < 0 so that each end faces outward.
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 j0 = p + RotY(new Vector3(s * 1.75f, 2.85f, -1.25f), yaw), j1 = p + RotY(new Vector3(s * 1.75f, 2.56f, 1.3f), yaw);
                Vector3 j2 = p + RotY(new Vector3(s * 1.75f, 2.52f, 1.3f), yaw), j3 = p + RotY(new Vector3(s * 1.75f, 2.81f, -1.25f), yaw);
                if (s > 0) b.Quad(j0, j1, j2, j3, Dim(awning, 0.8f)); else b.Quad(j0, j3, j2, j1, Dim(awning, 0.8f));
            }
            // sign board
            LBoxAll(b, p, yaw, new Vector3(0, 2.16f, 1.33f), new Vector3(1.7f, 0.36f, 0.05f), woodDark);
            LBoxAll(b, p, yaw, new Vector3(0, 2.16f, 1.36f), new Vector3(1.58f, 0.26f, 0.02f), Dim(awning, 1.15f));

            // Any variant other than 0 or 1, including negative values, falls through to the cloth
            // stall.
            if (variant == 0)
            {
                // stacked goods and a crate on the counter
                Pile(b, p, yaw, new Vector3(-1.0f, 1.09f, 0.55f), Col(150, 40, 32), 3, 0.20f);
                Pile(b, p, yaw, new Vector3(-0.45f, 1.09f, 0.60f), Col(190, 120, 36), 3, 0.20f);
                Pile(b, p, yaw, new Vector3(0.15f, 1.09f, 0.55f), Col(74, 120, 52), 4, 0.20f);
                // Crate positions its own parts from a world point and yaw. The counter point is
                // therefore rotated here, and the crate gets 12 degrees on top of the stall yaw so
                // that it sits askew.
                Crate(b, p + RotY(new Vector3(0.95f, 1.09f, 0.50f), yaw), yaw + 12f, 0.50f, Dim(wood, 1.1f));
                // This pile starts at 1.59, which is 1.09 plus the 0.5 crate height, so it rests
                // on the crate.
                Pile(b, p, yaw, new Vector3(0.95f, 1.59f, 0.50f), Col(170, 150, 60), 2, 0.16f);
                // Four strings from the front rail at 2.50, each with an item below. Rods take
                // world points, so their ends are rotated explicitly.
                for (int i = 0; i < 4; i++)   // hanging goods
                {
                    float bx = -1.1f + i * 0.7f;
                    b.Rod(p + RotY(new Vector3(bx, 2.50f, 1.15f), yaw), p + RotY(new Vector3(bx, 2.00f, 1.15f), yaw), 0.008f, 4, woodDark);
                    LBoxAll(b, p, yaw, new Vector3(bx, 1.9f, 1.15f), new Vector3(0.12f, 0.16f, 0.12f), (i & 1) == 0 ? Col(150, 40, 32) : Col(206, 190, 150));
                }
                for (int i = 0; i < 5; i++)   // stacks on the back shelf
                    Pile(b, p, yaw, new Vector3(-1.2f + i * 0.6f, 0.87f, -0.86f), Col(110 + i * 12, 90, 50), 2, 0.15f);
            }
            else if (variant == 1)
            {
                for (int i = 0; i < 2; i++)   // two display trays
                {
                    // Two trays centred at x -0.9 and 0.2, each with four narrow items laid side
                    // by side on top.
                    Vector3 tc = new Vector3(-0.9f + i * 1.1f, 1.12f, 0.55f);
                    LBoxAll(b, p, yaw, tc, new Vector3(0.9f, 0.06f, 0.55f), Col(120, 126, 130));
                    for (int g = 0; g < 4; g++)
                        LBoxAll(b, p, yaw, tc + new Vector3(0, 0.06f, -0.15f + g * 0.1f), new Vector3(0.6f, 0.05f, 0.08f), Col(150, 156, 160));
                }
                for (int i = 0; i < 6; i++)   // bottles on the back shelf
                {
                    float fx = -1.25f + i * 0.5f;
                    Vector3 fc = new Vector3(fx, 1.0f, -0.86f);
                    // The bottles are world-vertical prisms, so only their centres are rotated.
                    // The colour alternates by index.
                    b.Prism(p + RotY(fc, yaw), Vector3.up, 0.04f, 0.28f, 6, i % 2 == 0 ? Col(40, 90, 56) : Col(96, 60, 30), true);
                }
                for (int i = 0; i < 4; i++)   // hanging tags
                {
                    float lx = -1.0f + i * 0.65f;
                    b.Rod(p + RotY(new Vector3(lx, 2.50f, 1.15f), yaw), p + RotY(new Vector3(lx, 2.10f, 1.15f), yaw), 0.008f, 4, woodDark);
                    LBoxAll(b, p, yaw, new Vector3(lx, 1.95f, 1.15f), new Vector3(0.07f, 0.30f, 0.05f), Col(140, 148, 152));
                }
            }
            else
            {
                // cloth rolls and a stack of plates on the counter
                var coatsC = new Color32[] { Col(120, 36, 40), Col(40, 66, 100), Col(60, 100, 60), Col(150, 120, 50) };
                // Four rolls lie along local X across the counter. Their axis is rotated so that
                // they follow the stall's yaw.
                for (int i = 0; i < 4; i++)
                    b.Prism(p + RotY(new Vector3(-1f + i * 0.62f, 1.18f, 0.55f), yaw), RotY(Vector3.right, yaw), 0.09f, 0.55f, 8, coatsC[i], true);
                // Three plates stack upward, each 0.04 higher and 0.015 smaller in radius than the
                // one below.
                for (int i = 0; i < 3; i++)
                    b.Prism(p + RotY(new Vector3(1.1f, 1.11f + i * 0.04f, 0.50f), yaw), Vector3.up, 0.12f - i * 0.015f, 0.04f, 10, Col(190, 186, 176), true);
                for (int i = 0; i < 5; i++)   // folded clothes on the back shelf
                    LBoxAll(b, p, yaw, new Vector3(-1.2f + i * 0.6f, 0.95f, -0.86f), new Vector3(0.3f, 0.2f, 0.24f), coatsC[i % 4]);
                for (int i = 0; i < 4; i++)   // hanging garments
                {
                    float hx = -1.1f + i * 0.72f;
                    b.Rod(p + RotY(new Vector3(hx, 2.50f, 1.15f), yaw), p + RotY(new Vector3(hx, 1.85f, 1.15f), yaw), 0.008f, 4, woodDark);
                    LBoxAll(b, p, yaw, new Vector3(hx, 1.7f, 1.15f), new Vector3(0.3f, 0.3f, 0.03f), coatsC[i]);
                }
            }
        }

        public static void BusShelter(MeshBatch b, Vector3 p, float yaw)
        {
            var steel = Col(48, 52, 56);
            var glassC = Col(18, 24, 30);
            // The roof is at 2.55 on four corner posts at x ±1.6 and z ±0.7, each 2.5 tall from
            // the ground.
            LBoxAll(b, p, yaw, new Vector3(0, 2.55f, 0), new Vector3(3.4f, 0.10f, 1.6f), steel);
            float[] cx = { -1.6f, 1.6f };
            float[] cz = { -0.7f, 0.7f };
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    LBox(b, p, yaw, new Vector3(cx[i], 1.25f, cz[j]), new Vector3(0.1f, 2.5f, 0.1f), steel);
            // The back glass sits along the -Z posts, with one glass side wall at +X. The -X side
            // and the +Z front stay open.
            LBox(b, p, yaw, new Vector3(0, 1.3f, -0.7f), new Vector3(3.0f, 1.9f, 0.04f), glassC);
            LBox(b, p, yaw, new Vector3(1.62f, 1.25f, 0), new Vector3(0.05f, 1.7f, 1.2f), glassC);
            LBox(b, p, yaw, new Vector3(0, 0.5f, -0.55f), new Vector3(2.4f, 0.06f, 0.4f), Col(90, 66, 42)); // plank bench
            LBox(b, p, yaw, new Vector3(-1.2f, 1.2f, -0.66f), new Vector3(0.8f, 1.4f, 0.06f), Col(54, 58, 70)); // poster
        }

        // Look index of the player's driver.
        public const int DriverLook = -1;

        /// <summary>Colors and options for one human figure.</summary>
        private class HumanStyle
        {
            /// <summary>
            /// Filled only by LookOf. coatLow is the darker lower-coat shade, and skinDark shades
            /// the neck and ears.
            /// </summary>
            public Color32 coat, coatLow, pants, shoe, skin, skinDark, hair;
            public int style;      // 0 short hair, 1 beanie, 2 side part
            public bool scarf, pack;
        }

        // Fixed look per index; the driver reuses look 11 with its own coat and hair.
        static HumanStyle LookOf(int index)
        {
            // The driver starts from look 11 and overrides its coat, hair and extras. LookOf
            // returns a new object on every call, so these edits do not change index 11.
            if (index == DriverLook)
            {
                var d = LookOf(11);
                d.coat = Col(40, 50, 74); d.coatLow = Dim(d.coat, 0.72f);
                d.hair = Col(112, 112, 110); d.style = 2; d.scarf = false; d.pack = false;
                return d;
            }
            // The seed depends only on index, so the same index always gets the same skin tone.
            // Hue, hair, style, scarf and pack come straight from index arithmetic.
            var rng = new System.Random(index * 7919 + 13);
            // The hue steps by 0.137 per index and wraps at 1. Low saturation and value keep the
            // clothing muted. For index 5, the hue is 0.685.
            Color c = Color.HSVToRGB((index * 0.137f) % 1f, 0.30f, 0.34f);   // muted clothing
            var hs = new HumanStyle();
            hs.coat = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255);
            hs.coatLow = Dim(hs.coat, 0.72f);
            hs.pants = Col(34, 32, 40);
            hs.shoe = Col(20, 18, 20);
            // Tone ranges from 0.85 to 1.10. At the top, 150 × 1.1 = 165, so the skin channels
            // stay within byte range.
            float tone = 0.85f + (float)rng.NextDouble() * 0.25f;
            hs.skin = Col((int)(150 * tone), (int)(114 * tone), (int)(92 * tone));
            hs.skinDark = Dim(hs.skin, 0.8f);
            var hairs = new Color32[] { Col(26, 22, 20), Col(70, 48, 30), Col(130, 104, 60), Col(110, 110, 108) };
            // Hair, style, scarf and pack cycle with periods of 4, 3, 2 and 3. Index 5, for
            // example, gets hair 1, style 2 (side part), no scarf and a pack.
            hs.hair = hairs[index % hairs.Length];
            hs.style = index % 3;
            hs.scarf = (index % 2 == 0);
            hs.pack = (index % 3 != 1);
            return hs;
        }

        // Build one human into the batch at the batch origin.
        public static void HumanBody(MeshBatch b, int index)
            => HumanBody(b, index, 0);

        // part 0 builds the whole figure, 1 the torso only, 2 the head only, shifted down to pivot at the neck.
        public static void HumanBody(MeshBatch b, int index, int part)
        {
            var hs = LookOf(index);
            // Only the head-only build is shifted, by the full pivot height. The head box at 1.63
            // then ends up 0.13 above the origin.
            Vector3 shift = part == 2 ? new Vector3(0f, -HeadPivotY, 0f) : Vector3.zero;
            // Torso parts are built for part 0 and part 1. Any part value other than 1 or 2 builds
            // the whole figure, just as 0 does.
            if (part != 2)
            {
                // torso
                LBoxAll(b, shift, 0f, new Vector3(0, 0.88f, 0), new Vector3(0.50f, 0.32f, 0.29f), hs.coatLow);
                LBoxAll(b, shift, 0f, new Vector3(0, 1.20f, 0), new Vector3(0.46f, 0.34f, 0.26f), hs.coat);
                LBoxAll(b, shift, 0f, new Vector3(0, 1.40f, 0), new Vector3(0.56f, 0.10f, 0.28f), Dim(hs.coat, 1.10f)); // shoulders
                // The placket strip and buttons sit at z 0.148..0.152, just in front of the
                // 0.26-deep coat, whose front is at 0.13. They must stay proud of it to remain
                // visible.
                LBoxAll(b, shift, 0f, new Vector3(0, 1.0f, 0.148f), new Vector3(0.025f, 0.62f, 0.012f), Dim(hs.coat, 0.55f)); // placket line
                for (int i = 0; i < 3; i++)
                    LBoxAll(b, shift, 0f, new Vector3(0.035f, 0.82f + i * 0.17f, 0.152f), new Vector3(0.03f, 0.03f, 0.012f), Col(150, 138, 96)); // buttons
                // neck
                LBoxAll(b, shift, 0f, new Vector3(0, 1.50f, 0), new Vector3(0.12f, 0.08f, 0.12f), hs.skinDark);
                // Only the driver gets a shirt collar, and only with the torso.
                if (index == DriverLook)
                {
                    // light shirt collar
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.468f, 0.070f), new Vector3(0.20f, 0.05f, 0.12f), Col(176, 174, 166));
                }
            }
            // Head parts are built for part 0 and part 2. Part 1 skips them.
            if (part != 1)
            {
                LBoxAll(b, shift, 0f, new Vector3(0, 1.63f, 0), new Vector3(0.24f, 0.26f, 0.24f), hs.skin);
                LBoxAll(b, shift, 0f, new Vector3(-0.125f, 1.62f, 0), new Vector3(0.020f, 0.06f, 0.04f), hs.skinDark); // ears
                LBoxAll(b, shift, 0f, new Vector3(0.125f, 1.62f, 0), new Vector3(0.020f, 0.06f, 0.04f), hs.skinDark);
                // face: nose, mouth and brows; eyes are built by HumanEyes
                LBoxAll(b, shift, 0f, new Vector3(0, 1.615f, 0.130f), new Vector3(0.035f, 0.055f, 0.030f), Dim(hs.skin, 0.88f));   // nose
                LBoxAll(b, shift, 0f, new Vector3(0, 1.567f, 0.123f), new Vector3(0.075f, 0.014f, 0.012f), Col(112, 52, 50));   // mouth
                LBoxAll(b, shift, 0f, new Vector3(-0.055f, 1.69f, 0.123f), new Vector3(0.06f, 0.014f, 0.012f), Dim(hs.hair, 0.80f)); // brows
                LBoxAll(b, shift, 0f, new Vector3(0.055f, 1.69f, 0.123f), new Vector3(0.06f, 0.014f, 0.012f), Dim(hs.hair, 0.80f));
                // hair
                if (hs.style == 0)
                {
                    // Short hair: a cap on top, a back panel, a fringe over the brow and two side
                    // panels.
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.755f, -0.010f), new Vector3(0.26f, 0.09f, 0.26f), hs.hair);
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.66f, -0.115f), new Vector3(0.25f, 0.23f, 0.05f), hs.hair);
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.728f, 0.125f), new Vector3(0.245f, 0.045f, 0.03f), hs.hair);
                    LBoxAll(b, shift, 0f, new Vector3(-0.128f, 1.670f, -0.02f), new Vector3(0.02f, 0.17f, 0.200f), hs.hair);
                    LBoxAll(b, shift, 0f, new Vector3(0.128f, 1.670f, -0.02f), new Vector3(0.02f, 0.17f, 0.200f), hs.hair);
                }
                else if (hs.style == 1)
                {
                    // The beanie is a shade of the coat colour and slightly larger than the head
                    // on every side, with a band of hair showing under the brim.
                    var beanie = Dim(hs.coat, 0.85f);
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.785f, -0.015f), new Vector3(0.31f, 0.07f, 0.32f), beanie);
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.65f, -0.150f), new Vector3(0.31f, 0.30f, 0.06f), beanie);
                    LBoxAll(b, shift, 0f, new Vector3(-0.150f, 1.650f, -0.02f), new Vector3(0.05f, 0.30f, 0.30f), beanie);
                    LBoxAll(b, shift, 0f, new Vector3(0.150f, 1.650f, -0.02f), new Vector3(0.05f, 0.30f, 0.30f), beanie);
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.748f, 0.145f), new Vector3(0.25f, 0.035f, 0.05f), Dim(beanie, 0.9f)); // brim edge
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.715f, 0.123f), new Vector3(0.20f, 0.03f, 0.012f), Dim(hs.hair, 1.10f));
                }
                else
                {
                    // short side-part cut
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.775f, 0), new Vector3(0.27f, 0.07f, 0.27f), Dim(hs.coat, 0.6f));
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.735f, 0.140f), new Vector3(0.27f, 0.025f, 0.12f), Dim(hs.coat, 0.5f));
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.670f, -0.115f), new Vector3(0.245f, 0.17f, 0.05f), hs.hair);
                    // Any index whose style is 2 reaches this branch, but only the driver gets the
                    // clip and sideburns.
                    if (index == DriverLook)
                    {
                        // hair clip and sideburns
                        LBoxAll(b, shift, 0f, new Vector3(0, 1.78f, 0.138f), new Vector3(0.055f, 0.035f, 0.012f), Col(190, 160, 70));
                        LBoxAll(b, shift, 0f, new Vector3(-0.126f, 1.700f, 0f), new Vector3(0.02f, 0.10f, 0.20f), Dim(hs.hair, 0.9f));
                        LBoxAll(b, shift, 0f, new Vector3(0.126f, 1.700f, 0f), new Vector3(0.02f, 0.10f, 0.20f), Dim(hs.hair, 0.9f));
                    }
                }
            }
            // scarf and backpack
            if (part != 2)
            {
                if (hs.scarf)
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.455f, 0.01f), new Vector3(0.30f, 0.10f, 0.30f), Col(120, 40, 36));
                if (hs.pack)
                {
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.15f, -0.20f), new Vector3(0.34f, 0.40f, 0.14f), Col(48, 58, 44));
                    LBoxAll(b, shift, 0f, new Vector3(0, 1.04f, -0.275f), new Vector3(0.26f, 0.16f, 0.02f), Col(38, 46, 36));
                }
            }
        }

        // Eyes: white with a dark pupil when open, a thin dark line when closed.
        public static void HumanEyes(MeshBatch b, int index, bool open)
            => HumanEyes(b, index, open, 0f);

        // Same, shifted down by pivotY to match a head built around its pivot.
        public static void HumanEyes(MeshBatch b, int index, bool open, float pivotY)
        {
            // Shifting by -pivotY matches HumanBody's head-only shift when HeadPivotY is passed.
            // With 0, the eyes line up with a full figure built at the batch origin.
            Vector3 pv = new Vector3(0f, -pivotY, 0f);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 0.055f;
                if (open)
                {
                    // The whites sit at z 0.126, just in front of the head face at 0.12, and the
                    // pupils at 0.133, in front of the whites.
                    LBoxAll(b, pv, 0f, new Vector3(x, 1.655f, 0.126f), new Vector3(0.05f, 0.032f, 0.012f), Col(226, 222, 214));
                    // The pupil moves 0.004 toward the nose on each side (x minus side*0.004),
                    // giving a slight inward look.
                    LBoxAll(b, pv, 0f, new Vector3(x - side * 0.004f, 1.654f, 0.133f), new Vector3(0.024f, 0.028f, 0.012f), Col(30, 26, 28));
                }
                else
                    LBoxAll(b, pv, 0f, new Vector3(x, 1.650f, 0.126f), new Vector3(0.05f, 0.010f, 0.012f), Col(40, 30, 30));
            }
        }

        // Leg hanging from the hip at the origin: trouser, cuff, shoe and sole.
        public static void HumanLeg(MeshBatch b, int index)
        {
            // The hip is at the origin, so the trouser hangs from y 0 to -0.82. The caller can
            // rotate the batch about that point to swing the leg.
            var hs = LookOf(index);
            Vector3 o = Vector3.zero;
            LBoxAll(b, o, 0f, new Vector3(0, -0.41f, 0), new Vector3(0.17f, 0.82f, 0.20f), hs.pants);
            LBoxAll(b, o, 0f, new Vector3(0, -0.64f, 0), new Vector3(0.175f, 0.06f, 0.205f), Dim(hs.pants, 0.80f)); // cuff
            // The shoe reaches down to -0.84 and sits 0.05 forward, so it sticks out ahead of the
            // trouser front.
            LBoxAll(b, o, 0f, new Vector3(0, -0.79f, 0.05f), new Vector3(0.19f, 0.10f, 0.32f), hs.shoe);
            LBoxAll(b, o, 0f, new Vector3(0, -0.745f, 0), new Vector3(0.18f, 0.03f, 0.21f), Dim(hs.pants, 0.7f)); // sole
        }

        // Arm hanging from the shoulder at the origin: sleeve, cuff and hand.
        public static void HumanArm(MeshBatch b, int index)
        {
            // The shoulder is at the origin. The sleeve spans 0..-0.56, and the hand hangs below
            // the cuff to -0.67.
            var hs = LookOf(index);
            Vector3 o = Vector3.zero;
            LBoxAll(b, o, 0f, new Vector3(0, -0.28f, 0), new Vector3(0.12f, 0.56f, 0.15f), hs.coat);
            LBoxAll(b, o, 0f, new Vector3(0, -0.545f, 0), new Vector3(0.13f, 0.05f, 0.16f), hs.coatLow); // cuff
            LBoxAll(b, o, 0f, new Vector3(0, -0.61f, 0), new Vector3(0.10f, 0.12f, 0.11f), hs.skin);     // hand
        }

        // City bus around the origin, front along +Z.
        public static void BusBody(MeshBatch b)
        {
            // A fixed livery colour. The bus takes no colour or position and is built at the batch
            // origin with the front toward +Z.
            var body = Col(150, 104, 34);
            var bodyD = Dim(body, 0.82f);
            var glassC = Col(14, 18, 26);
            var iron = Col(24, 24, 28);
            var ridge = Col(168, 158, 136);
            Vector3 o = Vector3.zero;
            // The lower body is wider and darker than the upper. The roof rail tops out near 3.14,
            // and the rooftop units sit above that.
            LBoxAll(b, o, 0f, new Vector3(0, 1.00f, 0), new Vector3(2.7f, 1.2f, 11.0f), bodyD);                 // lower half
            LBoxAll(b, o, 0f, new Vector3(0, 2.30f, 0), new Vector3(2.62f, 1.4f, 10.8f), body);                 // upper half
            LBoxAll(b, o, 0f, new Vector3(0, 3.07f, 0), new Vector3(2.58f, 0.14f, 10.8f), Dim(body, 1.08f));    // roof rail
            // s is -1 and then +1, mirroring each side's windows, pillars, belt-line ridge and
            // wheels.
            for (int s = -1; s <= 1; s += 2)
            {
                // glass window band + pillars over it + ridge at belt line
                LBoxAll(b, o, 0f, new Vector3(s * 1.322f, 2.45f, 0f), new Vector3(0.04f, 0.86f, 10.1f), glassC);
                // Nine pillars from z -4.8 to 4.8, 1.2 apart, placed just outside the glass band.
                for (int i = 0; i < 9; i++)
                    LBoxAll(b, o, 0f, new Vector3(s * 1.335f, 2.45f, -4.8f + i * 1.2f), new Vector3(0.06f, 0.92f, 0.16f), Dim(body, 0.95f));
                LBoxAll(b, o, 0f, new Vector3(s * 1.352f, 1.62f, 0f), new Vector3(0.025f, 0.14f, 10.8f), ridge);
                // wheel arches
                float[] zs = { -3.6f, 3.6f };
                for (int i = 0; i < 2; i++)
                {
                    LBoxAll(b, o, 0f, new Vector3(s * 1.36f, 0.72f, zs[i]), new Vector3(0.03f, 0.86f, 1.5f), Col(10, 10, 12));
                    b.Prism(new Vector3(s * 1.22f, 0.55f, zs[i]), Vector3.right, 0.55f, 0.32f, 10, Col(14, 14, 16), true);      // tire
                    b.Prism(new Vector3(s * 1.40f, 0.55f, zs[i]), Vector3.right, 0.26f, 0.05f, 10, Col(84, 84, 90), true);      // rim cap
                }
            }
            // front + rear glass, destination board and bumpers
            LBoxAll(b, o, 0f, new Vector3(0, 2.4f, 5.42f), new Vector3(2.3f, 1.0f, 0.04f), glassC);
            LBoxAll(b, o, 0f, new Vector3(0, 2.4f, -5.42f), new Vector3(2.0f, 0.8f, 0.04f), glassC);
            LBoxAll(b, o, 0f, new Vector3(0, 3.0f, 5.45f), new Vector3(1.7f, 0.28f, 0.05f), Col(30, 54, 50));           // front destination board
            LBoxAll(b, o, 0f, new Vector3(0, 0.55f, 5.55f), new Vector3(2.74f, 0.3f, 0.2f), iron);                      // front bumper
            LBoxAll(b, o, 0f, new Vector3(0, 0.55f, -5.55f), new Vector3(2.74f, 0.3f, 0.2f), iron);
            // grille and headlights
            LBoxAll(b, o, 0f, new Vector3(0, 1.0f, 5.52f), new Vector3(1.0f, 0.5f, 0.05f), Col(36, 36, 40));
            LBoxAll(b, o, 0f, new Vector3(-0.9f, 1.0f, 5.52f), new Vector3(0.36f, 0.26f, 0.05f), Col(96, 98, 92));
            LBoxAll(b, o, 0f, new Vector3(0.9f, 1.0f, 5.52f), new Vector3(0.36f, 0.26f, 0.05f), Col(96, 98, 92));
            // mirror arms and mirrors
            for (int s = -1; s <= 1; s += 2)
            {
                // Mirror arms reach outward and forward from the upper front corners, and the
                // mirror boxes hang at their ends.
                b.Rod(new Vector3(s * 1.35f, 2.5f, 5.2f), new Vector3(s * 1.62f, 2.45f, 5.3f), 0.025f, 4, iron);
                LBoxAll(b, o, 0f, new Vector3(s * 1.64f, 2.4f, 5.3f), new Vector3(0.1f, 0.34f, 0.06f), iron);
            }
            // rooftop: AC box and two vents
            LBoxAll(b, o, 0f, new Vector3(0, 3.28f, -3f), new Vector3(1.5f, 0.3f, 1.7f), Col(60, 62, 66));
            LBoxAll(b, o, 0f, new Vector3(0, 3.2f, 1.6f), new Vector3(0.8f, 0.14f, 0.8f), Col(70, 72, 76));
            LBoxAll(b, o, 0f, new Vector3(0, 3.2f, 3.4f), new Vector3(0.8f, 0.14f, 0.8f), Col(70, 72, 76));
            // door: glass, seam and step plate
            LBoxAll(b, o, 0f, new Vector3(-1.352f, 1.85f, 1.5f), new Vector3(0.05f, 1.9f, 1.1f), Col(20, 26, 34));
            LBoxAll(b, o, 0f, new Vector3(-1.36f, 1.85f, 1.5f), new Vector3(0.03f, 1.94f, 0.06f), iron);
            LBoxAll(b, o, 0f, new Vector3(-1.36f, 0.95f, 1.5f), new Vector3(0.12f, 0.1f, 1.1f), iron);
        }

        // Generator on a skid frame: engine box, fuel tank, exhaust, control panel and cord.
        public static void GeneratorBody(MeshBatch b)
        {
            // Built at the batch origin with no yaw, like the bus. Frame rails and skid base share
            // one dark colour.
            var frame = Col(30, 30, 34);
            var body = Col(132, 74, 28);
            var rust = Col(96, 40, 30);
            var iron = Col(22, 22, 26);
            Vector3 o = Vector3.zero;
            LBoxAll(b, o, 0f, new Vector3(0, 0.12f, 0), new Vector3(1.9f, 0.16f, 1.2f), frame);
            LBoxAll(b, o, 0f, new Vector3(-0.1f, 0.68f, 0), new Vector3(1.3f, 0.92f, 0.9f), body);
            LBoxAll(b, o, 0f, new Vector3(-0.1f, 1.18f, 0), new Vector3(1.1f, 0.1f, 0.8f), Dim(body, 0.7f));
            // Four grille bars 0.28 apart on the engine box's +Z face.
            for (int i = 0; i < 4; i++)
                LBoxAll(b, o, 0f, new Vector3(-0.55f + i * 0.28f, 0.7f, 0.46f), new Vector3(0.07f, 0.8f, 0.04f), Dim(body, 0.72f)); // grille
            // The fuel tank lies along Z on the +X end, with its filler cap on top.
            b.Prism(new Vector3(0.75f, 0.95f, 0), Vector3.forward, 0.30f, 0.95f, 8, rust, true);       // fuel tank
            b.Prism(new Vector3(0.75f, 1.25f, 0), Vector3.up, 0.07f, 0.1f, 6, iron, true); // filler cap
            // The exhaust goes up from the engine top and then bends toward +X with a second rod.
            b.Rod(new Vector3(-0.6f, 1.2f, 0.25f), new Vector3(-0.6f, 1.95f, 0.25f), 0.07f, 6, iron); // exhaust
            b.Rod(new Vector3(-0.6f, 1.95f, 0.25f), new Vector3(-0.35f, 2.05f, 0.25f), 0.07f, 6, iron);
            LBoxAll(b, o, 0f, new Vector3(0.05f, 0.75f, -0.5f), new Vector3(0.8f, 0.5f, 0.1f), iron);  // control panel
            LBoxAll(b, o, 0f, new Vector3(0.05f, 0.78f, -0.56f), new Vector3(0.64f, 0.34f, 0.03f), Col(70, 74, 70));
            // The cord runs from the control panel down to near ground level beyond the frame.
            b.Rod(new Vector3(0.45f, 0.5f, -0.5f), new Vector3(1.05f, 0.10f, -0.7f), 0.03f, 4, Col(14, 14, 14)); // cord
            LBoxAll(b, o, 0f, new Vector3(-0.9f, 0.5f, 0), new Vector3(0.06f, 0.06f, 0.9f), frame);     // side rail
            LBoxAll(b, o, 0f, new Vector3(-0.9f, 0.9f, 0), new Vector3(0.06f, 0.06f, 0.9f), frame);
        }

        public static void Door(MeshBatch b, Vector3 p, float yaw, Color32 frame)
        {
            // The frame box is 0.24 deep from local z 0 to 0.24. The dark door panel sits just in
            // front of it, and the handle is further out.
            LBoxAll(b, p, yaw, new Vector3(0, 1.25f, 0.12f), new Vector3(1.7f, 2.5f, 0.24f), frame);   // jamb + lintel
            LBoxAll(b, p, yaw, new Vector3(0, 1.10f, 0.26f), new Vector3(1.2f, 2.2f, 0.06f), Col(20, 18, 18));
            LBoxAll(b, p, yaw, new Vector3(0.38f, 1.05f, 0.31f), new Vector3(0.06f, 0.06f, 0.06f), Col(120, 110, 80)); // handle
            // The step and the two overhang supports use LBox, while the frame, door, handle and
            // overhang use LBoxAll.
            LBox(b, p, yaw, new Vector3(0, 0.07f, 0.55f), new Vector3(2.1f, 0.14f, 0.8f), Dim(frame, 0.9f));            // step
            LBoxAll(b, p, yaw, new Vector3(0, 2.78f, 0.55f), new Vector3(2.3f, 0.12f, 1.1f), Dim(frame, 0.8f));         // overhang
            LBox(b, p, yaw, new Vector3(-1.05f, 2.45f, 0.5f), new Vector3(0.05f, 0.6f, 0.05f), Col(36, 36, 40));
            LBox(b, p, yaw, new Vector3(1.05f, 2.45f, 0.5f), new Vector3(0.05f, 0.6f, 0.05f), Col(36, 36, 40));
        }

        public static void Shopfront(MeshBatch b, Vector3 p, float yaw, float width, Color32 awning)
        {
            // The width argument scales the glass, plinth, awning and shelves. For width 4, the
            // plinth is 4.3, the awning 4.4 and the shelves 3.2.
            LBoxAll(b, p, yaw, new Vector3(0, 1.2f, 0.08f), new Vector3(width, 2.2f, 0.14f), Col(18, 22, 26));   // glass
            LBox(b, p, yaw, new Vector3(0, 0.14f, 0.10f), new Vector3(width + 0.3f, 0.28f, 0.24f), Col(64, 60, 56));      // plinth
            LBoxAll(b, p, yaw, new Vector3(0, 2.55f, 0.55f), new Vector3(width + 0.4f, 0.14f, 1.2f), awning);             // awning
            LBoxAll(b, p, yaw, new Vector3(0, 2.42f, 1.12f), new Vector3(width + 0.4f, 0.28f, 0.05f), Dim(awning, 0.75f));
            for (int i = 0; i < 4; i++)       // display shelves through the glass
                LBoxAll(b, p, yaw, new Vector3(0, 0.5f + i * 0.2f, 0.170f), new Vector3(width * 0.8f, 0.03f, 0.04f), Col(70, 72, 74));
        }

        public static void Balcony(MeshBatch b, Vector3 p, float yaw, float width)
        {
            var rail = Col(78, 76, 72);
            // The slab is centred on p.y, so half its 0.14 thickness lies below p. It reaches 1.1
            // out in local +Z.
            LBoxAll(b, p, yaw, new Vector3(0, 0f, 0.55f), new Vector3(width, 0.14f, 1.1f), rail);                          // slab
            LBox(b, p, yaw, new Vector3(0, 0.55f, 1.07f), new Vector3(width, 0.9f, 0.06f), Dim(rail, 0.9f));                // front rail base
            // The side rails are centred 0.03 in from the slab edges and are 0.06 thick, so their
            // outer faces line up with the slab edges.
            LBox(b, p, yaw, new Vector3(-width * 0.5f + 0.030f, 0.55f, 0.55f), new Vector3(0.06f, 0.9f, 1.04f), Dim(rail, 0.9f));
            LBox(b, p, yaw, new Vector3(width * 0.5f - 0.030f, 0.55f, 0.55f), new Vector3(0.06f, 0.9f, 1.04f), Dim(rail, 0.9f));
        }

        public static void RoofAC(MeshBatch b, Vector3 p, float yaw)
        {
            var body = Col(64, 66, 68);
            // The body rests on a slightly larger base plate. The fan guard ring is a capped prism
            // on top, turned with yaw.
            LBoxAll(b, p, yaw, new Vector3(0, 0.6f, 0), new Vector3(2.2f, 1.2f, 1.6f), body);
            LPrism(b, p, yaw, new Vector3(0, 1.25f, 0), Vector3.up, 0.5f, 0.06f, 8, Col(26, 26, 28), true);  // fan guard
            LBoxAll(b, p, yaw, new Vector3(0, 0.1f, 0), new Vector3(2.3f, 0.2f, 1.7f), Col(40, 40, 44));
        }

        public static void WaterTank(MeshBatch b, Vector3 p)
        {
            var wood = Col(82, 66, 52);
            // The wooden tank is centred at 3.4 and 2.4 tall. Its bottom is therefore at 2.2, the
            // height where the legs end.
            b.Frustum(p + new Vector3(0, 3.4f, 0), Vector3.up, 1.5f, 1.5f, 2.4f, 12, wood, true, true);
            b.Prism(p + new Vector3(0, 2.6f, 0), Vector3.up, 1.56f, 0.12f, 12, Col(40, 38, 36), false);
            b.Prism(p + new Vector3(0, 3.4f, 0), Vector3.up, 1.56f, 0.12f, 12, Col(40, 38, 36), false);
            // The conical roof tapers from 1.6 to 0.2 above the tank.
            b.Frustum(p + new Vector3(0, 4.9f, 0), Vector3.up, 1.6f, 0.2f, 0.8f, 12, Col(60, 56, 54), false, false);
            for (int i = 0; i < 4; i++)
            {
                // a = i × π/2 + π/4, so the four legs sit on the diagonals at 45, 135, 225 and 315
                // degrees, radius 1.2 from p.
                float a = i * 1.5708f + 0.785f;
                b.Rod(p + new Vector3(Mathf.Cos(a) * 1.2f, 0, Mathf.Sin(a) * 1.2f), p + new Vector3(Mathf.Cos(a) * 1.2f, 2.2f, Mathf.Sin(a) * 1.2f), 0.09f, 5, Col(46, 42, 40));
            }
        }

        public static void Antenna(MeshBatch b, Vector3 p, float height)
        {
            var steel = Col(40, 40, 44);
            b.Rod(p, p + new Vector3(0, height, 0), 0.07f, 5, steel);
            for (int i = 0; i < 3; i++)       // crossarms near the top
            {
                // Crossarms sit at 45%, 65% and 85% of the mast height and shorten by 0.35 each.
                // For height 4, they are at 1.8, 2.6 and 3.4 with lengths 1.4, 1.05 and 0.7.
                float h2 = height * (0.45f + i * 0.2f);
                float len = 1.4f - i * 0.35f;
                b.Rod(p + new Vector3(-len * 0.5f, h2, 0), p + new Vector3(len * 0.5f, h2, 0), 0.03f, 4, steel);
            }
        }

        public static void RoofHatch(MeshBatch b, Vector3 p, float yaw)
        {
            // The housing stands 2.4 tall on p, with a wider lip on top and a dark door panel on
            // its +Z face.
            LBoxAll(b, p, yaw, new Vector3(0, 1.2f, 0), new Vector3(2.6f, 2.4f, 2.2f), Col(70, 68, 64));    // housing
            LBoxAll(b, p, yaw, new Vector3(0, 2.45f, 0), new Vector3(2.8f, 0.12f, 2.4f), Col(50, 50, 52)); // hatch lip
            LBoxAll(b, p, yaw, new Vector3(0, 1.0f, 1.12f), new Vector3(1.0f, 2.0f, 0.06f), Col(30, 30, 32));
        }

        public static void Downpipe(MeshBatch b, Vector3 p, float height)
        {
            // The pipe is centred at half height, so it runs from p up to p plus the height.
            b.Prism(p + new Vector3(0, height * 0.5f, 0), Vector3.up, 0.07f, height, 6, Col(44, 46, 48), false);
            // i runs from 1 to 4, giving four brackets at fifths of the height. For height 10,
            // they are at 2, 4, 6 and 8, with none at either end.
            for (int i = 1; i < 5; i++)
                b.Prism(p + new Vector3(0, height * i / 5f, 0), Vector3.up, 0.095f, 0.06f, 6, Col(30, 30, 32), false);
        }

        public static void WallPipe(MeshBatch b, Vector3 a, Vector3 c, float radius)
        {
            b.Rod(a, c, radius, 8, Col(66, 52, 44));
            Vector3 d = c - a;
            float len = d.magnitude;
            // The number of spans is the length divided by 3, rounded down, with at least one.
            // Collars go at segs + 1 evenly spaced points including both ends. For a length of 10,
            // there are 3 spans and collars at 0, 3.33, 6.67 and 10.
            int segs = Mathf.Max(1, (int)(len / 3f));
            for (int i = 0; i <= segs; i++)
            {
                Vector3 at = a + d * ((float)i / segs);
                // Each collar is 1.3 times the pipe radius and is aligned with the pipe by the
                // unit direction d / len.
                b.Prism(at, d / len, radius * 1.3f, 0.08f, 8, Col(36, 34, 34), false);
            }
        }
    }
}
