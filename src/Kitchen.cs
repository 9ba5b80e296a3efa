using UnityEngine;
using System.Collections.Generic;
using SelvoVio;

namespace SelvoVio {

/// <summary>
/// Opening scene: a home kitchen with a mug on the worktop, a candle flame, a ceiling lamp,
/// a wall clock and a city skyline beyond the window.
/// Built in room coordinates (worktop surface at TableTop, floor at y 0) under a root placed at
/// Origin; gameplay code works in world space through World(). The window and city lie toward +Z.
/// </summary>
public partial class Kitchen {

    /// <summary>Worktop top surface height in room space.</summary>
    public const float TableTop = 0.776f;

    /// <summary>Mug height; its rim is at this height above the mug root.</summary>
    public const float MugHeight = 0.117f;

    /// <summary>
    /// Shared by the mug mesh and MugPush. Changing one without the other puts the collision off
    /// the drawn wall.
    /// </summary>
    const float MugRadiusBottom = 0.052f;
    const float MugRadiusTop = 0.057f;

    /// <summary>Part transforms.</summary>
    public Transform Root;
    public Transform Mug;
    public Transform Flame;
    public Transform FlameCore;
    public Transform FlameHalo;
    public Transform LampHalo;
    public Transform ClockHour;
    public Transform ClockMinute;
    public Transform ClockSecond;

    public Material BulbMat;
    public Material LampHaloMat;
    public Material FlameMat;
    public Material FlameCoreMat;
    public Material FlameHaloMat;
    public Material SteamMat;
    public Material SmokeMat;
    public readonly Transform[] Steam = new Transform[3];
    public readonly Transform[] Smoke = new Transform[3];

    // Curtain geometry (room space), used for the cloth collision boxes.
    const float CurtainX = 1.2f, CurtainW = 0.42f, CurtainZ = 2.27f, CurtainD = 0.07f;
    /// <summary>
    /// Folds sit 0.045 in front of the panel, on the room side.
    /// </summary>
    const float CurtainFoldZ = CurtainZ - 0.045f;
    const float CurtainBottom = 0.995f, CurtainTop = 2.43f;

    /// <summary>Origin the room's local coordinates are displaced by.</summary>
    public Vector3 Origin;

    /// <summary>Lit skyline window records (kept for per-frame re-coloring).</summary>
    struct Win { public float X, Jit, Bright; public Color32 Col; }

    public static readonly Vector3 SeatRoot = new Vector3(0f, -0.45f, -0.46f);
    public static readonly Vector3 MugRest = new Vector3(0.02f, TableTop, 0.2f);
    public static readonly Vector3 CandleBase = new Vector3(0.32f, TableTop, 0.4f);
    public static readonly Vector3 FlamePos = new Vector3(0.32f, 1f, 0.4f);
    public static readonly Vector3 LampPos = new Vector3(0f, 1.9f, 0.4f);
    public static readonly Vector3 ClockCenter = new Vector3(2.165f, 1.98f, 0.25f);

    /// <summary>Room-space bounds of the window sill.</summary>
    public static readonly Bounds SillBox = new Bounds(new Vector3(0f, 0.96f, 2.22f), new Vector3(2.3f, 0.05f, 0.34f));

    // Mug handle box in mug-root space.
    static readonly Vector3 HandleMin = new Vector3(0.05f, 0.012f, -0.04f);
    /// <summary>
    /// This box is larger on every axis than the three drawn handle boxes.
    /// </summary>
    static readonly Vector3 HandleMax = new Vector3(0.098f, 0.115f, 0.04f);

    Win[] wins;
    Color32[] winColors;
    Mesh winMesh, roomMesh, lampMesh, mugMesh, skylineMesh;

    // --- Ending "wet" state: spill in the sink ----------------------------------------------
    // WetRoot holds the sink, spill, drips and steam; hidden until SetWet gives it a spread.
    public Transform WetRoot;
    Mesh wetMesh;
    Material puddleMat, dripMat, wetSteamMat;
    readonly Transform[] drips = new Transform[3];
    readonly Transform[] wetSteam = new Transform[4];
    Transform puddle;

