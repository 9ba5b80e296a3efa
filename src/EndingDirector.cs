using UnityEngine;

namespace SelvoVio
{
    // The finale after a classic win: the bus drives the people out of the city
    // towards the dawn, the dawn turns out to be the Darkness, it swallows the bus,
    // and the hero wakes at his kitchen table for a last quiet minute. Lives under
    // GameManager. During its window it takes the player, the hero, the bus and the
    // scene presentation; End() hands them back and GameManager shows the result.
    public class EndingDirector : MonoBehaviour
    {
        // ---- timeline (seconds) ------------------------------------------------
        // 00.0–10.0 the ride: passengers wake, the driver looks round, dawn ahead
        // 10.0–15.4 the dawn turns violet, the wall forms and reaches the bus
        // 15.4–18.4 black: the cabin is engulfed
        // 18.4–30.0 the kitchen: the hero wakes beside the mug, looks at his palms
        // 30.0–90.0 the quiet minute: the light runs out of him, the city lights up
        private const float TKitchen = 18.4f;
        private const float TQuiet = 30f;
        private const float TEnd = 90f;

        // The wall's front face reaches the bus's nose at this time (RideStage.FrontZ).
        private const float TMeet = 14f;

        private static readonly Vector3 KitchenLean = new Vector3(0f, -0.02f, 0.08f);

        private Kitchen kitchen;
        private RideStage stage;
        private Bus bus;
        private float gateZ;
        private bool inRide, inKitchen, darkOn;

        private PlayerController pc;
        private HeroLight hero;
        private HeroBody body;
        private EndingLight dawnLight, spillLight;
        private AudioSource sfx, engineSrc;
        private float prevFov = 76f;

        private bool active, skipping;
        private float skipT, t, lastT = -1f;
        private float postFade;
        private float fadeA;

        public float Elapsed { get { return t; } }
        public bool Active { get { return active; } }

        // ---- what the checks read ----------------------------------------------

        public bool DarknessVisible { get { return stage != null && darkOn && stage.GateOpen > 0.05f; } }
        public bool HasDriver { get { return stage != null && stage.HasDriver; } }
        public float DriverClearance { get { return stage != null ? stage.DriverClearance() : 0f; } }
        public int DarkPuffsDrawn { get { return stage != null ? stage.DarkPuffsDrawn : 0; } }
        public int CabinPuffsDrawn { get { return stage != null ? stage.CabinPuffsDrawn : 0; } }

        // Distance from the eye to the nearest point of the mug's body (a cylinder of the
        // rim radius, 0.057, and Kitchen.MugHeight tall).
        public float MugClearance()
        {
            if (kitchen == null || pc == null) return 0f;
            Vector3 p = kitchen.Mug.InverseTransformPoint(pc.Cam.transform.position);
            float side = Mathf.Max(0f, new Vector2(p.x, p.z).magnitude - 0.057f);
            float up = p.y > Kitchen.MugHeight ? p.y - Kitchen.MugHeight : (p.y < 0f ? -p.y : 0f);
            return Mathf.Sqrt(side * side + up * up);
        }

        // Height of the eye above the worktop.
        public float TableClearance()
        {
            if (kitchen == null || pc == null) return 0f;
            return pc.Cam.transform.position.y - kitchen.World(new Vector3(0f, Kitchen.TableTop, 0f)).y;
        }

        // ---- lifecycle -----------------------------------------------------------

