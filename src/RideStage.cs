using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    // The coda after the gate: a bus on a night road with the players in the seats,
    // and the dark wall that rolls in over it. Built entirely from primitives.
    public sealed class RideStage
    {
        public readonly List<Passenger> Passengers = new List<Passenger>();
        public readonly EndingLight[] Ceiling = new EndingLight[3];
        public const float FloorY = 0.62f, SillY = 1.45f, HeadY = 2.78f, CeilY = 2.96f;
        public const float RoadX = 66f;
        public const float CityEdgeZ = 408f;
        const float WheelR = 0.21f;
        /// <summary>
        /// Matches the first-row window seat, x = 0.8 and z = 3.2, at eye height.
        /// </summary>
        public static readonly Vector3 SeatEye = new Vector3(0.8f, 1.88f, 3.2f);

        public int DarkPuffsDrawn;
        public int CabinPuffsDrawn;

        Transform interior, world;
        float gateZ;
        Bus bus;
        Transform wheelTurn;
        Passenger driver;
        Material lampMat;
        Material glowMat;
        Transform glowT;
        Transform gate;
        Texture2D smokeAtlas;
        SmokeField smoke, cabin;
        Def[] defs;
        CabinDef[] cabinDefs;
        Transform[] eyes;
        Vector3[] eyePos;
        float[] eyeSize;
        Material eyeMat, hazeMat;
        Transform haze;

        /// <summary>
        /// True only when the driver is index 0; Build guarantees this by building him before the
        /// rows.
        /// </summary>
        public bool HasDriver { get { return driver != null && Passengers.Count > 0 && Passengers[0] == driver; } }

        // Distance, on the floor plane, from the driver to the nearest other passenger.
        public float DriverClearance()
        {
            // 9 is the result with no driver or no other passenger, and it caps every distance.
            if (driver == null) return 9f;
            var me = driver.Root.localPosition;
            float best = 9f;
            for (int i = 0; i < Passengers.Count; i++)
            {
                if (Passengers[i] == driver) continue;
                // Height is dropped so only floor distance counts.
                var d = Passengers[i].Root.localPosition - me; d.y = 0f;
                best = Mathf.Min(best, d.magnitude);
            }
            return best;
        }

        readonly List<Mesh> meshes = new List<Mesh>();

        static Color32 C(int r, int g, int b) { return new Color32((byte)r, (byte)g, (byte)b, 255); }

        // Evaluate a piecewise curve the way AnimationCurve would, but over plain arrays
        // so it can be checked without a running game.
        static float S(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Needs ts and vs of equal, non-zero length with ts increasing; values outside the knots
        /// clamp to the end values, and inside each segment the blend is smoothstep, not linear.
        /// Example: DriverLookT at x = 2.3 is halfway from 1.9 to 2.7, so the yaw is 39.
        /// </summary>
        public static float Ease(float[] ts, float[] vs, float x)
        {
            int n = ts.Length;
            if (x <= ts[0]) return vs[0];
            if (x >= ts[n - 1]) return vs[n - 1];
            int i = 0;
            while (i < n - 2 && x >= ts[i + 1]) i++;
            return Mathf.Lerp(vs[i], vs[i + 1], S(ts[i], ts[i + 1], x));
        }

        // Where the driver's head turns over time.
        static readonly float[] DriverLookT = new float[] { 0f, 1.9f, 2.7f, 3.6f, 4.4f, 6.9f, 7.6f, 8.5f, 40f };
        static readonly float[] DriverLookYaw = new float[] { 0f, 0f, 78f, 78f, 0f, 0f, -22f, 0f, 0f };

        // Seat positions, in bus-local coordinates: the bus origin is on the aisle,
        // floor at localY 0.62; rows at z = 3.2, 1.6, 0, -1.6, -3.2; window seats at x = 0.8.
        // The driver has a seat of his own in front of the rows.
        public static readonly Vector2 DriverSeat = new Vector2(-0.75f, 3.9f);

        public sealed class Passenger
        {
            public Transform Root, Torso, ArmL, ArmR;
            public GameObject EyesOpen, EyesClosed;
            public Material HaloMat, CoreMat;
            public EndingLight Light;
            public float Seed;
            public bool IsDriver;
            public Transform Lean, Head;   // driver only: the attitude the driving leans into
        }

        /// <summary>
        /// Order matters: BuildShell creates wheelTurn, which PoseDriver needs inside BuildDriver,
        /// and the driver is added before the others so he stays at Passengers[0], which HasDriver
        /// relies on.
        /// </summary>
        public static RideStage Build(Bus bus, float gateZ, int boarded)
        {
            var s = new RideStage { bus = bus, gateZ = gateZ };
            s.interior = new GameObject("EndingInterior").transform;
            s.interior.SetParent(bus.transform, false);
            s.interior.localPosition = Vector3.zero;

            s.world = new GameObject("EndingRoad").transform;
            s.BuildShell();
            s.BuildDriver();
            s.BuildPassengers(boarded);
            s.BuildRoad();
            s.BuildDawn();
            s.BuildGate();
            return s;
        }

        /// <summary>
        /// Each release is followed by nulling or clearing, so a second call finds nothing left to
        /// destroy.
        /// </summary>
        public void Destroy()
        {
            if (smoke != null) smoke.Destroy();
            if (cabin != null) cabin.Destroy();
            smoke = null; cabin = null;
            if (smokeAtlas != null) Object.Destroy(smokeAtlas);
            smokeAtlas = null;
            if (interior != null) Object.Destroy(interior.gameObject);
            if (world != null) Object.Destroy(world.gameObject);
            for (int i = 0; i < meshes.Count; i++) if (meshes[i] != null) Object.Destroy(meshes[i]);
            meshes.Clear();
        }

        /// <summary>
        /// Every built mesh is recorded here so Destroy can free it.
        /// </summary>
        Mesh Keep(MeshBatch b, string name) { var m = b.Build(name); meshes.Add(m); return m; }

        void Seat(MeshBatch b, float x, float z)
        {
            var seat = C(0x58, 0x22, 0x1e); var leather = C(0x1e, 0x1e, 0x22);
            b.Box(new Vector3(x, 1.02f, z), new Vector3(0.84f, 0.1f, 0.48f), seat);
            b.Box(new Vector3(x, 1.44f, z - 0.27f), new Vector3(0.84f, 0.74f, 0.09f), seat);
            b.Box(new Vector3(x, 0.81f, z), new Vector3(0.74f, 0.3f, 0.38f), leather);
        }

        void BuildShell()
        {
            // Shell cross-section: x ±1.28, a lower wall up to the sill, window frames
            // between sill and head, a band up to the roof, and a rail along each sill.
            var b = new MeshBatch();
            var dark = C(0x22, 0x1e, 0x1c); var interiorP = C(0x2e, 0x2a, 0x24);
            var amber = C(0x5c, 0x46, 0x28); var darkAm = C(0x42, 0x32, 0x1e);
            var light = C(0x5c, 0x56, 0x4a); var rail = C(0x3a, 0x2c, 0x1a);
            var metal = C(0x5c, 0x5e, 0x62); var column = C(0x18, 0x18, 0x1c);
            float len = 10.4f;
            // The lower wall's centre is at 1.035 and it spans 0.83, from floor to sill; the
            // window band centre is at 2.115, spanning 1.33.
            float low = (FloorY + SillY) * 0.5f;
            b.Box(new Vector3(0, FloorY, 0.05f), new Vector3(2.56f, 0.05f, len), dark);
            b.Box(new Vector3(0, FloorY + 0.03f, 0.05f), new Vector3(0.7f, 0.012f, len), interiorP);
            b.Box(new Vector3(0, CeilY, 0.05f), new Vector3(2.56f, 0.05f, len), light);
            float mid = (SillY + HeadY) * 0.5f;
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(new Vector3(side * 1.28f, low, 0.05f), new Vector3(0.05f, SillY - FloorY, len), darkAm);
                // Centred at 2.87 with height 0.18, so the band spans 2.78 to 2.96, head to
                // ceiling.
                b.Box(new Vector3(side * 1.28f, HeadY + 0.09f, 0.05f), new Vector3(0.05f, CeilY - HeadY, len), amber);
                b.Box(new Vector3(side * 1.25f, SillY + 0.02f, 0.05f), new Vector3(0.12f, 0.05f, len), rail);
                // Nine frames at z = -4.8 to 4.8, 1.2 apart.
                for (int i = 0; i < 9; i++)   // window frames
                {
                    b.Box(new Vector3(side * 1.265f, mid, -4.8f + i * 1.2f), new Vector3(0.07f, HeadY - SillY, 0.14f), rail);
                }
            }
            // rear wall; front wall with the windscreen pillars, dashboard and steering column
            b.Box(new Vector3(0, (FloorY + CeilY) * 0.5f, -5.16f), new Vector3(2.56f, CeilY - FloorY, 0.05f), darkAm);
            b.Box(new Vector3(0, low, 5.28f), new Vector3(2.56f, SillY - FloorY, 0.05f), darkAm);
            b.Box(new Vector3(0, HeadY + 0.09f, 5.28f), new Vector3(2.56f, CeilY - HeadY, 0.06f), amber);
            for (int side = -1; side <= 1; side += 2) b.Box(new Vector3(side * 1.2f, mid, 5.28f), new Vector3(0.14f, HeadY - SillY, 0.1f), rail);
            b.Box(new Vector3(0, 0.89f, 4.95f), new Vector3(2.5f, 0.54f, 0.64f), C(0x1e, 0x1d, 0x1c));          // dashboard
            b.Box(new Vector3(0, 1.17f, 4.8f), new Vector3(2.4f, 0.04f, 0.3f), C(0x12, 0x12, 0x14));
            var wp = new Vector3(-0.7f, 1.38f, 4.42f);
            b.Rod(wp, new Vector3(-0.7f, 1.16f, 4.7f), 0.03f, 5, column);

            // the driver's seat, then the passenger rows (no inner seat in the first row)
            Seat(b, DriverSeat.x, DriverSeat.y);
            float[] zs = { 3.2f, 1.6f, 0f, -1.6f, -3.2f };
            for (int r = 0; r < zs.Length; r++)
            {
                if (r > 0) Seat(b, -0.8f, zs[r]);
                Seat(b, 0.8f, zs[r]);
            }
            // strap rods
            float[] rz = { 2.4f, -0.8f, -4f };
            foreach (float z in rz) b.Rod(new Vector3(0, FloorY, z), new Vector3(0, CeilY, z), 0.022f, 6, metal);
            b.Rod(new Vector3(0, CeilY - 0.1f, -4.8f), new Vector3(0, CeilY - 0.1f, 4.6f), 0.02f, 6, metal);
            Gfx.MeshObject(interior, Keep(b, "PG_EndingInterior"), Gfx.Lit(Color.white), "Shell");

            // The wheel is its own part so it can turn with the road (PoseDriver): a ring,
            // a crossbar, a spoke and a hub.
            Vector3 dir = new Vector3(0, 0.5f, -0.87f).normalized;
            Vector3 rs = new Vector3(1, 0, 0);
            var wheelBase = new GameObject("WheelBase").transform;
            wheelBase.SetParent(interior, false);
            // The wheel sits on the top of the steering column (wp) with its face tilted up toward
            // the driver.
            wheelBase.localPosition = wp; wheelBase.localRotation = Quaternion.LookRotation(dir, Vector3.Cross(dir, rs));
            wheelTurn = new GameObject("WheelTurn").transform;
            wheelTurn.SetParent(wheelBase, false);
            var wb = new MeshBatch(); var wmat = C(0x46, 0x44, 0x4c);
            Vector3 prev = new Vector3(WheelR, 0, 0);
            // Fourteen segments; i = 14 lands back on angle 0, closing the ring.
            for (int i = 1; i <= 14; i++)
            {
                float a = i * Mathf.PI * 2f / 14f;
                var cur = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * WheelR;
                wb.Rod(prev, cur, 0.022f, 4, wmat);
                prev = cur;
            }
            wb.Rod(new Vector3(-(WheelR - 0.01f), 0, 0), new Vector3(WheelR - 0.01f, 0, 0), 0.016f, 4, wmat);
            wb.Rod(new Vector3(0, 0, 0), new Vector3(0, WheelR - 0.01f, 0), 0.016f, 4, wmat);
            wb.Rod(new Vector3(0, 0, -0.01f), new Vector3(0, 0, 0.035f), 0.04f, 6, wmat);   // hub
            Gfx.MeshObject(wheelTurn, Keep(wb, "PG_EndingWheel"), Gfx.Lit(Color.white), "Wheel");

            var mat = OwnedResources.Keep(interior.gameObject, Gfx.Unlit(new Color(0.9f, 0.8f, 0.6f, 1), null, false, false, 0.2f));
            float[] lz = { 2.9f, -0.5f, -3.9f };
            for (int i = 0; i < 3; i++)
            {
                Gfx.Prim(PrimitiveType.Cube, interior, new Vector3(0, CeilY - 0.04f, lz[i]), new Vector3(0.34f, 0.03f, 0.7f), mat, false);
                // Intensity starts at 0 and is set from outside.
                Ceiling[i] = new EndingLight { Radius = 4.6f, Intensity = 0, Col = new Color(1f, 0.82f, 0.56f) };
            }
        }

        /// <summary>
        /// i must be 0..2; lz must match the panel positions in BuildShell.
        /// </summary>
        public Vector3 CeilingLocal(int i)
        {
            float[] lz = { 2.9f, -0.5f, -3.9f };
            return new Vector3(0, 2.15f, lz[i]);
        }

        // ---------- the people -

        static Transform Part(Transform parent, string name, System.Action<MeshBatch> build, Vector3 pivot, List<Mesh> keep)
        {
            var b = new MeshBatch(); build(b);
            // Added to the caller's list so Destroy frees the part meshes as well.
            var mesh = b.Build("PG_EndingHuman_" + name); keep.Add(mesh);
            var go = Gfx.MeshObject(parent, mesh, Gfx.Lit(Color.white), name);
            go.transform.localPosition = pivot;
            return go.transform;
        }

        void AddHeart(Passenger p, GameObject owner)
        {
            p.CoreMat = OwnedResources.Keep(owner, Gfx.Unlit(new Color(0.9f, 0.5f, 0.12f, 1), null, false, false, 0.3f));
            Gfx.Prim(PrimitiveType.Sphere, p.Torso, new Vector3(0, 1.12f, 0.2f), new Vector3(0.1f, 0.1f, 0.1f), p.CoreMat, false);
            p.HaloMat = OwnedResources.Keep(owner, Gfx.Unlit(new Color(1f, 0.8f, 0.45f, 0.4f), Gfx.TexHalo, true, false, 0.2f));
            Gfx.Sprite(p.Torso, new Vector3(0, 1.1f, 0.05f), new Vector2(2.8f, 2.8f), p.HaloMat, false);
            p.Light = new EndingLight { Radius = 2.8f, Intensity = 0, Col = new Color(1f, 0.78f, 0.45f) };
        }

        // The driver sits in his own seat with his legs folded under the dashboard and his
        // hands on the wheel; his head turns and his body leans with the drive.

        void BuildDriver()
        {
            var p = new Passenger { IsDriver = true, Seed = 5.3f };
            var root = new GameObject("Driver");
            root.transform.SetParent(interior, false);
            // 1.07 up and 0.1 behind the seat centre; the passengers use the same offsets.
            root.transform.localPosition = new Vector3(DriverSeat.x, FloorY + 0.45f, DriverSeat.y + 0.1f);
            p.Root = root.transform;
            // The attitude: a pivot between Root and torso, so the drive reads as
            // lean/look without disturbing the baked pose.
            var lean = new GameObject("Lean"); lean.transform.SetParent(p.Root, false);
            p.Lean = lean.transform;
            p.Torso = Part(p.Lean, "Torso", b => Models.HumanBody(b, -1, 1), new Vector3(0, -0.84f, 0), meshes);
            p.Head = Part(p.Torso, "Head", b => Models.HumanBody(b, -1, 2), new Vector3(0, 1.5f, 0), meshes);
            // fold the shins back under the dashboard
            var lL = Part(p.Root, "LegL", b => Models.HumanLeg(b, -1), new Vector3(-0.1f, 0, 0.02f), meshes);
            var lR = Part(p.Root, "LegR", b => Models.HumanLeg(b, -1), new Vector3(0.1f, 0, 0.02f), meshes);
            lL.localRotation = Quaternion.Euler(-58f, 0, 0);
            lR.localRotation = Quaternion.Euler(-52f, 0, 0);
            p.ArmL = Part(p.Torso, "ArmL", b => Models.HumanArm(b, -1), new Vector3(-0.33f, 1.38f, 0), meshes);
            p.ArmR = Part(p.Torso, "ArmR", b => Models.HumanArm(b, -1), new Vector3(0.33f, 1.38f, 0), meshes);
            // On Head so the driver's eyes turn with his look; the passengers' eyes hang on Torso.
            p.EyesOpen = Part(p.Head, "EyesOpen", b => Models.HumanEyes(b, -1, true, 1.5f), Vector3.zero, meshes).gameObject;
            p.EyesClosed = Part(p.Head, "EyesClosed", b => Models.HumanEyes(b, -1, false, 1.5f), Vector3.zero, meshes).gameObject;
            p.EyesClosed.SetActive(false);
            AddHeart(p, root);
            driver = p;
            Passengers.Add(p);
            PoseDriver(p, 0f);
        }

        // The driving itself: the wheel turns with the road, his head turns to look,
        // his body leans, and his hands follow the rim.
        void PoseDriver(Passenger p, float time)
        {
            // swingT runs 0 to 1 between t = 1 and t = 6.2, so the swing peaks at +11 degrees at t =
            // 2.3, reaches -11 at t = 4.9 and is back to 0 at 6.2.
            float swingT = Mathf.Clamp01((time - 1f) / 5.2f);
            // one full swing of the wheel plus a small constant wobble
            float wheelAngle = 11f * Mathf.Sin(swingT * Mathf.PI * 2f) + 0.8f * Mathf.Sin(time * 1.3f + 1f);
            wheelTurn.localRotation = Quaternion.Euler(0f, 0f, wheelAngle);

            float look = Ease(DriverLookT, DriverLookYaw, time);
            float bob = Mathf.Sin(time * 1.5f + p.Seed);
            float gaze = S(13.55f, 14.8f, time);   // his eyes come up late in the ride
            float lean = 5.0f + 1.2f * bob + 14f * gaze;
            float roll = 0.3f * look;
            p.Lean.localRotation = Quaternion.Euler(lean, roll, 0f);
            // Lean already turns the body by roll, so the head takes look - roll and its total yaw
            // equals look; at look = 78 the body turns 23.4 and the head 54.6 more.
            p.Head.localRotation = Quaternion.Euler(1.5f * Mathf.Sin(time * 0.9f) + 24f * gaze, look - roll, 2.5f * gaze);
            // each arm is aimed at its grip on the rim every frame, so the hands stay on
            // the wheel while it turns and the body sways
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                float a = (-90f + side * 60f) * Mathf.Deg2Rad;
                // TransformPoint reads the current world pose, so the wheel rotation and the Lean
                // and Head rotations above must be set before the arms are aimed; moving this loop
                // earlier would aim the hands at last frame's rim.
                var grip = wheelTurn.TransformPoint(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * WheelR);
                var arm = i == 0 ? p.ArmL : p.ArmR;
                var d = grip - arm.position;
                float len = d.magnitude;
                // Skips a near-zero direction, which would make the normalisation below blow up.
                if (len < 0.05f) continue;
                arm.rotation = Quaternion.FromToRotation(Vector3.down, d / len);
                // stretch or shorten the arm a little to reach the grip
                arm.localScale = new Vector3(1f, Mathf.Clamp(len / 0.61f, 0.75f, 1.15f), 1f);
            }
        }

        void BuildPassengers(int boarded)
        {
            // the rows behind the driver: three rows, two seats each (window, inner)
            var rows = new Vector2[] {
                new Vector2(0.8f, 1.6f), new Vector2(-0.8f, 1.6f), new Vector2(0.8f, 0), new Vector2(-0.8f, 0), new Vector2(0.8f, -1.6f), new Vector2(-0.8f, -1.6f) };
            // At most six passengers; zero or negative boards none.
            int n = Mathf.Clamp(boarded, 0, rows.Length);
            for (int i = 0; i < n; i++)
            {
                // The same m goes to every Models call of this passenger, so all his parts match;
                // the driver uses -1.
                int m = i * 3 + 1;
                var p = new Passenger { Seed = i * 1.7f };
                var root = new GameObject("Passenger" + i);
                root.transform.SetParent(interior, false);
                root.transform.localPosition = new Vector3(rows[i].x, FloorY + 0.45f, rows[i].y + 0.1f);
                p.Root = root.transform;
                p.Torso = Part(p.Root, "Torso", b => Models.HumanBody(b, m), new Vector3(0, -0.84f, 0), meshes);
                var lL = Part(p.Root, "LegL", b => Models.HumanLeg(b, m), new Vector3(-0.1f, 0, 0.02f), meshes);
                var lR = Part(p.Root, "LegR", b => Models.HumanLeg(b, m), new Vector3(0.1f, 0, 0.02f), meshes);
                lL.localRotation = Quaternion.Euler(-78f, 0, 0);   // seated
                lR.localRotation = Quaternion.Euler(-78f, 0, 0);
                p.ArmL = Part(p.Torso, "ArmL", b => Models.HumanArm(b, m), new Vector3(-0.33f, 1.38f, 0), meshes);
                p.ArmR = Part(p.Torso, "ArmR", b => Models.HumanArm(b, m), new Vector3(0.33f, 1.38f, 0), meshes);
                p.ArmL.localRotation = Quaternion.Euler(-48f, 0, 4f);    // arms settle onto the legs
                p.ArmR.localRotation = Quaternion.Euler(-48f, 0, -4f);
                p.EyesOpen = Part(p.Torso, "EyesOpen", b => Models.HumanEyes(b, m, true), Vector3.zero, meshes).gameObject;
                p.EyesClosed = Part(p.Torso, "EyesClosed", b => Models.HumanEyes(b, m, false), Vector3.zero, meshes).gameObject;
                p.EyesClosed.SetActive(false);
                AddHeart(p, root);
                Passengers.Add(p);
            }
        }

        /// <summary>
        /// Index 0 is the driver whenever HasDriver is true.
        /// </summary>
        public void SetPassenger(int i, float glow, float time)
        {
            var p = Passengers[i];
            // resp stays between 0.84 and 1.0; with glow 0.5 the halo alpha peaks at 0.31 and the
            // light at 0.2.
            float resp = 0.92f + 0.08f * Mathf.Sin(time * 7f + p.Seed);
            float g = Mathf.Clamp01(glow) * resp;
            p.HaloMat.SetColor("_Color", new Color(1f, 0.8f, 0.45f, 0.62f * g));
            p.CoreMat.SetColor("_Color", Color.Lerp(new Color(0.08f, 0.06f, 0.06f, 1), new Color(0.95f, 0.55f, 0.16f, 1), g));
            p.Light.Intensity = 0.4f * g;
            // The threshold reads the raw glow, not g, so the flicker in resp cannot make the eyes
            // blink.
            bool open = glow > 0.12f;   // eyes open once the response builds, closed before
            if (p.EyesOpen.activeSelf != open) p.EyesOpen.SetActive(open);
            if (p.EyesClosed.activeSelf == open) p.EyesClosed.SetActive(!open);
            // The driver's arms are aimed by PoseDriver, so he returns before the breathing sway
            // that would overwrite them.
            if (p.IsDriver) { PoseDriver(p, time); return; }
            float breathe = Mathf.Sin(time * 1.5f + p.Seed) * 1.2f;
            p.ArmL.localRotation = Quaternion.Euler(-48f + breathe, 0, 4f);
            p.ArmR.localRotation = Quaternion.Euler(-48f - breathe, 0, -4f);
        }

        // ---------- the road and the world past the gate -

        void BuildRoad()
        {
            // The night road the bus drives along: asphalt with darker shoulders, dashed
            // centre markings, lane lines, and street lamps on both sides.
            var b = new MeshBatch();
            float z0 = CityEdgeZ, z1 = gateZ + 120f, len = (z1 - z0), mid = (z0 + z1) * 0.5f;
            var asphalt = C(0x22, 0x22, 0x26); var shoulder = C(0x16, 0x16, 0x16); var dash = C(0xb4, 0xac, 0x8c);
            b.Box(new Vector3(RoadX, -0.03f, mid), new Vector3(12f, 0.06f, len), asphalt);
            b.Box(new Vector3(RoadX - 12f, -0.04f, mid), new Vector3(12f, 0.06f, len), shoulder);
            b.Box(new Vector3(RoadX + 12f, -0.04f, mid), new Vector3(12f, 0.06f, len), shoulder);
            // 3.2-long dashes every 8 units, starting 6 past the city edge.
            for (float z = z0 + 6f; z < z1; z += 8f)
                b.Box(new Vector3(RoadX, 0f, z), new Vector3(0.25f, 0.05f, 3.2f), dash);
            // lane lines
            b.Box(new Vector3(RoadX - 5.7f, 0f, mid), new Vector3(0.18f, 0.05f, len), dash);
            b.Box(new Vector3(RoadX + 5.7f, 0f, mid), new Vector3(0.18f, 0.05f, len), dash);
            // lamps up to a little past the gate
            var pole = C(0x2c, 0x2c, 0x30);
            var lamps = new List<Vector3>();
            for (float z = z0 + 14f; z < gateZ + 60f; z += 26f)
            {
                foreach (int side in new[] { -1, 1 })
                {
                    float x = RoadX + side * 6.8f;
                    b.Box(new Vector3(x, 2.6f, z), new Vector3(0.16f, 5.2f, 0.16f), pole);
                    b.Box(new Vector3(x - side * 0.8f, 5.15f, z), new Vector3(1.6f, 0.1f, 0.12f), pole);
                    // The lamp head hangs 1.5 inward from its pole, toward the road's centre.
                    lamps.Add(new Vector3(x - side * 1.5f, 4.95f, z));
                }
            }
            var mesh = Keep(b, "PG_EndingRoad");
            Gfx.MeshObject(world, mesh, Gfx.Lit(Color.white), "Road");
            lampMat = OwnedResources.Keep(world.gameObject, Gfx.Unlit(new Color(1f, 0.82f, 0.5f, 0.6f), Gfx.TexHalo, true, false, 0.05f));
            // lampSprites and lampZ are parallel: the same index is the same lamp.
            lampSprites = new Transform[lamps.Count];
            lampZ = new float[lamps.Count];
            for (int i = 0; i < lamps.Count; i++)
            {
                lampSprites[i] = Gfx.Sprite(world, lamps[i], new Vector2(2.2f, 2.2f), lampMat, false).transform;
                lampZ[i] = lamps[i].z;
            }
        }
        Transform[] lampSprites;
        float[] lampZ;

        // Only the lamps before the given z stay lit.
        public void SetRoadLamps(float frontZ)
        {
            for (int i = 0; i < lampSprites.Length; i++)
            {
                // Strictly before: a lamp exactly at frontZ goes dark.
                bool on = lampZ[i] < frontZ;
                if (lampSprites[i].gameObject.activeSelf != on) lampSprites[i].gameObject.SetActive(on);
            }
        }

        void BuildDawn()
        {
            // The light far ahead, on the road's axis beyond the gate.
            glowMat = OwnedResources.Keep(world.gameObject, Gfx.Unlit(new Color(1f, 0.82f, 0.5f, 0), Gfx.TexHalo, true, false, 0f));
            // Lower queues draw first: the glow (2990) draws before the haze (2995), the wall
            // smoke (3000) and the cabin smoke (3020).
            glowMat.renderQueue = 2990;
            glowT = Gfx.Sprite(world, new Vector3(RoadX, 22, gateZ + 80), new Vector2(240, 130), glowMat, false).transform;
        }

        /// <summary>
        /// k scales the alpha up to 0.85; violet 0 gives the warm colour and 1 the purple.
        /// </summary>
        public void SetDawn(float k, float violet)
        {
            var day = new Color(1f, 0.8f, 0.46f, 1);
            var night = new Color(0.5f, 0.18f, 0.85f, 1);
            var c = Color.Lerp(day, night, violet);
            glowMat.SetColor("_Color", new Color(c.r, c.g, c.b, 0.85f * k));
        }

        // ---------- the gate -

        static float Rd(System.Random r, float a, float b) { return a + (float)r.NextDouble() * (b - a); }

        // The gate is a mass of smoke puffs that grows in from about t = 10.4 and moves
        // from its standing place toward the bus until t = 15.
        public float GateOpen;   // how far the wall has formed, 0..1
        const float Advance = 30f;      // how far the gate travels toward the bus
        const float FrontDepth = 14f;   // the front face's distance ahead of the gate's centre
        float GateCenterZ(float t)
        {
            // gateZ + 30 until t = 10.4, easing to gateZ at t = 15; at t = 12.7 the centre is
            // gateZ + 15 and the front face gateZ + 1.
            return gateZ + Advance * (1f - S(10.4f, 15f, t));
        }
        // The z of the wall's front face; far away before the gate forms.
        public float FrontZ(float t)
        {
            // Before t = 10 the front is parked far ahead so no lamp is switched off; at t = 10 it
            // jumps to gateZ + 16.
            if (t < 10f) return gateZ + 500f;
            return GateCenterZ(t) - FrontDepth;
        }
        void BuildGate()
        {
            gate = new GameObject("EndingGate").transform; gate.SetParent(world, false);
            gate.position = new Vector3(RoadX, 0, gateZ);

            smokeAtlas = SmokeField.MakeAtlas();
            // The fixed seed makes the gate identical every run, and every value below comes from
            // this one stream in order, so adding, removing or reordering any Rd or Next call
            // reshuffles all later puffs, the eyes and the cabin darkness.
            var rnd = new System.Random(4242);
            // The wall: a broad bow of ridges, billows over it, dark core swells behind,
            // low mist on the ground, and six tongues reaching toward the bus.
            var defs = new List<Def>();
            const float Appear = 10.4f;
            for (int k = 0; k < 56; k++)
            {
                var d = new Def { K = Kind.Wall };
                float h = Rd(rnd, -58, 58);
                // taller in the middle, lower toward the ends of the bow
                float relief = 12f + 28f * (1f - (h / 62f) * (h / 62f));
                d.B = new Vector3(h, Rd(rnd, 4f, relief), Rd(rnd, 2, 34));
                d.Size = Rd(rnd, 16, 30);
                d.Appear = Appear - 0.4f + Rd(rnd, 0f, 1.6f);
                d.Grow = Rd(rnd, 2.0f, 3.0f);
                defs.Add(d);
            }
            for (int i = 0; i < 34; i++)
            {
                // billows: the first ten form a tall band on either side, the rest spread wide
                var d = new Def { K = Kind.Billow };
                bool tall = i < 10;
                float bx = tall ? Rd(rnd, 3f, 14f) * (rnd.Next(2) == 0 ? -1f : 1f) : Rd(rnd, -34, 34);
                d.B = new Vector3(bx, tall ? Rd(rnd, 2f, 14f) : Rd(rnd, 3, 24), Rd(rnd, -14, 3));
                d.Size = tall ? Rd(rnd, 8, 14) : Rd(rnd, 9, 19);
                d.Appear = Appear + Rd(rnd, 0f, 1.8f);
                d.Grow = Rd(rnd, 1.6f, 2.4f);
                defs.Add(d);
            }
            for (int i = 0; i < 50; i++)
            {
                // core swells: dark volumes that give the gate its depth
                var d = new Def { K = Kind.Core };
                float sz = Rd(rnd, 9, 17);
                // Keeps each swell's centre at least 0.4 of its size above the ground.
                d.B = new Vector3(Rd(rnd, -11, 11), Mathf.Max(0.4f * sz, Rd(rnd, 1, 15)), Rd(rnd, -8, 30));
                d.Size = sz;
                d.Appear = Appear + 0.8f + Rd(rnd, 0f, 2f);
                d.Grow = Rd(rnd, 1.8f, 2.6f);
                defs.Add(d);
            }
            for (int i = 0; i < 30; i++)
            {
                // mist: low and faint, filling the ground in front of the mass
                var d = new Def { K = Kind.Mist };
                float sz = Rd(rnd, 7, 13);
                d.B = new Vector3(Rd(rnd, -13, 13), 0.45f * sz + Rd(rnd, 0.3f, 1.5f), Rd(rnd, -58, 2));
                d.Size = sz;
                d.Appear = Appear + 0.6f + Rd(rnd, 0f, 2.2f);
                d.Grow = Rd(rnd, 1.4f, 2.0f);
                defs.Add(d);
            }
            // six tongues, alternating sides, each a chain of eight puffs along a curve
            // from high on the wall down toward the road in front of it
            for (int i = 0; i < 6; i++)
            {
                // Here side is the side sign, -1 or 1, not a size.
                float side = i % 2 == 0 ? -1f : 1f;
                Vector3 a = new Vector3(side * Rd(rnd, 14f, 30f), Rd(rnd, 12f, 24f), Rd(rnd, -4f, 6f));
                Vector3 e = new Vector3(side * Rd(rnd, 0.5f, 7f), Rd(rnd, 3f, 8f), Rd(rnd, -34f, -22f));
                // The curve passes through a and e only; m is the control point that bows it
                // upward, at least 22 high.
                var m = new Vector3(side * Mathf.Abs(a.x) * 0.75f, Mathf.Max(a.y, 20f) + Rd(rnd, 2f, 6f), (a.z + e.z) * 0.5f);
                // Tongues start 1.1 s after Appear and 0.28 s apart: 11.5, 11.78 and so on up to
                // 12.9.
                float ap = Appear + 1.1f + 0.28f * i;
                for (int k = 0; k < 8; k++)
                {
                    // S0 runs 0..1 over the eight puffs, and the size falls from 9.5 at the root
                    // to 3.6 at the tip, each varied by ±15%.
                    var d = new Def { K = Kind.Tongue, B = a, C = m, T = e, S0 = k / 7f, Size = Mathf.Lerp(9.5f, 3.6f, k / 7f) * Rd(rnd, 0.85f, 1.15f), Appear = ap, Grow = 2.4f };
                    defs.Add(d);
                }
            }
            // Def is a struct, so each entry is copied out, filled and written back; assigning
            // through defs[i].Roll would not compile on a List.
            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                d.Roll = Rd(rnd, -25f, 25f); d.Spin = Rd(rnd, -2, 2); d.Seed = Rd(rnd, 0f, 20f);
                d.Tile = rnd.Next(4);
                defs[i] = d;
            }
            this.defs = defs.ToArray();
            // One puff slot per def; SetDarkness writes smoke.Puffs[i] by def index, so defs and slots
            // must stay the same length.
            smoke = new SmokeField(world, smokeAtlas, this.defs.Length, 3000, "EndingDarkness");

            // The gate's eyes: glowing purple sprites scattered over the wall; they open
            // as the wall forms.
            eyeMat = OwnedResources.Keep(world.gameObject, Gfx.Unlit(new Color(0.8f, 0.55f, 1f, 0.95f), Gfx.TexHalo, true, false, 0.1f));
            int eyeCount = 90;
            eyes = new Transform[eyeCount];
            eyePos = new Vector3[eyeCount];
            eyeSize = new float[eyeCount];
            for (int i = 0; i < eyeCount; i++)
            {
                float side = rnd.Next(2) == 0 ? -1f : 1f;
                var p = new Vector3(side * Rd(rnd, 3f, 40f), Rd(rnd, 3f, 30f), Rd(rnd, -10, 8));
                eyePos[i] = p; eyeSize[i] = Rd(rnd, 1.4f, 3.4f);
                eyes[i] = Gfx.Sprite(gate, p, new Vector2(eyeSize[i], eyeSize[i]), eyeMat, false).transform;
                // Zero scale hides each eye until SetDarkness sizes it.
                eyes[i].localScale = Vector3.zero;
            }

            // A purple haze hanging over the wall.
            hazeMat = OwnedResources.Keep(world.gameObject, Gfx.Unlit(new Color(0.34f, 0.12f, 0.52f, 0f), Gfx.TexHalo, true, false, 0f));
            hazeMat.renderQueue = 2995;
            haze = Gfx.Sprite(gate, new Vector3(0, 16, 44), new Vector2(240, 100), hazeMat, false).transform;

            // Darkness inside the cab: puffs along the windows that drift toward the
            // aisle, appearing from the front of the bus to the back.
            var cabDefs = new List<CabinDef>();
            for (int i = 0; i < 28; i++)
            {
                var d = new CabinDef { };
                float side = i % 2 == 0 ? -1f : 1f;
                float z = Rd(rnd, -5f, 5.2f);
                d.A = new Vector3(side * Rd(rnd, 1.1f, 1.4f), Rd(rnd, 1.3f, 2.9f), z);
                d.B = new Vector3(side * Rd(rnd, 0.3f, 0.9f), d.A.y + Rd(rnd, -0.5f, 0.2f), z + Rd(rnd, -0.6f, 0.2f));
                d.Size = Rd(rnd, 0.9f, 1.8f);
                // Front puffs (z = 5.2) start at 14.15, rear ones (z = -5) about 0.85 s later.
                d.Appear = 14.15f + (5.2f - z) / 12f + Rd(rnd, 0f, 0.4f);
                d.Alpha = 0.85f;
                cabDefs.Add(d);
            }
            // the nose: a few puffs at the very front of the cab
            for (int i = 0; i < 8; i++)
            {
                var d = new CabinDef { };
                d.A = new Vector3(Rd(rnd, -1.2f, 1.2f), Rd(rnd, 1.5f, 2.9f), Rd(rnd, 4.9f, 5.35f));
                d.B = new Vector3(d.A.x * 0.8f, d.A.y - Rd(rnd, 0f, 0.4f), d.A.z - Rd(rnd, 0.3f, 1.2f));
                d.Size = Rd(rnd, 1.2f, 2.2f);
                d.Appear = 14f + Rd(rnd, 0f, 0.35f);
                d.Alpha = 0.9f;
                cabDefs.Add(d);
            }
            // the floor veil: a low, fainter layer over the floor
            for (int i = 0; i < 14; i++)
            {
                var d = new CabinDef { };
                float z = Rd(rnd, -5f, 5f);
                d.A = new Vector3(Rd(rnd, -1.1f, 1.1f), Rd(rnd, 0.75f, 1.1f), z);
                d.B = new Vector3(d.A.x * 0.6f, d.A.y + Rd(rnd, 0f, 0.15f), z);
                d.Size = Rd(rnd, 1.2f, 2.2f);
                d.Appear = 14.4f + (5.2f - z) / 12f + Rd(rnd, 0f, 0.5f);
                d.Alpha = 0.55f;
                cabDefs.Add(d);
            }
            for (int i = 0; i < cabDefs.Count; i++)
            {
                var d = cabDefs[i];
                d.Roll = Rd(rnd, -25f, 25f); d.Seed = Rd(rnd, 0f, 20f); d.Tile = rnd.Next(4);
                cabDefs[i] = d;
            }
            cabinDefs = cabDefs.ToArray();
            // above the smoke, below the passengers
            cabin = new SmokeField(world, smokeAtlas, cabinDefs.Length, 3020, "EndingCabinDark");
            cabin.NearA = 0.35f; cabin.NearB = 1.3f;
        }

        /// <summary>
        /// Quadratic curve: a at s = 0, b at s = 1, pulled toward c in between.
        /// </summary>
        static Vector3 Bezier(Vector3 a, Vector3 c, Vector3 b, float s)
        {
            float u = 1 - s; return u * u * a + 2 * u * s * c + s * s * b;
        }

        public void SetDarkness(float t, Vector3 camPos)
        {
            // The wall forms by t = 13.6 while it keeps advancing until t = 15.
            float f = S(10.4f, 13.6f, t);   // how far the wall has formed
            GateOpen = f;
            float zNow = GateCenterZ(t);
            gate.position = new Vector3(RoadX, 0, zNow);
            Vector3 wc = gate.position;
            var pale = new Color(0.46f, 0.17f, 0.66f, 1f);
            for (int i = 0; i < defs.Length; i++)
            {
                var d = defs[i];
                float gr = S(d.Appear, d.Appear + d.Grow, t);
                var p = new SmokeField.Puff { Tile = d.Tile, Roll = d.Roll + d.Spin * t };
                Vector3 lp;
                float alpha; Color col;
                if (d.K == Kind.Tongue)
                {
                    // At gr = 0 every puff of a tongue sits on its root; as gr grows each slides
                    // out to its own point S0 on the curve, so the chain extends.
                    float e = d.S0 * gr;
                    lp = Bezier(d.B, d.C, d.T, e);
                    lp.y += 0.6f * Mathf.Sin(t * 1.4f + d.Seed + d.S0 * 5f);
                    lp.x += 0.8f * Mathf.Sin(t * 1.1f + d.Seed * 0.7f + d.S0 * 4f);
                    // The root grows first: full size at gr = 1/3 for S0 = 0, while the tip (S0 =
                    // 1) needs gr = 1; at gr = 0.5 only puffs with S0 up to 0.25 are at full size.
                    p.Size = d.Size * Mathf.Clamp01(gr * 3f - d.S0 * 2f);   // the root grows before the tip
                    alpha = 0.92f; col = new Color(0.14f, 0.055f, 0.22f, 1);
                }
                else
                {
                    float bob = d.Size * 0.05f;
                    lp = d.B + new Vector3(Mathf.Sin(t * 0.55f + d.Seed) * bob, Mathf.Sin(t * 0.43f + d.Seed * 1.9f) * bob * 0.7f, Mathf.Sin(t * 0.61f + d.Seed * 0.7f) * bob);
                    p.Size = d.Size * gr * (1f + 0.04f * Mathf.Sin(t * 1.3f + d.Seed));
                    if (d.K == Kind.Wall)
                    {
                        // Wall puffs brighten with height above 14 (full at 36) and with distance
                        // past 28 from the centre line (full at 56).
                        float tall = Mathf.Clamp01((d.B.y - 14f) / 22f) * 0.6f + Mathf.Clamp01((Mathf.Abs(d.B.x) - 28f) / 28f) * 0.4f;
                        col = Color.Lerp(new Color(0.26f, 0.1f, 0.4f, 1f), new Color(0.5f, 0.2f, 0.7f, 1f), tall);
                        alpha = 0.96f;
                    }
                    else if (d.K == Kind.Billow)
                    {
                        // higher billows are a little brighter
                        float tall = Mathf.Clamp01((d.B.y - 12f) / 14f) * 0.5f;
                        col = Color.Lerp(new Color(0.1f, 0.04f, 0.16f, 1f), new Color(0.3f, 0.12f, 0.44f, 1f), tall);
                        alpha = 0.94f;
                    }
                    else if (d.K == Kind.Core)
                    {
                        col = new Color(0.07f, 0.03f, 0.11f, 1f);   // core swells all near-black
                        alpha = 0.96f;
                    }
                    else
                    {
                        col = new Color(0.22f, 0.09f, 0.34f, 1f);   // mist
                        alpha = 0.5f;
                    }
                }
                p.Pos = wc + lp;
                // puffs far from the camera fade toward a paler purple
                float far = Mathf.Clamp01((Vector3.Distance(p.Pos, camPos) - 70f) / 300f) * 0.65f;
                col = Color.Lerp(col, pale, far);
                // a newborn puff fades in rather than popping up
                col.a = alpha * Mathf.Clamp01(gr * 2f);
                p.Tint = col;
                smoke.Puffs[i] = p;
            }
            for (int i = 0; i < eyes.Length; i++)
            {
                // Eye i opens while f goes from 0.25 + 0.004i to 0.7 + 0.004i, so the eyes come in
                // one after another; eyes past index 75 are not at full size even at f = 1.
                float open = S(0.25f + i * 0.004f, 0.7f + i * 0.004f, f);
                float breathe = 0.5f + 0.5f * Mathf.Sin(t * 0.9f + i * 2.3f);
                float e = eyeSize[i] * open * (0.55f + 0.45f * breathe);
                // Local to gate, so the eyes ride with the wall as it advances.
                eyes[i].localPosition = eyePos[i];
                eyes[i].localScale = new Vector3(e, e, 1);
            }
            // the haze comes up with the wall and fades out late
            hazeMat.SetColor("_Color", new Color(0.34f, 0.12f, 0.52f, 0.3f * S(0.1f, 0.8f, f) * (1 - S(13.9f, 15.0f, t))));

            // cab-side darkness rides with the bus
            for (int i = 0; i < cabinDefs.Length; i++)
            {
                var d = cabinDefs[i];
                float gr = S(d.Appear, d.Appear + 1.1f, t);
                var p = new SmokeField.Puff { };
                Vector3 l = Vector3.Lerp(d.A, d.B, gr);
                l.y += 0.05f * Mathf.Sin(t * 1.6f + d.Seed);
                // Positions are in bus-local coordinates, the same frame as interior, whose local
                // offset is zero.
                p.Pos = bus.transform.TransformPoint(l);
                p.Size = d.Size * (0.5f + 0.5f * gr);
                // The seed picks the spin direction, so about half the puffs turn each way.
                p.Roll = d.Roll + 6f * t * (d.Seed > 10 ? 1 : -1f);
                p.Tile = d.Tile;
                p.Tint = new Color(0.22f, 0.09f, 0.34f, d.Alpha * 0.8f * gr);
                cabin.Puffs[i] = p;
            }
        }

        // Shows or hides the whole dark family: wall, cab darkness, eyes and haze.
        public void SetDarknessVisible(bool on)
        {
            if (smoke != null) smoke.SetActive(on);
            if (cabin != null) cabin.SetActive(on);
            if (gate != null && gate.gameObject.activeSelf != on) gate.gameObject.SetActive(on);
        }

        public void DrawDarkness(Vector3 camPos, Quaternion camRot)
        {
            // After Destroy both fields are null; BuildGate and Destroy always create and clear
            // them together, so checking smoke covers cabin too.
            if (smoke == null) return;
            DarkPuffsDrawn = smoke.Rebuild(camPos, camRot);
            CabinPuffsDrawn = cabin.Rebuild(camPos, camRot);
        }

        struct Def
        {
            public Kind K;
            public Vector3 B, C, T;   // tongue: root, apex, tip (C unused by others)
            public float S0;          // tongue: position of this puff along it (0 root .. 1 tip)
            public float Size, Appear, Grow;
            public float Roll, Spin, Seed;
            public int Tile;
        }

        // wall: the broad ridges of the mass; billow: rounded lobes over it; mist: the
        // faint ground layer; tongue: chains of puffs reaching out; core: dark volumes
        // behind the walls that give the gate its depth.
        enum Kind { Wall, Billow, Mist, Tongue, Core }

        struct CabinDef { public Vector3 A, B; public float Size, Appear, Alpha, Roll, Seed; public int Tile; }
    }
}