    /// <summary>Curtain collision boxes in kitchen-room space.</summary>
    public static List<Bounds> CurtainBoxes() {
        var boxes = new List<Bounds>();
        float h = CurtainTop - CurtainBottom, cy = (CurtainBottom + CurtainTop) * 0.5f;
        // side -1 and +1 build one curtain on each side of the window, at x -1.2 and +1.2.
        for (int side = -1; side <= 1; side += 2) {
            float cx = side * CurtainX;
            // Hanging panel.
            boxes.Add(new Bounds(new Vector3(cx, cy, CurtainZ), new Vector3(CurtainW, h, CurtainD)));
            // Three folds in front of the panel.
            for (int i = 0; i < 3; i++) {
                // Folds are centred at cx - 0.12, cx and cx + 0.12, all the full curtain height
                // (1.435).
                boxes.Add(new Bounds(
                    new Vector3(cx + (i - 1) * 0.12f, cy, CurtainFoldZ),
                    new Vector3(0.05f, h, 0.03f)));
            }
        }
        return boxes;
    }

    /// <summary>Push that separates a world position from the mug; zero while the mug is
    /// absent or inactive. Radius is the mover's capsule radius. The body uses the lathed
    /// radius at the mover's height; the handle is tested as a separate box, and the larger
    /// of the two pushes wins.</summary>
    public Vector3 MugPush(Vector3 world, float radius) {
        if (!Mug || !Mug.gameObject.activeInHierarchy) return Vector3.zero;
        Vector3 p = Mug.InverseTransformPoint(world);   // mug-root space: matches the mesh offsets
        Vector3 push = Vector3.zero;
        // Height used for the wall radius is clamped to the mug body, so points above or below it
        // test against the rim or base circle. At p.y 0.0585 the radius is halfway: 0.0545.
        float t = Mathf.Clamp(p.y, 0f, MugHeight);
        float rOut = Mathf.Lerp(MugRadiusBottom, MugRadiusTop, t / MugHeight);
        var d2 = new Vector2(p.x, p.z);
        float dist = d2.magnitude;
        if (dist < rOut && p.y > 0f && p.y < MugHeight) {
            // Inside the mug: push out beyond the outer wall, or up out of the rim near the top.
            float outward = rOut - dist + radius;
            float aboveRim = MugHeight - p.y + radius;
            // Near the axis the horizontal direction is undefined, so the push falls back to
            // mug-root +x.
            Vector2 dir = dist > 1e-4f ? d2 / dist : Vector2.right;
            // In the top 0.015 of the mug (p.y above 0.102) the way out is upward over the rim;
            // lower down it is sideways through the wall.
            push = p.y > 0.102f ? Vector3.up * aboveRim : new Vector3(dir.x, 0f, dir.y) * outward;
        } else {
            // Outside: sphere against the nearest point of the wall at the clamped height.
            Vector2 centerD = dist > rOut ? d2 * (rOut / dist) : d2;
            Vector3 center = new Vector3(centerD.x, t, centerD.y);
            Vector3 from = p - center;
            float fd = from.magnitude;
            // A point exactly on the wall surface (fd 0) gets no push rather than a division by
            // zero.
            if (fd < radius && fd > 1e-6f) push = from / fd * (radius - fd);
        }
        // Handle: closest point on its box in mug-root space.
        Vector3 handlePush = Vector3.zero;
        Vector3 nearest = new Vector3(
            Mathf.Clamp(p.x, HandleMin.x, HandleMax.x),
            Mathf.Clamp(p.y, HandleMin.y, HandleMax.y),
            Mathf.Clamp(p.z, HandleMin.z, HandleMax.z));
        Vector3 fromH = p - nearest;
        float fdH = fromH.magnitude;
        // Zero distance means the clamp left p unchanged, so p lies inside the handle box.
        if (fdH > 1e-6f) {
            if (fdH < radius) handlePush = fromH / fdH * (radius - fdH);
        } else {
            // Inside the box: exit through the nearer of the outer side and the top.
            float outX = HandleMax.x - p.x + radius, outY = HandleMax.y - p.y + radius;
            // Only the +x side and the top are used as exits; on a tie the push goes along +x.
            handlePush = outX <= outY ? Vector3.right * outX : Vector3.up * outY;
        }
        // The body and handle pushes are not summed; whichever is longer is used alone.
        Vector3 longer = push.sqrMagnitude >= handlePush.sqrMagnitude ? push : handlePush;
        // TransformVector applies the mug's rotation and scale, so the result is a world-space
        // offset.
        return longer.sqrMagnitude > 0f ? Mug.TransformVector(longer) : Vector3.zero;
    }

