/*
 * Paints surface textures on the CPU and stores them in Gfx: four facade variants at 512×512, plus
 * tiling asphalt, pavement and grass at 256×256. Each builder creates a few Noise fields from a
 * fixed seed. It then computes every pixel by layering a base colour with masks thresholded from
 * those fields and from per-pixel or per-cell hashes, and uploads the array through Make. Colour
 * math stays in 0..255 floats and is clamped only once, in C.
 */
using UnityEngine;

namespace SelvoVio
{
    public static class TexGen
    {
        const int FS = 512;
        /// <summary>
        /// Per-cell window size used only in comments; cell arithmetic below uses shifts by 6 and
        /// masks with 63 directly.
        /// </summary>
        const int CS = 64;

        public static void BuildAll()
        {
            for (int i = 0; i < 4; i++) Gfx.TexFacade[i] = Facade(i);
            Gfx.TexAsphalt = Asphalt();
            Gfx.TexPavement = Pavement();
            Gfx.TexGrass = Grass();
        }

        static Color32 C(float r, float g, float b, float a)
        {
            // Each channel is clamped before the byte cast, so 300 becomes 255 and -5 becomes 0
            // instead of wrapping around.
            return new Color32((byte)Mathf.Clamp(r, 0f, 255f), (byte)Mathf.Clamp(g, 0f, 255f), (byte)Mathf.Clamp(b, 0f, 255f), (byte)Mathf.Clamp(a, 0f, 255f));
        }

        static float Smooth(float e0, float e1, float x)
        {
            // Smoothstep: 0 at or below e0 and 1 at or above e1, with an S-curve between; the
            // midpoint of the range gives 0.5.
            float c = Mathf.Clamp01((x - e0) / (e1 - e0));
            return c * c * (3f - 2f * c);
        }

