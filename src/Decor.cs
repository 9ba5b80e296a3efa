/*
 * Appends procedural geometry for park props, street furniture, wall ivy, signs and shopfronts to
 * the MeshBatch objects the caller passes in, and keeps no state of its own. Most props are built
 * in a local frame: LB, LP and LRod turn a local offset with Models.RotY by the prop's yaw and add
 * its origin, so one layout can be placed at any heading. Rounded organic shapes such as canopies,
 * shrubs, hedges, blossoms, shelf foliage and mannequin heads all come from Blob. Every random
 * choice is drawn from the System.Random the caller supplies, so a given seed reproduces the same
 * scene only while the number and order of draws stay unchanged. The sign methods take two
 * batches, plain geometry in the first and quads textured from SignAtlas regions in the second,
 * while ShopWindow composes ShelfItem and Mannequin and Laundry builds on Wire.
 */
using UnityEngine;
using static SelvoVio.SignAtlas;

namespace SelvoVio
{
    // All set-dressing: pocket-park props, street furniture along the avenue and the shops fronting it.
    // Every volume goes into the MeshBatch passed in.
    public static class Decor
    {
        const int NB = 55;
        /// <summary>
        /// Passed unchanged as the last argument of every BoxYaw call in this class.
        /// </summary>
        const int ALL = 63;
        /// <summary>
        /// Col and Dim only forward to Models so the long drawing methods below stay short.
        /// </summary>
        static Color32 Col(int r, int g, int b) { return Models.Col(r, g, b); }
        static Color32 Dim(Color32 c, float k) { return Models.Dim(c, k); }