    /// <summary>World-space position of a room-space point.</summary>
    public Vector3 World(Vector3 roomPos) { return Origin + roomPos; }

    static Color32 C(int r, int g, int b) { return new Color32((byte)r, (byte)g, (byte)b, 255); }

    /// <summary>
    /// Open cone band between two circles, with quads wound to face the axis.
    /// top/bottom are circle centers at the given radii.
    /// </summary>
    static void InnerCone(MeshBatch b, Vector3 top, float rTop, Vector3 bottom, float rBottom, int sides, Color32 col) {
        float step = 2f * Mathf.PI / sides;
        for (int i = 0; i < sides; i++) {
            float a0 = i * step, a1 = (i + 1) * step;
            Vector3 t0 = top + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * rTop;
            Vector3 t1 = top + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * rTop;
            Vector3 b0 = bottom + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * rBottom;
            Vector3 b1 = bottom + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * rBottom;
            // Vertices go in reverse order so the quads face the axis. sides of 0 or less builds
            // nothing.
            b.Quad(b1, t1, t0, b0, col);
        }
    }

    /// <summary>Wet variant: sink, spill, drips and steam.</summary>
    void BuildWetParts() {
        WetRoot = new GameObject("EndingWet").transform;
        WetRoot.SetParent(Root, false);
        WetRoot.localPosition = Vector3.zero;
        var b = new MeshBatch();
        Color32 basin = C(52, 66, 98), water = C(26, 34, 60), elbow = C(34, 30, 30);
        for (int side = -1; side <= 1; side += 2) {
            b.BoxYaw(new Vector3(side * 0.13f, 0.52f, -0.30f), new Vector3(0.17f, 0.14f, 0.52f), 0f, basin, 63);
            b.BoxYaw(new Vector3(side * 0.13f, 0.27f, -0.06f), new Vector3(0.13f, 0.50f, 0.14f), 0f, basin, 63);
            b.BoxYaw(new Vector3(side * 0.13f, 0.035f, 0.02f), new Vector3(0.14f, 0.07f, 0.28f), 0f, elbow, 63);   // pipes
        }
        b.BoxYaw(new Vector3(0f, 0.5925f, -0.42f), new Vector3(0.36f, 0.006f, 0.34f), 0f, water, 4);   // front divider
        b.BoxYaw(new Vector3(-0.13f, 0.5925f, -0.22f), new Vector3(0.12f, 0.006f, 0.22f), 0f, water, 4);
        b.BoxYaw(new Vector3(0.13f, 0.5925f, -0.22f), new Vector3(0.12f, 0.006f, 0.22f), 0f, water, 4);
        wetMesh = b.Build("PG_KitchenLap");
        Gfx.MeshObject(WetRoot, wetMesh, Gfx.Lit(Color.white), "Lap");
        // Translucent golden spill disc on the floor.
        puddleMat = OwnedResources.Keep(Root.gameObject, Gfx.Unlit(new Color(0.88f, 0.78f, 0.22f, 0.5f), null, false, true, 0.1f));
        puddle = Gfx.Prim(PrimitiveType.Cylinder, WetRoot, new Vector3(0f, 0.014f, -0.30f),
            new Vector3(0.9f, 0.002f, 0.8f), puddleMat, false).transform;
        dripMat = OwnedResources.Keep(Root.gameObject, Gfx.Unlit(new Color(0.95f, 0.86f, 0.32f, 0.9f), Gfx.TexHalo, false, true, 0.05f));
        for (int i = 0; i < 3; i++) {
            drips[i] = Gfx.Sprite(WetRoot, Vector3.zero, new Vector2(1f, 1f), dripMat, true).transform;
        }
        wetSteamMat = OwnedResources.Keep(Root.gameObject, Gfx.Unlit(new Color(0.96f, 0.95f, 0.86f, 0.12f), Gfx.TexHalo, true, false, 0f));
        for (int i = 0; i < 4; i++) {
            wetSteam[i] = Gfx.Sprite(WetRoot, Vector3.zero, new Vector2(1f, 1f), wetSteamMat, false).transform;
        }
        // Hidden until SetWet receives a spread above 0.001.
        WetRoot.gameObject.SetActive(false);
    }

