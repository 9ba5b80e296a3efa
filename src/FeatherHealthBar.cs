/*
 * Draws an HP bar by building a small 3D scene far from the main world and rendering it offscreen.
 * Awake builds the scene once: twenty lathed feather meshes, each with its own material and halo
 * sprite, plus 96 mist sprites and one streak, all on a layer that only the bar's private camera
 * sees. Callers report their on-screen area through Draw or Request. LateUpdate eases the
 * displayed health toward target. While such a call came within the last three frames, it also
 * resizes the RenderTexture, updates colours, scales, shader globals and sway, and renders at up
 * to renderFps. Draw then stretches that texture into a GUI rect.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelvoVio
{
    /// <summary>
    /// Health bar: 20 dark lathe-shaped feathers in a row that light up with HP, with a
    /// breathing glow, a shimmer running along the lit part and soft mist particles.
    /// The bar lives in its own offscreen stage and is rendered by its own camera into a
    /// RenderTexture, which is then drawn in a GUI rect.
    /// </summary>
    public class FeatherHealthBar : MonoBehaviour
    {
        /// <summary>
        /// Values index the static tones array, so the order must match InitConstants and the 0..2
        /// clamp in SetTone.
        /// </summary>
        public enum Tone { Sun, Pale, Gold }

        [Header("Состояние")]
        public Tone tone = Tone.Sun;
        /// <summary>
        /// The inspector Range only limits editing; code paths set this through SetHealth, which
        /// clamps to the same 0..100.
        /// </summary>
        [Range(0, 100)] public float target = 70f;
        public bool auto = true;
        /// <summary>
        /// When on, Draw asks for a buffer at 0.4 of the rect size and EnsureRT switches to point
        /// filtering. For example, a 360x150 rect renders at 144x60 and is stretched back up.
        /// </summary>
        [Tooltip("Пиксельный режим оригинала: рисует в 40% размера и без сглаживания (для угла HUD). На груди не нужен: кадр и так низкого разрешения")]
        public bool pixelMode = false;

        [Header("Прочее")]
        [Tooltip("Слой для объектов бара: основная камера его не рисует")]
        public int featherLayer = 30;
        [Tooltip("Смещение сцены, чтобы не пересекаться с остальным миром")]
        public Vector3 stageOffset = new Vector3(0f, -1000f, 0f);
        /// <summary>
        /// Caps how often the offscreen camera renders. The scene is still updated every frame.
        /// </summary>
        public float renderFps = 30f;

        struct ToneSet { public Color core, mid, edge; }

        const int N = 20;
        /// <summary>
        /// With STEP about 0.3, the last feather sits at X0 + 19*STEP, about 2.85 = X0 + LEN. The
        /// row therefore spans LEN and is centred on the root origin. LEN also maps mist and
        /// shimmer positions.
        /// </summary>
        const float LEN = 5.7f, X0 = -2.85f, STEP = 0.29999998f;

        static ToneSet[] tones;
        static Color dark;

        // Pixel mode renders at 40% size.
        float Scale => pixelMode ? 0.4f : 1f;
        /// <summary>
        /// Scale used for the current buffer. EnsureRT compares it with Scale to detect a pixelMode
        /// toggle. The -1 start never matches.
        /// </summary>
        float rtScale = -1f;
        /// <summary>
        /// Minimum is 8 in both directions, enforced by Request and Draw.
        /// </summary>
        int wantW = 144, wantH = 60;   // draw area requested through Draw or Request
        /// <summary>
        /// The -100 start keeps LateUpdate from rendering until Draw or Request is first called.
        /// </summary>
        int lastDrawFrame = -100;

        public void SetTone(int i) { tone = (Tone)Mathf.Clamp(i, 0, 2); }
        /// <summary>
        /// Sets only the goal. The displayed value follows it gradually in LateUpdate.
        /// </summary>
        public void SetHealth(float v) { target = Mathf.Clamp(v, 0f, 100f); }
        public void SetPixel(bool v) { pixelMode = v; }
        public void SetAuto(bool v) { auto = v; }

        /// <summary>Report the on-screen draw area (GUI pixels) so the offscreen buffer matches it.</summary>
        public void Request(int w, int h)
        {
            // Unlike Draw, the size is taken as given, without the pixel-mode scale.
            wantW = Mathf.Max(8, w);
            wantH = Mathf.Max(8, h);
            lastDrawFrame = Time.frameCount;
        }

        /// <summary>Paint the bar in a GUI rect (optionally transparent).</summary>
        public void Draw(Rect r, float alpha)
        {
            wantW = Mathf.Max(8, Mathf.RoundToInt(r.width * Scale));
            wantH = Mathf.Max(8, Mathf.RoundToInt(r.height * Scale));
            lastDrawFrame = Time.frameCount;
            // Before the first rendered frame, or when the shader was missing, there is no texture
            // and nothing is drawn. The requested size is still recorded so rendering can start.
            if (rt == null) return;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(r, rt, ScaleMode.StretchToFill, true);
            // Resets to plain white rather than restoring whatever colour the caller had set.
            GUI.color = Color.white;
        }

        public RenderTexture Texture => rt;

        /// <summary>
        /// Displayed health, moved toward target in LateUpdate. Awake sets it to target so the bar
        /// does not animate in from 70.
        /// </summary>
        float shown = 70f;       // animated
        /// <summary>
        /// Tilt angles in radians (X, then Y) applied to root. They keep their last values when
        /// auto is off.
        /// </summary>
        float rx = 0.2f, ry = -0.4f;

        class Feather
        {
            /// <summary>
            /// hh is the half-height of the mesh, x its local X, lit a smoothed 0..1 on-state, ph a
            /// random phase for the halo pulse, and haloRot the halo's slowly growing spin.
            /// </summary>
            public Transform t; public Material m; public float hh, x, lit, ph, haloRot;
            public SpriteRenderer halo;
        }
        /// <summary>
        /// u is the position along the bar (0..1), scaled by LEN. y and z are offsets. op is the
        /// base opacity. edge picks the tone's edge colour instead of mid.
        /// </summary>
        class Puff { public SpriteRenderer sr; public float u, ph, size, y, z, op, rot; public bool edge; }

        readonly List<Feather> feathers = new List<Feather>();
        readonly List<Puff> mist = new List<Puff>();

        static Color Hex(int h)
        {
            // Splits 0xRRGGBB into three channels over 255. Alpha is always 1.
            return new Color(((h >> 16) & 255) / 255f, ((h >> 8) & 255) / 255f, (h & 255) / 255f, 1f);
        }

        static void InitConstants()
        {
            // Tones are static, so they are filled once and later instances reuse them.
            if (tones != null) return;
            tones = new ToneSet[3];
            tones[(int)Tone.Sun] = new ToneSet { core = Hex(0xFFF7BE), mid = Hex(0xFFE26E), edge = Hex(0xF0B232) };
            tones[(int)Tone.Pale] = new ToneSet { core = Hex(0xFFFCE4), mid = Hex(0xFFF1B0), edge = Hex(0xECCB69) };
            tones[(int)Tone.Gold] = new ToneSet { core = Hex(0xFFEC91), mid = Hex(0xFFC846), edge = Hex(0xD78C1E) };
            dark = Hex(0x2A2418);
        }

        void Awake()
        {
            InitConstants();
            shown = target;
            // Must come after InitConstants. LateUpdate reads tones and dark only once built is
            // set.
            BuildStage();
        }

        void OnDestroy()
        {
            // The buffer is released before the object is destroyed. The stage root is a separate
            // scene object, so it is removed explicitly along with everything under it.
            if (rt != null) { rt.Release(); Destroy(rt); }
            if (stage != null) Destroy(stage.gameObject);
        }

        Transform stage, root;
        Material additiveMat;
        Sprite grain;
        SpriteRenderer streak;

        // The bar's own offscreen world: camera -> root -> feathers.
        Camera cam;
        /// <summary>
        /// Set only at the end of BuildStage, so a missing shader leaves LateUpdate inert.
        /// </summary>
        bool built;

        void BuildStage()
        {
            Shader featherShader = Shader.Find("Selvovio/Feather");
            if (featherShader == null)
            {
                Debug.LogError("[Тлеющая тьма] Не найден шейдер Selvovio/Feather (Assets/Resources/Shaders). Полоска здоровья отключена.");
                // Disabling the component stops LateUpdate. Draw still works but returns early
                // because rt stays null.
                enabled = false;
                return;
            }

            stage = new GameObject("FeatherBarStage").transform;
            stage.position = stageOffset;

            GameObject camGo = new GameObject("Cam");
            camGo.transform.SetParent(stage, false);
            // The camera looks along +Z at root from 9.5 units away. EnsureRT uses this distance
            // to derive the field of view.
            camGo.transform.localPosition = new Vector3(0f, 0.2f, -9.5f);
            cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 40f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 50f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.cullingMask = 1 << featherLayer;   // only our layer, nothing else leaks in
            cam.allowHDR = false;
            cam.allowMSAA = false;
            // A disabled camera does not render on its own. It draws only through cam.Render at
            // the end of LateUpdate.
            cam.enabled = false;     // rendered manually into rt

            GameObject rootGo = new GameObject("Root");
            rootGo.transform.SetParent(stage, false);
            root = rootGo.transform;

            // additiveMat and grain must exist before any MakeSprite call, since each sprite gets
            // both.
            additiveMat = OwnedResources.Keep(gameObject, Gfx.Unlit(Color.white, null, true, false, 0f));
            grain = OwnedResources.Keep(gameObject, MakeGrainSprite());
            OwnedResources.Keep(gameObject, grain.texture);

            for (int i = 0; i < N; i++)
            {
                // Heights rise from 0.28 at i = 0 to 1.28 at i = 19. The 0.8 power makes the early
                // feathers grow faster than linearly.
                float hh = 0.28f + 1f * Mathf.Pow(i / (N - 1f), 0.8f);
                GameObject go = new GameObject("Feather" + i);
                go.transform.SetParent(root, false);
                go.transform.localPosition = new Vector3(X0 + i * STEP, 0f, 0f);
                // Each feather gets its own mesh and material, because heights differ and
                // LateUpdate sets colours per feather.
                go.AddComponent<MeshFilter>().sharedMesh = OwnedResources.Keep(gameObject, Lathe(hh, 0.11f, 6));
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                Material m = OwnedResources.Keep(gameObject, new Material(featherShader));
                mr.sharedMaterial = m;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                feathers.Add(new Feather
                {
                    t = go.transform, m = m, hh = hh, x = X0 + i * STEP,
                    ph = Random.value * 6.28f, haloRot = Random.value * 6.28f,
                    halo = MakeSprite()
                });
                // initial halo transform inside MakeSprite is parented to root; fix pos/scale here
                Feather fl = feathers[feathers.Count - 1];
                // Z 0.15 places the halo just behind its feather as seen from the camera. A larger
                // feather gets a larger halo, for example 2.78 for the tallest.
                fl.halo.transform.localPosition = new Vector3(fl.x, 0f, 0.15f);
                fl.halo.transform.localScale = new Vector3(1.5f + hh, 1.5f + hh, 1f);
            }

            // Each of the 90 puffs gets a random u inside its own 1/90 slot, so coverage along the
            // bar stays even. About 40% get the edge colour.
            for (int i = 0; i < 90; i++)
            {
                mist.Add(new Puff
                {
                    sr = MakeSprite(),
                    u = (i + Random.value) / 90f, ph = Random.value * 6.28f,
                    size = 1.1f + Random.value * 1.0f,
                    y = (Random.value - 0.5f) * 1.9f, z = (Random.value - 0.5f) * 0.9f,
                    edge = Random.value < 0.4f, op = 0.022f + Random.value * 0.025f,
                    rot = Random.value * 6.28f
                });
            }
            // Six large puffs at the centres of six equal slots give a broad base glow along the
            // row.
            for (int i = 0; i < 6; i++)
            {
                mist.Add(new Puff
                {
                    sr = MakeSprite(), u = (i + 0.5f) / 6f, ph = Random.value * 6.28f,
                    size = 3.6f, y = 0f, z = 0f, edge = false, op = 0.028f, rot = Random.value * 6.28f
                });
            }

            streak = MakeSprite();

            // This runs after every object is created. Anything added to the stage later would
            // stay off the camera's only layer.
            SetLayerRecursive(stage.gameObject, featherLayer);
            built = true;
        }

        SpriteRenderer MakeSprite()
        {
            GameObject go = new GameObject("S");
            // Sprites hang under root, so they share the bar's sway. They start fully transparent
            // until LateUpdate colours them.
            go.transform.SetParent(root, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = grain;
            sr.sharedMaterial = additiveMat;
            sr.color = new Color(1, 1, 1, 0);
            return sr;
        }

        static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            // Walks the whole hierarchy depth-first, so nested children under root are included.
            foreach (Transform t in go.transform) SetLayerRecursive(t.gameObject, layer);
        }

        // Half-profile revolved around Y: (0,-hh) at the hilt, (w,+-0.55hh) the shoulders,
        // (0,hh) the tip. Triangles get their own vertices (not welded).
        static Vector3 LathePoint(Vector2 p, int i, int seg)
        {
            // Angle i/seg of a full turn. i = seg lands on the same point as i = 0, closing the
            // ring.
            float a = i * Mathf.PI * 2f / seg;
            return new Vector3(p.x * Mathf.Sin(a), p.y, p.x * Mathf.Cos(a));
        }

        static void LatheTri(List<Vector3> verts, List<int> idx, Vector3 a, Vector3 b, Vector3 c)
        {
            // skip degenerate triangles
            if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-10f) return;
            idx.Add(verts.Count); verts.Add(a);
            idx.Add(verts.Count); verts.Add(b);
            // Vertices are never shared, so RecalculateNormals gives flat per-face normals and a
            // faceted look.
            idx.Add(verts.Count); verts.Add(c);
        }

        static Mesh Lathe(float hh, float w, int seg)
        {
            // The two end points have radius 0, so the hilt and tip close to a point.
            Vector2[] profile = new Vector2[]
            {
                new Vector2(0f, -hh), new Vector2(w, -hh * 0.55f),
                new Vector2(w, hh * 0.55f), new Vector2(0f, hh)
            };
            List<Vector3> verts = new List<Vector3>();
            List<int> idx = new List<int>();
            // There are three bands between four profile points. In the first band lo0 equals lo1,
            // and in the last hi0 equals hi1, so one triangle per quad is dropped there. With seg
            // = 6 that gives 6 + 12 + 6 = 24 triangles and 72 vertices.
            for (int band = 0; band < 3; band++)
            {
                for (int i = 0; i < seg; i++)
                {
                    Vector3 lo0 = LathePoint(profile[band], i, seg);
                    Vector3 lo1 = LathePoint(profile[band], i + 1, seg);
                    Vector3 hi0 = LathePoint(profile[band + 1], i, seg);
                    Vector3 hi1 = LathePoint(profile[band + 1], i + 1, seg);
                    LatheTri(verts, idx, lo0, lo1, hi0);
                    LatheTri(verts, idx, lo1, hi1, hi0);
                }
            }
            Mesh m = new Mesh();
            m.name = "FeatherLathe";
            m.SetVertices(verts);
            m.SetTriangles(idx, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        static Sprite MakeGrainSprite()
        {
            // Soft round grain: 128x128, white with a noisy radial alpha falloff.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Distance from the pixel centre to the texture centre, normalised so 1 is the
                    // rim.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(64f, 64f)) / 64f;
                    // 1 at the centre down to 0.45 at 0.35r, then linearly to 0 at the rim
                    float a;
                    if (d >= 1f) a = 0f;
                    else if (d <= 0.35f) a = Mathf.Lerp(1f, 0.45f, d / 0.35f);
                    else a = Mathf.Lerp(0.45f, 0f, (d - 0.35f) / 0.65f);
                    // Random factor 0.4..1 per pixel gives the grain. For example, d = 0.175 gives
                    // 0.725 before noise and between 0.29 and 0.725 after.
                    a *= 0.4f + 0.6f * Random.value;
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)Mathf.Clamp(a * 255f, 0, 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // 128 pixels per unit makes the sprite 1 unit across, pivoted at the centre, so
            // transform scale equals world size.
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128f, 0, SpriteMeshType.FullRect);
        }

        void EnsureRT()
        {
            int w = wantW, h = wantH;
            // Rebuilds only when the requested size or pixel mode changes.
            if (rt != null && w == rtW && h == rtH && Mathf.Approximately(rtScale, Scale)) return;
            // Detaches the camera before releasing the old buffer it was targeting.
            cam.targetTexture = null;
            if (rt != null) { rt.Release(); Destroy(rt); }
            rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            rt.filterMode = Scale < 1f ? FilterMode.Point : FilterMode.Bilinear;
            rt.antiAliasing = 1;
            rt.name = "FeatherBar";
            rtW = w; rtH = h; rtScale = Scale;
            cam.targetTexture = rt;

            // FOV: fit the full bar (about 6.73 wide, 3.15 tall) into the actual aspect
            float ar = (float)w / h;
            // fieldOfView is vertical, so the bar width is converted to the height that would fit
            // it at this aspect, and the larger need wins. At 144x60 (aspect 2.4), 6.726/2.4 =
            // 2.80 is below 3.15, so halfH = 1.575 and FOV = 2*atan(1.575/9.5), about 18.8
            // degrees. At aspect 1 the width governs: halfH is about 3.36 and FOV about 39
            // degrees.
            float halfH = Mathf.Max(6.7259994f / ar, 3.15f) * 0.5f;
            cam.fieldOfView = 2f * Mathf.Atan(halfH / 9.5f) * Mathf.Rad2Deg;
        }

        RenderTexture rt;
        int rtW, rtH;
        float renderT;

        void LateUpdate()
        {
            if (!built) return;
            // Capping dt keeps a long frame from jumping animations by more than 0.05 s.
            float dt = Mathf.Min(0.05f, Time.deltaTime);
            float uptime = Time.time * 1000f;   // milliseconds

            float diff = target - shown;
            // Moves at most 40 HP per second, and at most 2 HP in one frame because of the dt cap.
            // It snaps once within 0.01.
            shown = Mathf.Abs(diff) < 0.01f ? target : shown + Mathf.Sign(diff) * Mathf.Min(Mathf.Abs(diff), 40f * dt);

            // The health easing above still runs while hidden. Everything below, including the
            // shimmer, pauses.
            if (Time.frameCount - lastDrawFrame > 3) return;   // nothing on screen asks for the bar
            EnsureRT();

            // limit how often the offscreen camera actually renders
            renderT += Time.unscaledDeltaTime;
            // Max(1, ...) keeps a zero or negative renderFps from dividing by zero. At 30 it
            // renders once the accumulator reaches about 0.033 s.
            bool shouldRender = renderT >= 1f / Mathf.Max(1f, renderFps);

            float fill = Mathf.Clamp01(shown / 100f);
            // Runs from 0.1 when empty to 1 when full, so glow, mist and lights never drop fully
            // to zero.
            float strength = 0.1f + 0.9f * fill;
            float mistScale = 0.6f + 0.4f * fill;
            ToneSet t = tones[(int)tone];
            // Breathing pulse between 0.65 and 1.05 times strength*1.3, with a period of about 1.9
            // s.
            float body = (0.85f + 0.2f * Mathf.Sin(uptime / 300f)) * strength * 1.3f;

            // While health is falling, the shimmer runs backward along the lit part.
            float shimDir = target < shown - 0.01f ? -1f : 1f;
            shimT += shimDir * dt / 1.4f;
            // One sweep takes 1.4 s and wraps to the other end.
            if (shimT > 1f) shimT = 0f;
            if (shimT < 0f) shimT = 1f;
            // The sweep covers only the lit span, from X0 to X0 + LEN*fill.
            float shimX = X0 + shimT * LEN * fill;

            for (int i = 0; i < feathers.Count; i++)
            {
                Feather f = feathers[i];
                float th = (i + 0.5f) / N;
                // Feather i lights when health reaches the midpoint of its slot. At 70% (fill 0.7),
                // i = 13 needs 0.675, so feathers 0 to 13 are lit, which is 14 feathers.
                float q = fill >= th ? 1f : 0f;
                // Eases toward on or off at a rate of 12 per second, so feathers fade instead of
                // popping.
                f.lit += (q - f.lit) * Mathf.Min(1f, dt * 12f);
                Color glow = Color.Lerp(t.mid, t.core, (i / (N - 1f)) * 0.6f);
                // Only the lit feather nearest the health level gets whitened. At fill 0.7,
                // feather 13 (th 0.675) qualifies because 0.7 < 0.725.
                if (q > 0 && fill < th + 0.05f) glow = Color.Lerp(glow, Color.white, 0.45f);
                // Gaussian bump around the shimmer. A feather 0.4 from shimX gets about e^-1 =
                // 0.37 times its lit value. It is off at fill 0.05 or below.
                float wash = Mathf.Exp(-Mathf.Pow((f.x - shimX) / 0.4f, 2f)) * f.lit * (fill > 0.05f ? 1f : 0f);
                if (wash > 0.02f) glow = Color.Lerp(glow, Color.white, wash * 0.6f);
                // Unlit feathers show the dark base colour. Partly lit ones blend toward the glow.
                Color col = Color.Lerp(dark, glow, f.lit);
                float em = f.lit * body * (1f + wash) * 0.72f;
                f.m.SetColor("_Color", col);
                f.m.SetColor("_Emit", new Color(glow.r * em, glow.g * em, glow.b * em, 1f));

                // lit feathers stretch to full height (0.9 -> 1.0)
                Vector3 ls = f.t.localScale;
                ls.y = 0.9f + 0.1f * f.lit;
                f.t.localScale = ls;

                // per-feather halo in the feather's glow colour
                float aureola = 0.2f * f.lit * strength * 1.4f * (0.8f + 0.25f * Mathf.Sin(uptime / 500f + f.ph)) * (1f + wash * 0.6f);
                f.halo.color = new Color(glow.r, glow.g, glow.b, Mathf.Clamp01(aureola));
                f.haloRot += dt * 0.1f;
            }

            for (int i = 0; i < mist.Count; i++)
            {
                Puff p = mist[i];
                // Mist fades in over 0.08 of the bar ahead of the health level. At fill 0.5, puffs
                // with u up to 0.46 are full, and they reach zero at u 0.54.
                float fade = Mathf.Clamp01((fill * 1.08f - p.u) / 0.08f);
                float x = X0 + p.u * LEN;
                // Mist spreads vertically less when health is low, and bobs by 0.07 on its own
                // phase.
                p.sr.transform.localPosition = new Vector3(x, p.y * mistScale + 0.07f * Mathf.Sin(uptime / 900f + p.ph), p.z);
                float sc = mistScale * (1f + 0.15f * Mathf.Sin(uptime / 700f + p.ph));
                p.sr.transform.localScale = new Vector3(p.size * sc, p.size * sc, 1f);
                p.rot += dt * 0.12f;
                // Base opacity is kept small, between 0.022 and 0.047, because it is further
                // scaled by fade and strength.
                float opacity = p.op * fade * strength * 1.4f * (0.8f + 0.25f * Mathf.Sin(uptime / 500f + p.ph * 2f));
                Color pc = p.edge ? t.edge : t.mid;
                p.sr.color = new Color(pc.r, pc.g, pc.b, Mathf.Clamp01(opacity));
            }

            // streak follows the shimmer position
            int si = Mathf.Clamp(Mathf.RoundToInt((shimX - X0) / STEP), 0, N - 1);
            float hh = feathers[si].hh;
            // Hidden at very low health, matching the wash cutoff.
            streak.enabled = fill > 0.05f;
            streak.transform.localPosition = new Vector3(shimX, 0f, -0.15f);
            streak.transform.localScale = new Vector3(0.4f, 2f * hh * 1.1f, 1f);
            streak.color = new Color(1, 1, 1, Mathf.Clamp01(0.5f * strength));

            // lighting for the feather shader: one directional, one point light and ambient
            Vector3 dir = new Vector3(2f, 4f, -5f).normalized;
            // These are global shader properties, so every shader reading these names sees them,
            // not just the feather materials.
            Shader.SetGlobalVector("_FB_DirToLight", new Vector4(dir.x, dir.y, dir.z, 0f));
            Shader.SetGlobalVector("_FB_DirColor", new Vector4(0.6f, 0.6f, 0.6f, 0f));
            // The point light sits over the middle of the lit part and dims with health through
            // strength.
            Vector3 pp = stage.position + new Vector3(X0 + LEN * fill / 2f, 0f, -1.8f);
            Shader.SetGlobalVector("_FB_PointPos", new Vector4(pp.x, pp.y, pp.z, 12f));
            float pointIntensity = (1f + 0.4f * Mathf.Sin(uptime / 300f)) * strength * 1.6f;
            Color pointCol = Hex(0xFFE28A);
            Shader.SetGlobalVector("_FB_PointColor", new Vector4(pointCol.r * pointIntensity, pointCol.g * pointIntensity, pointCol.b * pointIntensity, 0f));
            Shader.SetGlobalVector("_FB_Ambient", new Vector4(0.12f, 0.11f, 0.08f, 0f));

            // idle sway tied to time (not per frame)
            if (auto)
            {
                // Slow sway: about ±0.6 rad around Y over roughly 11.3 s, and a 0.2 ± 0.08 rad
                // tilt around X.
                ry = 0.6f * Mathf.Sin(uptime / 1800f);
                rx = 0.2f + 0.08f * Mathf.Sin(uptime / 2600f);
            }
            // Negated angles are converted from radians. X tilt is applied in root's parent space
            // after the Y turn.
            root.localRotation = Quaternion.AngleAxis(-rx * Mathf.Rad2Deg, Vector3.right)
                               * Quaternion.AngleAxis(-ry * Mathf.Rad2Deg, Vector3.up);
            // billboard the sprites to the camera, each with its own spin
            Quaternion camRot = cam.transform.rotation;
            for (int i = 0; i < feathers.Count; i++)
                feathers[i].halo.transform.rotation = camRot * Quaternion.Euler(0, 0, -feathers[i].haloRot * Mathf.Rad2Deg);
            for (int i = 0; i < mist.Count; i++)
                mist[i].sr.transform.rotation = camRot * Quaternion.Euler(0, 0, -mist[i].rot * Mathf.Rad2Deg);
            streak.transform.rotation = camRot;

            // Resets the accumulator rather than subtracting, so missed frames are not caught up.
            if (shouldRender) { renderT = 0f; cam.Render(); }
        }

        /// <summary>
        /// Shimmer phase 0..1 along the lit span. It advances only while the bar is being drawn.
        /// </summary>
        float shimT;
    }
}