        /// <summary>
        /// Returns a value in [0, 1), so each call consumes one draw from the shared generator.
        /// </summary>
        static float Rnd(System.Random rng) { return (float)rng.NextDouble(); }
        /// <summary>
        /// Maps one draw linearly onto a..b, for example 0.25 with a = 0.35 and b = 0.6 gives
        /// 0.4125, and it still works when a is greater than b.
        /// </summary>
        static float RndRange(System.Random rng, float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
        /// <summary>
        /// Varies a colour randomly by up to ±amt through Dim, and is used so that neighbouring
        /// faces or clumps of the same colour do not look flat.
        /// </summary>
        static Color32 Jit(Color32 c, System.Random rng, float amt)
        {
            // Maps the draw onto [1 − amt, 1 + amt). With amt = 0.10 a draw of 0.75 gives k =
            // 1.05, and a draw of 0 gives 0.9.
            float k = 1f + (Rnd(rng) * 2f - 1f) * amt;
            return Dim(c, k);
        }

        /// <summary>
        /// Local box helper: the offset is turned by yaw before it is added to o, and the same yaw
        /// is passed to BoxYaw, so the box and its placement turn together.
        /// </summary>
        static void LB(MeshBatch b, Vector3 o, float yaw, Vector3 local, Vector3 size, Color32 col)
        {
            b.BoxYaw(o + Models.RotY(local, yaw), size, yaw, col, ALL);
        }
        /// <summary>
        /// Local prism helper. Both the centre offset and the axis are turned by yaw, so an axis
        /// such as Vector3.right stays fixed relative to the prop.
        /// </summary>
        static void LP(MeshBatch b, Vector3 o, float yaw, Vector3 local, Vector3 axis, float r, float len, int sides, Color32 col, bool caps)
        {
            b.Prism(o + Models.RotY(local, yaw), Models.RotY(axis, yaw), r, len, sides, col, caps);
        }
        /// <summary>
        /// Local rod helper: both end points are turned by yaw around o, and the fixed count of 5
        /// is used for every rod drawn through it.
        /// </summary>
        static void LRod(MeshBatch b, Vector3 o, float yaw, Vector3 a, Vector3 c, float r, Color32 col)
        {
            b.Rod(o + Models.RotY(a, yaw), o + Models.RotY(c, yaw), r, 5, col);
        }
        /// <summary>
        /// Emits the same quad twice, the second time with the vertex order reversed, so the
        /// surface has a face for each winding. The slide chute relies on this to show from above
        /// and below.
        /// </summary>
        static void Quad2(MeshBatch b, Vector3 a, Vector3 bb, Vector3 c, Vector3 d, Color32 col)
        {
            b.Quad(a, bb, c, d, col);
            b.Quad(d, c, bb, a, col);
        }

        /// <summary>Lumpy ball of leaves: subdivided spheroid with jittered rings, each triangle shaded on its own.</summary>
        public static void Blob(MeshBatch b, Vector3 c, float rx, float ry, float rz, Color32 col, System.Random rng, int seg, int rings, float jitter)
        {
            // Grid of rings + 1 latitude rows by seg points each. With seg 8 and rings 4 that is
            // 40 points and, from the loop below, 8 top triangles, 8 bottom triangles and 16
            // quads.
            var p = new Vector3[rings + 1, seg];
            for (int r = 0; r <= rings; r++)
            {
                // Row 0 sits at ph = 0, where the cosine is 1, so it is the top pole at c.y + ry,
                // and row `rings` is the bottom pole at c.y − ry.
                float ph = Mathf.PI * r / rings;
                float cp = Mathf.Cos(ph), sp = Mathf.Sin(ph);
                // Pole rows skip the jitter, so all seg points of a pole coincide and the end caps
                // close without gaps.
                bool pole = r == 0 || r == rings;
                for (int t = 0; t < seg; t++)
                {
                    float th = 2f * Mathf.PI * t / seg;
                    // Horizontal jitter j scales both x and z radii by 1 ± jitter. The conditional
                    // only evaluates the draw off the poles, so each non-pole point consumes
                    // exactly two draws.
                    float j = pole ? 1f : 1f + jitter * (Rnd(rng) * 2f - 1f);
                    // Vertical jitter is half as strong as horizontal, which keeps the clump's
                    // height closer to ry than its width is to rx and rz.
                    float js = pole ? 1f : 1f + jitter * 0.5f * (Rnd(rng) * 2f - 1f);
                    p[r, t] = c + new Vector3(Mathf.Cos(th) * sp * rx * j, cp * ry * js, Mathf.Sin(th) * sp * rz * j);
                }
            }
            // Faces are emitted band by band. Every callers' rings of 3 or 4 give a top cap, at
            // least one quad band and a bottom cap.
            for (int r = 0; r < rings; r++)
            for (int t = 0; t < seg; t++)
            {
                // Wraps the last column back to column 0 so each ring closes.
                int t2 = (t + 1) % seg;
                // One Jit call per face gives each triangle or quad its own shade and consumes one
                // more draw per face.
                Color32 cc = Jit(col, rng, 0.10f);
                // Top band: the fan runs from the single pole point to the first ring, while the
                // next branch mirrors this for the bottom band.
                if (r == 0) b.Tri(p[0, t], p[1, t2], p[1, t], cc);
                else if (r == rings - 1) b.Tri(p[rings, t], p[rings - 1, t], p[rings - 1, t2], cc);
                else b.Quad(p[r, t], p[r, t2], p[r + 1, t2], p[r + 1, t], cc);
            }
        }

        // Tree: trunk + a stack of greenery clumps. kind picks the silhouette: 0 round, 1 conifer, 2 slender poplar.
        // `lean` pushes the whole canopy off the trunk axis and `spread` widens it.
        public static void Tree(MeshBatch b, Vector3 p, System.Random rng, int kind, Color32 leaf, float scale)
        {
            // Short overload: no lean and a spread of 1, so the crown is centred over the trunk at
            // its default width.
            Tree(b, p, rng, kind, leaf, scale, Vector3.zero, 1f);
        }
        public static void Tree(MeshBatch b, Vector3 p, System.Random rng, int kind, Color32 leaf, float scale, Vector3 lean, float spread)
        {
            Vector3 up = Vector3.up;
            float s = scale;
            lean.y = 0f;                                   // canopy offset stays horizontal
            // A lean shorter than 0.1 in either direction counts as upright and keeps the single
            // straight trunk.
            bool leaning = lean.sqrMagnitude > 0.01f;
            // Conifer: lean and spread are ignored here, and the generator is only drawn by the
            // five Jit calls.
            if (kind == 1)
            {
                Color32 trunk = Col(46, 36, 30);
                b.Frustum(p + new Vector3(0, 0.9f * s, 0), up, 0.16f * s, 0.09f * s, 1.8f * s, 6, trunk, false, true);
                for (int i = 0; i < 5; i++)
                {
                    // Cones step up 0.95·s and shrink 0.33·s each. For i = 0 that is y = 1.5·s
                    // with base radius 1.8·s, and for i = 4 it is y = 5.3·s with radius 0.48·s,
                    // which tapers the silhouette.
                    float y = (1.5f + i * 0.95f) * s, rr = (1.8f - i * 0.33f) * s;
                    // Each cone tapers to 0.1·s at the top and is 1.45·s tall against 0.95·s
                    // spacing, so consecutive tiers overlap.
                    b.Frustum(p + new Vector3(0, y, 0), up, rr, 0.1f * s, 1.45f * s, 8, Jit(leaf, rng, 0.12f), true, false);
                }
                return;
            }
            if (kind == 2)
            {
                // birch / poplar — straight pale trunk, narrow crown
                Color32 trunk = Col(150, 146, 134);
                // Pale trunk centred at 2.3·s with length 4.6·s, standing from the ground to
                // 4.6·s.
                b.Frustum(p + new Vector3(0, 2.3f * s, 0), up, 0.13f * s, 0.07f * s, 4.6f * s, 6, trunk, false, true);
                // Six thin dark rings, 0.7·s apart from 0.5·s upward, are just wider than the
                // trunk's base radius and read as bark bands.
                for (int i = 0; i < 6; i++) b.Prism(p + new Vector3(0, (0.5f + i * 0.7f) * s, 0), up, 0.135f * s, 0.07f * s, 6, Col(40, 36, 32), false);
                for (int k = 0; k < 4; k++)
                {
                    // Crown clumps climb from 3.9·s to 7.05·s.
                    float y = (3.9f + k * 1.05f) * s;
                    // Radii shrink from 0.95·s to 0.59·s, scaled by spread.
                    float r = (0.95f - k * 0.12f) * s * spread;
                    // Offset grows with height, from 0.25 × lean for the lowest clump to the full
                    // lean for the fourth, so the crown bends progressively instead of shifting as
                    // a block.
                    Vector3 off = lean * (0.25f + 0.25f * k);
                    Blob(b, p + off + new Vector3(RndRange(rng, -0.12f, 0.12f) * s, y, RndRange(rng, -0.12f, 0.12f) * s),
                         r, 1.25f * s, r, Jit(leaf, rng, 0.14f), rng, 7, 4, 0.14f);
                }
                return;
            }
            // round broadleaf
            Color32 tr = Col(54, 42, 34);
            // Height of the canopy centre above p, between 3.9·s and 4.3·s, which is drawn before
            // any branch so the draw order stays fixed.
            float trunkH = (3.9f + Rnd(rng) * 0.4f) * s;
            // A leaning tree gets a short straight base up to 1.5·s and a rod from 1.45·s to a
            // point displaced by 0.7 × lean at 3.0·s. The upright tree instead gets one 2.6·s
            // frustum.
            if (leaning)
            {
                b.Frustum(p + new Vector3(0, 0.75f * s, 0), up, 0.22f * s, 0.16f * s, 1.5f * s, 7, tr, false, false);
                b.Rod(p + new Vector3(0, 1.45f * s, 0), p + lean * 0.7f + new Vector3(0, 3.0f * s, 0), 0.15f * s, 7, tr);
            }
            else b.Frustum(p + new Vector3(0, 1.3f * s, 0), up, 0.22f * s, 0.13f * s, 2.6f * s, 7, tr, false, true);
            // Wider, slightly darker flare around the foot of the trunk, 0.36·s tall.
            b.Frustum(p + new Vector3(0, 0.18f * s, 0), up, 0.36f * s, 0.24f * s, 0.36f * s, 7, Dim(tr, 0.9f), false, false);
            // The fork is the top of whichever trunk was drawn: 0.7 × lean at 3.0·s when leaning,
            // the trunk axis at 2.5·s otherwise. All branch rods start here.
            Vector3 fork = p + (leaning ? lean * 0.7f : Vector3.zero) + new Vector3(0, (leaning ? 3.0f : 2.5f) * s, 0);

            // rng.Next(2) returns 0 or 1, so there are 4 or 5 branches.
            int branches = 4 + rng.Next(2);
            for (int i = 0; i < branches; i++)
            {
                // Evenly spaced headings plus up to 0.8 rad of random turn. With 4 branches the
                // base angles are 0, π/2, π and 3π/2.
                float a = i * 2f * Mathf.PI / branches + Rnd(rng) * 0.8f;
                // Horizontal reach of each clump from the canopy axis, 0.8·s to 1.3·s, scaled by
                // spread.
                float rad = (0.8f + Rnd(rng) * 0.5f) * s * spread;
                Vector3 dir = new Vector3(Mathf.Cos(a) * rad, (Rnd(rng) - 0.35f) * 0.8f * s, Mathf.Sin(a) * rad);
                // Clump size scales by 0.5 + 0.5 × spread, so spread 2 makes clumps 1.5 times
                // larger while the reach above doubles.
                float size = (1.25f + Rnd(rng) * 0.45f) * s * (0.5f + 0.5f * spread);
                // Clumps hang around the full lean, while the fork only uses 0.7 × lean, so on a
                // leaning tree the canopy sits further out than the trunk top.
                Vector3 center = p + lean + new Vector3(0, trunkH, 0) + dir;
                Blob(b, center, size, size * 0.85f, size, Jit(leaf, rng, 0.16f), rng, 8, 4, 0.14f);
                // Each branch rod stops 0.4 × size short of its clump centre, so its end is
                // buried in the foliage.
                b.Rod(fork, center - (center - fork).normalized * size * 0.4f, 0.06f * s, 5, tr);
            }
            // Crowning clump 0.9·s above the branch ring, sized by the same spread factor, which
            // caps the gap left between the side clumps.
            Blob(b, p + lean + new Vector3(0, trunkH + 0.9f * s, 0), 1.35f * s * (0.5f + 0.5f * spread), 1.1f * s, 1.35f * s * (0.5f + 0.5f * spread), Jit(leaf, rng, 0.12f), rng, 8, 4, 0.14f);
        }

        // Hedge/shrub pad: a cluster of low blobs.
        public static void Shrub(MeshBatch b, Vector3 p, System.Random rng, float r, Color32 col)
        {
            // rng.Next(2) returns 0 or 1, so the pad has 2 or 3 blobs.
            int n = 2 + rng.Next(2);
            for (int i = 0; i < n; i++)
            {
                // Blob centres wander up to 0.6 × r from p in x and z.
                Vector3 o = new Vector3(RndRange(rng, -0.6f, 0.6f) * r, 0, RndRange(rng, -0.6f, 0.6f) * r);
                float rr = r * RndRange(rng, 0.7f, 1.0f);
                // The centre is lifted to 0.55 × rr while the vertical radius is 0.72 × rr, so
                // each blob sinks about 0.17 × rr below p and has no visible seam with the ground.
                Blob(b, p + o + new Vector3(0, rr * 0.55f, 0), rr, rr * 0.72f, rr, Jit(col, rng, 0.14f), rng, 7, 3, 0.16f);
            }
        }

        // Long hedge made of blobs along a line.
        public static void Hedge(MeshBatch b, Vector3 p, float yaw, float w, float h, System.Random rng, Color32 col)
        {
            // One blob per roughly 0.9 of length, at least two. For w = 4 this is round(4.44) = 4.
            int n = Mathf.Max(2, Mathf.RoundToInt(w / 0.9f));
            for (int i = 0; i < n; i++)
            {
                // Blob centres sit at the middles of n equal slots. For w = 4 and n = 4 they are
                // at −1.5, −0.5, 0.5 and 1.5.
                float t = -w * 0.5f + (i + 0.5f) * w / n;
                Vector3 o = Models.RotY(new Vector3(t, h * 0.5f, 0), yaw);
                // The along-hedge radius is 0.62 of the slot, so for a 1.0 slot each blob is 1.24
                // wide and overlaps its neighbours. The depth radius is fixed at 0.5, whatever the
                // hedge length.
                Blob(b, p + o, w / n * 0.62f, h * 0.55f, 0.5f, Jit(col, rng, 0.12f), rng, 6, 3, 0.10f);
            }
        }

        // Flower bed: low stone border, bark mulch and a scatter of blossom clumps.
        public static void FlowerBed(MeshBatch b, Vector3 p, float yaw, float w, float d, System.Random rng)
        {
            Color32 stone = Col(88, 84, 78);
            // Four stone kerbs sit on the bed's edges, each 0.18 tall and centred at 0.09 so they
            // stand on p.
            LB(b, p, yaw, new Vector3(0, 0.09f, d * 0.5f), new Vector3(w, 0.18f, 0.12f), stone);
            LB(b, p, yaw, new Vector3(0, 0.09f, -d * 0.5f), new Vector3(w, 0.18f, 0.12f), stone);
            LB(b, p, yaw, new Vector3(w * 0.5f, 0.09f, 0), new Vector3(0.12f, 0.18f, d), stone);
            LB(b, p, yaw, new Vector3(-w * 0.5f, 0.09f, 0), new Vector3(0.12f, 0.18f, d), stone);
            // Mulch is 0.1 smaller than the bed each way and its top is at 0.175, just under the
            // kerb tops at 0.18.
            LB(b, p, yaw, new Vector3(0, 0.10f, 0), new Vector3(w - 0.1f, 0.15f, d - 0.1f), Col(38, 50, 32));
            Color32[] pal = { Col(176, 52, 48), Col(190, 158, 44), Col(128, 70, 148), Col(206, 200, 186), Col(196, 104, 132), Col(214, 120, 40) };
            // Clump count follows the area, 5 per square unit, clamped to 5..18. A 2 × 1 bed gets
            // 10 and a 4 × 3 bed hits the cap of 18.
            int n = Mathf.Clamp((int)(w * d * 5f), 5, 18);
            for (int i = 0; i < n; i++)
            {
                // The 0.14 inset keeps blossoms off the border. In a bed narrower than 0.28 the
                // range reverses, and RndRange still returns a value between the bounds.
                Vector3 o = new Vector3(RndRange(rng, -w * 0.5f + 0.14f, w * 0.5f - 0.14f), 0.24f, RndRange(rng, -d * 0.5f + 0.14f, d * 0.5f - 0.14f));
                float rr = RndRange(rng, 0.09f, 0.14f);
                // Every fourth clump, starting with the first, is green foliage rather than a
                // blossom, so even the smallest bed shows some green.
                Color32 c = (i % 4 == 0) ? Col(44, 78, 38) : pal[rng.Next(pal.Length)];
                Blob(b, p + Models.RotY(o, yaw), rr, rr * 0.9f, rr, c, rng, 5, 3, 0.10f);
            }
        }

        // Round stone fountain with basin, column and a bowl on top.
        public static void Fountain(MeshBatch b, Vector3 p)
        {
            Color32 stone = Col(96, 92, 86), water = Col(26, 44, 52);
            // Basin wall from 0 to 0.56 with radius 2.7.
            b.Prism(p + new Vector3(0, 0.28f, 0), Vector3.up, 2.7f, 0.56f, 18, stone, true);
            // The rim is wider at 2.78, covering 0.55 to 0.65, so it overhangs the basin.
            b.Prism(p + new Vector3(0, 0.60f, 0), Vector3.up, 2.78f, 0.10f, 18, Dim(stone, 1.12f), true);
            // The water disc is inset to radius 2.42 with its surface at about 0.57, below the rim
            // top.
            b.Prism(p + new Vector3(0, 0.55f, 0), Vector3.up, 2.42f, 0.04f, 18, water, true);
            // Column tapers from 0.5 to 1.5 and is followed by a short neck up to 2.0.
            b.Frustum(p + new Vector3(0, 1.0f, 0), Vector3.up, 0.42f, 0.24f, 1.0f, 10, Dim(stone, 1.05f), false, true);
            b.Frustum(p + new Vector3(0, 1.75f, 0), Vector3.up, 0.24f, 0.20f, 0.5f, 10, stone, false, false);
            // Upper bowl between radii 0.22 and 1.05, covering about 1.91 to 2.25, with its own
            // water disc at 2.23 and a spout rod rising to 2.9.
            b.Frustum(p + new Vector3(0, 2.08f, 0), Vector3.up, 0.22f, 1.05f, 0.34f, 14, Dim(stone, 1.10f), true, true);
            b.Prism(p + new Vector3(0, 2.23f, 0), Vector3.up, 0.9f, 0.03f, 14, water, true);
            b.Rod(p + new Vector3(0, 2.2f, 0), p + new Vector3(0, 2.9f, 0), 0.05f, 6, Dim(stone, 0.8f));
            // Eight dark posts, 45° apart on the rim radius of 2.78, each 0.5 tall from 0.65.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 0.25f;
                Vector3 c = p + new Vector3(Mathf.Cos(a) * 2.78f, 0, Mathf.Sin(a) * 2.78f);
                b.Prism(c + new Vector3(0, 0.9f, 0), Vector3.up, 0.05f, 0.5f, 6, Col(34, 34, 38), true);
            }
        }