    /// <summary>Drives the spill growth, water drops and steam wisps; off at spread 0.</summary>
    public void SetWet(float spread, float time) {
        // Near-zero spreads count as off. The active flag is written only when it changes.
        bool show = spread > 0.001f;
        if (WetRoot.gameObject.activeSelf != show) WetRoot.gameObject.SetActive(show);
        if (!show) return;
        // Spread above 1 is held at full size.
        float s = Mathf.Clamp01(spread);
        puddle.localScale = new Vector3(Mathf.Lerp(0.12f, 0.95f, s), 0.002f, Mathf.Lerp(0.1f, 0.8f, s));
        // Alpha reaches its full 0.5 once spread is 0.25.
        puddleMat.SetColor("_Color", new Color(0.88f, 0.78f, 0.22f, 0.5f * Mathf.Min(1f, s * 4f)));
        for (int i = 0; i < 3; i++) {
            // Each drop: fall from the spout into the basin quick; stagger gives the rhythm.
            float u = Mathf.Repeat(time * 1.15f + i * 0.37f, 1f);
            float fall = u * u;   // accelerating
            // Drops fall from 0.52 to 0.02, with u squared so they speed up.
            drips[i].localPosition = new Vector3(-0.06f + i * 0.06f, Mathf.Lerp(0.86f - 0.34f, 0.02f, fall), -0.30f - 0.03f * i);
            // Height scale is zero at both ends of the cycle, so a drop appears and vanishes
            // without a pop. It reaches full height once spread is 0.2.
            drips[i].localScale = new Vector3(0.016f, 0.034f * Mathf.Sin(u * Mathf.PI) * Mathf.Min(1f, s * 5f), 1f);
        }
        for (int i = 0; i < 4; i++) {
            // Phases 0.25 apart spread the four wisps evenly over a cycle of about 2.86 s.
            float u = Mathf.Repeat(time * 0.35f + i * 0.25f, 1f);
            wetSteam[i].localPosition = new Vector3(
                -0.12f + i * 0.08f + 0.02f * Mathf.Sin(time + i * 2f), 0.62f + u * 0.34f, -0.36f);
            // Size is zero at the start and end of each rise and reaches full by spread 1/3.
            float sz = (0.10f + 0.12f * u) * Mathf.Sin(Mathf.PI * u) * Mathf.Min(1f, s * 3f);
            wetSteam[i].localScale = new Vector3(sz, sz, 1f);
        }
    }

    public void Destroy() {
        // Object.Destroy runs at the end of the frame. Destroying Root removes its children, but
        // the meshes were created separately and are destroyed one by one.
        if (Root) UnityEngine.Object.Destroy(Root.gameObject);
        if (wetMesh) UnityEngine.Object.Destroy(wetMesh);
        if (roomMesh) UnityEngine.Object.Destroy(roomMesh);
        if (mugMesh) UnityEngine.Object.Destroy(mugMesh);
        if (winMesh) UnityEngine.Object.Destroy(winMesh);
        if (lampMesh) UnityEngine.Object.Destroy(lampMesh);
        if (skylineMesh) UnityEngine.Object.Destroy(skylineMesh);
    }

    /// <summary>Builds the kitchen at the given world origin (room geo is relative).</summary>
    public static Kitchen Build(Vector3 origin) {
        var k = new Kitchen { Origin = origin };
        var go = new GameObject("IntroKitchen");
        go.transform.position = origin;
        k.Root = go.transform;
        // Every builder parents to Root, so Root must exist first. BuildSkyline calls SetCity,
        // which needs its window mesh built in the same call.
        k.BuildRoom();
        k.BuildLiveParts();
        k.BuildSkyline();
        k.BuildWetParts();
        return k;
    }

    /// <summary>Animated parts: lamp, mug, steam, candle flame, smoke, clock hands, haze.</summary>
    void BuildLiveParts() {
        // Ceiling lamp: bulb and halo.
        BulbMat = OwnedResources.Keep(Root.gameObject, Gfx.Unlit(new Color(1f, 0.92f, 0.72f, 1f)));
        Gfx.Prim(PrimitiveType.Sphere, Root, LampPos + new Vector3(0f, 0.02f, 0f),
            new Vector3(0.09f, 0.11f, 0.09f), BulbMat).name = "Bulb";
        LampHaloMat = OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(new Color(1f, 0.78f, 0.42f, 0.30f), Gfx.TexHalo, true));
        LampHalo = Gfx.Sprite(Root, LampPos + new Vector3(0f, -0.02f, 0f), new Vector2(1.5f, 1.5f), LampHaloMat, false).transform;