        public bool Begin()
        {
            var gm = GameManager.Instance;
            // Returns false before changing any state, so a failed Begin needs no cleanup.
            if (gm == null || gm.Player == null || gm.Hero == null || gm.Intro == null) return false;
            if (Gfx.UnlitShader == null || Gfx.WorldShader == null) return false;
            if (gm.Player.Body == null || Bus.Instance == null) return false;
            pc = gm.Player; hero = gm.Hero; body = pc.Body; bus = Bus.Instance;

            // The intro's kitchen; it stays hidden until the cut.
            kitchen = gm.Intro.AcquireKitchen();
            // BeginCinematic hides every renderer under the bus, so the stage (built on the
            // first Evaluate) must come after it.
            bus.BeginCinematic();
            gateZ = bus.StartPos.z + RideDist(TMeet) + 15.7f;

            hero.GlowScale = 0f;
            body.HideBody = true;
            body.OverrideW = 1f;
            body.ArmScale = 1f;
            prevFov = pc.Cam.fieldOfView;

            dawnLight = new EndingLight { Radius = 4.5f, Col = new Color(0.9f, 0.8f, 0.74f) };
            spillLight = new EndingLight { Col = new Color(1f, 0.8f, 0.38f) };
            // Sources are created once. On later runs they are replayed, because End stops them.
            if (sfx == null) sfx = ProcAudio.Source(gameObject, "drip");
            if (engineSrc == null) engineSrc = ProcAudio.Source(gameObject, "engine", true, 0f);
            else engineSrc.Play();
            if (pc.DroneSrc != null) AudioMix.SetVolume(pc.DroneSrc, 0f);

            t = 0f; lastT = -1f; skipping = false; skipT = 0f; fadeA = 1f; postFade = 0f;
            inRide = false; inKitchen = false;
            active = true;
            // Poses the first frame now, under full black, before the first Update.
            Evaluate(0f);
            return true;
        }

        public void Abort()
        {
            if (!active) return;
            active = false;
            End();
            fadeA = 0f;
        }

        private void Finish()
        {
            if (!active) return;
            active = false;
            End();
            // The result screen comes up out of the held black over 1.4 s.
            postFade = 1.4f;
            fadeA = 1f;
            var gm = GameManager.Instance;
            if (gm != null) gm.FinishEnding();
        }

        private void End()
        {
            DropStage();
            LeaveKitchen();
            inRide = false;
            if (engineSrc != null) engineSrc.Stop();
            // Restores the shader globals that the sky settings overwrote.
            Gfx.ApplyGlobals();
            if (body != null)
            {
                body.OverrideW = 0f;
                body.ShoulderShift = Vector3.zero;
                body.HandObstacle = null;
                body.HideBody = false;
                body.ArmScale = 1f;
                body.SetSkinTone(1f);
            }
            if (hero != null) { hero.GlowScale = 1f; hero.DamageFlash = 0f; }
            if (pc != null)
            {
                if (pc.DroneSrc != null) AudioMix.SetVolume(pc.DroneSrc, 0.35f);
                pc.Cam.fieldOfView = prevFov;
                // Back in the city, at the station the bus has left, so the result screen is
                // not drawn from the kitchen.
                pc.TeleportTo(LevelBuilder.StationPos, 0f);
                pc.ResetHead();
            }
            if (LevelBuilder.Culler != null) LevelBuilder.Culler.Refresh();
        }

        private void OnDestroy()
        {
            if (stage != null) stage.Destroy();
        }

        // ---- per-frame loop ------------------------------------------------------

        private void Update()
        {
            float dt = Time.deltaTime;
            // Runs before the active check so the fade onto the result screen continues.
            if (postFade > 0f) { postFade -= dt; fadeA = Mathf.Clamp01(postFade / 1.4f); }
            if (!active) return;
            t += dt;
            // Input is ignored for the first 0.8 s.
            if (t > 0.8f && IntroDirector.SkipPressed()) Skip();
            // Keeps animating while it fades to black over 0.45 s.
            if (skipping) { skipT += dt; Evaluate(t); fadeA = Mathf.Max(fadeA, Mathf.Clamp01(skipT / 0.45f)); if (skipT >= 0.45f) Finish(); return; }
            Evaluate(t);
            if (t >= TEnd) Finish();
        }

        private void Skip()
        {
            if (!active || skipping) return;
            skipping = true; skipT = 0f;
        }

        public void DebugSeek(float newT)
        {
            // Sets the "previous" clock just below the new time, so cues exactly at the new point
            // still fire and earlier ones do not replay. The next Update poses the image.
            t = newT;
            lastT = newT - 0.001f;
        }

        private bool Crossed(float at, float x)
        {
            return lastT < at && x >= at;
        }

        private void Evaluate(float x)
        {
            if (x < TKitchen)
            {
                if (!inRide) EnterRide();
                EvaluateRide(x);
            }
            else
            {
                if (!inKitchen) EnterKitchen();
                EvaluateKitchen(x);
            }
            lastT = x;
        }