        // Gazebo: octagonal deck, eight posts, pitched roof with a finial.
        public static void Gazebo(MeshBatch b, Vector3 p)
        {
            Color32 wood = Col(96, 74, 52), roof = Col(84, 50, 40);
            // Eight-sided deck 0.24 thick with radius 2.5, which is larger than the post circle of
            // 2.15.
            b.Prism(p + new Vector3(0, 0.12f, 0), Vector3.up, 2.5f, 0.24f, 8, Dim(wood, 0.8f), true);
            for (int i = 0; i < 8; i++)
            {
                // Posts sit 45° apart and are shifted by 0.3927 rad (π/8, half a step).
                float a = i * Mathf.PI * 0.25f + 0.3927f;
                Vector3 c = p + new Vector3(Mathf.Cos(a) * 2.15f, 0, Mathf.Sin(a) * 2.15f);
                b.Prism(c + new Vector3(0, 1.45f, 0), Vector3.up, 0.09f, 2.4f, 6, wood, true);
                // n is the next post around the circle, so each rail spans one bay.
                Vector3 n = p + new Vector3(Mathf.Cos(a + Mathf.PI * 0.25f) * 2.15f, 0, Mathf.Sin(a + Mathf.PI * 0.25f) * 2.15f);
                // The bays after posts 2 and 3 get no lower rail at 0.95 and are left open, while
                // the top beam at 2.55 below runs around all eight bays.
                if (i != 2 && i != 3) b.Rod(c + new Vector3(0, 0.95f, 0), n + new Vector3(0, 0.95f, 0), 0.035f, 5, wood);
                b.Rod(c + new Vector3(0, 2.55f, 0), n + new Vector3(0, 2.55f, 0), 0.05f, 5, Dim(wood, 0.85f));
            }
            // The roof cone overhangs to radius 2.9 and rises to about 3.8. The cap and the thin
            // finial rod reach 4.6.
            b.Frustum(p + new Vector3(0, 3.2f, 0), Vector3.up, 2.9f, 0.12f, 1.25f, 8, roof, true, true);
            b.Prism(p + new Vector3(0, 4.0f, 0), Vector3.up, 0.16f, 0.3f, 6, Dim(roof, 0.8f), true);
            b.Rod(p + new Vector3(0, 4.1f, 0), p + new Vector3(0, 4.6f, 0), 0.025f, 4, Col(40, 40, 44));
        }

        // Kid's swing set: two A-frames, bar between, two hanging seats.
        public static void Swing(MeshBatch b, Vector3 p, float yaw)
        {
            Color32 frame = Col(150, 54, 40), chain = Col(70, 70, 76);
            // s takes only −1 and +1, building the two A-frames at x = ±1.8.
            for (int s = -1; s <= 1; s += 2)
            {
                // Each leg pair runs from feet 0.8 in front and behind up to one apex at 2.4,
                // forming the A.
                LRod(b, p, yaw, new Vector3(s * 1.8f, 0, -0.8f), new Vector3(s * 1.8f, 2.4f, 0), 0.06f, frame);
                LRod(b, p, yaw, new Vector3(s * 1.8f, 0, 0.8f), new Vector3(s * 1.8f, 2.4f, 0), 0.06f, frame);
            }
            // The top bar runs to ±1.85, just past both apexes at ±1.8.
            LRod(b, p, yaw, new Vector3(-1.85f, 2.4f, 0), new Vector3(1.85f, 2.4f, 0), 0.07f, Dim(frame, 0.9f));
            for (int i = 0; i < 2; i++)
            {
                // Seats centre at x = −0.7 and 0.7.
                float x = -0.7f + i * 1.4f;
                // Chains hang 0.2 either side of the seat centre from the bar down to 0.55. They
                // end 0.15 forward, matching the seat's z.
                LRod(b, p, yaw, new Vector3(x - 0.2f, 2.4f, 0), new Vector3(x - 0.2f, 0.55f, 0.15f), 0.012f, chain);
                LRod(b, p, yaw, new Vector3(x + 0.2f, 2.4f, 0), new Vector3(x + 0.2f, 0.55f, 0.15f), 0.012f, chain);
                LB(b, p, yaw, new Vector3(x, 0.52f, 0.15f), new Vector3(0.46f, 0.05f, 0.2f), Col(34, 70, 110));
            }
        }

        // Slide: ladder at the back, chute going down, posts and railings.
        public static void Slide(MeshBatch b, Vector3 p, float yaw)
        {
            Color32 metal = Col(40, 80, 130), plastic = Col(180, 150, 40);
            // Four platform posts at x = ±0.5 and z = −1.5 and −0.5, each 1.5 tall.
            for (int s = -1; s <= 1; s += 2)
            {
                for (int r = -1; r <= 1; r += 2)
                    LRod(b, p, yaw, new Vector3(s * 0.5f, 0, -1.0f + r * 0.5f), new Vector3(s * 0.5f, 1.5f, -1.0f + r * 0.5f), 0.05f, metal);
            }
            LB(b, p, yaw, new Vector3(0, 1.45f, -1.0f), new Vector3(1.1f, 0.08f, 1.1f), Col(120, 90, 50));
            // Five ladder rungs 0.28 apart from 0.2 to 1.32, each set 0.04 further back so the
            // ladder leans away from the platform.
            for (int i = 0; i < 5; i++)
                LRod(b, p, yaw, new Vector3(-0.3f, 0.2f + i * 0.28f, -1.65f - i * 0.04f), new Vector3(0.3f, 0.2f + i * 0.28f, -1.65f - i * 0.04f), 0.025f, metal);
            // Chute corners: the top edge is at the platform front, 1.5 high at z −0.45, and the
            // bottom edge is at 0.22 high at z 1.7. a0, a1, b1, b0 go around the quad in order.
            Vector3 a0 = p + Models.RotY(new Vector3(-0.28f, 1.5f, -0.45f), yaw);
            Vector3 a1 = p + Models.RotY(new Vector3(0.28f, 1.5f, -0.45f), yaw);
            Vector3 b1 = p + Models.RotY(new Vector3(0.28f, 0.22f, 1.7f), yaw);
            Vector3 b0 = p + Models.RotY(new Vector3(-0.28f, 0.22f, 1.7f), yaw);
            Quad2(b, a0, a1, b1, b0, plastic);
            // Side rails follow the chute 0.1 above it and 0.02 outside its edges.
            LRod(b, p, yaw, new Vector3(-0.3f, 1.6f, -0.45f), new Vector3(-0.3f, 0.32f, 1.7f), 0.03f, metal);
            LRod(b, p, yaw, new Vector3(0.3f, 1.6f, -0.45f), new Vector3(0.3f, 0.32f, 1.7f), 0.03f, metal);
            // Guard posts and a bar at about 2.2 rail off the platform front.
            LRod(b, p, yaw, new Vector3(-0.5f, 1.5f, -0.5f), new Vector3(-0.5f, 2.2f, -0.5f), 0.03f, metal);
            LRod(b, p, yaw, new Vector3(0.5f, 1.5f, -0.5f), new Vector3(0.5f, 2.2f, -0.5f), 0.03f, metal);
            LB(b, p, yaw, new Vector3(0, 2.22f, -0.5f), new Vector3(1.2f, 0.05f, 0.06f), metal);
        }

        // Sand box: low wooden frame with a scatter of toys.
        public static void Sandbox(MeshBatch b, Vector3 p, float yaw)
        {
            Color32 wood = Col(110, 80, 50);
            // Frame boards: the front and back ones are 2.6 long at z = ±1.2, the side ones 2.4
            // long at x = ±1.25, all 0.3 tall.
            LB(b, p, yaw, new Vector3(0, 0.15f, 1.2f), new Vector3(2.6f, 0.3f, 0.12f), wood);
            LB(b, p, yaw, new Vector3(0, 0.15f, -1.2f), new Vector3(2.6f, 0.3f, 0.12f), wood);
            LB(b, p, yaw, new Vector3(1.25f, 0.15f, 0), new Vector3(0.12f, 0.3f, 2.4f), wood);
            LB(b, p, yaw, new Vector3(-1.25f, 0.15f, 0), new Vector3(0.12f, 0.3f, 2.4f), wood);
            // The sand fill sits inside the frame with its top at 0.22, below the 0.3 rim.
            LB(b, p, yaw, new Vector3(0, 0.12f, 0), new Vector3(2.4f, 0.2f, 2.3f), Col(146, 126, 88));
            LP(b, p, yaw, new Vector3(0.4f, 0.3f, 0.3f), Vector3.up, 0.1f, 0.18f, 8, Col(190, 60, 50), true);
            LB(b, p, yaw, new Vector3(-0.5f, 0.24f, -0.4f), new Vector3(0.5f, 0.2f, 0.4f), Col(150, 130, 92));
        }