        // Mug mesh in mug-root space (root = worktop point under the mug, +y up):
        // tapered outer wall, inner wall, bottom, and a handle of three boxes.
        var b = new MeshBatch();
        Color32 steel = C(228, 228, 234);
        // Centred at half of MugHeight, so the wall spans 0 to MugHeight, the range MugPush tests.
        b.Frustum(new Vector3(0f, 0.0585f, 0f), Vector3.up, MugRadiusBottom, MugRadiusTop,
                  MugHeight, 12, steel, true, false);
        // Inner wall, slightly smaller than the outer one.
        InnerCone(b, new Vector3(0f, MugHeight, 0f), MugRadiusTop - 0.001f,
                  new Vector3(0f, 0.014f, 0f), MugRadiusBottom - 0.002f, 12, C(214, 214, 220));
        b.Prism(new Vector3(0f, 0.0990f, 0f), Vector3.up, 0.0500f, 0.0040f, 12, C(46, 28, 18), true);
        // Handle: upper and lower arms, then the outer grip.
        b.Box(new Vector3(0.075f, 0.09125999f, 0f), new Vector3(0.022f, 0.016f, 0.018f), steel);
        b.Box(new Vector3(0.075f, 0.03510f, 0f), new Vector3(0.022f, 0.016f, 0.018f), steel);
        b.Box(new Vector3(0.088f, 0.06318f, 0f), new Vector3(0.016f, 0.060839996f, 0.018f), steel);
        mugMesh = b.Build("PG_Mug");
        Mug = Gfx.MeshObject(Root, mugMesh, Gfx.Lit(Color.white), "Mug").transform;   // white: vertex colors carry the enamel

        // Faint steam off the open rim.
        SteamMat = OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(new Color(0.9f, 0.9f, 0.96f, 0.13f), Gfx.TexHalo, true));
        for (int i = 0; i < 3; i++) {
            var s = Gfx.Sprite(Root, Vector3.zero, new Vector2(0.06f, 0.06f), SteamMat, false);
            s.name = "Steam" + i;
            Steam[i] = s.transform;
        }