        // ---- the ride ------------------------------------------------------------

        // Metres driven: 3.5 m/s² for 4 s, then a steady 14 m/s.
        private static float RideDist(float x)
        {
            if (x < 4f) return 1.75f * x * x;
            return 28f + 14f * (x - 4f);
        }

        private void EnterRide()
        {
            LeaveKitchen();
            inRide = true;
            if (stage == null)
            {
                stage = RideStage.Build(bus, gateZ, bus.BoardedCount);
                for (int i = 0; i < stage.Ceiling.Length; i++) LightField.Register(stage.Ceiling[i]);
                for (int i = 0; i < stage.Passengers.Count; i++) LightField.Register(stage.Passengers[i].Light);
                stage.SetDarknessVisible(false);
                darkOn = false;
            }
            body.HandObstacle = null;
            body.ShoulderShift = Vector3.zero;
            body.SnapPose();
            // The player rides in the seat; EvaluateRide moves him with the bus.
            pc.Cc.enabled = false;
            pc.Cam.fieldOfView = 72f;
            if (LevelBuilder.Culler != null) LevelBuilder.Culler.Refresh();
        }

        private void DropStage()
        {
            if (stage == null) return;
            for (int i = 0; i < stage.Ceiling.Length; i++) LightField.Unregister(stage.Ceiling[i]);
            for (int i = 0; i < stage.Passengers.Count; i++) LightField.Unregister(stage.Passengers[i].Light);
            stage.Destroy();
            stage = null;
            darkOn = false;
        }

        // Camera keys of the ride: out of the window, to the driver as he looks
        // round, ahead to the dawn, then round the cabin as the dark comes in.
        private static readonly float[] RideT = { 0f, 1.8f, 2.6f, 3.9f, 5.2f, 7.5f, 9.6f, 10.8f, 13.4f, 14.6f, 15.6f };
        private static readonly float[] RideYaw = { 24f, 20f, -58f, -58f, 8f, 4f, 0f, 0f, 0f, -16f, -34f };
        private static readonly float[] RidePitch = { 3f, 3f, 6f, 6f, 2f, 2f, 0f, -2f, -3f, 3f, 8f };