        // Merry-go-round: mounted spinning disc.
        public static void MerryGoRound(MeshBatch b, Vector3 p)
        {
            // Disc of radius 1.0 at 0.28, on a 0.24 tall hub. There is no yaw, so it is always
            // built on the world axes.
            b.Prism(p + new Vector3(0, 0.28f, 0), Vector3.up, 1.0f, 0.10f, 12, Col(60, 110, 150), true);
            b.Prism(p + new Vector3(0, 0.12f, 0), Vector3.up, 0.12f, 0.24f, 6, Col(50, 50, 56), false);
            // Four handle posts 90° apart (1.5708 rad) at radius 0.55, from 0.3 to 0.85.
            for (int i = 0; i < 4; i++)
            {
                float a = i * 1.5708f;
                Vector3 c = p + new Vector3(Mathf.Cos(a) * 0.55f, 0, Mathf.Sin(a) * 0.55f);
                b.Rod(c + new Vector3(0, 0.3f, 0), c + new Vector3(0, 0.85f, 0), 0.02f, 4, Col(180, 60, 50));
            }
            // The four rods join the post tops at 0.85 into a square ring. Their end points repeat
            // the post positions for angles 0, π/2, π and 3π/2.
            b.Rod(p + new Vector3(0.55f, 0.85f, 0), p + new Vector3(0, 0.85f, 0.55f), 0.02f, 4, Col(180, 60, 50));
            b.Rod(p + new Vector3(0, 0.85f, 0.55f), p + new Vector3(-0.55f, 0.85f, 0), 0.02f, 4, Col(180, 60, 50));
            b.Rod(p + new Vector3(-0.55f, 0.85f, 0), p + new Vector3(0, 0.85f, -0.55f), 0.02f, 4, Col(180, 60, 50));
            b.Rod(p + new Vector3(0, 0.85f, -0.55f), p + new Vector3(0.55f, 0.85f, 0), 0.02f, 4, Col(180, 60, 50));
        }

        // Cafe set: round table + picnic umbrella + two chairs.
        public static void CafeSet(MeshBatch b, Vector3 p, float yaw, System.Random rng, Color32 umbrella, bool withUmbrella)
        {
            Color32 frame = Col(44, 44, 50), seat = Col(118, 100, 78);
            // Table top of radius 0.46 at 0.74, pedestal from 0 to 0.74 and a 0.24 foot disc.
            LP(b, p, yaw, new Vector3(0, 0.74f, 0), Vector3.up, 0.46f, 0.04f, 10, seat, true);
            LP(b, p, yaw, new Vector3(0, 0.37f, 0), Vector3.up, 0.04f, 0.74f, 6, frame, false);
            LP(b, p, yaw, new Vector3(0, 0.02f, 0), Vector3.up, 0.24f, 0.04f, 8, frame, true);
            for (int i = 0; i < 2; i++)
            {
                // Chairs sit roughly opposite each other at base angles 0.6 and 3.4 rad, each
                // turned by up to ±0.4. Both draws happen even when the umbrella is off.
                float a = (i == 0 ? 0.6f : 3.4f) + RndRange(rng, -0.4f, 0.4f);
                // Each chair sits 0.72 from the table centre.
                Vector3 c = new Vector3(Mathf.Cos(a) * 0.72f, 0, Mathf.Sin(a) * 0.72f);
                // Seat at 0.45 with its top at 0.47, on four legs at ±0.17 running 0 to 0.44.
                LB(b, p, yaw, c + new Vector3(0, 0.45f, 0), new Vector3(0.42f, 0.04f, 0.42f), Dim(seat, 0.9f));
                // The back is pushed 0.18 further out along the chair's own angle.
                LB(b, p, yaw, c + new Vector3(0.18f * Mathf.Cos(a), 0.72f, 0.18f * Mathf.Sin(a)), new Vector3(0.36f, 0.4f, 0.04f), Dim(seat, 0.8f));
                for (int j = 0; j < 4; j++)
                {
                    float ax = (j % 2 == 0) ? -0.17f : 0.17f;
                    float az = (j < 2) ? -0.17f : 0.17f;
                    LRod(b, p, yaw, c + new Vector3(ax, 0, az), c + new Vector3(ax, 0.44f, az), 0.014f, frame);
                }
            }
            if (withUmbrella)
            {
                // The umbrella pole runs from the table base to 2.35, where the 0.4 tall canopy
                // cone is centred at 2.30.
                LRod(b, p, yaw, new Vector3(0, 0.04f, 0), new Vector3(0, 2.35f, 0), 0.025f, frame);
                b.Frustum(p + Models.RotY(new Vector3(0, 2.30f, 0), yaw), Vector3.up, 1.35f, 0.05f, 0.40f, 8, umbrella, true, true);
            }
        }

        // Street furniture ------------------------------------------------