        static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float l2 = dx * dx + dy * dy;
            float t = 0f;
            // Projects the point onto the segment and clamps the projection to the ends. A segment
            // shorter than about 0.01 is treated as the single point a.
            if (l2 > 0.0001f) t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / l2);
            float ex = px - (ax + dx * t);
            float ey = py - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        static Texture2D Make(int w, int h, Color32[] px, bool mips, TextureWrapMode wrap, int aniso, bool noLongerReadable)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, mips);
            t.SetPixels32(px);
            t.wrapMode = wrap;
            t.filterMode = FilterMode.Bilinear;
            t.anisoLevel = aniso;
            // Uploads the pixels and builds mipmaps. With noLongerReadable true, the CPU-side copy
            // is released, so pixels cannot be read back afterwards.
            t.Apply(mips, noLongerReadable);
            return t;
        }

        static Texture2D Facade(int variant)
        {
            // Each variant gets its own seed (100, 137, 174, 211), which changes all four of its
            // noise fields and hashes.
            int seed = 100 + variant * 37;
            float[] tone = Noise.Field(128, 4, 3, seed);
            float[] stain = Noise.FieldStretched(128, 40, 3, seed + 1);
            float[] grime = Noise.Field(128, 8, 4, seed + 2);
            float[] crack = Noise.Field(128, 24, 2, seed + 3);
            Color32[] px = new Color32[FS * FS];
            for (int py = 0; py < FS; py++)
                for (int x = 0; x < FS; x++)
                    px[py * FS + x] = FacadePixel(variant, x, py, seed, tone, stain, grime, crack);
            // 512 px holds an 8×8 grid of 64-px cells, each cell one window bay.
            return Make(FS, FS, px, true, TextureWrapMode.Repeat, 4, true);
        }

        static void FrameColor(int variant, out float r, out float g, out float b)
        {
            switch (variant)
            {
                case 0: r = 92f; g = 84f; b = 72f; break;
                case 1: r = 88f; g = 94f; b = 88f; break;
                case 2: r = 104f; g = 108f; b = 116f; break;
                default: r = 66f; g = 63f; b = 60f; break;
            }
        }

        static Color32 FacadePixel(int variant, int x, int y, int seed, float[] tone, float[] stain, float[] grime, float[] crack)
        {
            float u = (x + 0.5f) / FS;
            float v = (y + 0.5f) / FS;
            // tx/ty select the cell, which picks the window type; lx/ly are the position inside
            // that cell.
            int tx = x >> 6, ty = y >> 6; // 64 px per cell
            int lx = x & 63, ly = y & 63;

            bool isWindow = lx >= 13 && lx < 51 && ly >= 17 && ly < 53;
            // The frame is the 2-px ring around the window, with the window itself excluded. The
            // sill, cornice and base bands lie outside it vertically, so they never overlap the
            // frame.
            bool isFrame = !isWindow && lx >= 11 && lx < 53 && ly >= 15 && ly < 55;
            bool isSill = lx >= 9 && lx < 55 && ly >= 12 && ly < 15;
            bool isCornice = lx >= 9 && lx < 55 && ly >= 8 && ly < 12;
            bool isBase = lx >= 9 && lx < 55 && ly >= 55 && ly < 58;
            float r, g, b;

            // Window pixels return early, so they skip the tone, streak and crack pass below. Like
            // every facade pixel, they are written with alpha 0.
            if (isWindow) { WindowPixel(variant, tx, ty, lx, ly, seed, out r, out g, out b); return C(r, g, b, 0f); }

            switch (variant)
            {
                case 0: // brick
                {
                    int courseY = y >> 3; // 8 px per brick course
                    // Alternate 8-px courses shift by half of a 16-px brick, giving a staggered
                    // bond; brickHash is constant across one brick.
                    int offset = ((courseY & 1) == 0) ? 0 : 8;
                    int bx = ((x + offset) & 15);
                    int by = (y & 7);
                    float brickHash = Noise.Hash((x + offset) >> 4, courseY, seed);
                    // The first row and column of each brick are mortar. The next ones are
                    // lightened and the last ones darkened, giving each brick a bevel.
                    if (bx == 0 || by == 0)
                    {
                        float f = 0.9f + 0.2f * Noise.Hash(x, y, seed + 4);
                        r = 80f * f; g = 76f * f; b = 70f * f;
                    }
                    else
                    {
                        float shaded = 0.78f + 0.44f * brickHash;
                        if (brickHash > 0.93f) shaded *= 0.55f;
                        if (bx == 1 || by == 1) shaded *= 1.08f;
                        if (bx == 15 || by == 7) shaded *= 0.88f;
                        r = 108f * shaded; g = 62f * shaded; b = 48f * shaded;
                    }
                    break;
                }
                case 1:
                {
                    float sg = Noise.Sample(grime, 128, u, v);
                    float tex = 0.92f + 0.16f * Noise.Hash(x, y, seed + 4);
                    // Grime above 0.6 exposes a red patch under the green-grey base. The band from
                    // 0.6 to 0.625 is drawn at half brightness as a dark rim.
                    if (sg > 0.6f)
                    {
                        float patchShade = 0.8f + 0.4f * Noise.Hash(x >> 2, y >> 2, seed + 6);
                        r = 96f * patchShade; g = 58f * patchShade; b = 48f * patchShade;
                        if (sg < 0.625f) { r *= 0.5f; g *= 0.5f; b *= 0.5f; }
                    }
                    else { r = 60f * tex; g = 78f * tex; b = 74f * tex; }
                    break;
                }
                case 2:
                {
                    float tex = 0.95f + 0.1f * ((x & 31) / 32f);
                    r = 88f * tex; g = 94f * tex; b = 106f * tex;
                    // Panel seams run at the cell's top and left edges and at its vertical
                    // midline. Bright dots at four columns on two rows follow below.
                    if (lx == 0 || ly == 0 || lx == 32) { r = 56f; g = 60f; b = 70f; }
                    if (ly >= 58) { r *= 0.88f; g *= 0.88f; b *= 0.88f; }
                    if ((lx == 3 || lx == 29 || lx == 35 || lx == 60) && (ly == 3 || ly == 60))
                    {
                        r = 128f; g = 134f; b = 146f;
                    }
                    float speckle = 0.94f + 0.12f * Noise.Hash(x, y, seed + 4);
                    r *= speckle; g *= speckle; b *= speckle;
                    break;
                }
                default:
                {
                    // Alternating 2-px light and dark vertical stripes, with a darkened seam at
                    // each cell's left edge.
                    float band = ((x & 3) < 2) ? 1.1f : 0.88f;
                    r = 84f * band; g = 78f * band; b = 72f * band;
                    float sg = Noise.Sample(stain, 128, u, v);
                    if (sg > 0.58f)
                    {
                        // The stain blend grows 3.2 times as fast as the excess over 0.58 and is
                        // capped at 0.7, reached at stain ≈ 0.80.
                        float mix = Mathf.Min(0.7f, (sg - 0.58f) * 3.2f);
                        r = Mathf.Lerp(r, 118f, mix); g = Mathf.Lerp(g, 64f, mix); b = Mathf.Lerp(b, 36f, mix);
                    }
                    if (lx == 0) { r *= 0.5f; g *= 0.5f; b *= 0.5f; }
                    break;
                }
            }

            // This shared pass applies to all four variants. The tone field varies brightness, and
            // high stain values darken by up to 30%.
            float tone_v = 0.86f + 0.28f * Noise.Sample(tone, 128, u, v);
            float sGlobal = Noise.Sample(stain, 128, u, v);
            float streak = 1f - 0.3f * Smooth(0.55f, 0.8f, sGlobal);
            float cr = Mathf.Abs(Noise.Sample(crack, 128, u, v) - 0.5f);
            // Pixels where the crack field lies within 0.011 of 0.5 form thin lines along that
            // contour and are halved in brightness.
            if (cr < 0.011f) tone_v *= 0.5f;
            // The top 6 rows of every cell are slightly darker.
            if (ly < 6) tone_v *= 0.92f;
            tone_v *= streak;
            r *= tone_v; g *= tone_v; b *= tone_v;

            // Frame pixels discard all shading above and use the variant's frame colour with
            // per-pixel jitter. The sill keeps only the tone, streak and crack factor.
            if (isFrame)
            {
                float fr, fg, fb;
                FrameColor(variant, out fr, out fg, out fb);
                float mix = 0.9f + 0.2f * Noise.Hash(x, y, seed + 8);
                r = fr * mix; g = fg * mix; b = fb * mix;
            }
            else if (isSill) { r = 112f * tone_v; g = 108f * tone_v; b = 100f * tone_v; }
            else if (isCornice) { r *= 0.62f; g *= 0.62f; b *= 0.62f; }
            else if (isBase) { r *= 0.72f; g *= 0.72f; b *= 0.72f; }

            return C(r, g, b, 0f);
        }

        static void WindowPixel(int variant, int cx, int cy, int lx, int ly, int seed, out float r, out float g, out float b)
        {
            // One hash per cell chooses the window type through the thresholds 0.46, 0.6, 0.72 and
            // 0.86. Every pixel of a window therefore shares its type.
            float rnd = Noise.Hash(cx, cy, seed + 7);
            int ox = lx - 13, oy = ly - 17; // local coordinates inside the window (0..37 x, 0..35 y)
            float fr, fg, fb;
            FrameColor(variant, out fr, out fg, out fb);

            bool div = false;
            switch (variant)
            {
                case 0:
                // Variants 0 and 1 use a 2-px cross. Variant 2 uses 1-px side edges plus every 7th
                // row from row 3 (3, 10, 17, 24, 31). The default draws two lines each way. Only
                // the first two window types paint these divisions.
                case 1: div = (ox >= 18 && ox < 20) || (oy >= 16 && oy < 18); break; // mullion+transom
                case 2: div = ox < 1 || ox >= 37 || (oy % 7) == 3; break;
                default: div = ox == 12 || ox == 25 || oy == 11 || oy == 23; break;
            }

            if (rnd < 0.46f)
            {
                float warm = 9f + 20f * (oy / 35f);
                // Pixels within 3.5 px of the line ox = 0.8·oy + 14 get +9, a diagonal band across
                // the glass.
                if (Mathf.Abs(ox - (oy * 0.8f + 14f)) < 3.5f) warm += 9f;
                r = warm * 0.78f; g = warm * 0.95f; b = warm * 1.3f;
                if (div) { r = fr * 0.8f; g = fg * 0.8f; b = fb * 0.8f; }
            }
            else if (rnd < 0.6f)
            {
                r = 5f; g = 7f; b = 10f;
                float ax = 14f + 10f * Noise.Hash(cx, cy, seed + 11), ay = 12f + 12f * Noise.Hash(cx, cy, seed + 12);
                // Four segments run from one hashed point inside the window to each of its four
                // edges. Pixels within 0.75 of any segment are drawn lighter, giving lines about
                // 1.5 px wide.
                float d1 = SegDist(ox, oy, ax, ay, 0f, 36f * Noise.Hash(cx, cy, seed + 13));
                float d2 = SegDist(ox, oy, ax, ay, 37f, 30f * Noise.Hash(cx, cy, seed + 14));
                float d3 = SegDist(ox, oy, ax, ay, 20f * Noise.Hash(cx, cy, seed + 15), 0f);
                float d4 = SegDist(ox, oy, ax, ay, 37f * Noise.Hash(cx, cy, seed + 16), 36f);
                if (Mathf.Min(Mathf.Min(d1, d2), Mathf.Min(d3, d4)) < 0.75f) { r = 64f; g = 72f; b = 80f; }
                // Some windows of this type also get a near-black lower-right quadrant.
                if (ox > 24 && oy > 22 && Noise.Hash(cx, cy, seed + 17) > 0.5f) { r = 2f; g = 3f; b = 4f; }
                if (div) { r = fr * 0.7f; g = fg * 0.7f; b = fb * 0.7f; }
            }
            else if (rnd < 0.72f)
            {
                // Horizontal bands 12 px tall. The last row of each band is dark, and its middle
                // row gets a light dot near each side.
                int rowB = oy / 12, within = oy % 12;
                float streakB = 0.8f + 0.4f * Noise.Hash(rowB, ox >> 3, seed + 21);
                streakB *= 0.92f + 0.08f * Mathf.Sin(ox * 0.9f + rowB * 3f);
                r = 70f * streakB; g = 52f * streakB; b = 36f * streakB;
                if (within == 11) { r = 9f; g = 7f; b = 5f; }
                if ((ox == 2 || ox == 35) && within == 5)
                {
                    r = 150f; g = 150f; b = 150f;
                }
            }
            else if (rnd < 0.86f)
            {
                float h = Noise.Hash(cx, cy, seed + 9);
                float tr, tg, tb;
                if (h < 0.25f) { tr = 110f; tg = 48f; tb = 48f; }
                else if (h < 0.5f) { tr = 118f; tg = 98f; tb = 48f; }
                else if (h < 0.75f) { tr = 64f; tg = 92f; tb = 70f; }
                else { tr = 76f; tg = 84f; tb = 110f; }
                // Outer columns and the lower rows show the tinted colour at 55% with a sine
                // ripple across x. The upper middle stays dark, and the bottom two rows become a
                // light strip.
                bool sides = ox < 12 || ox >= 26;
                bool belowH = oy >= 29;
                if (sides || belowH)
                {
                    float v = 0.75f + 0.25f * Mathf.Sin(ox * 1.3f);
                    r = tr * v * 0.55f; g = tg * v * 0.55f; b = tb * v * 0.55f;
                }
                else { r = 10f; g = 12f; b = 18f; }
                if (oy >= 34) { r = 90f; g = 80f; b = 70f; }
            }
            else
            {
                r = 3f; g = 4f; b = 6f;
            }
        }

        static Texture2D Asphalt()
        {
            int seed = 500;
            float[] tone = Noise.Field(64, 3, 3, seed);
            float[] coarse = Noise.Field(64, 4, 4, seed + 1);
            float[] puddles = Noise.Field(64, 6, 3, seed + 2);
            float[] crack1 = Noise.Field(64, 7, 2, seed + 3);
            float[] crack2 = Noise.Field(64, 15, 2, seed + 4);
            Color32[] px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    float v = (y + 0.5f) / 256f;
                    float bright = 0.9f + 0.2f * Noise.Sample(tone, 64, u, v);
                    float speckle = 46f + 22f * Noise.Hash(x, y, seed + 5);
                    float r = speckle * bright;
                    float g = speckle * bright;
                    float b = speckle * bright * 1.06f;

                    // Repair patches
                    int tx = x >> 6, ty = y >> 6;
                    if (Noise.Hash(tx, ty, seed + 6) > 0.8f)
                    {
                        r *= 0.78f; g *= 0.78f; b *= 0.8f;
                        int lx = x & 63, ly = y & 63;
                        if (lx < 2 || ly < 2 || lx > 61 || ly > 61) { r *= 0.55f; g *= 0.55f; b *= 0.55f; }
                    }

                    // Puddles
                    float poolMask = Noise.Sample(puddles, 64, u, v);
                    if (poolMask > 0.68f)
                    {
                        // Puddles fade in between mask values 0.68 and 0.78 and blend at most 55%
                        // toward near-black.
                        float mix = Smooth(0.68f, 0.78f, poolMask) * 0.55f;
                        r = Mathf.Lerp(r, 24f, mix); g = Mathf.Lerp(g, 22f, mix); b = Mathf.Lerp(b, 28f, mix);
                    }

                    // Cracks
                    float ck1 = Mathf.Abs(Noise.Sample(crack1, 64, u, v) - 0.5f);
                    float ck2 = Mathf.Abs(Noise.Sample(crack2, 64, u, v) - 0.5f);
                    // Two crack fields with different widths and scales; either one is enough to
                    // darken a pixel.
                    if (ck1 < 0.01f || ck2 < 0.007f) { r *= 0.42f; g *= 0.42f; b *= 0.42f; }

                    // Gravel patch
                    float gravel = Noise.Sample(coarse, 64, u, v);
                    // The alpha channel carries this value. It is read from the tone field at
                    // shifted coordinates, so its pattern need not line up with the brightness.
                    float rough = 55f + 50f * Noise.Sample(tone, 64, u + 0.3f, v + 0.7f);
                    if (gravel > 0.6f)
                    {
                        float mix = Smooth(0.6f, 0.66f, gravel);
                        // In gravel areas alpha is pushed toward 255 and the colour is darkened,
                        // less so in blue.
                        rough = Mathf.Lerp(rough, 255f, mix);
                        r = Mathf.Lerp(r, r * 0.62f, mix);
                        g = Mathf.Lerp(g, g * 0.66f, mix);
                        b = Mathf.Lerp(b, b * 0.78f + 6f, mix);
                    }
                    px[y * 256 + x] = C(r, g, b, rough);
                }
            return Make(256, 256, px, true, TextureWrapMode.Repeat, 4, true);
        }

        static Texture2D Pavement()
        {
            int seed = 700;
            float[] tone = Noise.Field(64, 4, 3, seed);
            float[] veins = Noise.Field(64, 8, 4, seed + 1);
            float[] stain = Noise.Field(64, 5, 3, seed + 2);
            float[] crack = Noise.Field(64, 12, 2, seed + 3);
            Color32[] px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    float v = (y + 0.5f) / 256f;
                    // Each 128-px slab (2×2 per texture) gets its own brightness through the hash
                    // of x >> 7 and y >> 7.
                    int lx = x & 127, ly = y & 127;
                    float prime = 0.88f + 0.22f * Noise.Hash(x >> 7, y >> 7, seed + 4);
                    float bright = (0.9f + 0.2f * Noise.Sample(tone, 64, u, v));
                    float speckle = 0.93f + 0.14f * Noise.Hash(x, y, seed + 5);
                    float r = 90f * prime * bright * speckle;
                    float g = 90f * prime * bright * speckle;
                    float b = 88f * prime * bright * speckle;

                    // Joints
                    bool joint = (lx < 2 || ly < 2);
                    bool bevel = !joint && (lx < 4 || ly < 4);
                    float stripe = Mathf.Min(Mathf.Min(lx, 127 - lx), Mathf.Min(ly, 127 - ly));
                    float vein = Noise.Sample(veins, 64, u, v);
                    if (stripe < 14f && vein > 0.55f)
                    {
                        // Vein colour fades linearly with distance to the nearest slab edge: 0 px
                        // gives full strength (up to 0.75), 7 px gives half, 14 px gives none.
                        float mix = Smooth(0.55f, 0.7f, vein) * (1f - stripe / 14f) * 0.75f;
                        r = Mathf.Lerp(r, 46f, mix); g = Mathf.Lerp(g, 60f, mix); b = Mathf.Lerp(b, 38f, mix);
                    }
                    if (joint)
                    {
                        r *= 0.34f; g *= 0.34f; b *= 0.34f;
                    }
                    else if (bevel) { r *= 1.12f; g *= 1.12f; b *= 1.12f; }

                    float st = Noise.Sample(stain, 64, u, v);
                    if (st > 0.66f)
                    {
                        float mix = Smooth(0.66f, 0.76f, st) * 0.4f;
                        r *= 1f - mix; g *= 1f - mix; b *= 1f - mix;
                    }
                    float ck = Mathf.Abs(Noise.Sample(crack, 64, u, v) - 0.5f);
                    if (ck < 0.008f) { r *= 0.45f; g *= 0.45f; b *= 0.45f; }

                    float rough = 50f + 60f * Noise.Sample(stain, 64, u + 0.5f, v + 0.2f);
                    // Joint pixels get a fixed alpha of 200; elsewhere alpha follows the stain
                    // field at offset coordinates.
                    if (joint) rough = 200f; // between tiles
                    px[y * 256 + x] = C(r, g, b, rough);
                }
            return Make(256, 256, px, true, TextureWrapMode.Repeat, 4, true);
        }

        static Texture2D Grass()
        {
            int seed = 910;
            float[] tone = Noise.Field(64, 5, 3, seed);
            float[] clumps = Noise.Field(64, 6, 3, seed + 1);
            float[] decay = Noise.Field(64, 4, 3, seed + 2);
            Color32[] px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256f;
                    float v = (y + 0.5f) / 256f;
                    float sunlit = 0.82f + 0.36f * Noise.Sample(tone, 64, u, v);
                    float speckle = 0.86f + 0.28f * Noise.Hash(x, y, seed + 3);
                    // The hash uses y >> 2, so each column keeps one value for four rows, giving
                    // short vertical streaks.
                    float streaks = 0.9f + 0.2f * Noise.Hash(x, (y >> 2) + 17, seed + 4);
                    float r = 52f * sunlit * speckle * streaks;
                    float g = 74f * sunlit * speckle * streaks;
                    float b = 38f * sunlit * speckle * streaks;

                    // Clumps
                    float clump = Noise.Sample(clumps, 64, u, v);
                    if (clump > 0.58f)
                    {
                        float mix = Smooth(0.58f, 0.74f, clump) * 0.7f;
                        r = Mathf.Lerp(r, 96f * speckle, mix);
                        g = Mathf.Lerp(g, 88f * speckle, mix);
                        b = Mathf.Lerp(b, 48f * speckle, mix);
                    }
                    float decayN = Noise.Sample(decay, 64, u + 0.3f, v + 0.6f);
                    if (decayN > 0.68f)
                    {
                        float mix = Smooth(0.68f, 0.8f, decayN) * 0.85f;
                        r = Mathf.Lerp(r, 74f * speckle, mix);
                        g = Mathf.Lerp(g, 58f * speckle, mix);
                        b = Mathf.Lerp(b, 42f * speckle, mix);
                    }
                    // A single hash per pixel chooses rare recoloured dots in three disjoint
                    // ranges, orange-brown, yellow and pale violet, which override every earlier
                    // layer. Grass alpha is a constant 30.
                    float dot = Noise.Hash(x, y, seed + 9);
                    if (dot > 0.9965f) { r = 120f; g = 74f; b = 30f; }
                    else if (dot < 0.0012f) { r = 150f; g = 140f; b = 60f; }
                    else if (dot > 0.9945f && dot <= 0.9955f) { r = 140f; g = 130f; b = 150f; }
                    px[y * 256 + x] = C(r, g, b, 30f);
                }
            return Make(256, 256, px, true, TextureWrapMode.Repeat, 4, true);
        }
    }
}