        private void EvaluateRide(float x)
        {
            // The bus drives along +z with yaw 0; the seat eye is SeatEye above its origin.
            bus.transform.position = bus.StartPos + new Vector3(0f, 0f, RideDist(x));
            bus.transform.rotation = Quaternion.identity;
            pc.transform.position = bus.transform.position + RideStage.SeatEye - HeroBody.EyeLocal;
            pc.transform.rotation = Quaternion.identity;
            float shake = 0.006f * Mathf.Sin(x * 21f) * IntroDirector.S(0f, 3f, x);
            pc.Head.localPosition = HeroBody.EyeLocal + new Vector3(0f, shake, 0f);
            pc.Head.localRotation = Quaternion.Euler(RideStage.Ease(RideT, RidePitch, x), RideStage.Ease(RideT, RideYaw, x), 0f);

            // Hands rest on the lap.
            for (int h = 0; h < 2; h++)
            {
                float side = h == 0 ? -1f : 1f;
                body.OverridePos[h] = new Vector3(side * 0.14f, 1.02f, 0.42f);
                body.OverrideRot[h] = Quaternion.LookRotation(new Vector3(0f, -0.3f, 1f), new Vector3(0f, 1f, 0.3f));
                body.OverrideOpen[h] = 0.55f;
            }

            // The people: the driver keeps a steady glow, the others wake one after another;
            // all flare up when the dark reaches them.
            int first = stage.HasDriver ? 1 : 0;
            float flare = IntroDirector.S(13.9f, 15f, x);
            for (int i = 0; i < stage.Passengers.Count; i++)
            {
                float glow;
                if (i < first) glow = 0.4f + 0.3f * flare;
                else
                {
                    float j = (i - first) * 0.9f;
                    glow = 0.5f * IntroDirector.S(1.5f + j, 4f + j, x) + 0.4f * flare;
                }
                stage.SetPassenger(i, glow, x);
                var p = stage.Passengers[i];
                p.Light.Pos = p.Torso.TransformPoint(new Vector3(0f, 1.12f, 0.2f));
            }
            // Ceiling lamps: steady, then flickering out as the dark seeps in.
            float ceil = x < 13.9f ? 0.7f : (x < 15.3f ? (Mathf.PerlinNoise(x * 15f, 2.3f) > 0.5f ? 0.6f : 0.1f) : 0f);
            for (int i = 0; i < stage.Ceiling.Length; i++)
            {
                stage.Ceiling[i].Pos = bus.transform.TransformPoint(stage.CeilingLocal(i));
                stage.Ceiling[i].Intensity = ceil;
            }

            // The road, the dawn ahead, and the dawn turning out to be the Darkness.
            float violet = IntroDirector.S(10f, 12f, x);
            stage.SetRoadLamps(stage.FrontZ(x));
            stage.SetDawn((0.3f + 0.55f * IntroDirector.S(3f, 9.5f, x)) * (1f - 0.7f * IntroDirector.S(12.5f, 15f, x)), violet);
            bool dark = x >= 10f;
            if (dark != darkOn) { darkOn = dark; stage.SetDarknessVisible(dark); }
            Transform cam = pc.Cam.transform;
            stage.SetDarkness(x, cam.position);
            stage.DrawDarkness(cam.position, cam.rotation);
            ApplyRideSky(violet);

            // Sound: the engine under the floor until the dark swallows it.
            if (engineSrc != null) AudioMix.SetVolume(engineSrc, 0.45f * IntroDirector.S(0f, 1.5f, x) * (1f - IntroDirector.S(14.6f, 15.6f, x)));
            if (Crossed(10.4f, x)) ProcAudio.OneShot(sfx, "rumble", 0.6f, 0.85f);
            if (Crossed(13.6f, x)) ProcAudio.OneShot(sfx, "swell", 0.5f, 0.8f);
            if (Crossed(15.3f, x)) ProcAudio.OneShot(sfx, "powerdown", 0.7f, 0.9f);

            // Up from black at the departure, down to black as the cabin goes dark.
            if (!skipping) fadeA = Mathf.Max(1f - IntroDirector.S(0f, 1.2f, x), IntroDirector.S(15.4f, 16.8f, x));
        }

        private static void ApplyRideSky(float violet)
        {
            Shader.SetGlobalVector("_PG_SkyHorizon", Vector4.Lerp(new Vector4(0.22f, 0.13f, 0.12f, 0f), new Vector4(0.12f, 0.05f, 0.18f, 0f), violet));
            Shader.SetGlobalVector("_PG_SkyZenith", Vector4.Lerp(new Vector4(0.02f, 0.03f, 0.07f, 0f), new Vector4(0.02f, 0.01f, 0.04f, 0f), violet));
            Shader.SetGlobalVector("_PG_SkyGlow", Vector4.Lerp(new Vector4(0.95f, 0.6f, 0.32f, 0f), new Vector4(0.5f, 0.18f, 0.85f, 0f), violet));
            Shader.SetGlobalFloat("_PG_Fog", 0.012f);
            Shader.SetGlobalFloat("_PG_Exposure", 2.2f * Gfx.Brightness);
        }

        // ---- the kitchen ---------------------------------------------------------