        // Post box: square blue body on two legs with a rounded dome on top.
        public static void Mailbox(MeshBatch b, Vector3 p, float yaw)
        {
            Color32 blue = Col(34, 62, 112);
            // Two dark legs at x = ±0.2 and 0 to 0.9. The body box spans 0.8 to 1.3.
            LB(b, p, yaw, new Vector3(-0.2f, 0.45f, 0), new Vector3(0.06f, 0.9f, 0.06f), Col(40, 40, 44));
            LB(b, p, yaw, new Vector3(0.2f, 0.45f, 0), new Vector3(0.06f, 0.9f, 0.06f), Col(40, 40, 44));
            LB(b, p, yaw, new Vector3(0, 1.05f, 0), new Vector3(0.62f, 0.5f, 0.36f), blue);
            // A half-buried horizontal cylinder along local x, centred on the body's top face,
            // forms the rounded dome.
            LP(b, p, yaw, new Vector3(0, 1.30f, 0), Vector3.right, 0.18f, 0.62f, 8, Dim(blue, 1.1f), true);
            // Slot and plate sit at z 0.19, 0.01 proud of the body's front at 0.18.
            LB(b, p, yaw, new Vector3(0, 1.10f, 0.19f), new Vector3(0.34f, 0.05f, 0.02f), Col(10, 10, 12));
            LB(b, p, yaw, new Vector3(0, 0.90f, 0.19f), new Vector3(0.20f, 0.12f, 0.02f), Col(200, 190, 120));
        }
        // Telephone booth: red box with a glass front, narrow legs, flat roof.
        public static void PhoneBooth(MeshBatch b, Vector3 p, float yaw)
        {
            Color32 red = Col(130, 30, 28), glass = Col(20, 30, 34);
            // Four corner posts at ±0.42, each 2.3 tall.
            for (int s = -1; s <= 1; s += 2)
            for (int r = -1; r <= 1; r += 2)
                LB(b, p, yaw, new Vector3(s * 0.42f, 1.15f, r * 0.42f), new Vector3(0.08f, 2.3f, 0.08f), red);
            // The roof slab is slightly wider than the post square and the base box fills the
            // lower 0.4.
            LB(b, p, yaw, new Vector3(0, 2.34f, 0), new Vector3(0.98f, 0.14f, 0.98f), Dim(red, 0.9f));
            LB(b, p, yaw, new Vector3(0, 0.2f, 0), new Vector3(0.9f, 0.4f, 0.9f), Dim(red, 0.8f));
            // glazed panels
            LB(b, p, yaw, new Vector3(0, 1.3f, -0.4f), new Vector3(0.8f, 1.9f, 0.04f), glass);
            LB(b, p, yaw, new Vector3(0.4f, 1.3f, 0), new Vector3(0.04f, 1.9f, 0.8f), glass);
            LB(b, p, yaw, new Vector3(-0.4f, 1.3f, 0), new Vector3(0.04f, 1.9f, 0.8f), glass);
            // muntins
            LB(b, p, yaw, new Vector3(0, 0.8f, 0.42f), new Vector3(0.8f, 0.04f, 0.04f), red);
            LB(b, p, yaw, new Vector3(0, 1.35f, 0.42f), new Vector3(0.8f, 0.04f, 0.04f), red);
            LB(b, p, yaw, new Vector3(0, 1.9f, 0.42f), new Vector3(0.8f, 0.04f, 0.04f), red);
            // phone inside
            LB(b, p, yaw, new Vector3(0, 1.15f, -0.36f), new Vector3(0.22f, 0.3f, 0.06f), Col(70, 72, 70));
        }
        // Bike rack for 3 bikes (U-rails).
        public static void BikeRack(MeshBatch b, Vector3 p, float yaw)
        {
            Color32 metal = Col(60, 62, 66);
            // Three U rails at x = −0.7, 0 and 0.7, each made of an upright at z 0, a top bar to z
            // 0.4 and an upright back down.
            for (int i = 0; i < 3; i++)
            {
                float x = -0.7f + i * 0.7f;
                LRod(b, p, yaw, new Vector3(x, 0, 0), new Vector3(x, 0.75f, 0), 0.025f, metal);
                LRod(b, p, yaw, new Vector3(x, 0.75f, 0), new Vector3(x + 0f, 0.75f, 0.4f), 0.025f, metal);
                LRod(b, p, yaw, new Vector3(x, 0.75f, 0.4f), new Vector3(x, 0, 0.4f), 0.025f, metal);
            }
            // a bike locked to the first rail: two wheels, frame, seat
            var bike = Col(110, 56, 36);
            // Wheels are thin discs with their axis along local x, radius 0.33, centred at z 0.2
            // and −0.3, so the wheelbase is 0.5 in the first rail's plane.
            LP(b, p, yaw, new Vector3(-0.7f, 0.33f, 0.2f), Vector3.right, 0.33f, 0.03f, 10, Col(20, 20, 22), false);
            LP(b, p, yaw, new Vector3(-0.7f, 0.33f, -0.3f), Vector3.right, 0.33f, 0.03f, 10, Col(20, 20, 22), false);
            // Frame rods meet at (−0.7, 0.7, −0.05): one to each hub and one up to the seat point.
            // The rod across x at 0.9 is the handlebar above the front wheel.
            LRod(b, p, yaw, new Vector3(-0.7f, 0.33f, -0.3f), new Vector3(-0.7f, 0.7f, -0.05f), 0.02f, bike);
            LRod(b, p, yaw, new Vector3(-0.7f, 0.7f, -0.05f), new Vector3(-0.7f, 0.33f, 0.2f), 0.02f, bike);
            LRod(b, p, yaw, new Vector3(-0.7f, 0.7f, -0.05f), new Vector3(-0.7f, 0.76f, 0.15f), 0.02f, bike);
            LRod(b, p, yaw, new Vector3(-0.8f, 0.9f, 0.2f), new Vector3(-0.6f, 0.9f, 0.2f), 0.015f, metal);
        }
        // Pedestrian traffic light: pole with a 3-lamp head.
        public static void TrafficLight(MeshBatch b, Vector3 p, float yaw)
        {
            Color32 metal = Col(50, 52, 56);
            // The pole is a vertical prism from 0 to 3.8, placed without yaw because it is the
            // same from every side.
            b.Prism(p + new Vector3(0, 1.9f, 0), Vector3.up, 0.07f, 3.8f, 6, metal, true);
            // The head box spans 2.9 to 3.9 and sits 0.14 in front of the pole axis.
            LB(b, p, yaw, new Vector3(0, 3.4f, 0.14f), new Vector3(0.34f, 1.0f, 0.22f), Col(26, 26, 30));
            Color32[] lamps = { Col(78, 18, 16), Col(72, 58, 14), Col(14, 56, 28) };
            for (int i = 0; i < 3; i++)
                LP(b, p, yaw, new Vector3(0, 3.68f - i * 0.28f, 0.26f), Vector3.forward, 0.08f, 0.05f, 8, lamps[i], true);
            // The backplate is larger than the head box (0.5 × 1.2) and sits just in front of the
            // pole.
            LB(b, p, yaw, new Vector3(0, 3.4f, 0.03f), new Vector3(0.5f, 1.2f, 0.04f), Col(16, 16, 18));
        }
        // Ticket / info kiosk with a colourful printed strip.
        public static void Kiosk(MeshBatch b, Vector3 p, float yaw, Color32 body, System.Random rng)
        {
            // The body spans 0 to 2.3, with an overhanging roof slab on top.
            LB(b, p, yaw, new Vector3(0, 1.15f, 0), new Vector3(1.8f, 2.3f, 1.5f), body);
            LB(b, p, yaw, new Vector3(0, 2.38f, 0), new Vector3(2.0f, 0.16f, 1.7f), Dim(body, 0.7f));
            // A dark window on the front face at z 0.76, just proud of the body's half-depth of
            // 0.75.
            LB(b, p, yaw, new Vector3(0, 1.55f, 0.76f), new Vector3(1.3f, 0.9f, 0.04f), Col(16, 20, 24));
            // The counter projects in front of the window. Six strips sit on it at x = −0.6 to
            // 0.6, 0.24 apart.
            LB(b, p, yaw, new Vector3(0, 1.05f, 0.90f), new Vector3(1.5f, 0.06f, 0.4f), Dim(body, 0.55f));
            Color32[] ts = { Col(160, 50, 44), Col(50, 90, 140), Col(200, 170, 50), Col(60, 120, 70), Col(200, 200, 190) };
            for (int i = 0; i < 6; i++)
                LB(b, p, yaw, new Vector3(-0.6f + i * 0.24f, 1.12f, 0.92f), new Vector3(0.2f, 0.04f + 0.01f * (i % 3), 0.26f), ts[rng.Next(ts.Length)]);
            LB(b, p, yaw, new Vector3(0, 2.05f, 0.82f), new Vector3(1.4f, 0.5f, 0.06f), Dim(body, 0.8f));
        }
        // Vending machine.
        public static void Vending(MeshBatch b, Vector3 p, float yaw, Color32 body)
        {
            // The body spans 0 to 1.8, with its front face at z 0.4.
            LB(b, p, yaw, new Vector3(0, 0.9f, 0), new Vector3(0.95f, 1.8f, 0.8f), body);
            // The window, selection panel and slot all sit at z 0.41, 0.01 in front of the body's
            // front face.
            LB(b, p, yaw, new Vector3(-0.12f, 1.15f, 0.41f), new Vector3(0.55f, 1.1f, 0.03f), Col(18, 24, 28));
            LB(b, p, yaw, new Vector3(0.30f, 1.20f, 0.41f), new Vector3(0.22f, 0.7f, 0.03f), Dim(body, 0.7f));
            LB(b, p, yaw, new Vector3(0, 0.25f, 0.41f), new Vector3(0.5f, 0.14f, 0.03f), Col(10, 10, 12));
        }
        // Stone poster column: pier, cap slab, domed top and a foot.
        public static void PosterColumn(MeshBatch b, Vector3 p)
        {
            // Pier from 0 to 2.4 with radius 0.6, left uncapped because the slab above and the
            // foot below close it.
            b.Prism(p + new Vector3(0, 1.2f, 0), Vector3.up, 0.6f, 2.4f, 12, Col(70, 68, 62), false);
            b.Prism(p + new Vector3(0, 2.5f, 0), Vector3.up, 0.7f, 0.22f, 12, Col(44, 44, 48), true);
            // The dome tapers from 0.66 to 0.12 between 2.6 and 2.9.
            b.Frustum(p + new Vector3(0, 2.75f, 0), Vector3.up, 0.66f, 0.12f, 0.3f, 12, Col(50, 50, 54), false, true);
            b.Prism(p + new Vector3(0, 0.06f, 0), Vector3.up, 0.7f, 0.12f, 12, Col(44, 44, 48), true);
        }
        // Catenary-ish wire between two points with a fixed sag.
        public static void Wire(MeshBatch b, Vector3 a, Vector3 c, float sag, Color32 col)
        {
            // One segment per roughly 2.2 of span, clamped to 4..12. A 10 span gives round(4.55) =
            // 5 segments and a 40 span hits the cap of 12.
            int n = Mathf.Clamp(Mathf.RoundToInt((c - a).magnitude / 2.2f), 4, 12);
            Vector3 prev = a;
            for (int i = 1; i <= n; i++)
            {
                // t runs 1/n..1, and each segment joins the previous point to this one, starting
                // from a.
                float t = (float)i / n;
                Vector3 q = Vector3.Lerp(a, c, t);
                // Parabolic sag 4t(1 − t) × sag: zero at both ends, so the wire meets a and c
                // exactly, and the full sag at mid-span. With sag 0.18 and t = 0.25 the point
                // drops 0.135.
                q.y -= sag * 4f * t * (1f - t);
                b.Rod(prev, q, 0.018f, 4, col);
                prev = q;
            }
        }
        // Laundry: clothes hung along a sagging wire.
        public static void Laundry(MeshBatch b, Vector3 a, Vector3 c, System.Random rng)
        {
            // The wire sags 0.18. The item drop below uses 0.72 = 4 × 0.18, so the clothes follow
            // the same curve, and the two numbers must change together.
            Wire(b, a, c, 0.18f, Col(120, 110, 96));
            Color32[] pal = { Col(190, 186, 176), Col(150, 60, 56), Col(60, 90, 140), Col(190, 170, 70), Col(100, 130, 90), Col(200, 150, 150) };
            Vector3 dir = c - a;
            float len = dir.magnitude;
            Vector3 n = dir / len;
            // One item per 0.9 of line, clamped to 3..6.
            int items = Mathf.Clamp((int)(len / 0.9f), 3, 6);
            for (int i = 0; i < items; i++)
            {
                // Item positions are symmetric about the middle. For 4 items t is about 0.16,
                // 0.39, 0.61 and 0.84.
                float t = (i + 0.7f) / (items + 0.4f);
                Vector3 q = Vector3.Lerp(a, c, t);
                q.y -= 0.72f * t * (1f - t);
                // Each item is 0.4 to 0.7 wide and 0.45 to 0.9 tall.
                float w = RndRange(rng, 0.4f, 0.7f), h = RndRange(rng, 0.45f, 0.9f);
                float yaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
                // The box hangs with its top 0.03 below the wire point. Its yaw comes from the
                // span's horizontal direction, turned a further 90°.
                b.BoxYaw(q + new Vector3(0, -h * 0.5f - 0.03f, 0), new Vector3(0.03f, h, w), yaw + 90f, pal[rng.Next(pal.Length)], ALL);
            }
        }

        // ---------------------------------------------------------------
        // City planting and shopfronts: ivy on walls, signs and posters, sandwich boards,
        // mannequins, stocked shop windows and striped awnings.

        // Ivy leaf: a small diamond quad, rolled at random, flat against the wall.
        static void Leaf(MeshBatch b, Vector3 c, Vector3 vr, float size, Color32 col, System.Random rng)
        {
            // u and w are unit vectors in the wall plane, spanned by up and vr, and they stay
            // perpendicular for any roll.
            float roll = Rnd(rng) * Mathf.PI * 2f;
            Vector3 u = Vector3.up * Mathf.Cos(roll) + vr * Mathf.Sin(roll);
            Vector3 w = vr * Mathf.Cos(roll) - Vector3.up * Mathf.Sin(roll);
            float L = size, W = size * 0.62f;
            // Diamond with half-length size along u and 0.62 × size across it.
            b.Quad(c - u * L, c - w * W, c + u * L, c + w * W, col);
        }