        // Candle flame: outer flame, bright core and halo.
        FlameMat = OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(new Color(1f, 0.58f, 0.16f, 0.95f), Gfx.TexHalo, true));
        FlameCoreMat = OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(new Color(1f, 0.93f, 0.62f, 1f), Gfx.TexHalo, true));
        FlameHaloMat = OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(new Color(1f, 0.62f, 0.26f, 0.22f), Gfx.TexHalo, true));
        Flame = Gfx.Sprite(Root, FlamePos, new Vector2(0.05f, 0.11f), FlameMat, true).transform;
        FlameCore = Gfx.Sprite(Root, FlamePos + new Vector3(0f, -0.012f, 0f), new Vector2(0.022f, 0.05f), FlameCoreMat, true).transform;
        FlameHalo = Gfx.Sprite(Root, FlamePos, new Vector2(0.55f, 0.55f), FlameHaloMat, false).transform;

        // Smoke wisps off the flame (material starts fully transparent).
        SmokeMat = OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(new Color(0.55f, 0.55f, 0.6f, 0f), Gfx.TexHalo, true));
        for (int i = 0; i < 3; i++) {
            var s = Gfx.Sprite(Root, FlamePos, new Vector2(0.08f, 0.08f), SmokeMat, false);
            s.name = "Smoke" + i;
            Smoke[i] = s.transform;
        }

        // Wall clock: dark hour/minute hands and a red second hand.
        var hand = Gfx.Lit(new Color(0.08f, 0.08f, 0.08f, 1f));
        var secHand = Gfx.Lit(new Color(0.62f, 0.10f, 0.08f, 1f));
        ClockHour   = MakeHand(hand, 0.085f, 0.014f, 0.010f);
        ClockMinute = MakeHand(hand, 0.125f, 0.010f, 0.012f);
        ClockSecond = MakeHand(secHand, 0.140f, 0.004f, 0.014f);

        // Alpha starts at 0, so the haze stays invisible until SetHaze raises it.
        HazeMat = OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(new Color(0.34f, 0.12f, 0.52f, 0f), Gfx.TexHalo, true));
        Haze = new Transform[5];
        for (int i = 0; i < 5; i++) {
            var h = Gfx.Sprite(Root, new Vector3(0f, 16f, 100f), new Vector2(70f, 40f), HazeMat, true);
            h.name = "Haze" + i;
            Haze[i] = h.transform;
        }
    }

    public Material HazeMat;
    public Transform[] Haze;

    Transform MakeHand(Material m, float length, float thick, float depthOffset) {
        var pivot = new GameObject("ClockHand");
        pivot.transform.SetParent(Root, false);
        // Each hand sits at its own distance from the wall. The blade starts 0.01 behind the pivot
        // and runs length forward from there.
        pivot.transform.localPosition = ClockCenter + new Vector3(-depthOffset, 0f, 0f);   // offset off the wall into the room
        // Each hand gets its own depth offset so the hands do not overlap.
        Gfx.Prim(PrimitiveType.Cube, pivot.transform, new Vector3(0f, length * 0.5f - 0.01f, 0f),
            new Vector3(0.006f, length, thick), m);
        return pivot.transform;
    }

    /// <summary>Absolute hand positions for the game clock: hour/minute smooth, second discrete.</summary>
    public void SetClock(float hour, float minute, float second) {
        // Hands turn about the room's x axis: the clock hangs on the +x wall.
        ClockHour.localRotation   = Quaternion.Euler(-(hour * 30f + minute * 0.5f), 0f, 0f);
        // 6° per minute. The hour hand gets 30° per hour plus 0.5° per minute: 3:30 gives 105°.
        // Hours past 12 wrap through 360°.
        ClockMinute.localRotation = Quaternion.Euler(-(minute * 6f), 0f, 0f);
        // Floor makes the second hand jump once a second.
        ClockSecond.localRotation = Quaternion.Euler(-(Mathf.Floor(second) * 6f), 0f, 0f);
    }

    void BuildSkyline() {
        // Fixed seed: the skyline comes out the same on every run. System.Random keeps it
        // independent of UnityEngine.Random's global stream.
        var rnd = new System.Random(77);
        var b = new MeshBatch();
        var wv = new List<Vector3>();
        var wt = new List<int>();
        var winList = new List<Win>();
        float[] bz = { 90f, 130f, 175f };
        float[] f0 = { 9f, 14f, 20f };
        float[] f1 = { 26f, 34f, 44f };
        float[] hs = { 80f, 110f, 145f };
        Color32[] col = { C(10, 12, 20), C(15, 18, 30), C(21, 26, 42) };
        Color32[] shades = { C(255, 214, 140), C(255, 190, 110), C(255, 226, 170), C(206, 226, 255) };
        for (int layer = 0; layer < 3; layer++) {
            // Each layer fills x from -hs to +hs. Farther layers (larger bz) are wider and taller.
            float x = -hs[layer];
            while (x < hs[layer]) {
                float w = 7f + (float)rnd.NextDouble() * 8f;
                float h = f0[layer] + (float)rnd.NextDouble() * (f1[layer] - f0[layer]);
                float d = 10f;
                float cx = x + w * 0.5f, cz = bz[layer] + (float)rnd.NextDouble() * 10f;
                // Box top is at height h and its base 16 below the floor, so no gap shows at the
                // bottom of the view.
                b.Box(new Vector3(cx, h * 0.5f - 8f, cz), new Vector3(w, h + 16f, d), col[layer]);
                // Windows sit 0.06 in front of the box's -Z face, the face toward the room, so
                // they do not z-fight.
                float fz = cz - d * 0.5f - 0.06f;
                // At least one column and row. For example, w 10 gives 3 columns and h 20 gives 5
                // rows spaced 3.6 apart from y 2.4.
                int cols = Mathf.Max(1, (int)(w / 3.2f)), rows = Mathf.Max(1, (int)((h - 2f) / 3.6f));
                for (int cI = 0; cI < cols; cI++) for (int rI = 0; rI < rows; rI++) {
                    // Every roll, including this skip, advances the seeded stream. Adding or
                    // reordering draws changes the whole skyline.
                    if (rnd.NextDouble() < 0.38) continue;   // dark windows
                    float wx = x + (cI + 0.5f) * (w / cols), wy = 2.4f + rI * 3.6f;
                    // Each lit window appends exactly four vertices in order, so window i owns
                    // vertices i*4 to i*4+3. SetCity colours them by that index.
                    int vb = wv.Count;
                    wv.Add(new Vector3(wx - 0.75f, wy - 1f, fz));
                    wv.Add(new Vector3(wx - 0.75f, wy + 1f, fz));
                    wv.Add(new Vector3(wx + 0.75f, wy + 1f, fz));
                    wv.Add(new Vector3(wx + 0.75f, wy - 1f, fz));
                    wt.Add(vb); wt.Add(vb + 1); wt.Add(vb + 2);
                    wt.Add(vb); wt.Add(vb + 2); wt.Add(vb + 3);
                    var wnd = new Win { X = wx, Jit = (float)(rnd.NextDouble() * 2.0 - 1.0) * 6f,
                        Bright = 0.55f + (float)rnd.NextDouble() * 0.45f,
                        Col = shades[rnd.Next(shades.Length)] };
                    winList.Add(wnd);
                }
                // Gaps between buildings run from 1 to 4 units.
                x += w + 1f + (float)rnd.NextDouble() * 3f;
            }
        }
        var skyline = b.Build("PG_Skyline");
        Gfx.MeshObject(Root, skyline, OwnedResources.Keep(Root.gameObject, Gfx.Unlit(Color.white, null, false, false, 0.2f)), "Skyline");
        skylineMesh = skyline;
        wins = winList.ToArray();
        winColors = new Color32[wv.Count];
        // 32-bit indices let the window mesh exceed the 65535-vertex limit of 16-bit indices.
        winMesh = new Mesh { name = "PG_SkylineWindows", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        winMesh.SetVertices(wv);
        winMesh.SetTriangles(wt, 0);
        // Explicit bounds covering the whole skyline replace the bounds computed from the
        // vertices.
        winMesh.bounds = new Bounds(new Vector3(0f, 20f, 130f), new Vector3(400f, 80f, 200f));
        Gfx.MeshObject(Root, winMesh, OwnedResources.Keep(Root.gameObject,
            Gfx.Unlit(Color.white, null, true, false, 0.35f)), "SkylineWindows");
        // Starts the wave at x 300, past every window (x at most about 166 including jitter), so
        // all windows begin lit with no flicker band.
        SetCity(300f, 0f);
    }

    /// <summary>Lights the windows behind the wavefront; those within 5 units of it flicker,
    /// those ahead of it stay dark.</summary>
    public void SetCity(float waveX, float t) {
        // Skipped when SetCity is called before BuildSkyline has filled wins.
        if (wins == null) return;
        for (int i = 0; i < wins.Length; i++) {
            Win wn = wins[i];
            float dx = wn.X + wn.Jit - waveX;
            float mul = 1f;
            // Windows at or ahead of the wave are dark. Those less than 5 units behind it blink
            // between full and 0.15 brightness from Perlin noise sampled per window.
            if (dx >= 0f) mul = 0f;
            else if (dx > -5f) mul = Mathf.PerlinNoise(i * 0.37f, t * 14f) > 0.45f ? 1f : 0.15f;
            float bb = wn.Bright * mul;
            // Bright stays below 1 and mul at most 1, so each channel fits a byte. The casts
            // truncate.
            var c = new Color32((byte)(wn.Col.r * bb), (byte)(wn.Col.g * bb),
                                (byte)(wn.Col.b * bb), 255);
            int vb = i * 4;
            winColors[vb] = winColors[vb + 1] = winColors[vb + 2] = winColors[vb + 3] = c;
        }
        // The whole colour array is reassigned every call. Its length must equal the window vertex
        // count.
        winMesh.colors32 = winColors;
    }

    /// <summary>Places the night-haze sprites beyond the wavefront and sets their alpha.</summary>
    public void SetHaze(float waveX, float alpha) {
        HazeMat.SetColor("_Color", new Color(0.34f, 0.12f, 0.52f, alpha));
        for (int i = 0; i < Haze.Length; i++) {
            // Sprites start 6 units beyond the wave and step 13 apart, alternating between two
            // heights.
            Haze[i].localPosition = new Vector3(waveX + 6f + i * 13f, 12f + (i % 2) * 5f, 98f + i * 3f);
        }
    }
} }