        private void EnterKitchen()
        {
            inRide = false;
            inKitchen = true;
            DropStage();
            if (engineSrc != null) AudioMix.SetVolume(engineSrc, 0f);
            kitchen.Root.gameObject.SetActive(true);
            // Morning after: the lamp is off, the candle burnt down, the coffee cold.
            kitchen.Mug.localPosition = Kitchen.MugRest;
            kitchen.BulbMat.SetColor("_Color", new Color(0.1f, 0.09f, 0.08f));
            kitchen.LampHaloMat.SetColor("_Color", new Color(1f, 0.78f, 0.42f, 0f));
            kitchen.Flame.localScale = Vector3.zero;
            kitchen.FlameCore.localScale = Vector3.zero;
            kitchen.FlameHalo.localScale = Vector3.zero;
            for (int i = 0; i < kitchen.Steam.Length; i++) kitchen.Steam[i].localScale = Vector3.zero;
            for (int i = 0; i < kitchen.Smoke.Length; i++) kitchen.Smoke[i].gameObject.SetActive(false);
            kitchen.SetHaze(0f, 0f);

            pc.TeleportTo(kitchen.World(Kitchen.SeatRoot), 0f);
            body.HandObstacle = kitchen.MugPush;
            body.ShoulderShift = KitchenLean;
            body.SnapPose();
            dawnLight.Pos = kitchen.World(new Vector3(0f, 1.6f, 1.9f));
            spillLight.Pos = kitchen.World(new Vector3(0f, 0.3f, -0.3f));
            LightField.Register(dawnLight);
            LightField.Register(spillLight);
            pc.Cam.fieldOfView = 64f;
            if (LevelBuilder.Culler != null) LevelBuilder.Culler.Refresh();
        }

        private void LeaveKitchen()
        {
            if (dawnLight != null) LightField.Unregister(dawnLight);
            if (spillLight != null) LightField.Unregister(spillLight);
            if (kitchen != null && inKitchen)
            {
                kitchen.SetWet(0f, t);
                kitchen.Root.gameObject.SetActive(false);
            }
            inKitchen = false;
        }

        /// <summary>
        /// T is kitchen time (seconds after the cut), P a room-space position, F and U feed
        /// LookRotation, O is hand openness (unused for the camera).
        /// </summary>
        private struct Key { public float T; public Vector3 P, F, U; public float O; public Key(float t, Vector3 p, Vector3 f, Vector3 u, float o) { T = t; P = p; F = f; U = u; O = o; } }

        // Eased from key to key, so each pose comes to rest; the ends are held. side 0 turns
        // with a plain slerp (the camera), ±1 as a hand of that side.
        private static void Sample(Key[] k, float x, float side, out Vector3 p, out Quaternion r, out float o)
        {
            int i = 0;
            while (i < k.Length - 2 && x >= k[i + 1].T) i++;
            float s = IntroDirector.S(k[i].T, k[i + 1].T, x);
            Quaternion a = Quaternion.LookRotation(k[i].F, k[i].U), b = Quaternion.LookRotation(k[i + 1].F, k[i + 1].U);
            p = Vector3.Lerp(k[i].P, k[i + 1].P, s);
            r = side == 0f ? Quaternion.Slerp(a, b, s) : HeroBody.HandSlerp(a, b, s, side);
            o = Mathf.Lerp(k[i].O, k[i + 1].O, s);
        }

        // The eye: asleep with the cheek on the worktop, facing the mug; then up, down at
        // the table, at the raised palms, at the lap, and at last out of the window.
        private static readonly Key[] Eye = new[]
        {
            new Key(0f,   new Vector3(-0.22f, 0.9f, 0.12f), new Vector3(1f, -0.05f, 0.15f), new Vector3(0f, 0.25f, 1f), 0f),
            new Key(1.2f, new Vector3(-0.22f, 0.9f, 0.12f), new Vector3(1f, -0.05f, 0.15f), new Vector3(0f, 0.25f, 1f), 0f),
            new Key(3.6f, new Vector3(0f, 1.17f, -0.3f), new Vector3(0f, -0.55f, 1f), Vector3.up, 0f),
            new Key(5.5f, new Vector3(0f, 1.15f, -0.26f), new Vector3(0f, -0.3f, 1f), Vector3.up, 0f),
            new Key(8.6f, new Vector3(0f, 1.15f, -0.26f), new Vector3(0f, -0.3f, 1f), Vector3.up, 0f),
            new Key(10.6f, new Vector3(0f, 1.17f, -0.3f), new Vector3(0f, -1.3f, 0.6f), Vector3.up, 0f),
            new Key(40f,  new Vector3(0f, 1.17f, -0.3f), new Vector3(0f, -1.3f, 0.6f), Vector3.up, 0f),
            new Key(50f,  new Vector3(0f, 1.17f, -0.3f), new Vector3(0f, -0.05f, 1f), Vector3.up, 0f)
        };