        /// <summary>Ivy strands on a wall: n is the outward face normal, t along the wall.</summary>
        public static void Ivy(MeshBatch b, Vector3 wallPoint, Vector3 n, Vector3 t, float height, System.Random rng)
        {
            // vr is horizontal along the wall face, because it is perpendicular both to the
            // outward normal and to up.
            Vector3 vr = Vector3.Cross(n, Vector3.up).normalized;
            Color32 stem = Col(40, 44, 30);
            Color32[] leaves = { Col(40, 68, 34), Col(50, 78, 38), Col(34, 58, 32), Col(60, 86, 42), Col(74, 82, 38) };
            // rng.Next(3) returns 0..2, so there are 2 to 4 strands, each starting within ±1.7 of
            // wallPoint along the wall.
            int strands = 2 + rng.Next(3);
            for (int s = 0; s < strands; s++)
            {
                float x = RndRange(rng, -1.7f, 1.7f);
                // Each strand climbs 50% to 100% of height. The last step may overshoot reach by
                // up to 0.6.
                float reach = height * RndRange(rng, 0.5f, 1f);
                // Stems and leaves stand 0.035 off the wall face.
                Vector3 prev = wallPoint + vr * x + n * 0.035f;
                float climbed = 0f;
                while (climbed < reach)
                {
                    climbed += RndRange(rng, 0.35f, 0.6f);
                    x += RndRange(rng, -0.14f, 0.14f);         // a little wander
                    Vector3 q = wallPoint + vr * x + Vector3.up * climbed + n * 0.035f;
                    float half = 0.016f;                       // 32mm stem: visible, still slim
                    // Flat stem ribbon from the previous point to q, lying in the wall-parallel
                    // plane 32 mm wide.
                    b.Quad(prev - vr * half, q - vr * half, q + vr * half, prev + vr * half, stem);
                    // 3 to 5 leaf slots per stem step, spread along the step at (k + 0.5) / count.
                    int count = 3 + rng.Next(3);
                    // fill runs from 1 at the foot to 0.5 at reach, and the divisor is held at
                    // least 0.1.
                    float fill = 1f - 0.5f * (climbed / Mathf.Max(reach, 0.1f)); // thinner toward the top
                    for (int k = 0; k < count; k++)
                    {
                        // A slot is kept when a draw is at most fill + 0.25. Near the foot every
                        // slot is kept, and at reach about three in four are kept. Skipped slots
                        // take no further draws.
                        if (Rnd(rng) > fill + 0.25f) continue;
                        // Leaves scatter ±0.17 sideways and 0.005 to 0.04 off the wall. They are
                        // offset from the stem plane so overlapping leaves rarely share a plane.
                        Vector3 at = Vector3.Lerp(prev, q, (k + 0.5f) / count) + vr * RndRange(rng, -0.17f, 0.17f) + n * RndRange(rng, 0.005f, 0.04f);
                        Leaf(b, at, vr, RndRange(rng, 0.08f, 0.15f), Jit(leaves[rng.Next(leaves.Length)], rng, 0.18f), rng);
                    }
                    prev = q;
                }
            }
        }

        // Sign quad on a wall: centre on the wall plane, n the outward normal, w across the wall,
        // h up. Textured from the sign atlas between uv0 and uv1.
        public static void SignQuad(MeshBatch sb, Vector3 c, Vector3 n, float w, float h,
            Vector2 uv0, Vector2 uv1, Color32 tint)
        {
            // r is half the width along the wall, and uu is half the height.
            Vector3 r = Vector3.Cross(n, Vector3.up).normalized * (w * 0.5f);
            Vector3 uu = Vector3.up * (h * 0.5f);
            // Corners go c − r − uu, c − r + uu, c + r + uu, c + r − uu. uv0 therefore lands at
            // the c − r bottom corner and uv1 at the c + r top corner.
            sb.QuadUV(c - r - uu, c - r + uu, c + r + uu, c + r - uu,
                new Vector2(uv0.x, uv0.y), new Vector2(uv0.x, uv1.y), new Vector2(uv1.x, uv1.y), new Vector2(uv1.x, uv0.y), tint);
        }

        /// <summary>Flat sign flush on a wall; pb gets a dark backing centred 50 mm proud of the face,
        /// sb gets the text quad 103 mm from it.</summary>
        public static void WallSign(MeshBatch pb, MeshBatch sb, Vector3 center, Vector3 n,
            string text, Color32 board, Color32 ink, int scale, float height, float maxW)
        {
            // Sign yields the atlas rectangle and its width-to-height aspect.
            SignAtlas.Sign(text, board, ink, scale, out Vector2 u0, out Vector2 u1, out float aspect);
            // The sign starts at the requested height and widens by aspect. If that exceeds maxW,
            // the width is clamped and the height shrinks to keep the aspect. For example, height
            // 0.6 with aspect 5 wants 3.0, so maxW 2.4 gives 2.4 × 0.48.
            float h = height, w = h * aspect;
            if (w > maxW) { w = maxW; h = w / aspect; }
            float yaw = Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg;
            // a dark pad proud of the wall so the board reads off its face
            pb.BoxYaw(center + n * 0.05f, new Vector3(w + 0.16f, h + 0.16f, 0.1f), yaw, Col(26, 24, 24), ALL);
            // A white tint passes the atlas colours through as baked by Sign from board and ink.
            SignQuad(sb, center + n * 0.103f, n, w, h, u0, u1, new Color32(255, 255, 255, 255));
        }

        /// <summary>Blade sign hanging off the wall on a short arm, readable down the pavement either way.</summary>
        public static void BladeSign(MeshBatch pb, MeshBatch sb, Vector3 wallPoint, Vector3 n, Vector3 along,
            string text, Color32 board, Color32 ink, float height)
        {
            // Blade signs always request atlas scale 2.
            SignAtlas.Sign(text, board, ink, 2, out Vector2 u0, out Vector2 u1, out float aspect);
            // Width is capped at 1.4, and height is then recomputed from the aspect. Height 0.5
            // with aspect 4 wants 2.0, which gives 1.4 × 0.35, while an uncapped width leaves the
            // height unchanged.
            float h = height, w = Mathf.Min(h * aspect, 1.4f);
            h = w / aspect;
            // The board centre sits 0.15 + w/2 out from the wall, so its inner edge clears the
            // wall by 0.15.
            Vector3 c = wallPoint + n * (0.15f + w * 0.5f);
            // bracket and board so the sign is a physical object with depth, not a flat decal
            pb.Rod(wallPoint + Vector3.up * (h * 0.5f + 0.1f), wallPoint + n * (w + 0.3f) + Vector3.up * (h * 0.5f + 0.1f), 0.025f, 4, Col(40, 40, 44));
            // The backing box is 0.1 thick and w + 0.1 long, turned 90° from the wall normal so it
            // sticks straight out.
            pb.BoxYaw(c, new Vector3(0.1f, h + 0.1f, w + 0.1f), Mathf.Atan2(n.x, n.z) * Mathf.Rad2Deg + 90f, Col(26, 24, 24), ALL);
            // Text faces sit 0.055 either side of the centre along the wall, 5 mm outside the
            // board's half-thickness. The second face uses the opposite normal, so it reads from
            // the other direction.
            SignQuad(sb, c + along * 0.055f, along, w, h, u0, u1, new Color32(255, 255, 255, 255));
            SignQuad(sb, c - along * 0.055f, -along, w, h, u0, u1, new Color32(255, 255, 255, 255));
        }

        /// <summary>Poster quad flat on the wall, 30 mm proud of the face with no backing pad.</summary>
        public static void PosterOnWall(MeshBatch sb, Vector3 center, Vector3 n, int variant, float height)
        {
            SignAtlas.Poster(variant, out Vector2 u0, out Vector2 u1, out float aspect);
            // Width is height × aspect with no cap, so callers limit the height for wide posters.
            SignQuad(sb, center + n * 0.03f, n, height * aspect, height, u0, u1, new Color32(255, 255, 255, 255));
        }

        /// <summary>Sandwich board on its own stand at p, facing yaw, one text side either way.</summary>
        public static void SandwichBoard(MeshBatch pb, MeshBatch sb, Vector3 p, float yaw,
            string text, Color32 board, Color32 ink)
        {
            Color32 frame = Col(90, 66, 44);
            // f is the board's forward direction in world space, matching the local +z that LB and
            // LRod use.
            Vector3 f = Models.RotY(Vector3.forward, yaw);
            // A-frame pole pairs either side
            LRod(pb, p, yaw, new Vector3(-0.3f, 0, 0.18f), new Vector3(-0.28f, 0.95f, 0.03f), 0.025f, frame);
            LRod(pb, p, yaw, new Vector3(0.3f, 0, 0.18f), new Vector3(0.28f, 0.95f, 0.03f), 0.025f, frame);
            LRod(pb, p, yaw, new Vector3(-0.3f, 0, -0.18f), new Vector3(-0.28f, 0.95f, -0.03f), 0.025f, frame);
            LRod(pb, p, yaw, new Vector3(0.3f, 0, -0.18f), new Vector3(0.28f, 0.95f, -0.03f), 0.025f, frame);
            // dark cardboard back for contrast, then the inked board on both sides
            LB(pb, p, yaw, new Vector3(0, 0.6f, 0), new Vector3(0.62f, 0.62f, 0.08f), Dim(frame, 0.8f));
            SignAtlas.Sign(text, board, ink, 2, out Vector2 u0, out Vector2 u1, out float aspect);
            // Width is fixed at 0.56. Height follows the aspect up to 0.5, so aspect 2 gives 0.28,
            // and any aspect below 1.12 hits the 0.5 cap.
            float w = 0.56f, h = Mathf.Min(0.5f, w / aspect);
            SignQuad(sb, p + f * 0.045f + Vector3.up * 0.62f, f, w, h, u0, u1, new Color32(255, 255, 255, 255));
            SignQuad(sb, p - f * 0.045f + Vector3.up * 0.62f, -f, w, h, u0, u1, new Color32(255, 255, 255, 255));
        }

