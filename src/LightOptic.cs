/*
 * Builds and animates the mirror and lens props used in light puzzles. Create puts an object on
 * the ground, sets Kind and a wrapped Step, and then calls Build. Build assembles a metal stand
 * mesh, the colliders and either the glowing mirror panel or the lens ball, and Create then adds
 * the component to the shared All list, which OnDestroy empties again. A mirror turns its panel in
 * 45° steps through Rotate or SetStep. Touch starts a short pulse that Update fades out each frame
 * through the glow, the halo and the floating labels.
 */
namespace SelvoVio
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Зеркала и линзы. Трогаются лучом (Touch).
    ///  зеркало — плоскость, поворачивается по 45°;
    ///  линза    — шар; луч сквозь неё жжёт втрое сильнее.
    /// </summary>
    public class LightOptic : MonoBehaviour
    {
        public OpticKind Kind;
        /// <summary>
        /// Create and SetStep keep this in 0..3 with the &amp; 3 mask. The panel's yaw and
        /// PlaneNormal both equal Step * 45°.
        /// </summary>
        public int Step;

        public const float MirrorWidth = 1.7f;
        public const float MirrorHeight = 1.9f;
        public const float LensRadius = 0.7f;
        public const float LensHeight = 1.55f;
        public const float LensFocus = 3f;
        public const float ReachE = 3.4f;

        /// <summary>
        /// Create adds every optic it makes, and OnDestroy removes it, so the list holds only live
        /// optics.
        /// </summary>
        public static readonly List<LightOptic> All = new List<LightOptic>();

        private static readonly Color MirrorTint = new Color(0.50f, 0.78f, 0.95f, 1f);
        private static readonly Color LensTint   = new Color(1f, 0.86f, 0.50f, 1f);

        private Transform panel;
        private Material glowMat, haloMat;
        private AudioSource sfx;
        /// <summary>
        /// Seconds of touch glow left. Touch sets it to 0.30 and Update lowers it by one per
        /// second, so a pulse fades in 0.3 s.
        /// </summary>
        private float pulse;

        public Vector3 FocusPoint => transform.position + Vector3.up * 1.4f;
        public Vector3 LensCenter => transform.position + Vector3.up * LensHeight;

        /// <summary>Нормаль зеркала: шаг в 45° — это всегда одно из четырёх направлений.</summary>
        public Vector3 PlaneNormal
        {
            get
            {
                // Step 1 gives a = 45°, so the normal is (0.707, 0, 0.707); Step 2 gives (1, 0,
                // 0). The panel gets the same yaw, so its local +Z equals this normal.
                float a = Step * 45f * Mathf.Deg2Rad;
                return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            }
        }

        public static LightOptic Create(Transform parent, OpticKind kind, Vector3 pos, int step)
        {
            var go = new GameObject(kind == OpticKind.Mirror ? "Mirror" : "Lens");
            go.transform.SetParent(parent, false);
            // Y is forced to 0, so every optic stands on the ground whatever height pos has.
            go.transform.position = new Vector3(pos.x, 0f, pos.z);
            var o = go.AddComponent<LightOptic>();
            o.Kind = kind;
            // The mask wraps any int into 0..3. In two's complement -1 & 3 is 3, so negative steps
            // also land in range.
            o.Step = step & 3;
            // Kind and Step must be set before Build, because Build picks the mirror or lens shape
            // from Kind and turns the panel by Step.
            o.Build();
            All.Add(o);
            return o;
        }

        void OnDestroy() { All.Remove(this); }

        void Build()
        {
            glowMat = OwnedResources.Keep(gameObject, Gfx.Unlit(Kind == OpticKind.Mirror ? MirrorTint : LensTint, null, false, false, 0.30f));
            // The halo starts with zero alpha. Update recolours both materials every frame, and
            // the halo only shows while playing.
            haloMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(Kind == OpticKind.Mirror ? 0.5f : 1f,
                Kind == OpticKind.Mirror ? 0.8f : 0.8f, Kind == OpticKind.Mirror ? 1f : 0.4f, 0f), Gfx.TexHalo, true, false, 0.2f));

            var mb = new MeshBatch();
            // The stand's vertices are placed at world coordinates taken from the optic's current
            // position, which is why the mesh object is moved to the world origin below.
            Vector3 p0 = transform.position;
            var dark = new Color32(46, 46, 52, 255);
            var plate = new Color32(26, 26, 30, 255);
            mb.Prism(p0 + new Vector3(0, 0.07f, 0), Vector3.up, 0.5f, 0.14f, 10, plate, true);
            mb.Prism(p0 + new Vector3(0, 0.35f, 0), Vector3.up, 0.10f, 0.5f, 8, dark, true);
            if (Kind == OpticKind.Mirror)
            {
                mb.Prism(p0 + new Vector3(0, 1.45f, 0), Vector3.up, 0.06f, 2.2f, 8, dark, true);     // стойка к панно
            }
            else
            {
                mb.Prism(p0 + new Vector3(0, 0.8f, 0), Vector3.up, 0.07f, 1.3f, 8, dark, true);
                mb.Prism(p0 + new Vector3(0, 1.05f, 0), Vector3.up, 0.34f, 0.06f, 12, dark, true);  // фокусировочная чаша снизу
            }
            Mesh bm = mb.Build("PG_OpticMetal");
            LevelBuilder.TrackMesh(bm);
            // Putting the child at Vector3.zero keeps the world-space vertices where they were
            // built. Any other position would shift the stand away from the optic.
            Gfx.MeshObject(transform, bm, Gfx.Lit(Color.white), "Metal").transform.position = Vector3.zero;
            // This box covers the lower metre of the stand on the root object; the mirror panel
            // gets its own collider further down.
            var col = gameObject.AddComponent<BoxCollider>();
            col.size = new Vector3(0.5f, 1f, 0.5f);
            col.center = new Vector3(0, 0.5f, 0);

            if (Kind == OpticKind.Mirror)
            {
                panel = new GameObject("Panel").transform;
                panel.SetParent(transform, false);
                panel.localPosition = new Vector3(0, 1.45f, 0);
                panel.localRotation = Quaternion.Euler(0, Step * 45f, 0);
                var dim = Gfx.Lit(new Color(0.16f, 0.16f, 0.20f));
                Gfx.Prim(PrimitiveType.Cube, panel, Vector3.zero, new Vector3(MirrorWidth, MirrorHeight, 0.05f), glowMat, false);
                // The frame bars sit just outside the glass: 1 above and below its 0.95
                // half-height, and 0.9 left and right of its 0.85 half-width.
                Gfx.Prim(PrimitiveType.Cube, panel, new Vector3(0, 1f, 0), new Vector3(MirrorWidth + 0.2f, 0.1f, 0.12f), dim, false);
                Gfx.Prim(PrimitiveType.Cube, panel, new Vector3(0, -1f, 0), new Vector3(MirrorWidth + 0.2f, 0.1f, 0.12f), dim, false);
                Gfx.Prim(PrimitiveType.Cube, panel, new Vector3(MirrorWidth / 2f + 0.05f, 0, 0), new Vector3(0.1f, MirrorHeight, 0.12f), dim, false);
                Gfx.Prim(PrimitiveType.Cube, panel, new Vector3(-(MirrorWidth / 2f + 0.05f), 0, 0), new Vector3(0.1f, MirrorHeight, 0.12f), dim, false);
                var pb = panel.gameObject.AddComponent<BoxCollider>();               // эта сплошная плоскость и нужна лучу
                // The collider spans the glass plus its frame, 0.2 larger in width and height.
                pb.size = new Vector3(MirrorWidth + 0.2f, MirrorHeight + 0.2f, 0.12f);
                panel.gameObject.name = "MirrorPanel";
                Gfx.Sprite(transform, new Vector3(0, 1.45f, 0), new Vector2(3.2f, 3.2f), haloMat, false);
            }
            else
            {
                var ball = Gfx.Prim(PrimitiveType.Sphere, transform, new Vector3(0, LensHeight, 0), Vector3.one * 0.62f, glowMat, false);
                ball.name = "LensBall";
                // два диска-экватора: горизонтальный и вертикальный
                var diskFlat = Gfx.Prim(PrimitiveType.Cylinder, transform, new Vector3(0, LensHeight, 0), new Vector3(LensRadius * 2f, 0.015f, LensRadius * 2f), glowMat, false);
                // Unity's cylinder primitive is one unit wide, so this scale gives a disk of
                // radius LensRadius. The 90° turn about X then stands this second copy upright.
                var diskSide = Gfx.Prim(PrimitiveType.Cylinder, transform, new Vector3(0, LensHeight, 0), new Vector3(LensRadius * 2f, 0.015f, LensRadius * 2f), glowMat, false);
                diskSide.transform.localRotation = Quaternion.Euler(90, 0, 0);
                Gfx.Sprite(transform, new Vector3(0, LensHeight, 0), new Vector2(3.6f, 3.6f), haloMat, false);
            }
            sfx = ProcAudio.Source(gameObject, "orb", false, 0.5f, true, AudioBus.Auto);
        }

        public void Rotate()
        {
            // Lenses have no panel to turn, so only mirrors react.
            if (Kind != OpticKind.Mirror) return;
            // SetStep wraps 3 + 1 back to 0. The tick's pitch, read after the update, goes 0.8,
            // 0.9, 1.0, 1.1 across the four steps.
            SetStep(Step + 1);
            if (sfx) ProcAudio.OneShot(sfx, "tick", 0.6f, 0.8f + 0.1f * Step);
        }

        public void SetStep(int step)
        {
            Step = step & 3;
            if (panel) panel.localRotation = Quaternion.Euler(0, Step * 45f, 0);
            // Pushes the moved panel collider into the physics scene right away, so a raycast
            // later in the same frame already sees the new angle.
            Physics.SyncTransforms();
        }

        public void Touch() { pulse = 0.30f; }

        void Update()
        {
            pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime);
            var camT = Gfx.CamTransform;
            if (camT != null)
            {
                float dx = camT.position.x - transform.position.x, dz = camT.position.z - transform.position.z;
                // Beyond 120 units on the ground plane the method returns here. Glow, halo and
                // labels then stay frozen until the camera comes closer.
                if (dx * dx + dz * dz > 120f * 120f) return;                     // на другом конце света — без надписи
            }
            var gm = GameManager.Instance;
            bool playing = gm != null && gm.State == GameState.Playing;
            // Brightness is 0.40, plus up to 0.45 from a fresh touch, plus a ±0.06 wobble offset
            // by the x position. Right after Touch it is about 0.85; at rest it is 0.34 to 0.46.
            float pulseA = 0.40f + 0.45f * (pulse / 0.30f) + 0.06f * Mathf.Sin(Time.time * 2.1f + transform.position.x);
            var tint = Kind == OpticKind.Mirror ? MirrorTint : LensTint;
            glowMat.SetColor("_Color", tint * Mathf.Clamp(pulseA, 0.3f, 1.4f));
            // The halo has alpha 0.10 at rest and 0.45 just after a touch while the game is
            // playing, and 0 otherwise.
            haloMat.SetColor("_Color", new Color(tint.r, tint.g, tint.b, playing ? 0.10f + 0.35f * (pulse / 0.30f) : 0f));
            Vector3 p = transform.position + new Vector3(0, Kind == OpticKind.Mirror ? 3f : 2.5f, 0);
            Vector3 focus = transform.position + new Vector3(0, 1.5f, 0);
            GameUI.Label(p, Kind == OpticKind.Mirror ? "ЗЕРКАЛО" : "ЛИНЗА", new Color(0.75f, 0.92f, 1f), 9f, focus, 0.9f);
            GameUI.Label(p + new Vector3(0, -0.5f, 0), Kind == OpticKind.Mirror ? "E — повернуть, луч отражается" : "луч сквозь неё жжёт втрое сильнее", new Color(0.9f, 0.95f, 1f), 9f, focus, 0.9f);
        }
    }
}