        // Left hand: round the mug while asleep, lets go onto the table, rises with the
        // palm up before the face, then settles on the lap.
        private static readonly Key[] HandL = new[]
        {
            new Key(0f,   new Vector3(Kitchen.MugRest.x - 0.085f, 0.831f, Kitchen.MugRest.z), new Vector3(0f, 0.15f, 1f), new Vector3(-1f, 0f, 0f), 0.52f),
            new Key(1.4f, new Vector3(Kitchen.MugRest.x - 0.085f, 0.831f, Kitchen.MugRest.z), new Vector3(0f, 0.15f, 1f), new Vector3(-1f, 0f, 0f), 0.52f),
            new Key(3.2f, new Vector3(-0.2f, 0.81f, 0.18f), new Vector3(0f, -0.05f, 1f), Vector3.up, 0.6f),
            new Key(4f,   new Vector3(-0.2f, 0.81f, 0.18f), new Vector3(0f, -0.05f, 1f), Vector3.up, 0.6f),
            new Key(5.5f, new Vector3(-0.17f, 1.06f, 0.05f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f),
            new Key(8.6f, new Vector3(-0.17f, 1.06f, 0.05f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f),
            new Key(10.6f, new Vector3(-0.13f, 0.64f, -0.08f), new Vector3(0f, -0.3f, 1f), new Vector3(0f, 1f, 0.3f), 0.6f),
            new Key(60f,  new Vector3(-0.13f, 0.64f, -0.08f), new Vector3(0f, -0.3f, 1f), new Vector3(0f, 1f, 0.3f), 0.6f)
        };

        // Right hand: the same, on the handle side of the mug; it rests a little farther
        // out, so the thumb stays clear of the handle.
        private static readonly Key[] HandR = new[]
        {
            new Key(0f,   new Vector3(Kitchen.MugRest.x + 0.125f, 0.831f, Kitchen.MugRest.z), new Vector3(0f, 0.15f, 1f), new Vector3(1f, 0f, 0f), 0.52f),
            new Key(1.4f, new Vector3(Kitchen.MugRest.x + 0.125f, 0.831f, Kitchen.MugRest.z), new Vector3(0f, 0.15f, 1f), new Vector3(1f, 0f, 0f), 0.52f),
            new Key(3.2f, new Vector3(0.24f, 0.81f, 0.14f), new Vector3(0f, -0.05f, 1f), Vector3.up, 0.6f),
            new Key(4f,   new Vector3(0.24f, 0.81f, 0.14f), new Vector3(0f, -0.05f, 1f), Vector3.up, 0.6f),
            new Key(5.5f, new Vector3(0.15f, 1.08f, 0.06f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f),
            new Key(8.6f, new Vector3(0.15f, 1.08f, 0.06f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f),
            new Key(10.6f, new Vector3(0.13f, 0.64f, -0.08f), new Vector3(0f, -0.3f, 1f), new Vector3(0f, 1f, 0.3f), 0.6f),
            new Key(60f,  new Vector3(0.13f, 0.64f, -0.08f), new Vector3(0f, -0.3f, 1f), new Vector3(0f, 1f, 0.3f), 0.6f)
        };

        private void EvaluateKitchen(float x)
        {
            float k = x - TKitchen;
            Vector3 p; Quaternion r; float o;
            // The player stands at SeatRoot with yaw 0, so room offsets from it are head-local.
            Sample(Eye, k, 0f, out p, out r, out o);
            pc.Head.localPosition = p - Kitchen.SeatRoot;
            pc.Head.localRotation = r;
            for (int h = 0; h < 2; h++)
            {
                Sample(h == 0 ? HandL : HandR, k, h == 0 ? -1f : 1f, out p, out r, out o);
                body.OverridePos[h] = p - Kitchen.SeatRoot;
                body.OverrideRot[h] = r;
                body.OverrideOpen[h] = o;
            }

            // The quiet minute: the golden light runs out of the lap and drips to the floor,
            // while the city beyond the window lights up again, left to right. A trace of
            // spread keeps the legs (WetRoot) shown from the cut on.
            float spread = Mathf.Max(0.002f, IntroDirector.S(TQuiet, TQuiet + 40f, x));
            kitchen.SetWet(spread, x);
            spillLight.Radius = 2.2f * spread;
            spillLight.Intensity = 0.6f * spread;
            dawnLight.Intensity = 0.35f + 0.3f * IntroDirector.S(TKitchen, TEnd, x);
            kitchen.SetCity(Mathf.Lerp(-200f, 200f, IntroDirector.S(TQuiet + 5f, TEnd - 5f, x)), x);
            kitchen.SetClock(6f, 12f + k / 60f, k);
            ApplyKitchenSky(IntroDirector.S(TKitchen, TEnd, x));

            // Sound: a breath on waking, then each drop as it lands (SetWet's drop cycle).
            if (Crossed(TKitchen + 1.3f, x)) ProcAudio.OneShot(sfx, "inhale", 0.45f, 0.85f);
            if (spread > 0.15f)
                for (int i = 0; i < 3; i++)
                    if (Mathf.Floor(lastT * 1.15f + i * 0.37f) != Mathf.Floor(x * 1.15f + i * 0.37f))
                        ProcAudio.OneShot(sfx, "drip", 0.35f * spread, 0.9f + 0.08f * i);

            // Up from black on waking, down to black at the end.
            if (!skipping) fadeA = Mathf.Max(1f - IntroDirector.S(TKitchen, TKitchen + 1.6f, x), IntroDirector.S(TEnd - 2.5f, TEnd - 0.3f, x));
        }

        private static void ApplyKitchenSky(float day)
        {
            Shader.SetGlobalVector("_PG_SkyHorizon", Vector4.Lerp(new Vector4(0.2f, 0.14f, 0.16f, 0f), new Vector4(0.36f, 0.26f, 0.22f, 0f), day));
            Shader.SetGlobalVector("_PG_SkyZenith", Vector4.Lerp(new Vector4(0.03f, 0.04f, 0.09f, 0f), new Vector4(0.08f, 0.11f, 0.2f, 0f), day));
            Shader.SetGlobalVector("_PG_SkyGlow", new Vector4(0.95f, 0.66f, 0.42f, 0f));
            Shader.SetGlobalFloat("_PG_Fog", 0.009f);
            Shader.SetGlobalFloat("_PG_Exposure", 1.5f * Gfx.Brightness);
        }

        // ---- overlay -------------------------------------------------------------

        private GUIStyle hintStyle;
        private int lastFs = -1;

        private void OnGUI()
        {
            // Drawn on Repaint only, so events do not draw twice.
            if (Event.current.type != EventType.Repaint) return;
            if (!active && postFade <= 0f) return;
            // About the intro's hint size: 1080 px height gives 23.
            int fs = Mathf.Max(10, Mathf.RoundToInt(Screen.height * 0.021f));
            if (hintStyle == null || lastFs != fs)
            {
                lastFs = fs;
                hintStyle = new GUIStyle(GUI.skin.label);
                hintStyle.fontSize = fs;
                hintStyle.alignment = TextAnchor.LowerRight;
            }
            GUI.depth = -10;
            float w = Screen.width;
            float h = Screen.height;
            if (fadeA > 0.001f)
            {
                GUI.color = new Color(0f, 0f, 0f, fadeA);
                GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
            }
            if (active)
            {
                float bar = h * 0.095f;
                GUI.color = new Color(0f, 0f, 0f, 1f);
                GUI.DrawTexture(new Rect(0f, 0f, w, bar), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0f, h - bar, w, bar), Texture2D.whiteTexture);
                if (t > 1.5f && t < TEnd - 2.5f)
                {
                    Rect r = new Rect(w * 0.5f, h - bar - h * 0.045f, w * 0.48f, h * 0.04f);
                    GUI.color = Color.white;
                    hintStyle.normal.textColor = new Color(0f, 0f, 0f, 0.42f);
                    GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), "Пробел — пропустить", hintStyle);
                    hintStyle.normal.textColor = new Color(1f, 0.92f, 0.75f, 0.5f);
                    GUI.Label(r, "Пробел — пропустить", hintStyle);
                }
            }
            GUI.color = Color.white;
        }
    }
}