        /// <summary>Shop-window dummy: plinth, body made of primitives, head without a face.</summary>
        public static void Mannequin(MeshBatch b, Vector3 p, float yaw, Color32 cloth, bool dress, System.Random rng)
        {
            Color32 skin = Col(176, 168, 158), black = Col(40, 40, 44);
            // Black plinth disc 0.05 thick, with a pole up to 0.95 carrying the body.
            LP(b, p, yaw, new Vector3(0, 0.025f, 0), Vector3.up, 0.2f, 0.05f, 8, black, true);
            LRod(b, p, yaw, new Vector3(0, 0.05f, 0), new Vector3(0, 0.95f, 0), 0.025f, Col(60, 60, 64));
            if (dress)
            {
                // The dress is a skirt cone from 0.45 to 1.25, with a bodice box from 1.125 to
                // 1.575. The other body is a torso from 0.9 to 1.6 over a dark lower box from 0.45
                // to 0.95.
                b.Frustum(p + Models.RotY(new Vector3(0, 0.85f, 0), yaw), Vector3.up, 0.26f, 0.12f, 0.8f, 8, cloth, false, false);
                LB(b, p, yaw, new Vector3(0, 1.35f, 0), new Vector3(0.30f, 0.45f, 0.18f), cloth);
            }
            else
            {
                LB(b, p, yaw, new Vector3(0, 1.25f, 0), new Vector3(0.34f, 0.70f, 0.20f), cloth);
                LB(b, p, yaw, new Vector3(0, 0.70f, 0), new Vector3(0.32f, 0.50f, 0.18f), Col(40, 44, 60));
            }
            // Arms hang from shoulder points at ±0.2 and 1.5 down to 1.05, slightly outward and
            // forward.
            LRod(b, p, yaw, new Vector3(-0.2f, 1.5f, 0), new Vector3(-0.26f, 1.05f, 0.04f), 0.03f, cloth);
            LRod(b, p, yaw, new Vector3(0.2f, 1.5f, 0), new Vector3(0.26f, 1.05f, 0.04f), 0.03f, cloth);
            // The head jitter is only 0.04, so it stays nearly smooth next to the lumpier foliage.
            // Its Blob calls are the only generator draws in Mannequin.
            Blob(b, p + Models.RotY(new Vector3(0, 1.68f, 0), yaw), 0.10f, 0.13f, 0.10f, skin, rng, 6, 4, 0.04f);
        }

        // One item standing on a shop-window shelf at local `at` with its base on at.y;
        // returns the width it takes along the shelf. kind picks the goods.
        static float ShelfItem(MeshBatch b, Vector3 o, float yaw, int kind, Vector3 at, System.Random rng)
        {
            Color32[] pal = { Col(170, 56, 48), Col(60, 100, 150), Col(190, 160, 50), Col(70, 130, 80), Col(190, 190, 180), Col(150, 80, 140) };
            // This palette draw happens for every call, including kinds that never use c, so each
            // item consumes at least one draw.
            Color32 c = pal[rng.Next(pal.Length)];
            // Returned widths are the footprint along the shelf. ShopWindow adds a 0.04 gap after
            // each item.
            switch (kind)
            {
                case 0:                                                    // 0 grocer: cans, jars, boxes
                {
                    // rng.Next(4) gives 0..3: values 0 and 1 make a can, 2 a jar, 3 a box, so cans
                    // appear half the time.
                    int v = rng.Next(4);
                    if (v <= 1)
                    {                                                     // tall can / bottle
                        LP(b, o, yaw, at + new Vector3(0, 0.065f, 0), Vector3.up, 0.05f, 0.13f, 7, Dim(c, 0.9f), true);
                        // label band — raised a hair so it cannot be coplanar with the body wall
                        LP(b, o, yaw, at + new Vector3(0, 0.065f, 0), Vector3.up, 0.0515f, 0.06f, 7, Col(214, 206, 176), false);
                        // The 0.10 diameter plus 0.015 spacing.
                        return 0.115f;
                    }
                    if (v == 2)
                    {                                                     // squat jar
                        LP(b, o, yaw, at + new Vector3(0, 0.060f, 0), Vector3.up, 0.045f, 0.12f, 7, Col(150, 112, 62), true);
                        LP(b, o, yaw, at + new Vector3(0, 0.13f, 0), Vector3.up, 0.048f, 0.025f, 7, c, true);   // coloured lid
                        return 0.11f;
                    }
                    LB(b, o, yaw, at + new Vector3(0, 0.10f, 0), new Vector3(0.17f, 0.20f, 0.09f), Dim(c, 0.85f)); // a box
                    // The label sits at z 0.047, 0.002 beyond the box's front half-depth of 0.045.
                    LB(b, o, yaw, at + new Vector3(0, 0.10f, 0.047f), new Vector3(0.15f, 0.08f, 0.01f), Col(228, 220, 190)); // its face label
                    return 0.19f;
                }
                case 1:                                                    // 1 bakery: stick or loaf
                {
                    // The crust colour is drawn here, before the shape choice, and varies in red
                    // and green only.
                    Color32 crust = Col(150 + rng.Next(30), 100 + rng.Next(20), 54);
                    // One in three bakery items is a stick lying along the shelf, 0.4 long on an x
                    // axis. The rest are loaves with a darker top ridge.
                    if (rng.Next(3) == 0)
                    {
                        LP(b, o, yaw, at + new Vector3(0, 0.04f, 0), Vector3.right, 0.045f, 0.4f, 6, crust, true);
                        return 0.44f;
                    }
                    LB(b, o, yaw, at + new Vector3(0, 0.07f, 0), new Vector3(0.28f, 0.14f, 0.16f), crust);
                    LB(b, o, yaw, at + new Vector3(0, 0.15f, 0), new Vector3(0.22f, 0.04f, 0.12f), Dim(crust, 0.8f));
                    return 0.32f;
                }
                case 2:                                                    // 2 small boxes with a coloured band
                    LB(b, o, yaw, at + new Vector3(0, 0.06f, 0), new Vector3(0.12f, 0.12f, 0.06f), Col(214, 214, 206));
                    // The band is at z 0.032, just past the box front at 0.03.
                    LB(b, o, yaw, at + new Vector3(0, 0.06f, 0.032f), new Vector3(0.12f, 0.04f, 0.01f), rng.Next(2) == 0 ? Col(40, 120, 70) : Col(50, 90, 150));
                    return 0.14f;
                case 3:                                                    // 3 flowers: a low box with a bunch on top
                {
                    LB(b, o, yaw, at + new Vector3(0, 0.05f, 0), new Vector3(0.42f, 0.10f, 0.3f), Col(110, 84, 52));        // box
                    Color32[] fp = { Col(170, 50, 40), Col(200, 120, 30), Col(70, 130, 50), Col(190, 170, 50) };
                    // The five blossoms of a bunch all use this one colour.
                    Color32 oneColour = fp[rng.Next(fp.Length)];                // one shade per bunch so the shelf breaks up
                    for (int j = 0; j < 5; j++)
                        Blob(b, o + Models.RotY(at + new Vector3(RndRange(rng, -0.14f, 0.14f), 0.14f, RndRange(rng, -0.08f, 0.08f)), yaw), 0.07f, 0.07f, 0.07f, oneColour, rng, 5, 3, 0.08f);
                    return 0.46f;
                }
                case 4:                                                    // 4 a flat box with a smaller one on top
                    LB(b, o, yaw, at + new Vector3(0, 0.04f, 0), new Vector3(0.34f, 0.08f, 0.22f), Col(170, 66, 62));
                    LB(b, o, yaw, at + new Vector3(0.04f, 0.10f, 0), new Vector3(0.18f, 0.06f, 0.14f), Col(200, 120, 110));
                    return 0.38f;
                case 5:                                                    // 5 round cake with topping, or a small white pot
                    if (rng.Next(2) == 0)
                    {
                        LP(b, o, yaw, at + new Vector3(0, 0.05f, 0), Vector3.up, 0.13f, 0.10f, 10, Col(200, 160, 110), true);
                        // The topping disc sits at 0.11 on the 0.10 tall cake, overlapping its top
                        // by 0.04, and it is 0.02 narrower than the cake.
                        LP(b, o, yaw, at + new Vector3(0, 0.11f, 0), Vector3.up, 0.11f, 0.03f, 10, rng.Next(2) == 0 ? Col(190, 100, 130) : Col(90, 56, 40), true);
                        return 0.30f;
                    }
                    LP(b, o, yaw, at + new Vector3(0, 0.04f, 0), Vector3.up, 0.04f, 0.08f, 7, Col(220, 220, 214), true);
                    return 0.12f;
                case 6:                                                    // 6 bottles: body and neck in one glass colour
                {
                    Color32[] glass = { Col(40, 90, 50), Col(120, 70, 26), Col(150, 160, 160), Col(90, 30, 40) };
                    Color32 g = glass[rng.Next(glass.Length)];
                    // The body covers 0 to 0.24 and the neck 0.24 to 0.36, so they meet without a
                    // gap.
                    LP(b, o, yaw, at + new Vector3(0, 0.12f, 0), Vector3.up, 0.04f, 0.24f, 6, g, true);
                    LP(b, o, yaw, at + new Vector3(0, 0.30f, 0), Vector3.up, 0.018f, 0.12f, 5, g, true);
                    return 0.10f;
                }
                case 7:                                                    // 7 vase with a few blossoms
                {
                    Color32[] blossom = { Col(176, 52, 48), Col(190, 158, 44), Col(128, 70, 148), Col(206, 200, 186), Col(196, 104, 132) };
                    LP(b, o, yaw, at + new Vector3(0, 0.09f, 0), Vector3.up, 0.07f, 0.18f, 7, Col(100, 110, 120), true);
                    // Four blossoms float 0.24 to 0.34 above the shelf, over a vase that is 0.18
                    // tall.
                    for (int j = 0; j < 4; j++)
                        Blob(b, o + Models.RotY(at + new Vector3(RndRange(rng, -0.07f, 0.07f), 0.24f + Rnd(rng) * 0.1f, RndRange(rng, -0.05f, 0.05f)), yaw), 0.07f, 0.06f, 0.07f, blossom[rng.Next(blossom.Length)], rng, 5, 3, 0.08f);
                    return 0.22f;
                }
                case 8:                                                    // 8 spines standing side by side
                {
                    float wr = RndRange(rng, 0.035f, 0.07f), wh = RndRange(rng, 0.2f, 0.3f);
                    LB(b, o, yaw, at + new Vector3(0, wh * 0.5f, 0), new Vector3(wr, wh, 0.18f), c);
                    // Spine width plus 6 mm, so spines pack tight. The narrowest, 0.035 wide,
                    // advances the cursor only 0.081 once the shelf gap is included.
                    return wr + 0.006f;
                }
                case 9:                                                    // 9 a box laid on a dark base
                    LB(b, o, yaw, at + new Vector3(0, 0.05f, 0), new Vector3(0.12f, 0.1f, 0.28f), rng.Next(2) == 0 ? Col(36, 30, 28) : Col(110, 70, 44));
                    // The dark base is 0.01 wider and 0.02 longer than the box on it.
                    LB(b, o, yaw, at + new Vector3(0, 0.01f, 0), new Vector3(0.13f, 0.02f, 0.3f), Col(20, 20, 22));
                    return 0.15f;
                case 10:                                                   // 10 a stack of three
                    for (int i = 0; i < 3; i++)
                        LB(b, o, yaw, at + new Vector3(0, 0.04f + i * 0.08f, 0), new Vector3(0.36f, 0.07f, 0.28f), Jit(c, rng, 0.10f));
                    return 0.40f;
                case 11:                                                   // 11 dark box with a round disc in front
                    LB(b, o, yaw, at + new Vector3(0, 0.04f, 0), new Vector3(0.16f, 0.08f, 0.10f), Col(46, 40, 36));
                    // The disc faces local +z at 0.12 high, just over the dark box's top at 0.08.
                    LP(b, o, yaw, at + new Vector3(0, 0.12f, 0.02f), Vector3.forward, 0.065f, 0.03f, 10, Col(200, 190, 150), true);
                    return 0.20f;
                case 12:                                                   // 12 a cardboard box
                    LB(b, o, yaw, at + new Vector3(0, 0.10f, 0), new Vector3(0.28f, 0.2f, 0.2f), Col(150, 116, 78));
                    // paper strip flush with the box's front face so it does not float detached
                    LB(b, o, yaw, at + new Vector3(0, 0.10f, 0.101f), new Vector3(0.04f, 0.2f, 0.01f), Col(190, 180, 150));
                    return 0.32f;
                case 13:                                                   // 13 two stacked balls or a cube
                    if (rng.Next(3) == 0)
                    {
                        // Two blobs stacked, one at 0.10 and one at 0.22, in one fixed brown, one
                        // time in three. Otherwise a cube in c.
                        Blob(b, o + Models.RotY(at + new Vector3(0, 0.10f, 0), yaw), 0.09f, 0.10f, 0.08f, Col(130, 90, 56), rng, 6, 4, 0.05f);
                        Blob(b, o + Models.RotY(at + new Vector3(0, 0.22f, 0), yaw), 0.06f, 0.06f, 0.06f, Col(130, 90, 56), rng, 6, 3, 0.05f);
                        return 0.22f;
                    }
                    LB(b, o, yaw, at + new Vector3(0, 0.07f, 0), new Vector3(0.14f, 0.14f, 0.14f), c);
                    return 0.17f;
                case 14:                                                   // 14 a flat sleeve with a spine and a small case
                    LB(b, o, yaw, at + new Vector3(0, 0.03f, 0), new Vector3(0.4f, 0.06f, 0.26f), Col(190, 200, 204));
                    LB(b, o, yaw, at + new Vector3(0, 0.09f, 0), new Vector3(0.30f, 0.06f, 0.08f), Col(90, 110, 130));
                    // The small case stands at the right end of the sleeve, at x 0.18.
                    LB(b, o, yaw, at + new Vector3(0.18f, 0.09f, 0), new Vector3(0.06f, 0.10f, 0.01f), Col(80, 100, 120));
                    return 0.44f;
                default:
                    // Kinds above 14 draw nothing, but still take the palette draw and a 0.15
                    // slot, so such shelves stay empty.
                    return 0.15f;
            }
        }

