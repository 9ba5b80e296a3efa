using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Procedurally built meshes for the bosses: lofted bodies with noise, spikes,
    /// cuffs and teeth. Each mesh is built once and cached under its key.
    /// </summary>
    public static class EnemyModels
    {
        // === Palette ===
        public static readonly Color32 CloakDark = new Color32(34, 30, 56, 255);
        public static readonly Color32 CloakLight = new Color32(52, 46, 84, 255);
        public static readonly Color32 CloakLining = new Color32(70, 60, 108, 255);
        public static readonly Color32 FleshDark = new Color32(30, 18, 46, 255);
        public static readonly Color32 FleshLight = new Color32(52, 30, 72, 255);

        static Color32 C(int r, int g, int b) => new Color32((byte)r, (byte)g, (byte)b, 255);
        static Color32 Mul(Color32 c, float k) => new Color32((byte)Mathf.Clamp(c.r * k, 0, 255), (byte)Mathf.Clamp(c.g * k, 0, 255), (byte)Mathf.Clamp(c.b * k, 0, 255), 255);
        static Color32 Mix(Color32 a, Color32 b, float k) => new Color32((byte)Mathf.Lerp(a.r, b.r, k), (byte)Mathf.Lerp(a.g, b.g, k), (byte)Mathf.Lerp(a.b, b.b, k), 255);

        static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        /// <summary>Hashed noise in [0,1] so every mesh is bumpy but deterministic.</summary>
        static float Rnd(int a, int b, int seed)
        {
            // Products wrap on overflow because C# arithmetic is unchecked by default, which is
            // what scrambles the bits; the same (a, b, seed) always gives the same value.
            int h = a * 73856093 ^ b * 19349663 ^ seed * 83492791;
            h = (h ^ (h >> 13)) * 1274126177;
            // Masking to 16 bits makes the result non-negative even when the shift carried a sign,
            // so dividing by 65535 gives exactly 0..1.
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }

        /// <summary>Build (or fetch cached) mesh under a key.</summary>
        static Mesh Get(string key, Action<MeshBatch> build)
        {
            // Unity's overloaded null check is also true for a destroyed Mesh, so a destroyed
            // entry is rebuilt rather than returned.
            if (cache.TryGetValue(key, out Mesh m) && m != null) return m;
            var b = new MeshBatch();
            build(b);
            // Keys must be unique per shape: variants such as side or link are appended to the
            // key, otherwise they would share one cached mesh.
            m = b.Build("PG_Enemy_" + key);
            cache[key] = m;
            return m;
        }

        // === Lofting ===================================================

        /// <summary>A closed loop of horizontal radii used as lofting cross-section.</summary>
        public struct Ring
        {
            /// <summary>
            /// Rx and Rz are radii along X and Z; Cx and Cz shift the ring's centre, so rings can
            /// lean forward as they rise.
            /// </summary>
            public float Y, Rx, Rz, Cx, Cz;
            public Ring(float y, float rx, float rz, float cx = 0f, float cz = 0f)
            {
                Y = y; Rx = rx; Rz = rz; Cx = cx; Cz = cz;
            }
        }

        /// <summary>
        /// Loft a mesh through <paramref name="rings"/> (bottom to top), each divided into
        /// <paramref name="sides"/> verts. <paramref name="noise"/> multiplies the radial
        /// distance per (ringIndex, side) for shells; <paramref name="drop"/> shifts verts
        /// along Y for folds. Winding comes from face order - callers keep it outward.
        /// </summary>
        public static void Loft(MeshBatch b, Ring[] rings, int sides, bool capBottom, bool capTop,
            Func<int, int, float> noise, Func<int, int, float> drop, Func<int, int, Color32> color)
        {
            int n = rings.Length;
            var v = new Vector3[n, sides];
            for (int i = 0; i < n; i++)
            {
                for (int s = 0; s < sides; s++)
                {
                    // Sides are spaced evenly; s = 0 points along +X and angles grow toward +Z.
                    float a = s * Mathf.PI * 2f / sides;
                    // Noise scales the radius about the ring's own centre (Cx, Cz), not about the
                    // origin.
                    float k = noise != null ? noise(i, s) : 1f;
                    float dy = drop != null ? drop(i, s) : 0f;
                    v[i, s] = new Vector3(
                        rings[i].Cx + Mathf.Cos(a) * rings[i].Rx * k,
                        rings[i].Y + dy,
                        rings[i].Cz + Mathf.Sin(a) * rings[i].Rz * k);
                }
            }
            for (int i = 0; i < n - 1; i++)
                for (int s = 0; s < sides; s++)
                {
                    // Wrapping the last side back to 0 closes the loop without a seam.
                    int s1 = (s + 1) % sides;
                    b.Quad(v[i, s], v[i + 1, s], v[i + 1, s1], v[i, s1], color(i, s));
                }
            if (capBottom || capTop)
            {
                // Cap centres are the average of the final ring verts, so they follow noise and
                // drop rather than the Ring centre.
                Vector3 c0 = Vector3.zero, c1 = Vector3.zero;
                for (int s = 0; s < sides; s++) { c0 += v[0, s]; c1 += v[n - 1, s]; }
                c0 /= sides; c1 /= sides;
                for (int s = 0; s < sides; s++)
                {
                    int s1 = (s + 1) % sides;
                    if (capBottom) b.Tri(c0, v[0, s], v[0, s1], color(0, s));
                    // Top cap uses the reverse vertex order of the bottom cap so the two face
                    // opposite ways. Its colour comes from ring n-2, the last quad band, so it
                    // matches the band below; this needs at least two rings.
                    if (capTop) b.Tri(c1, v[n - 1, s1], v[n - 1, s], color(n - 2, s));
                }
            }
        }

        // === Shade (slender) ===========================================

        /// <summary>Shortcut: a cone spike starting at a point and pointing along a direction.</summary>
        static void Spike(MeshBatch b, Vector3 from, Vector3 dir, float r0, float len, int sides, Color32 col)
        {
            // Callers pass unnormalized directions; the length is applied below, so it must be
            // unit here.
            dir.Normalize();
            // The frustum is centred half a length along dir, so its base sits at from. The tip
            // radius is 0.002 rather than zero.
            b.Frustum(from + dir * (len * 0.5f), dir, r0, 0.002f, len, sides, col, true, false);
        }

        /// <summary>Single-colored ellipsoid lofted from the bottom pole to the top pole.</summary>
        static void Ball(MeshBatch b, Vector3 c, Vector3 radii, int sides, int rings, Color32 col, Func<int, int, float> noise)
        {
            var r = new Ring[rings + 1];
            for (int i = 0; i <= rings; i++)
            {
                // rings + 1 latitudes run from the bottom pole (-90°) to the top pole; with rings
                // = 5 each step is 36°.
                float lat = -Mathf.PI * 0.5f + Mathf.PI * i / rings;
                float k = Mathf.Cos(lat);
                r[i] = new Ring(c.y + Mathf.Sin(lat) * radii.y,
                    Mathf.Max(0.001f, radii.x * k), Mathf.Max(0.001f, radii.z * k), c.x, c.z);
            }
            Loft(b, r, sides, false, false, noise, null, (i, s) => col);
        }

        public static Mesh ShadeCloak() => Get("ShadeCloak", b =>
        {
            // Tall mantle: wide hem, narrowing waist, broader shoulders, then closing
            // in at the collar.
            var rings = new Ring[]
            {
                new Ring(0.30f, 0.74f, 0.62f, 0f, -0.02f),
                new Ring(0.62f, 0.62f, 0.52f, 0f, 0f),
                new Ring(1.05f, 0.50f, 0.42f, 0f, 0.03f),
                new Ring(1.45f, 0.46f, 0.36f, 0f, 0.08f),
                new Ring(1.80f, 0.54f, 0.34f, 0f, 0.14f),
                new Ring(2.03f, 0.42f, 0.29f, 0f, 0.22f),
                new Ring(2.15f, 0.20f, 0.19f, 0f, 0.30f)
            };
            const int S = 14;
            // Noisy shell; the hem ring drops unevenly to suggest folds.
            Loft(b, rings, S, false, true,
                (i, s) => 0.93f + 0.14f * Rnd(i, s, 11) + (i == 0 ? 0.08f * Rnd(s, 3, 5) : 0f),
                (i, s) => i == 0 ? (s % 2 == 0 ? -0.26f * Rnd(s, 7, 21) : 0.10f * Rnd(s, 9, 22)) : 0f,
                (i, s) =>
                {
                    float vShade = 0.78f + 0.44f * Rnd(s, 1, 31);
                    // Quads use i = 0..5 and the cap reuses 5, so the blend tops out at 5/6 and
                    // never reaches pure CloakLight.
                    return Mul(Mix(CloakDark, CloakLight, i / 6f), vShade);
                });
            // Collar spikes around the neck and shoulder spikes pointing out and down.
            const int collarN = 11;
            for (int s = 0; s < collarN; s++)
            {
                float a = s * Mathf.PI * 2f / collarN;
                // Collar spikes ring the top of the cloak, centred at z = 0.30 like the top ring,
                // and splay up and outward.
                var p = new Vector3(Mathf.Cos(a) * 0.23f, 2.08f, 0.30f + Mathf.Sin(a) * 0.21f);
                var d = new Vector3(Mathf.Cos(a) * 0.55f, 1f, Mathf.Sin(a) * 0.55f);
                Spike(b, p, d, 0.04f, 0.16f + 0.14f * Rnd(s, 6, 43), 4, Mul(CloakLining, 0.85f));
            }
            for (int side = -1; side <= 1; side += 2)
                for (int k = 0; k < 3; k++)
                {
                    var p = new Vector3(side * (0.34f + 0.10f * k), 1.99f - 0.03f * k, 0.12f + 0.03f * k);
                    Spike(b, p, new Vector3(side * 1.0f, -0.9f, 0.10f), 0.05f,
                        0.30f + 0.12f * Rnd(k, side + 2, 44), 4, Mul(CloakDark, 1.2f));
                }
            // Ragged hem: double-sided triangle flaps hanging below the hem.
            for (int s = 0; s < S; s++)
            {
                // The half-step offset puts each flap between hem verts rather than on one.
                float a = (s + 0.5f) * Mathf.PI * 2f / S;
                float len = 0.35f + 0.55f * Rnd(s, 5, 41);
                var p = new Vector3(Mathf.Cos(a) * 0.7f, 0.34f, -0.02f + Mathf.Sin(a) * 0.58f);
                // dir is the tangent to the hem, so each flap is 0.26 wide along the hem.
                var dir = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.13f;
                var tip = p + new Vector3(Mathf.Cos(a) * 0.08f, -len, Mathf.Sin(a) * 0.06f);
                b.Tri(p - dir, tip, p + dir, Mul(CloakLining, 0.8f));
                // Same triangle with reversed winding, so the flap shows from both sides with a
                // different colour per face.
                b.Tri(p + dir, tip, p - dir, Mul(CloakDark, 0.9f));
            }
        });

        public static Mesh ShadeHood() => Get("ShadeHood", b =>
        {
            // Hood: wide at the collar, tapering to a point at the top.
            var rings = new Ring[]
            {
                new Ring(2.02f, 0.31f, 0.29f, 0f, 0.26f),
                new Ring(2.26f, 0.31f, 0.31f, 0f, 0.35f),
                new Ring(2.50f, 0.26f, 0.29f, 0f, 0.38f),
                new Ring(2.70f, 0.16f, 0.21f, 0f, 0.30f),
                new Ring(2.84f, 0.05f, 0.08f, 0f, 0.17f),
                new Ring(2.90f, 0.012f, 0.02f, 0f, 0.05f)
            };
            // Face centres sit at (s + 0.5) * 30°; with N = 12, faces s = 1..4 (45°-135°) pass the
            // sin > 0.55 test and form the dark front opening. i < 4 leaves only the top band
            // unshaded.
            const int N = 12;
            Loft(b, rings, N, false, false,
                (i, s) => 0.96f + 0.08f * Rnd(i, s, 51),
                null,
                (i, s) =>
                {
                    // Near-black opening on the front faces of the lower rings.
                    if (Mathf.Sin((s + 0.5f) * Mathf.PI * 2f / N) > 0.55f && i < 4)
                        return C(2, 2, 7);
                    return Mul(Mix(CloakDark, CloakLight, 0.55f), 0.8f + 0.4f * Rnd(s, i, 52));
                });
            // Vertical strips across the front of the hood.
            for (int i = -3; i <= 3; i++)
            {
                // Strips are centred on +Z, the front, and spread ±0.57 rad around it.
                float a = Mathf.PI * 0.5f + i * 0.19f;
                var p = new Vector3(Mathf.Cos(a) * 0.30f, 2.36f, 0.35f + Mathf.Sin(a) * 0.30f);
                b.Box(p, new Vector3(0.05f, 0.34f, 0.04f), Mul(CloakDark, 0.7f));
            }
        });

        /// <summary>White eye slits, drawn double-sided.</summary>
        public static Mesh ShadeEyes() => Get("ShadeEyes", b =>
        {
            var white = C(255, 255, 255);
            for (int side = -1; side <= 1; side += 2)
            {
                // z = 0.685 is just past the hood's front surface (about 0.67 at most), so the
                // slits are not hidden inside it.
                float cx = side * 0.105f, cy = 2.40f, z = 0.685f;
                // Pinched slit quad, front face and back face.
                var outer = new Vector3(cx + side * 0.075f, cy + 0.034f, z);
                var inner = new Vector3(cx - side * 0.06f, cy - 0.03f, z);
                var top = new Vector3(cx + side * 0.005f, cy + 0.04f, z);
                var low = new Vector3(cx + side * 0.012f, cy - 0.026f, z);
                // Mirroring x by side flips the winding between the two eyes, so both faces are
                // drawn for each slit.
                b.Quad(inner, top, outer, low, white);
                b.Quad(low, outer, top, inner, white);
            }
        });

        /// <summary>
        /// Upper arm: a sleeve cone hanging from the shoulder, a shoulder block and a
        /// cuff at the elbow. side: -1 left, +1 right.
        /// </summary>
        public static Mesh ShadeUpperArm(int side) => Get("ShadeUpper" + side, b =>
        {
            var light = Mul(CloakLight, 0.95f);
            // Origin is the shoulder joint; the sleeve spans y 0 to -0.68 and the cuff (-0.59 to
            // -0.69) overlaps its end.
            b.Frustum(new Vector3(0f, -0.34f, 0f), Vector3.down, 0.085f, 0.062f, 0.68f,
                7, light, bottomCap: false, topCap: true);
            b.Box(Vector3.zero, new Vector3(0.20f, 0.17f, 0.20f), Mul(CloakDark, 1.1f));
            b.Frustum(new Vector3(0f, -0.64f, 0f), Vector3.down, 0.070f, 0.075f, 0.10f,
                7, Mul(CloakLining, 0.8f), bottomCap: false, topCap: false);
        });

        /// <summary>
        /// Forearm + hand: a tapering cone, a flared wrist, a narrow fist, a row of
        /// needle knuckles and a thumb hook.
        /// </summary>
        public static Mesh ShadeForeArm(int side) => Get("ShadeFore" + side, b =>
        {
            var light = Mul(CloakLight, 0.90f);
            var metal = C(58, 54, 78);
            var silver = C(150, 150, 178);
            b.Frustum(new Vector3(0f, -0.36f, 0f), Vector3.down, 0.068f, 0.040f, 0.72f,
                7, light, bottomCap: false, topCap: false);
            // Flare starts at radius 0.040, matching the forearm's end, and widens to 0.095 over y
            // -0.59 to -0.73.
            b.Frustum(new Vector3(0f, -0.66f, 0f), Vector3.down, 0.040f, 0.095f, 0.14f,
                7, Mul(CloakDark, 1.2f), bottomCap: false, topCap: true);
            // Fist block.
            b.Box(new Vector3(0f, -0.80f, 0.01f), new Vector3(0.12f, 0.10f, 0.05f), metal);
            // Four thin needle knuckles: two bent rod links + sharp spike.
            for (int i = 0; i < 4; i++)
            {
                // x runs -0.0675, -0.0225, 0.0225, 0.0675; adding x * 0.9 to mid makes the outer
                // knuckles splay further.
                float x = (i - 1.5f) * 0.045f;
                // side + 2 maps -1/+1 to 1/3, so the two hands get different knuckle lengths.
                float len = 0.17f + 0.04f * Rnd(i, side + 2, 61);
                var root = new Vector3(x, -0.84f, 0.01f);
                var mid = root + new Vector3(x * 0.9f, -len, 0.035f);
                var tip = mid + new Vector3(x * 0.5f, -0.15f, 0.07f);
                b.Rod(root, mid, 0.011f, 5, metal);
                b.Rod(mid, tip, 0.008f, 5, metal);
                Spike(b, tip, tip - mid + new Vector3(0f, -0.04f, 0.10f), 0.008f, 0.12f, 5, silver);
            }
            // Vertical thumb hook, angled back + down.
            var hk = new Vector3(-side * 0.06f, -0.80f, 0.02f);
            var htip = hk + new Vector3(-side * 0.08f, -0.10f, 0.05f);
            b.Rod(hk, htip, 0.012f, 5, metal);
            Spike(b, htip, new Vector3(-side * 0.5f, -1.0f, 0.8f), 0.009f, 0.11f, 5, silver);
        });

        /// <summary>Tail: a tapered double-sided ribbon hanging down from its root.</summary>
        public static Mesh ShadeTail(int variant) => Get("ShadeTail" + variant, b =>
        {
            // Variant changes both the length (1.15 + 0.2 per step) and the noise seeds.
            float length = 1.15f + 0.2f * variant;
            const int segs = 4;
            var l = new Vector3[segs + 1];
            var r = new Vector3[segs + 1];
            for (int i = 0; i <= segs; i++)
            {
                float t = (float)i / segs;
                // Width tapers from root to tip, with some noise past the root.
                float halfW = Mathf.Lerp(0.20f, 0.035f, t) * (i == 0 ? 1f : 0.8f + 0.4f * Rnd(i, variant, 71));
                // Droop grows toward the tip, with a slight wave.
                float drop = -0.30f * t * t + 0.05f * Mathf.Sin(t * 5f + variant);
                l[i] = new Vector3(-halfW, -length * t, drop);
                r[i] = new Vector3(halfW, -length * t, drop);
            }
            for (int i = 0; i < segs; i++)
            {
                var c = Mul(CloakDark, 0.9f + 0.2f * Rnd(i, variant, 72));
                b.Quad(l[i], l[i + 1], r[i + 1], r[i], c);
                // Lining side of the ribbon.
                b.Quad(r[i], r[i + 1], l[i + 1], l[i], Mul(CloakLining, 0.7f));
            }
        });

        // === Snuffer effects ===========================================

        /// <summary>34 spikes spread evenly over a sphere, all in one mesh.</summary>
        public static Mesh SnufferSpikes() => Get("SnufferSpikes", b =>
        {
            const int n = 34;
            // Golden angle, about 2.39996 rad, so successive directions never line up in columns.
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < n; i++)
            {
                // Fibonacci sphere directions.
                float y = 1f - (i + 0.5f) * 2f / n;
                float rad = Mathf.Sqrt(1f - y * y);
                float th = i * golden;
                var d = new Vector3(Mathf.Cos(th) * rad, y, Mathf.Sin(th) * rad);
                // Every fifth spike (i = 0, 5, … 30) is 0.10 longer.
                float len = 0.20f + 0.18f * Rnd(i, 3, 81) + (i % 5 == 0 ? 0.10f : 0f);
                var c = Mix(C(20, 14, 26), C(52, 18, 20), Rnd(i, 4, 82));
                // Bases start at radius 0.14, inside the core's bumpy 0.141-0.159 surface, so no
                // base shows.
                Spike(b, d * 0.14f, d, 0.032f + 0.012f * Rnd(i, 5, 83), len, 5, c);
            }
        });

        /// <summary>Bumpy white core ball.</summary>
        public static Mesh SnufferCore() => Get("SnufferCore", b =>
        {
            Ball(b, Vector3.zero, new Vector3(0.15f, 0.15f, 0.15f), 8, 5, C(255, 255, 255),
                (i, s) => 0.94f + 0.12f * Rnd(i, s, 91));
        });

        /// <summary>Small white spark ball.</summary>
        public static Mesh Spark() => Get("Spark", b =>
        {
            Ball(b, Vector3.zero, new Vector3(0.025f, 0.035f, 0.025f), 4, 2, C(255, 255, 255), null);
        });

        // === The Eater (organic) =======================================

        public static Mesh EaterBody() => Get("EaterBody", b =>
        {
            // Fleshy body lofted up along Y: wide base, swollen middle, closing at the top.
            var rings = new Ring[]
            {
                new Ring(0.55f, 1.50f, 1.30f),
                new Ring(1.10f, 2.00f, 1.75f, 0f, 0.02f),
                new Ring(1.85f, 2.35f, 2.00f, 0f, 0.05f),
                new Ring(2.70f, 2.20f, 1.90f, 0f, 0.10f),
                new Ring(3.50f, 1.70f, 1.50f, 0f, 0.12f),
                new Ring(4.20f, 1.00f, 0.95f, 0f, 0.10f),
                new Ring(4.55f, 0.30f, 0.30f, 0f, 0.08f)
            };
            const int S = 18;
            // Uneven, lumpy hide with alternating darker bands.
            Loft(b, rings, S, true, true,
                (i, s) => 0.88f + 0.22f * Rnd(i, s, 101) + 0.06f * Mathf.Sin(s * 1.7f + i),
                null,
                (i, s) =>
                {
                    float band = (i % 2 == 0 ? 0.85f : 1.10f);
                    return Mul(Mix(FleshDark, FleshLight, i / 6f), band * (0.8f + 0.4f * Rnd(s, i, 102)));
                });
            // Back crown horns sweeping back from the spine.
            for (int i = 0; i < 9; i++)
            {
                float t = i / 8f;
                var p = new Vector3(0f, Mathf.Lerp(3.9f, 1.6f, t), Mathf.Lerp(-0.2f, -1.9f, t));
                var d = new Vector3(0f, 1.0f - t * 0.4f, -0.5f - t);
                Spike(b, p, d, 0.14f - 0.05f * t, 0.55f - 0.15f * t, 6, Mul(FleshLight, 0.8f));
            }
            // Twin horns up top, each with a second spike on its tip.
            var bone = C(78, 62, 78);
            var tusk = C(226, 220, 198);
            for (int side = -1; side <= 1; side += 2)
            {
                var p = new Vector3(side * 1.05f, 3.85f, 0.65f);
                var d = new Vector3(side * 0.45f, 1.0f, 0.10f);
                Spike(b, p, d, 0.19f, 0.75f, 6, bone);
                var p2 = p + d.normalized * 0.7f;
                Spike(b, p2, new Vector3(side * 0.10f, 1.0f, 0.35f), 0.11f, 0.55f, 6, bone);
                // Ivory tusks flanking the mouth.
                Spike(b, new Vector3(side * 1.30f, 1.4f, 1.98f), new Vector3(side * 0.45f, 1.0f, 0.3f),
                    0.12f, 0.7f, 6, tusk);
            }
            // Small knobs along the flank.
            for (int i = 0; i < 14; i++)
            {
                float a = i * 2.3999f;
                float y = 0.9f + 3.0f * Rnd(i, 1, 111);
                // Mathf.Lerp clamps t; with y in 0.9..3.9 the radius peaks at 2.2 * 0.93 = 2.046
                // at y = 2.2.
                float radius = Mathf.Lerp(1.8f, 2.2f, 1f - Mathf.Abs(y - 2.2f) / 2f) * 0.93f;
                var p = new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius * 0.88f);
                // The mouth spans roughly y 0.90-2.34 on the front, so knobs there are skipped.
                if (p.z > 0.9f && y > 0.9f && y < 2.9f) continue; // keep the mouth area clear
                Ball(b, p, new Vector3(0.22f, 0.20f, 0.22f), 6, 3,
                    Mul(FleshLight, 1.1f), null);
            }
            // The mouth is part of this mesh.
            BuildMouth(b);
        });

        /// <summary>
        /// Mouth on the front of the body: a ring of lip lumps, fangs hanging from the
        /// upper arc and a lower ring of teeth pointing into the opening.
        /// </summary>
        static void BuildMouth(MeshBatch b)
        {
            var lip = C(64, 26, 62);
            var toothCol = C(230, 224, 202);
            // EaterThroat repeats these values; both must change together or the throat leaves the
            // mouth.
            const float mouthY = 1.62f, mouthZ = 1.98f;

            // Lip lumps all around the opening.
            const int lipN = 16;
            for (int i = 0; i < lipN; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / lipN;
                var p = new Vector3(Mathf.Cos(a) * 1.3f, mouthY + Mathf.Sin(a) * 0.72f, mouthZ + 0.02f);
                b.Box(p, new Vector3(0.34f, 0.22f, 0.2f), Mul(lip, 0.9f + 0.2f * Rnd(i, 2, 121)));
            }
            // Fangs hanging down from the upper arc.
            for (int i = 0; i < 13; i++)
            {
                float t = (i + 0.5f) / 13f;
                // Angles 0.18..π-0.18 give positive sin, so fangs sit only on the upper arc.
                float a = Mathf.Lerp(0.18f, Mathf.PI - 0.18f, t);
                var c = new Vector3(Mathf.Cos(a) * 1.22f, mouthY + Mathf.Sin(a) * 0.66f, mouthZ + 0.06f);
                float h = 0.3f + 0.28f * Mathf.Abs(Mathf.Sin(t * 9f + 1f)) + (i % 4 == 0 ? 0.15f : 0f);
                Spike(b, c, new Vector3(0f, -1f, 0.15f), 0.075f, h, 5, toothCol);
            }
            // Inner ring of teeth pointing into the opening, the top left clear.
            const int innerN = 18;
            for (int i = 0; i < innerN; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / innerN;
                float ca = Mathf.Cos(a);
                float sa = Mathf.Sin(a);
                // With 18 teeth at 10°, 30°, … only a = 30°-150° (i = 1..7) pass sin > 0.4,
                // leaving 11 lower teeth clear of the fangs.
                if (sa > 0.4f) continue;
                var p = new Vector3(ca * 0.98f, mouthY + sa * 0.5f, mouthZ + 0.05f);
                // Points toward the mouth centre and slightly out of it.
                var d = new Vector3(-ca * 0.85f, -sa * 0.85f, 0.38f);
                Spike(b, p, d, 0.055f, 0.2f + 0.09f * Rnd(i, 4, 141), 5, Mul(toothCol, 0.86f));
            }
        }

        /// <summary>Throat: a white disc with a darker inner disc, set in the mouth.</summary>
        public static Mesh EaterThroat() => Get("EaterThroat", b =>
        {
            const float mouthY = 1.62f, mouthZ = 1.98f;
            // 1.20 x 0.68 sits just inside the lip ring's 1.3 x 0.72.
            Ball(b, new Vector3(0f, mouthY, mouthZ - 0.04f), new Vector3(1.20f, 0.68f, 0.16f), 16, 4,
                 C(255, 255, 255), null);
            // Front surface at z 2.15 versus the white disc's 2.10, so the dark disc shows in
            // front.
            Ball(b, new Vector3(0f, mouthY - 0.02f, mouthZ + 0.05f), new Vector3(0.92f, 0.46f, 0.12f),
                 14, 4, C(150, 120, 120), null);
        });

        /// <summary>
        /// Jaw: a lip band along the lower arc with lumps on its edge, and a row of
        /// teeth pointing up.
        /// </summary>
        public static Mesh EaterJaw() => Get("EaterJaw", b =>
        {
            var lip = C(64, 26, 62);
            var toothCol = C(222, 216, 194);
            var gum = C(94, 18, 32);

            const int segs = 11;
            for (int i = 0; i < segs; i++)
            {
                // Runs π to 0 with negated sin, so the band follows the lower arc from left to
                // right.
                float a0 = Mathf.Lerp(Mathf.PI, 0f, (float)i / segs);
                float a1 = Mathf.Lerp(Mathf.PI, 0f, (float)(i + 1) / segs);
                var e0 = new Vector3(Mathf.Cos(a0) * 1.22f, -Mathf.Sin(a0) * 0.62f - 0.02f, 0.92f);
                var e1 = new Vector3(Mathf.Cos(a1) * 1.22f, -Mathf.Sin(a1) * 0.62f - 0.02f, 0.92f);
                // Inner edge is pulled in 20%, down 0.3 and back to z 0.3, giving the band depth.
                var inner0 = new Vector3(e0.x * 0.8f, e0.y - 0.3f, 0.3f);
                var inner1 = new Vector3(e1.x * 0.8f, e1.y - 0.3f, 0.3f);
                b.Quad(e0, inner0, inner1, e1, Mix(gum, lip, 0.3f));
                // Back face of the band, in plain lip colour.
                b.Quad(e1, inner1, inner0, e0, lip);
                b.Box((e0 + e1) * 0.5f + new Vector3(0f, -0.06f, 0.04f), new Vector3(0.34f, 0.18f, 0.2f),
                    Mul(lip, 0.9f + 0.2f * Rnd(i, 3, 131)));
            }
            // Teeth standing up along the jaw.
            const int TN = 11;
            for (int i = 0; i < TN; i++)
            {
                float t = (i + 0.5f) / TN;
                float a = Mathf.Lerp(Mathf.PI - 0.22f, 0.22f, t);
                var c = new Vector3(Mathf.Cos(a) * 1.14f, -Mathf.Sin(a) * 0.58f, 0.93f);
                float len = 0.24f + 0.24f * Mathf.Abs(Mathf.Sin(t * 7f + 2f)) + (i % 3 == 0 ? 0.12f : 0f);
                Spike(b, c, new Vector3(0f, 1f, -0.05f), 0.07f, len, 5, toothCol);
            }
        });

        /// <summary>
        /// Fleshy strand for a tentacle link, tapering along +Z. The last link (3) is
        /// closed at its tip.
        /// </summary>
        public static Mesh EaterTentacle(int link) => Get("EaterTentacle" + link, b =>
        {
            // link indexes these arrays, so only 0..3 are valid; each r1 equals the next link's
            // r0, so links join without a step.
            float[] r0 = { 0.42f, 0.32f, 0.24f, 0.16f };
            float[] r1 = { 0.32f, 0.24f, 0.16f, 0.06f };
            float[] length = { 0.95f, 0.85f, 0.75f, 0.65f };
            var c = Mix(FleshDark, FleshLight, 0.35f + 0.1f * link);
            // Centred at half the length, so the strand spans z 0 to length from its joint.
            b.Frustum(new Vector3(0f, 0f, length[link] * 0.5f), Vector3.forward,
                r0[link], r1[link], length[link], 8, c, false, link == 3);
            // Knobs along the underside.
            for (int i = 0; i < 3; i++)
            {
                // t = 0.206, 0.5, 0.794, keeping knobs off both ends.
                float t = (i + 0.7f) / 3.4f;
                float rr = Mathf.Lerp(r0[link], r1[link], t);
                var knob = new Vector3(0f, -rr * 0.95f, length[link] * t);
                b.Box(knob, new Vector3(rr * 0.9f, rr * 0.34f, 0.16f), C(120, 74, 112));
            }
        });

        /// <summary>Eye: a white sclera ball, or (pupil) a narrow vertical slit in front of it.</summary>
        public static Mesh EaterEye(bool pupil) => Get(pupil ? "EaterPupil" : "EaterEye", b =>
        {
            if (!pupil)
            {
                Ball(b, Vector3.zero, new Vector3(0.27f, 0.30f, 0.20f), 10, 6,
                     C(255, 255, 255), null);
            }
            else
            {
                // Narrow vertical cat-slit, flush with the sclera.
                var o = new Vector3(0f, 0f, 0.205f);
                b.Quad(o + new Vector3(-0.028f, -0.16f, 0), o + new Vector3(0.028f, -0.16f, 0),
                       o + new Vector3(0.028f, 0.16f, 0), o + new Vector3(-0.028f, 0.16f, 0),
                       C(18, 8, 4));
                // Back-facing twin so it reads from either side.
                b.Quad(o + new Vector3(-0.028f, 0.16f, 0), o + new Vector3(0.028f, 0.16f, 0),
                       o + new Vector3(0.028f, -0.16f, 0), o + new Vector3(-0.028f, -0.16f, 0),
                       C(18, 8, 4));
            }
        });
    }
}
