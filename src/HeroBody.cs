/*
 * Builds a first-person hero's procedural body in Unity: torso, two legs, two arms and two hands
 * with fourteen finger joints each. It then animates that body every LateUpdate. Init must run
 * first, since it creates the hierarchy, meshes and materials and installs each hand in its ready
 * pose; LateUpdate returns early until then. Each frame, LateUpdate blends a base pose from
 * ComputePose with a wrist-check pose, an external override pose and walking sway, then smooths
 * the result and clamps reach from the shoulder. It can push hands out of solid contact through
 * the HandObstacle callback, then places the upper-arm and forearm segments between shoulder,
 * elbow and wrist. Results land in Hands, handPush and the arm arrays read by GetArm and
 * GetHandPush, and every mesh built here is tracked so that OnDestroy can free it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Arms, hands and torso all hang under the Body object that Init creates. Every pose position
    /// below is therefore a point in that root's local space, where the eye sits at EyeLocal.
    /// </summary>
    public class HeroBody : MonoBehaviour
    {
        // ----------------------------------------------------------- tuning values
        public static readonly Vector3 EyeLocal = new Vector3(0f, 1.62f, 0.16f);

        /// <summary>
        /// SetSkinTone scales these base albedos; the materials start at exactly these colours.
        /// </summary>
        static readonly Color SkinBase = new Color(0.40f, 0.31f, 0.25f, 1f);
        static readonly Color FabricBase = new Color(0.36f, 0.33f, 0.27f, 1f);
        static readonly Color NailBase = new Color(0.60f, 0.47f, 0.42f, 1f);

        // Vertex RGB multipliers on the shared skin albedo.
        static readonly Color32 SkinKnuckle = new Color32(232, 216, 208, 255);
        static readonly Color32 SkinPalm = new Color32(242, 228, 222, 255);
        /// <summary>
        /// Darker multiplier used only for the two thin crease boxes on the palm underside.
        /// </summary>
        static readonly Color32 SkinCrease = new Color32(158, 126, 114, 255);
        static readonly Color32 White32 = new Color32(255, 255, 255, 255);

        // Phalanx lengths: four fingers × (proximal, middle, distal), then thumb MCP and IP.
        static readonly float[] FingerLen = { 0.036f, 0.024f, 0.020f, 0.040f, 0.027f, 0.022f, 0.036f, 0.025f, 0.020f, 0.029f, 0.019f, 0.017f, 0.034f, 0.029f };
        /// <summary>
        /// Indexed by phalanx position (0 proximal, 1 middle, 2 distal) and shared by all four
        /// fingers; the thumb meshes use their own thicknesses of .019 and .017.
        /// </summary>
        static readonly float[] PhalanxThick = { 0.017f, 0.0155f, 0.014f };
        /// <summary>
        /// Multiplies every hand dimension: palm mesh, phalanx lengths and thicknesses, joint
        /// offsets and contact-sample positions and radii.
        /// </summary>
        const float HandScale = 1.12f;
        /// <summary>
        /// Largest distance from the shoulder anchor to a hand target. The override adds up to .25,
        /// so at OverrideW 1 the cap is 1.09.
        /// </summary>
        const float MaxReach = 0.84f;

        /// <summary>
        /// Optional. When set, its PoseWeight drives the attack blend and it is ticked once per
        /// LateUpdate after the hand roots and fingers are placed.
        /// </summary>
        public PalmShot Combat;
        const float ReadyOpen = 0.72f; // растопыренная «открытая ладонь»
        /// <summary>
        /// Used only as the X and Z scale of each arm segment in PlaceSegment. Segment length
        /// always comes from the joint distance.
        /// </summary>
        [Range(0.7f, 1.5f)] public float ArmScale = 1f;
        public Transform HandsRoot;  // в локальном пространстве корня тела
        public int DebugPose;         // 0 авто, 1 кровь, 2 выдох, 3 вдох
        // Pose override weight (0 authored stance … 1 override pose).
        public float OverrideW;
        /// <summary>
        /// Per-hand override targets (0 left, 1 right), in the same body-root space as ComputePose
        /// output. They are blended in by OverrideW after the base and check poses.
        /// </summary>
        public readonly Vector3[] OverridePos = new Vector3[2];
        public readonly Quaternion[] OverrideRot = new Quaternion[] { Quaternion.identity, Quaternion.identity };
        public readonly float[] OverrideOpen = new float[] { .5f, .5f };
        /// <summary>
        /// Hides the torso and legs, forces the arm raise target to 0 and keeps the forearm display
        /// off.
        /// </summary>
        public bool HideBody;
        /// <summary>
        /// Added to both shoulder anchors scaled by OverrideW, so it has no effect while the
        /// override weight is 0.
        /// </summary>
        public Vector3 ShoulderShift;
        // Solid-contact query supplied by the scene owner. Called once per finished
        // hand sample with a world-space point and radius; returns the full overlap
        // vector to push that point back outside any obstacle (zero if clear).
        public System.Func<Vector3, float, Vector3> HandObstacle;

        /// <summary>
        /// Index 0 is the left hand with Side -1 and index 1 is the right hand with Side +1, as set
        /// by BuildHand.
        /// </summary>
        public readonly HandRig[] Hands = new HandRig[2];
        /// <summary>
        /// Push applied to each hand last frame in body-root space. LateUpdate applies a larger
        /// push at once and eases a smaller one down from this value.
        /// </summary>
        readonly Vector3[] handPush = new Vector3[2];
        /// <summary>
        /// These hold the arm joints in body-root space, written in LateUpdate's second loop before
        /// the check-pose elbow blend. GetArm therefore reports the pre-check elbow.
        /// </summary>
        readonly Vector3[] armShoulder = new Vector3[2];
        readonly Vector3[] armElbow = new Vector3[2];
        readonly Vector3[] armWrist = new Vector3[2];
        /// <summary>
        /// Static scratch lists, shared by every instance and rewritten by each CollectHandSamples
        /// call. Entries pair by index with obsRad.
        /// </summary>
        static readonly List<Vector3> obsPos = new List<Vector3>(48);
        static readonly List<float> obsRad = new List<float>(48);
        /// <summary>
        /// Every mesh built here is added so OnDestroy can destroy it; materials are not tracked.
        /// </summary>
        readonly List<Mesh> handMeshes = new List<Mesh>();
        bool snapPose; // первый же кадр — мгновенно в ready, без анимации взмаха

        PlayerController p;
        Transform bodyRoot, bodyVis, legL, legR;
        /// <summary>
        /// Segment transforms parented directly to bodyRoot, so PlaceSegment writes body-root
        /// coordinates into them.
        /// </summary>
        Transform[] upper = new Transform[2], fore = new Transform[2];
        /// <summary>
        /// Fixed shoulder anchors in body-root space, set in Init.
        /// </summary>
        Vector3[] shoulder = new Vector3[2];

        // ---------------------------------------------------------------- init

        public const float UpperLen = 0.31f, ForeLen = 0.30f;
        /// <summary>
        /// Largest distance the shoulder may slide toward the wrist when the override chord exceeds
        /// 97% of the full arm length.
        /// </summary>
        const float Protraction = 0.14f;
        /// <summary>
        /// Pixel size requested from the health bar each frame the display is shown.
        /// </summary>
        const int ArmPxW = 272, ArmPxH = 80; // чёткий дисплей на тыльной стороне предплечья
        /// <summary>
        /// Texture U range mapped along the forearm. ArmU0 also serves as the raise threshold for
        /// showing the display and as the rim margin across it.
        /// </summary>
        const float ArmU0 = 0.20f, ArmU1 = 0.80f;
        /// <summary>
        /// Display span along the forearm's 0..1 length coordinate, and its total angular width
        /// around the forearm.
        /// </summary>
        const float ArmT0 = 0.17f, ArmT1 = 0.89f, ArmArcDeg = 128f;
        /// <summary>
        /// Order matters here. HandsRoot must exist before BuildHand parents hands to it, the
        /// phalanx meshes before the hands, and fore[0] before BuildArmDisplay attaches to it.
        /// </summary>
        public void Init(PlayerController pc)
        {
            p = pc;
            // Parented with worldPositionStays false, so every offset below is relative to the
            // controller's transform.
            var root = new GameObject("Body"); bodyRoot = root.transform; bodyRoot.SetParent(pc.transform, false);
            var cloth  = Gfx.Lit(FabricBase);
            var slv    = Gfx.Lit(new Color(.14f, .14f, .19f));
            var skin   = Gfx.Lit(SkinBase);
            // Kept so that SetSkinTone can recolour the arms, palms and fingers together, since
            // all of them share this material.
            skinMat = skin;
            nailMat = Gfx.Lit(NailBase);
            var boot   = Gfx.Lit(new Color(.26f, .26f, .29f));
            // Only the torso and legs go under BodyVisual, so LateUpdate can toggle it without
            // hiding the arms or hands.
            var bvGo = new GameObject("BodyVisual"); bodyVis = bvGo.transform; bodyVis.SetParent(bodyRoot, false);
            var neckMat = Gfx.Lit(new Color(.24f, .22f, .18f));
            var raceMat = Gfx.Lit(new Color(.17f, .12f, .09f));
            var markMat = Gfx.Lit(new Color(.58f, .44f, .20f));
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(0, 1.13f, -.05f), new Vector3(.42f, .56f, .22f), cloth, false); // плечи+грудь
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(-.235f, 1.35f, -.04f), new Vector3(.10f, .12f, .20f), cloth, false); // погон L
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3( .235f, 1.35f, -.04f), new Vector3(.10f, .12f, .20f), cloth, false); // погон R
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(0, 1.405f, -.03f), new Vector3(.20f, .06f, .17f), neckMat, false); // шея
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(0, 1.12f, .062f), new Vector3(.014f, .52f, .01f), boot, false);     // китель вдоль груди
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(-.12f, 0.96f, .062f), new Vector3(.11f, .09f, .01f), neckMat, false);    // карман L
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3( .12f, 0.96f, .062f), new Vector3(.11f, .09f, .01f), neckMat, false);    // карман R
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(0, 0.865f, -.045f), new Vector3(.43f, .045f, .23f), raceMat, false);   // пояс
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(0, 0.865f, .072f), new Vector3(.05f, .035f, .012f), markMat, false);   // пряжка
            Gfx.Prim(PrimitiveType.Cube, bodyVis, new Vector3(0, 0.79f, -.04f), new Vector3(.38f, .18f, .22f), slv, false); // таз
            var bootDk = Gfx.Lit(new Color(.11f, .10f, .10f));
            legL = MakeLeg(-0.10f, slv, bootDk);
            legR = MakeLeg(0.10f, slv, bootDk);
            // Два свободных рычага: каждый — плечо + предплечье + кисть + пальцы.
            var hr = new GameObject("HandsRoot"); HandsRoot = hr.transform; HandsRoot.SetParent(bodyRoot, false);
            // Puts HandsRoot at the eye, the pivot that the pose code works around.
            HandsRoot.localPosition = EyeLocal;
            var upMesh = BuildUpperMesh();
            var foreSkinMesh = BuildForeSkinMesh();
            var foreFabricMesh = BuildForeFabricMesh();
            // Registered for destruction alongside the phalanx, palm and display meshes.
            handMeshes.AddRange(new[] { upMesh, foreSkinMesh, foreFabricMesh });
            // X is mirrored for the left (0) and right (1) shoulders, at the same height just
            // below the eye.
            shoulder[0] = new Vector3(-0.25f, 1.37f, 0f);
            shoulder[1] = new Vector3( 0.25f, 1.37f, 0f);
            var phalanx = BuildPhalanxMeshes();
            for (int i = 0; i < 2; i++)
            {
                // The upper arm has only a skin mesh (the null first argument), while the forearm
                // gets both skin and sleeve meshes.
                upper[i] = MakeArmPart("Upper" + i, null, upMesh, skin, cloth);
                fore[i] = MakeArmPart("Fore" + i, foreSkinMesh, foreFabricMesh, skin, cloth);
                Hands[i] = BuildHand(i, skin, phalanx);
                // Начальная поза — поставленная ready, без переходного взмаха.
                ComputePose(Hands[i].Side, 0f, 0f, out Vector3 pp, out Quaternion pr, out float po);
                // Look-down 0 and attack weight 0 give the guard pose. The open output is
                // discarded, so Open keeps its ReadyOpen initial value.
                Hands[i].Pos = pp; Hands[i].Rot = pr;
                // Fills each joint's openAngle from the ReadyOpen curl. Finger base rotations wait
                // for the first LateUpdate.
                FinishJoints(Hands[i]);
            }
            // Must follow the loop, because the display meshes are parented to fore[0].
            BuildArmDisplay();
        }

        /// <summary>Displacement that last moved the finished hand out of static solid contact.</summary>
        public Vector3 GetHandPush(int a) => handPush[a];

        // Contact samples of the finished hand: palm, wrist and every finger joint.
        void CollectHandSamples(HandRig h)
        {
            // Clearing first is required because the lists are shared and still hold the previous
            // hand's samples.
            obsPos.Clear(); obsRad.Clear();
            Transform r = h.Root;
            float s = HandScale;
            // Matches the Palm transform's local y of -.013*HandScale, so the palm samples sit on
            // the palm surface.
            float palmY = -0.013f * s;
            AddObs(r.TransformPoint(new Vector3(0f, palmY, 0.005f)), 0.006f);            // central palm
            AddObs(r.TransformPoint(new Vector3(0.036f * s, palmY, 0.040f * s)), 0.006f); // MCP band margins
            AddObs(r.TransformPoint(new Vector3(-0.036f * s, palmY, 0.040f * s)), 0.006f);
            AddObs(r.TransformPoint(new Vector3(0.026f * s, palmY, -0.034f * s)), 0.006f); // carpal edges
            AddObs(r.TransformPoint(new Vector3(-0.026f * s, palmY, -0.034f * s)), 0.006f);
            // Same point that LateUpdate uses as the wrist, so this larger sphere covers the joint
            // where the forearm segment ends.
            AddObs(r.TransformPoint(new Vector3(0f, 0f, -0.05f)), 0.022f);                 // wrist core closes the gap to the forearm skin
            // One sphere per joint origin, plus one at each distal tip, gives 6 + 14 + 5 = 25
            // samples per hand.
            for (int i = 0; i < h.Fx.joints.Length; i++)
            {
                Transform jt = h.Fx.joints[i].t;
                float rr = 0.0085f * s;
                AddObs(jt.position, rr);
                // Indices 2, 5, 8 and 11 are the finger tips' joints and 13 is the thumb IP. For
                // example, i = 5 adds a sample 0.022*1.12 ≈ 0.0246 along that joint's +Z.
                if (i == 13 || (i < 12 && i % 3 == 2))   // distal phalange of each digit
                {
                    AddObs(jt.TransformPoint(new Vector3(0f, 0f, FingerLen[i] * s)), rr);
                }
            }
        }
        /// <summary>
        /// Appends to both lists together so their indices stay paired.
        /// </summary>
        static void AddObs(Vector3 world, float radius) { obsPos.Add(world); obsRad.Add(radius); }
        /// <summary>Largest finished-hand contact-sample overlap against solid scene geometry.</summary>
        public float HandPenetration(int a)
        {
            // Without a callback there is nothing to measure, so the result is 0.
            if (HandObstacle == null) return 0f;
            // Rewrites the shared sample lists, which is why ObstaclePush collects its own samples
            // again.
            CollectHandSamples(Hands[a]);
            float m = 0f;
            for (int i = 0; i < obsPos.Count; i++)
                m = Mathf.Max(m, HandObstacle(obsPos[i], obsRad[i]).magnitude);
            return m;
        }

        /// <summary>
        /// Requires HandObstacle to be non-null; LateUpdate calls this only when hasObs holds. The
        /// result is in body-root space, the same space as targetPos.
        /// </summary>
        Vector3 ObstaclePush(HandRig h)
        {
            // Few axis-separated passes mutually clear nearby wall/furniture shapes
            // without letting opposite faces add into an oscillating or exploded gap.
            CollectHandSamples(h); // public query above invalidates the caller's cache
            // Each pass queries every sample shifted by the push built up so far, so later passes
            // see the hand where earlier passes moved it.
            var total = Vector3.zero;
            for (int pass = 0; pass < 3; pass++)
            {
                var step = Vector3.zero;
                for (int i = 0; i < obsPos.Count; i++)
                {
                    var o = HandObstacle(obsPos[i] + total, obsRad[i]);
                    // Keeps, per axis, the single largest signed component instead of summing
                    // them. For example, samples returning (.01, 0, 0) and (.004, 0, -.002) give a
                    // step of (.01, 0, -.002), so several samples touching one wall do not
                    // multiply the push.
                    if (Mathf.Abs(o.x) > Mathf.Abs(step.x)) step.x = o.x;
                    if (Mathf.Abs(o.y) > Mathf.Abs(step.y)) step.y = o.y;
                    if (Mathf.Abs(o.z) > Mathf.Abs(step.z)) step.z = o.z;
                }
                // Stops once a pass adds less than about 3e-5 in length. Otherwise it runs at most
                // three passes.
                if (step.sqrMagnitude < 1e-9f) break;
                total += step;
            }
            // Convert the world-space point displacement back to eye-local hand components.
            return bodyRoot.InverseTransformVector(total);
        }

        /// Skips the posture smoothing on the next pose evaluation.
        public void SnapPose() => snapPose = true;

        /// <summary>Eye-local shoulder, elbow and wrist for arm 0/1 (valid after LateUpdate).</summary>
        public void GetArm(int a, out Vector3 shoulderPos, out Vector3 elbowPos, out Vector3 wristPos)
        {
            // Zero vectors until the first LateUpdate has run.
            shoulderPos = armShoulder[a];
            elbowPos    = armElbow[a];
            wristPos    = armWrist[a];
        }

        /// <summary>0 — обычная поза, 1 — предплечье поднято к глазам</summary>
        public float ArmRaise => armRaise;
        /// <summary>
        /// Smoothed 0..1 raise toward the wrist-check pose; LateUpdate updates it and the forearm
        /// display reads it.
        /// </summary>
        float armRaise;
        /// <summary>
        /// Both are null before Init, which is why SetSkinTone checks them.
        /// </summary>
        Material skinMat, nailMat;

        /// <summary>Scalar multiplier on hand albedo; limb and fingers stay one material.</summary>
        public void SetSkinTone(float k)
        {
            // Scales only the RGB of the base colours; alpha stays 1 and k is not clamped. A k of
            // 1 restores the original tone.
            if (skinMat != null) skinMat.SetColor("_Color", new Color(SkinBase.r * k, SkinBase.g * k, SkinBase.b * k, 1f));
            if (nailMat != null) nailMat.SetColor("_Color", new Color(NailBase.r * k, NailBase.g * k, NailBase.b * k, 1f));
        }

        void OnDestroy()
        {
            // Destroys only the meshes collected in handMeshes; the generated GameObjects are left
            // alone.
            for (int i = 0; i < handMeshes.Count; i++) if (handMeshes[i] != null) Object.Destroy(handMeshes[i]);
            handMeshes.Clear();
        }

        /// <summary>
        /// The leg pivot sits at hip height (0.76), so the stride rotation in LateUpdate swings the
        /// whole leg from the hip. The boot box is pushed forward 0.05 at the foot.
        /// </summary>
        Transform MakeLeg(float x, Material pants, Material boots)
        {
            var go = new GameObject("Leg"); go.transform.SetParent(bodyVis, false);
            go.transform.localPosition = new Vector3(x, 0.76f, 0);
            Gfx.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, -.38f, 0), new Vector3(.16f, .76f, .20f), pants, false);
            Gfx.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, -.715f, .05f), new Vector3(.175f, .11f, .32f), boots, false);
            return go.transform;
        }

        // ---------------------------------------------------------------- arm mesh helpers

        Transform MakeArmPart(string name, Mesh skinMesh, Mesh fabricMesh, Material skin, Material fabric)
        {
            // Parented to bodyRoot rather than HandsRoot, matching the body-root coordinates
            // PlaceSegment writes.
            var seg = new GameObject(name); seg.transform.SetParent(bodyRoot, false);
            if (skinMesh != null)   Gfx.MeshObject(seg.transform, skinMesh, skin, "Skin");
            if (fabricMesh != null) Gfx.MeshObject(seg.transform, fabricMesh, fabric, "Fabric");
            return seg.transform;
        }

        /// <summary>
        /// Built along +Y in units of segment length, because PlaceSegment sets localScale.y to the
        /// shoulder–elbow distance.
        /// </summary>
        static Mesh BuildUpperMesh()
        {
            var b = new MeshBatch();
            b.Frustum(new Vector3(0, .50f, 0), Vector3.up, .057f, .050f, 1f, 10, White32, false, true);
            b.Frustum(new Vector3(0, .93f, 0), Vector3.up, .0535f, .0535f, .14f, 10, new Color32(212, 212, 212, 255), false, true);
            return b.Build("PG_ArmUpper");
        }

        static Mesh BuildForeSkinMesh()
        {
            var b = new MeshBatch();
            // The radii follow ForeRadius exactly, 0.040→0.046 over the first 0.45 and then
            // 0.046→0.028. This lets the display grid hug this surface.
            b.Frustum(new Vector3(0, 0.225f, 0), Vector3.up, .040f, .046f, .45f, 10, White32, false, false);
            b.Frustum(new Vector3(0, 0.725f, 0), Vector3.up, .046f, .028f, .55f, 10, White32, false, true);
            return b.Build("PG_ArmForeSkin");
        }

        static Mesh BuildForeFabricMesh()
        {
            var b = new MeshBatch();
            // The first two pieces form the sleeve near the elbow end. The last frustum and box
            // make a band near the wrist end, at 0.948 of the length.
            b.Frustum(new Vector3(0, .060f, 0), Vector3.up, .054f, .052f, .13f, 10, White32, true, true);
            b.Frustum(new Vector3(0, .120f, 0), Vector3.up, .0565f, .0565f, .035f, 10, new Color32(190, 190, 190, 255), false, true);
            // Carpal band + center mark.
            b.Frustum(new Vector3(0, .948f, 0), Vector3.up, .0305f, .0295f, .075f, 10, new Color32(86, 66, 52, 255), true, true);
            b.Box(new Vector3(0, .948f, -.0318f), new Vector3(.014f, .034f, .005f), new Color32(255, 250, 235, 255));
            return b.Build("PG_ArmForeFabric");
        }

        // Forearm radius at local coordinate t.
        static float ForeRadius(float t) => t <= 0.45f
            ? Mathf.Lerp(0.040f, 0.046f, t / 0.45f)
            : Mathf.Lerp(0.046f, 0.028f, (t - 0.45f) / 0.55f);

        // Soft rim: zero at both edges, full once `margin` in from them.
        static float Soft(float f, float margin) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f / margin)) *
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - f) / margin));

        // Cylindrical quad grid conforming to the forearm frustum.
        // Both faces get procedural rims: alpha on the inlay, colour on the display.
        static Mesh BuildArmDisplayMesh(float lift, bool inlay)
        {
            // The grid is 15 × 7 vertices: sides steps along the forearm and rows steps around it.
            const int sides = 14, rows = 6;
            // Half of ArmArcDeg in radians, so the grid spans ±64° around the forearm.
            const float arc = Mathf.Deg2Rad * (ArmArcDeg * 0.5f);
            var v = new Vector3[(sides + 1) * (rows + 1)];
            var u = new Vector2[v.Length];
            var c = new Color32[v.Length];
            for (int i = 0; i <= sides; i++)
            {
                // f runs 0..1 along the grid and t maps it to the ArmT0..ArmT1 slice of the
                // forearm. Lift keeps the surface just outside the skin radius.
                float f = (float)i / sides, t = Mathf.Lerp(ArmT0, ArmT1, f);
                float r = ForeRadius(t) + lift;
                for (int j = 0; j <= rows; j++)
                {
                    float vv = (float)j / rows, a = Mathf.Lerp(-arc, arc, vv);
                    int k = i * (rows + 1) + j;
                    // Angle 0 lies on local +Z, so the display is centred on the forearm's +Z
                    // face. PlaceSegment aims that face along its normal hint.
                    v[k] = new Vector3(Mathf.Sin(a) * r, t, Mathf.Cos(a) * r);
                    // U covers ArmU0..ArmU1 along the forearm and V covers 0..1 around it.
                    u[k] = new Vector2(Mathf.Lerp(ArmU0, ArmU1, f), vv);
                    // Soft(x, m) is SmoothStep(x/m) times SmoothStep((1-x)/m). At the grid centre
                    // (f = vv = 0.5) the inlay alpha is 255; at f = 0.05 the along-length display
                    // factor is Soft(0.05, 0.10) = 0.5.
                    if (inlay)
                        c[k] = new Color32(255, 255, 255, (byte)(255 * Soft(f, 0.22f) * Soft(vv, 0.5f)));
                    else
                        c[k] = new Color32((byte)(255 * Soft(f, 0.10f) * Soft(vv, ArmU0)), (byte)(255 * Soft(f, 0.10f) * Soft(vv, ArmU0)), (byte)(255 * Soft(f, 0.10f) * Soft(vv, ArmU0)), 255);
                }
            }
            // Two triangles per cell give 14 × 6 × 6 = 504 indices.
            var tri = new int[sides * rows * 6]; int n = 0;
            for (int i = 0; i < sides; i++) for (int j = 0; j < rows; j++)
            {
                // a and b are neighbours around the forearm; d and e are the same two vertices one
                // step further along it.
                int a = i * (rows + 1) + j, b = a + 1, d = a + (rows + 1), e = d + 1;
                tri[n++] = a; tri[n++] = e; tri[n++] = d;
                tri[n++] = a; tri[n++] = b; tri[n++] = e;
            }
            var mesh = new Mesh { name = "PG_ArmDisplay", vertices = v, uv = u, colors32 = c, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }

        void BuildArmDisplay()
        {
            // The dark translucent inlay sits .0016 above the skin and the display .0034 above it,
            // so the display surface lies just outside the inlay.
            var inlayMat = Gfx.Unlit(new Color(.025f, .015f, .012f, .93f), null, false, true);
            armInlay = Gfx.MeshObject(fore[0], BuildArmDisplayMesh(.0016f, true), inlayMat, "HealthInlay");
            armDisplayMat = Gfx.Unlit(new Color(.9f, .9f, .9f, 1f), null, true, false);
            armDisplayMat.SetFloat("_AlphaOne", 1f);
            armDisplay = Gfx.MeshObject(fore[0], BuildArmDisplayMesh(.0034f, false), armDisplayMat, "HealthDisplay");
            // The meshes were created inside BuildArmDisplayMesh, so they are fetched back here to
            // be freed in OnDestroy.
            handMeshes.Add(armInlay.GetComponent<MeshFilter>().sharedMesh);
            handMeshes.Add(armDisplay.GetComponent<MeshFilter>().sharedMesh);
            // Both start hidden; UpdateArmDisplay turns them on together.
            armInlay.SetActive(false); armDisplay.SetActive(false);
        }

        GameObject armDisplay, armInlay;
        Material armDisplayMat;

        /// <summary>
        /// Shows the display only when a health bar exists, the raise exceeds ArmU0 (0.2), the body
        /// is not hidden, and the bar has a texture after Request.
        /// </summary>
        void UpdateArmDisplay(float raise)
        {
            // Null until Init has built the display.
            if (armDisplay == null) return;
            GameManager gm = GameManager.Instance;
            FeatherHealthBar bar = gm != null ? gm.Bar : null;
            bool want = bar != null && raise > ArmU0 && !HideBody;
            if (want)
            {
                // Requested again every frame the display is wanted, and the texture is checked
                // right after.
                bar.Request(ArmPxW, ArmPxH);
                RenderTexture tex = bar.Texture;
                if (tex == null) want = false;
                else if (armDisplayMat.mainTexture != tex) armDisplayMat.mainTexture = tex;
            }
            // Toggles only on change, and the inlay always follows the display's state.
            if (armDisplay.activeSelf != want) { armDisplay.SetActive(want); armInlay.SetActive(want); }
            if (want)
            {
                // Brightness ramps with the raise. For example, a raise of 0.525 gives g = 0.5 and
                // a colour of 0.45 grey; 0.85 and above gives full 0.9.
                float g = Mathf.InverseLerp(ArmU0, .85f, raise);
                armDisplayMat.SetColor("_Color", new Color(.9f * g, .9f * g, .9f * g, 1f));
            }
        }

        // ---------------------------------------------------------------- phalanx skins

        public class HandRig
        {
            /// <summary>
            /// -1 for the left hand and +1 for the right; it mirrors every sideways offset in the
            /// hand, pose and elbow code.
            /// </summary>
            public float Side;
            public Transform Root, Palm;
            public PalmShot.HandFx Fx;       // per-joint base pose + proc curl basis (per-instance)
            public float[] CurlMax, CurlExt; // deg flexion (curled) and extension (open) per joint
            public float[] BaseY;            // yaw per joint

            public Vector3 Pos;             // рука в eye-local
            /// <summary>
            /// Pos, Rot and Open are the smoothed state that LateUpdate eases toward each frame's
            /// target. Open runs from 0 (CurlMax, curled) to 1 (CurlExt, extended).
            /// </summary>
            public Quaternion Rot = Quaternion.identity;
            public float Open = ReadyOpen;
        }

        /// <summary>
        /// Builds a ring of quads between two elliptical cross-sections, at start and at
        /// start+axis*length. xDir should be perpendicular to axis for a true ellipse; every caller
        /// here passes perpendicular pairs.
        /// </summary>
        static void Taper(MeshBatch b, Vector3 start, Vector3 axis, Vector3 xDir,
                               float rx0, float ry0, float rx1, float ry1, float length, int sides,
                               Color32 col, bool capStart, bool capEnd)
        {
            axis.Normalize();
            Vector3 bn = xDir.normalized, bt = Vector3.Cross(axis, bn);
            Vector3 s = start, e = start + axis * length;
            // The half-step offset puts the first vertex at 22.5° with 8 sides, so flat faces, not
            // vertices, lie on the main axes.
            float step = Mathf.PI * 2 / sides, half = step * .5f; // chamfer: 22.5° vertices, 45° faces
            for (int i = 0; i < sides; i++)
            {
                float a0 = half + i * step, a1 = a0 + step;
                float cos0 = Mathf.Cos(a0), sin0 = Mathf.Sin(a0), cos1 = Mathf.Cos(a1), sin1 = Mathf.Sin(a1);
                Vector3 s0 = s + bn * (cos0 * rx0) + bt * (sin0 * ry0), s1 = s + bn * (cos1 * rx0) + bt * (sin1 * ry0);
                Vector3 e0 = e + bn * (cos0 * rx1) + bt * (sin0 * ry1), e1 = e + bn * (cos1 * rx1) + bt * (sin1 * ry1);
                b.Quad(s1, e1, e0, s0, col);
                // Each cap is a triangle fan to the section centre; an open end leaves the ring
                // hollow.
                if (capEnd) b.Tri(e, e0, e1, col);
                if (capStart) b.Tri(s, s1, s0, col);
            }
        }

        /// <summary>
        /// Two stacked tapers: the first 60% of the height narrows to 78% of the base radii, and
        /// the last 40% narrows to 40% and is capped. The base stays open.
        /// </summary>
        static void Dome(MeshBatch b, Vector3 start, Vector3 axis, Vector3 xDir, float rx, float ry, float height, Color32 col)
        {
            Vector3 a = axis.normalized;
            Taper(b, start, a, xDir, rx, ry, rx * .78f, ry * .78f, height * .6f, 8, col, false, false);
            Taper(b, start + a * (height * .6f), a, xDir, rx * .78f, ry * .78f, rx * .4f, ry * .4f, height * .4f, 8, col, false, true);
        }

        // Закруглённый клин сгиба; arch подровнивает верхнюю грань для плоскостей распрямления.
        static void Wedge(MeshBatch b, float z0, float w0, float t0, float z1, float w1, float t1, float arch, Color32 col)
        {
            // Rectangular sections of half-width w and half-thickness t sit at z0 and z1. Ridge
            // points j and k are raised by arch along the top centre.
            Vector3 a = new Vector3(-w0, -t0, z0), c = new Vector3(w0, -t0, z0), d = new Vector3(w0, t0, z0), e = new Vector3(-w0, t0, z0);
            Vector3 f = new Vector3(-w1, -t1, z1), g = new Vector3(w1, -t1, z1), h = new Vector3(w1, t1, z1), i = new Vector3(-w1, t1, z1);
            Vector3 j = new Vector3(0f, t0 + arch, z0), k = new Vector3(0f, t1 + arch, z1);
            // The top is split into two quads through the ridge, then the bottom, the two sides
            // and both end faces follow.
            b.Quad(e, i, k, j, col); b.Quad(j, k, h, d, col);
            b.Quad(a, c, g, f, col); b.Quad(c, d, h, g, col); b.Quad(a, f, i, e, col); b.Quad(a, e, d, c, col); b.Quad(f, g, h, i, col);
        }

        /// <summary>
        /// A knuckle flare (20% of the length, 16% for distal) narrows from swell × thickness to
        /// the shaft. The shaft runs to 1.03 × len, slightly past where the next joint starts. The
        /// distal shaft tapers in four steps; at len 0.0224 the breaks are ≈ .0036, .0139, .0188
        /// and .0213, and the tip ends at .0231.
        /// </summary>
        static Mesh BuildPhalanxMesh(string name, bool distal, float len, float th, float swell)
        {
            var b = new MeshBatch();
            // Half-width is half the thickness and half-height is 0.45 of it. AddNail uses the
            // same 0.45 to sit on the top surface.
            float tw = th * .5f, tt = th * .45f;
            float knuckleLen = len * (distal ? .16f : .20f);
            var axis = Vector3.forward;
            var across = Vector3.right;
            Taper(b, Vector3.zero, axis, across, tw * swell, tt * swell, tw, tt, knuckleLen, 8, SkinKnuckle, true, false);
            if (!distal)
            {
                Taper(b, axis * knuckleLen, axis, across, tw, tt, tw * .88f, tt * .88f, len * 1.03f - knuckleLen, 8, White32, false, true);
            }
            else
            {
                float r1 = len * .62f, r2 = len * .84f, r3 = len * .95f;
                Taper(b, axis * knuckleLen, axis, across, tw, tt, tw * .92f, tt * .92f, r1 - knuckleLen, 8, White32, false, false);
                Taper(b, axis * r1, axis, across, tw * .92f, tt * .92f, tw * .80f, tt * .78f, r2 - r1, 8, White32, false, false);
                Taper(b, axis * r2, axis, across, tw * .80f, tt * .78f, tw * .56f, tt * .52f, r3 - r2, 8, White32, false, false);
                Taper(b, axis * r3, axis, across, tw * .56f, tt * .52f, tw * .26f, tt * .24f, len * 1.03f - r3,
                      8, SkinPalm, false, true);
            }
            return b.Build(name);
        }

        /// <summary>
        /// The mesh index is digit*3 + phalanx, matching FingerLen and the joint order in
        /// BuildHand. Indices 12 and 13 are the thumb's two segments with their own thickness and
        /// swell.
        /// </summary>
        Mesh[] BuildPhalanxMeshes()
        {
            float s = HandScale;
            float[] swell = { 1.08f, 1.1f, 1.1f };
            var outMesh = new Mesh[FingerLen.Length];
            for (int d = 0; d < 4; d++) for (int i = 0; i < 3; i++)
            {
                int idx = d * 3 + i;
                outMesh[idx] = BuildPhalanxMesh("PG_Phalanx" + idx, i == 2, FingerLen[idx] * s, PhalanxThick[i] * s, swell[i]);
            }
            outMesh[12] = BuildPhalanxMesh("PG_Phalanx12", false, FingerLen[12] * s, .019f * s, 1.22f);
            outMesh[13] = BuildPhalanxMesh("PG_Phalanx13", true, FingerLen[13] * s, .017f * s, 1.10f);
            handMeshes.AddRange(outMesh);
            return outMesh;
        }

        // ---------------------------------------------------------------- palm mesh

        Mesh BuildPalmMesh(float side, float s)
        {
            var b = new MeshBatch();
            var n = Vector3.up;          // local +y of the palm block
            var palmN = Vector3.down;
            var fwd = Vector3.forward;
            // Squat trapezoid carpus.
            Wedge(b, -.045f * s, .031f * s, .0105f * s, .045f * s, .043f * s, .013f * s, .0014f * s, White32);
            for (int i = 0; i < 4; i++) // МФС ridges: dorsal volume only
            {
                // These x values (-.027, -.009, .009, .027, mirrored by side) equal the
                // finger-root x in BuildHand, so each ridge sits behind a finger.
                float x = side * (-.027f + .018f * i) * s;
                // Ridges rise most near the middle. With s = 1, |x| = .009 adds ≈ .00109, while
                // |x| = .027 adds ≈ .00046.
                float rise = .0014f * (1f - Mathf.Abs(x) / (.04f * s)) * s;
                Dome(b, new Vector3(x, .012f * s + rise, .039f * s), n, fwd, 0.0066f * s, 0.0072f * s, 0.0052f * s,
                     SkinKnuckle);
                b.Box(new Vector3(x, .0107f * s + rise, -0.003f * s), new Vector3(.0032f, .003f, .066f) * s,
                      SkinKnuckle);
            }
            // Placed at -side, the same side as the thumb root in BuildHand.
            Dome(b, new Vector3(-side * .024f * s, .0098f * s + .00056f * s, -.038f * s), n, fwd, 0.0055f * s, 0.0055f * s,
                 0.0048f * s, SkinKnuckle); // thumb carpometacarpal bump
            // Pads use palmN (down), so they bulge from the palm underside rather than the back of
            // the hand.
            Dome(b, new Vector3(side * .021f * s, -.0102f * s, -.014f * s), palmN, fwd, 0.022f * s, 0.011f * s, 0.0042f * s,
                 SkinPalm); // fat pad, ulnar border of the carpus
            Dome(b, new Vector3(-side * .030f * s, -.010f * s, .004f * s), palmN, fwd, 0.018f * s, 0.0065f * s, 0.0032f * s,
                 SkinPalm); // thumb-side pad
            b.Box(new Vector3(0f, -.0121f * s, .012f * s), new Vector3(.05f, .0011f, .0022f) * s, SkinCrease);
            b.Box(new Vector3(-side * .010f * s, -.0115f * s, -.012f * s), new Vector3(.03f, .0011f, .0022f) * s, SkinCrease);
            // The side sign picks the L or R suffix; each hand gets its own mirrored mesh.
            var mesh = b.Build("PG_HandPalm" + (side > 0 ? "R" : "L"));
            handMeshes.Add(mesh);
            return mesh;
        }

        void AddNail(Transform joint, float len, float th)
        {
            // Equals the phalanx's half-thickness from BuildPhalanxMesh, so the nail rests on the
            // dorsal face slightly past the middle of the segment.
            float proud = th * .45f;
            var n = Gfx.Prim(PrimitiveType.Cube, joint, new Vector3(0f, proud * .93f, len * .54f),
                             new Vector3(th * .56f, .0016f * HandScale, len * .52f), nailMat, false);
            n.name = "Nail";
        }

        HandRig BuildHand(int side, Material skin, Mesh[] phalanx)
        {
            // Hand index 0 becomes Side -1 and index 1 becomes +1, mirroring every x offset below.
            float s = side == 0 ? -1f : 1f;
            float hs = HandScale;
            var h = new HandRig { Side = s };
            var r = new GameObject(side == 0 ? "HandL" : "HandR"); h.Root = r.transform;
            h.Root.SetParent(HandsRoot, false);
            Gfx.MeshObject(h.Root, BuildPalmMesh(s, hs), skin, "PalmMesh");

            var g = new GameObject("Palm"); h.Palm = g.transform;
            h.Palm.SetParent(h.Root, false);
            // Palm sits on the underside. Its LookRotation points local +Z down out of the palm
            // and +Y toward the fingers; this transform goes into Fx.palm.
            h.Palm.localPosition = new Vector3(0f, -.013f * hs, 0f);
            h.Palm.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            int n = FingerLen.Length;
            h.CurlMax = new float[n]; h.CurlExt = new float[n]; h.BaseY = new float[n];
            h.Fx = new PalmShot.HandFx { palm = h.Palm, joints = new PalmShot.FingerJoint[n] };
            // Per-phalanx flexion limits in degrees; the small negative extensions let an open
            // hand bend slightly backward.
            float[] mx = { 84f, 98f, 64f }, ext = { -4f, -2f, -2f };
            int id = 0;
            for (int f = 0; f < 4; f++)
            {
                float x = s * (-.027f + .018f * f);
                var parent = h.Root;
                // Each chain starts at its knuckle. Every next joint sits len along its parent's
                // +Z, so it inherits the parent's curl.
                Vector3 off = new Vector3(x * hs, 0f, .043f * hs);
                for (int i = 0; i < 3; i++)
                {
                    float len = FingerLen[id] * hs;
                    var jt = MakeJoint(parent, off);
                    Gfx.MeshObject(jt, phalanx[id], skin, "Phalanx");
                    if (i == 2) AddNail(jt, len, PhalanxThick[i] * hs); // ногти растут из дистального конца
                    h.CurlMax[id] = mx[i]; h.CurlExt[id] = ext[i]; h.BaseY[id] = 0f;
                    SetFxJoint(h, id, jt); parent = jt; off = new Vector3(0f, 0f, len); id++;
                }
            }
            // The thumb root sits on the -s side, under the palm and toward the wrist, and is
            // yawed by BaseY (-s*32°).
            var thumb = MakeJoint(h.Root, new Vector3(-s * .045f * hs, -.004f * hs, -.010f * hs));
            Gfx.MeshObject(thumb, phalanx[12], skin, "Phalanx");
            // The thumb MCP flexes at most 44° and does not hyperextend.
            h.CurlMax[12] = 44; h.CurlExt[12] = 0; h.BaseY[12] = -s * 32f;
            SetFxJoint(h, 12, thumb);
            var ip = MakeJoint(thumb, new Vector3(0, 0, FingerLen[12] * hs));
            Gfx.MeshObject(ip, phalanx[13], skin, "Phalanx");
            AddNail(ip, FingerLen[13] * hs, .017f * hs);
            h.CurlMax[13] = 62; h.CurlExt[13] = -6; h.BaseY[13] = 0;
            SetFxJoint(h, 13, ip);
            return h;
        }

        static Transform MakeJoint(Transform parent, Vector3 localPos)
        {
            var g = new GameObject("Joint"); g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            return g.transform;
        }

        static void SetFxJoint(HandRig h, int i, Transform jt)
        {
            // openAngle and baseRot start neutral; FinishJoints fills openAngle and SetFingerBase
            // fills baseRot.
            h.Fx.joints[i] = new PalmShot.FingerJoint { t = jt, openAngle = 0f, baseRot = Quaternion.identity };
        }

        static void FinishJoints(HandRig h)
        {
            for (int i = 0; i < h.Fx.joints.Length; i++)
            {
                // The curl at ReadyOpen. For a proximal finger joint: lerp(84, -4, .72) = 20.64°,
                // minus -4 gives 24.64, times 1.1 gives 27.1, and the sign makes openAngle -27.1.
                float deg = Mathf.Lerp(h.CurlMax[i], h.CurlExt[i], ReadyOpen);
                h.Fx.joints[i].openAngle = -(deg - h.CurlExt[i]) * 1.1f;
            }
        }

        static void SetFingerBase(HandRig h, float open)
        {
            for (int i = 0; i < h.Fx.joints.Length; i++)
            {
                // Flexion about local X, then yaw.
                var bq = Quaternion.Euler(Mathf.Lerp(h.CurlMax[i], h.CurlExt[i], open), h.BaseY[i], 0f);
                // Both the stored base and the live local rotation are overwritten every call. For
                // example, a middle phalanx at open .72 gets lerp(98, -2, .72) = 26° of flexion.
                h.Fx.joints[i].baseRot = bq;
                h.Fx.joints[i].t.localRotation = bq;
            }
        }

        // ---------------------------------------------------------------- pose math

        public static Quaternion HandSlerp(Quaternion a, Quaternion b, float u, float side)
        {
            // Turns under 110° use a plain slerp; larger ones go through an intermediate roll.
            if (Quaternion.Angle(a, b) < 110f) return Quaternion.Slerp(a, b, u);
            // large turns pass through a 90° roll toward the hand's side
            var fwd = a * Vector3.forward;
            // Two candidates roll ±90° about the hand's forward axis.
            var c1 = Quaternion.AngleAxis(90, fwd) * a;
            var c2 = Quaternion.AngleAxis(-90, fwd) * a;
            // Chooses the candidate whose up vector leans furthest toward this hand's side along
            // x.
            float s1 = side * (c1 * Vector3.up).x;
            float s2 = side * (c2 * Vector3.up).x;
            var mid = s1 >= s2 ? c1 : c2;
            float l1 = Quaternion.Angle(a, mid), l2 = Quaternion.Angle(mid, b);
            // f is the share of the total angle spent on the first leg, so u moves at a steady
            // angular rate. For example, with l1 = 90 and l2 = 60, f = 0.6, and u = 0.3 slerps
            // halfway from a to mid.
            float f = l1 / Mathf.Max(.001f, l1 + l2);
            return u < f ? Quaternion.Slerp(a, mid, u / f) : Quaternion.Slerp(mid, b, (u - f) / (1 - f));
        }

        // pos eye-local (palm base), rot eye-local, открытость 0..1
        void ComputePose(float sx, float ld, float attackW, out Vector3 pos, out Quaternion rot, out float open)
        {
            // Guard orientation: fingers mostly up, tilted outward by sx.
            var guardL = Quaternion.LookRotation(new Vector3(sx * .14f, 1f, .30f),
                                                 new Vector3(sx * .15f, 0, -1));
            var presentL = Quaternion.LookRotation(new Vector3(-sx * .05f, -.6f, 1f), new Vector3(sx * 1f, .2f, 0));
            // ld moves the hand from the guard position down and back to the lowered one, and
            // closes it from ReadyOpen to .45.
            pos = Vector3.Lerp(new Vector3(sx * .25f, 1.38f, 0.45f), new Vector3(sx * .21f, 1.14f, .30f), ld);
            rot = Quaternion.Slerp(guardL, presentL, ld);
            open = Mathf.Lerp(ReadyOpen, .45f, ld);

            // contexts override the guard
            bool cov = DebugPose == 1 || p != null && p.Hero.Covered;
            bool exh = DebugPose == 2 || p != null && p.Exhaling;
            bool inh = DebugPose == 3 || p != null && p.Inhaling;
            if (cov)
            {
                pos = new Vector3(sx * .07f, 1.25f, .25f);
                rot = Quaternion.LookRotation(new Vector3(-sx, .25f, 0.1f), Vector3.forward);
                open = .4f;
            }
            else if (exh)
            {
                pos = new Vector3(sx * .14f, 1.40f, .66f);
                rot = Quaternion.LookRotation(new Vector3(-sx * .1f, .35f, 1f), new Vector3(0, -.7f, -.3f));
                open = .75f;
            }
            else if (inh)
            {
                pos = new Vector3(sx * .11f, 1.27f, .23f);
                rot = Quaternion.LookRotation(new Vector3(-sx * .35f, .15f, 1f), Vector3.down);
                open = .2f;
            }

            // shockwave: hands swing forward, palms to the far side
            if (attackW > .01f)
            {
                // The attack blends on top of whichever pose was chosen above, ending at openness
                // .72.
                var att = new Vector3(sx * .22f, 1.43f, .58f);
                var armed = Quaternion.LookRotation(new Vector3(sx * .1f, 1, .1f), new Vector3(sx * .1f, 0, -1));
                pos = Vector3.Lerp(pos, att, attackW);
                rot = Quaternion.Slerp(rot, armed, attackW);
                open = Mathf.Lerp(open, .72f, attackW);
            }
        }

        // Wrist check pose, pitched with the head; also returns the matching elbow.
        static void CheckPose(float pitchDeg, out Vector3 palmPos, out Quaternion rot, out Vector3 elbow)
        {
            // Every offset is rotated by the head pitch around EyeLocal, so the check pose follows
            // the view.
            var pitch = Quaternion.Euler(pitchDeg, 0f, 0f);
            var palmFwd = new Vector3(.93f, .12f, .34f).normalized;
            var wrist = new Vector3(.085f, -.125f, .40f);
            // The forearm runs along palmFwd: the elbow is ForeLen behind the wrist, and the
            // returned palm point is .05 beyond it.
            elbow = wrist - palmFwd * ForeLen;
            palmPos = EyeLocal + pitch * (wrist + palmFwd * .05f);
            elbow = EyeLocal + pitch * elbow;
            rot = pitch * Quaternion.LookRotation(palmFwd, new Vector3(0, .2f, 1f));
        }

        // ---------------------------------------------------------------- frame loop

        // -------- анимация

        void LateUpdate()
        {
            // Nothing can be posed until Init has set both fields.
            if (p == null || bodyRoot == null) return;
            // dt is capped at 50 ms so the exponential smoothing cannot jump after a hitch. At 60
            // fps, 1 - exp(-14·dt) ≈ 0.21.
            float dt = Mathf.Min(Time.deltaTime, .05f);
            float ld = p.LookDownT;
            float attackW = Combat != null ? Combat.PoseWeight : 0f;

            // localEulerAngles gives 0..360, so this maps it to -180..180. Positive means the head
            // is tilted down.
            float pitch = p.Head.localEulerAngles.x; if (pitch > 180) pitch -= 360;
            // The torso and legs show only when looking down past 12°, during look-down, or while
            // inhaling.
            bool showAll = !HideBody && (pitch > 12f || ld > .02f || p.Inhaling);
            if (bodyVis != null && bodyVis.gameObject.activeSelf != showAll) bodyVis.gameObject.SetActive(showAll);

            // hands follow the head when looking up; the override pose stays level
            var handPitch = Quaternion.Euler(-Mathf.Clamp(-pitch, 0f, 80f) * .92f, 0f, 0f);
            // At OverrideW 1 the hands ignore head pitch entirely.
            if (OverrideW > .001f) handPitch = Quaternion.Slerp(handPitch, Quaternion.identity, OverrideW);

            bool posed = DebugPose != 0 || p.Inhaling || p.Exhaling || p.Hero.Covered;
            // Any context pose, hidden body or strong override cancels the raise. Otherwise pitch
            // ramps it from 24° to 48°, so 36° targets 0.5.
            float raiseTarget = (HideBody || OverrideW > .5f || posed) ? 0f : Mathf.InverseLerp(24f, 48f, pitch);
            // An attack weight of 0.667 or more zeroes the raise target.
            raiseTarget *= 1f - Mathf.Clamp01(attackW * 1.5f); // no raise during the attack
            armRaise = Mathf.Lerp(armRaise, raiseTarget, 1f - Mathf.Exp(-9f * dt));
            // Small values are snapped to exactly 0, because the check blend and display tests
            // compare against .001. Above .85 the game manager is told to narrate.
            if (armRaise < .001f) armRaise = 0f;
            // Narrate when the hero holds the display up.
            if (armRaise > .85f && GameManager.Instance != null)
                GameManager.Instance.Think("arm", "На руке — мой свет. Пока он горит, я жив.");
            float move = p.MoveAmount;
            float ph = p.WalkPhase;
            // Smoothstepped so the check pose eases in and out at both ends.
            float checkW = Mathf.SmoothStep(0f, 1f, armRaise);
            var checkElbow = Vector3.zero; // elbow of the check pose
            for (int i = 0; i < 2; i++)
            {
                var h = Hands[i];
                float sx = h.Side;
                ComputePose(sx, ld, attackW, out Vector3 pos, out Quaternion rotL, out float open);
                // Only the left hand (index 0) performs the wrist check.
                if (i == 0 && armRaise > .001f)
                {
                    CheckPose(pitch, out Vector3 cp, out Quaternion cr, out checkElbow);
                    pos = Vector3.Lerp(pos, cp, checkW);
                    rotL = Quaternion.Slerp(rotL, cr, checkW);
                    open = Mathf.Lerp(open, .62f, checkW);
                }

                // ---- pose override
                if (OverrideW > .001f)
                {
                    // The override is blended after the check pose, so at full weight it replaces
                    // both.
                    pos = Vector3.Lerp(pos, OverridePos[i], OverrideW);
                    rotL = Quaternion.Slerp(rotL, OverrideRot[i], OverrideW);
                    open = Mathf.Lerp(open, OverrideOpen[i], OverrideW);
                }

                // walking: hands swing opposite the legs
                float swing = move * (1f - .8f * armRaise * (i == 0 ? 1f : 0f));
                // The bob runs at twice the walk frequency. The i*π offset puts the two hands in
                // opposite phase.
                pos.y += Mathf.Sin(ph * 2 + i * Mathf.PI) * 0.03f * swing;
                pos.z += Mathf.Cos(ph + i * Mathf.PI) * 0.04f * swing;
                pos.x += Mathf.Sin(ph) * 0.014f * swing * sx;
                rotL *= Quaternion.Euler(0, 0, Mathf.Sin(ph + i * Mathf.PI) * 6f * swing);

                // headset jitter
                pos.y += Mathf.Sin(Time.time * 1.6f + i) * 0.004f;

                // The forced snap uses factor 1, so the first pose lands exactly with no easing.
                float pt = snapPose ? 1f : 1f - Mathf.Exp(-14f * dt);
                float rt = snapPose ? 1f : 1f - Mathf.Exp(-12f * dt);
                h.Pos = Vector3.Lerp(h.Pos, pos, pt);
                h.Rot = Quaternion.Slerp(h.Rot, rotL, rt);
                h.Open = Mathf.Lerp(h.Open, open, rt);

                // Pitch about the eye, then cap the reach from the shoulder.
                Vector3 targetPos = EyeLocal + handPitch * (h.Pos - EyeLocal);
                // targetPos was pitched about the eye on the line above, and the rotation gets the
                // same pitch here.
                Quaternion targetRot = handPitch * h.Rot;
                // The shoulder anchor moves by ShoulderShift only as far as the override weight
                // allows.
                Vector3 fromShoulder = targetPos - (shoulder[i] + ShoulderShift * OverrideW);
                float reach = MaxReach + OverrideW * .25f;
                // Keeps the direction and caps the distance. For example, a target 1.0 from the
                // shoulder with no override is pulled in to 0.84.
                if (fromShoulder.magnitude > reach)
                    targetPos = shoulder[i] + ShoulderShift * OverrideW + fromShoulder.normalized * reach;
                // Converts body-root space to HandsRoot's local space, which sits at EyeLocal.
                h.Root.localPosition = targetPos - EyeLocal;
                h.Root.localRotation = targetRot;

                // Fingers must be posed before ObstaclePush, because the contact samples read
                // joint world positions.
                SetFingerBase(h, h.Open);
                // Static obstacle field (solid only) during the override: push out of
                // contact, then re-check once. A shrinking push eases off instead of popping.
                bool hasObs = HandObstacle != null && OverrideW > .5f;
                // Obstacle pushes run only when a callback exists and the override is dominant
                // (above .5).
                Vector3 push = hasObs ? ObstaclePush(h) : Vector3.zero;
                Vector3 prev = handPush[i];
                // A growing push applies at once, while a shrinking one eases at rate 14. For
                // example, from .02 to 0 at 60 fps it becomes ≈ .0158.
                Vector3 pe = push.sqrMagnitude >= prev.sqrMagnitude
                    ? push : Vector3.Lerp(prev, push, 1f - Mathf.Exp(-14f * dt));
                // Pushes under 1e-5 in length are dropped, and the stored push resets to zero.
                if (pe.sqrMagnitude > 1e-10f)
                {
                    targetPos += pe;
                    h.Root.localPosition = targetPos - EyeLocal;
                    if (hasObs)
                    {
                        // Samples again from the moved hand, allowing up to three more passes for
                        // contact revealed by the first push.
                        Vector3 extra = ObstaclePush(h);
                        if (extra.sqrMagnitude > 1e-10f)
                        {
                            // The extra push joins pe, so next frame's easing starts from the full
                            // displacement.
                            targetPos += extra; pe += extra;
                            h.Root.localPosition = targetPos - EyeLocal;
                        }
                    }
                }
                else pe = Vector3.zero;
                handPush[i] = pe;
            }
            // Cleared after both hands, so one SnapPose call affects exactly one frame.
            snapPose = false; // single forced install consumed

            if (Combat != null)
            {
                // Ticked after the hand roots and fingers are final for this frame and before the
                // arm segments are placed.
                Combat.Tick(dt);
            }

            for (int i = 0; i < 2; i++)
            {
                var h = Hands[i];
                float sx = h.Side;
                // The wrist is 5 cm behind the hand root along its -Z, the same point as the wrist
                // contact sample, expressed in body-root space.
                Vector3 wrist = bodyRoot.InverseTransformPoint(h.Root.TransformPoint(new Vector3(0f, 0f, -0.05f)));
                Vector3 shoulderPos = shoulder[i] + ShoulderShift * OverrideW;
                // Without an override the elbow is a fixed offset from the midpoint: lowered,
                // pushed outward and back. No IK is solved, and the segments stretch to fit.
                Vector3 elbow = (shoulderPos + wrist) * .5f
                                        + new Vector3(sx * .07f, -.11f, -.04f);
                if (OverrideW > .001f)
                {
                    Vector3 chord = wrist - shoulderPos;
                    // Uses 97% of the total arm length (0.5917). For example, a chord of .65 gives
                    // an excess of .0583, and the shoulder slides that far toward the wrist, at
                    // most .14.
                    float excess = chord.magnitude - (UpperLen + ForeLen) * .97f;
                    var protracted = excess > 0f ? shoulderPos + chord.normalized * Mathf.Min(excess, Protraction) : shoulderPos;
                    // The pole points outward, down and back, so the elbow bends that way.
                    var solved = SolveElbow(protracted, wrist, UpperLen, ForeLen, new Vector3(sx * .55f, -1f, -.45f));
                    elbow = Vector3.Lerp(elbow, solved, OverrideW);
                    shoulderPos = Vector3.Lerp(shoulderPos, protracted, OverrideW);
                }
                armShoulder[i] = shoulderPos;
                armElbow[i] = elbow;
                armWrist[i] = wrist;
                // The check elbow is blended only after the arm arrays are stored.
                if (i == 0 && checkW > .001f) elbow = Vector3.Lerp(elbow, checkElbow, checkW);
                // The hand's local down direction, in body-root space, becomes the forearm's +Z
                // hint, the face where the display is centred.
                Vector3 fwdL = bodyRoot.InverseTransformDirection(h.Root.TransformDirection(Vector3.down));
                if (i == 0 && checkW > .001f)
                { // reveal: turn the forearm's display toward the eye
                    // During the check, that face is turned toward the eye by checkW.
                    Vector3 toEye = (EyeLocal - (elbow + wrist) * .5f).normalized;
                    fwdL = Vector3.Slerp(fwdL, toEye, checkW);
                }
                // The upper arm faces backward with no display to orient.
                PlaceSegment(upper[i], shoulderPos, elbow, Vector3.back, ArmScale);
                PlaceSegment(fore[i], elbow, wrist, fwdL, ArmScale);
            }

            // The legs swing ±30° at full movement, opposite each other, on the same walk phase as
            // the hands.
            float stride = Mathf.Sin(ph) * 30f * move;
            legL.localRotation = Quaternion.Euler(stride, 0, 0);
            legR.localRotation = Quaternion.Euler(-stride, 0, 0);
            // Runs last so it sees this frame's final armRaise.
            UpdateArmDisplay(armRaise);
        }

        // ---------------------------------------------------------------- IK primitives

        /// Two-bone IK: elbow for shoulder s, wrist w and bone lengths l1/l2, bent toward the pole.
        public static Vector3 SolveElbow(Vector3 s, Vector3 w, float l1, float l2, Vector3 pole)
        {
            // All inputs are in one space, and the elbow comes back in that space.
            Vector3 dv = w - s;
            float d = dv.magnitude;
            // With the shoulder and wrist coincident there is no arm axis, so the elbow is placed
            // l1 along the pole.
            if (d < 1e-4f) return s + pole.normalized * l1;
            Vector3 dir = dv / d;
            // Clamps the distance into the reachable range so the square root stays real. With
            // lengths .31 and .30, d stays within .02..≈.6088.
            d = Mathf.Clamp(d, Mathf.Abs(l1 - l2) + 0.01f, (l1 + l2) * .998f);
            // a is how far along shoulder→wrist the elbow projects, from the law of cosines. For
            // example, d = .5 gives a ≈ .2561 and h ≈ .1747.
            float a = (l1 * l1 - l2 * l2 + d * d) / (2f * d);
            float h = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - a * a));
            // Only the pole's component perpendicular to the arm sets the bend direction.
            Vector3 proj = pole - dir * Vector3.Dot(pole, dir);
            // When the pole lies along the arm, only its sideways x part is tried; if that also
            // vanishes, a perpendicular is built from world forward.
            if (proj.sqrMagnitude < 1e-4f) proj = new Vector3(pole.x, 0f, 0f) - dir * Vector3.Dot(new Vector3(pole.x, 0f, 0f), dir); // pole ∥ arm (raised hand)
            if (proj.sqrMagnitude < 1e-6f) proj = Vector3.Cross(dir, Vector3.forward);
            return s + dir * a + proj.normalized * h;
        }

        /// <summary>
        /// Puts the segment's origin at a, its +Y along a→b with length as Y scale, and its +Z
        /// toward normalHint made perpendicular to the segment.
        /// </summary>
        static void PlaceSegment(Transform t, Vector3 a, Vector3 b, Vector3 normalHint, float thick)
        {
            var dir = b - a;
            float len = dir.magnitude;
            // Leaves the transform unchanged for near-zero segments, avoiding a division by zero.
            if (len < .001f) return;
            var d = dir / len;
            var n = normalHint - d * Vector3.Dot(normalHint, d);
            // When the hint is parallel to the segment, a perpendicular from world right stands in
            // for it.
            if (n.sqrMagnitude < 1e-4f) n = Vector3.Cross(d, Vector3.right);
            t.localPosition = a;
            t.localRotation = Quaternion.LookRotation(n.normalized, d);
            t.localScale = new Vector3(thick, len, thick);
        }
    }
}