        // Shop window: backing, sill, jambs, header, a door at one side and the display behind
        // glazing bars. kind 10 shows mannequins, kind 15 two chairs with mirrors, any other kind
        // three shelves of goods.
        public static void ShopWindow(MeshBatch b, Vector3 o, float yaw, int kind, Color32 trim, System.Random rng)
        {
            // Kinds 4 and 14 get a light grey backing and kind 2 a pale green-grey. Every other
            // kind gets near-black.
            Color32 backing = (kind == 4 || kind == 14) ? Col(160, 160, 154) : (kind == 2 ? Col(150, 156, 152) : Col(34, 30, 30));
            Color32 wood = Col(96, 72, 48);
            // The backing is 3.2 wide, centred at x −0.35, so it spans −1.95 to 1.25 and stops
            // short of the door at x 1.5.
            LB(b, o, yaw, new Vector3(-0.35f, 1.35f, 0.10f), new Vector3(3.2f, 1.9f, 0.06f), backing);
            LB(b, o, yaw, new Vector3(0, 0.20f, 0.12f), new Vector3(4.2f, 0.40f, 0.24f), Dim(trim, 0.8f));   // sill
            // Jambs at x = ±2.07 with a 4.36 header on top, framing the 4.2 wide sill.
            LB(b, o, yaw, new Vector3(-2.07f, 1.3f, 0.13f), new Vector3(0.22f, 2.6f, 0.26f), trim);   // mullions
            LB(b, o, yaw, new Vector3(2.07f, 1.3f, 0.13f), new Vector3(0.22f, 2.6f, 0.26f), trim);
            LB(b, o, yaw, new Vector3(0, 2.46f, 0.14f), new Vector3(4.36f, 0.22f, 0.28f), trim);   // header
            // door: frame, panel, handle, step
            LB(b, o, yaw, new Vector3(1.5f, 1.15f, 0.12f), new Vector3(1, 2.1f, 0.06f), Col(22, 18, 18));
            LB(b, o, yaw, new Vector3(1.5f, 1.15f, 0.16f), new Vector3(0.86f, 1.9f, 0.03f), Col(36, 40, 44));
            LB(b, o, yaw, new Vector3(1.15f, 1.05f, 0.2f), new Vector3(0.05f, 0.18f, 0.04f), Col(150, 140, 100));
            LB(b, o, yaw, new Vector3(1.5f, 0.06f, 0.45f), new Vector3(1.5f, 0.12f, 0.6f), Dim(trim, 0.9f));
            if (kind == 10)
            {
                Color32[] outfits = { Col(150, 50, 60), Col(60, 70, 130), Col(190, 170, 80) };
                // Three mannequins at x −1.4, −0.4 and 0.6, 0.3 in front of the backing. The
                // middle one (i == 1) gets the non-dress body.
                for (int i = 0; i < 3; i++)
                    Mannequin(b, o + Models.RotY(new Vector3(-1.4f + i * 1f, 0.1f, 0.3f), yaw), yaw, outfits[i], i != 1, rng);
            }
            else if (kind == 15)
            {
                // two chairs, each facing a framed mirror
                for (int i = 0; i < 2; i++)
                {
                    // Two stations at x −1.3 and 0. Each has a light mirror 0.01 in front of a
                    // dark frame, with a red seat, post and back 0.4 out.
                    float x = -1.3f + i * 1.3f;
                    LB(b, o, yaw, new Vector3(x, 1.6f, 0.14f), new Vector3(0.7f, 0.9f, 0.03f), Col(196, 196, 190));
                    LB(b, o, yaw, new Vector3(x, 1.6f, 0.13f), new Vector3(0.8f, 1f, 0.02f), Col(40, 36, 34));
                    LB(b, o, yaw, new Vector3(x, 0.42f, 0.4f), new Vector3(0.5f, 0.1f, 0.5f), Col(150, 44, 40));
                    LB(b, o, yaw, new Vector3(x, 0.7f, 0.4f), new Vector3(0.1f, 0.5f, 0.1f), Col(60, 60, 64));
                    LB(b, o, yaw, new Vector3(x, 0.96f, 0.46f), new Vector3(0.5f, 0.45f, 0.06f), Col(150, 44, 40));
                }
            }
            else
            {
                // Shelf board heights. Items stand on their top face at shelf height + 0.02.
                float[] sh = { 0.62f, 1.18f, 1.74f };
                for (int i = 0; i < 3; i++)
                {
                    LB(b, o, yaw, new Vector3(-0.35f, sh[i], 0.34f), new Vector3(3.2f, 0.04f, 0.4f), wood);
                    // Cursor along the shelf. Each item is centred 0.1 past it, and the cursor
                    // advances by the returned width + 0.04.
                    float at = -1.9f;
                    int guard = 0;
                    // Items keep coming while the cursor is left of 1.0, so the last one can start
                    // just short of 1.0. For cans the step is 0.155, giving 19 per shelf. guard
                    // caps each shelf at 40 items.
                    while (at < 1f && guard++ < 40)
                    {
                        float wdt = ShelfItem(b, o, yaw, kind, new Vector3(at + 0.1f, sh[i] + 0.02f, 0.34f), rng);
                        at += wdt + 0.04f;
                    }
                }
            }
            // glazing bars
            for (int i = 0; i < 4; i++)
                LB(b, o, yaw, new Vector3(-1.9f + i * 1f, 1.3f, 0.52f), new Vector3(0.05f, 1.9f, 0.05f), Dim(trim, 0.7f));
            LB(b, o, yaw, new Vector3(-0.35f, 0.46f, 0.52f), new Vector3(3.2f, 0.05f, 0.05f), Dim(trim, 0.7f));
            LB(b, o, yaw, new Vector3(-0.35f, 2.24f, 0.52f), new Vector3(3.2f, 0.05f, 0.05f), Dim(trim, 0.7f));
        }

        // Shopfront awning: alternating stripes with a valance at the front edge.
        public static void StripedAwning(MeshBatch b, Vector3 o, float yaw, float width, Color32 col)
        {
            // Stripe count is the width over 0.7, rounded. A 3.0 awning gets 4 stripes, each 0.75
            // wide.
            int stripes = Mathf.RoundToInt(width / 0.7f);
            float w = width / stripes;
            for (int i = 0; i < stripes; i++)
            {
                // Even stripes use col and odd ones a darker shade, so the first stripe is always
                // the base colour.
                Color32 c = (i % 2 == 0) ? col : Dim(col, 0.62f);
                float x = -width * 0.5f + (i + 0.5f) * w;
                // The canopy is a flat slab at 2.68, projecting 1.24 from the wall.
                LB(b, o, yaw, new Vector3(x, 2.68f, 0.62f), new Vector3(w, 0.07f, 1.24f), c);
                // The valance hangs at the front edge, at z 1.22, from 2.39 to 2.65, just under
                // the canopy.
                LB(b, o, yaw, new Vector3(x, 2.52f, 1.22f), new Vector3(w, 0.26f, 0.04f), c);
            }
        }
    }
}
