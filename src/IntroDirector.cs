/*
 * Plays the cold-open as a timeline stepped from Update. Begin takes over the player controller,
 * hero and hand rig, builds or reuses a kitchen stage, registers four IntroLight sources and
 * resets all timeline state. Each frame, Evaluate sends transport time t to the aerial street shot
 * while t lies in the TAerial window, and otherwise to the kitchen through KitchenTime. The
 * kitchen pass poses the camera, hands, mug, flames, smoke, motes, lights, sky globals and sounds,
 * and fires each cue once as its time is crossed, using lastT and lastU. OnGUI draws the fade,
 * letterbox, captions, title and burn flash from fadeA and flashA. Finish (at TEnd or after a skip
 * fade) and Abort both call End to hand everything back, and only Finish also holds black and
 * calls GameManager.FinishIntro.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    // The cold-open: an ordinary evening, hot coffee in the kitchen, the radio
    // talking about the substation, then half the city goes dark and the only
    // candle left burns the hand. Lives under GameManager. During its window it
    // takes the player, the hero and the scene presentation; End() hands them back.
    public class IntroDirector : MonoBehaviour
    {
        // ---- timeline (seconds) ------------------------------------------------
        // 00.0–10.0 home / normal warmth (mug moves, steam)
        // 10.0–12.5 power-off (lamp dies, streets darken)
        // 12.5–21.1 camera over the dark city, then back to the kitchen
        public const float TBlackout = 10f;
        /// <summary>
        /// Kitchen-time mark where LampLevel drops to zero, the steam starts fading and the hands
        /// switch from the grip pose to the KeysL/KeysR keyframes.
        /// </summary>
        public const float TLampDies = 12.0f;
        /// <summary>
        /// The aerial shot covers real time 12.5–21.1. KitchenTime removes those AerialLen seconds,
        /// so kitchen-time constants past this point (TBurn, the key times) fall 8.6 s earlier than
        /// the matching real time. For example, TBurn 19.6 happens at real 28.2.
        /// </summary>
        public const float TAerial = 12.5f;
        public const float AerialLen = 8.6f;
        // the candle burns the hand
        public const float TBurn = 19.6f;
        /// <summary>
        /// Used twice: as the length of the opening fade-up from black (real 0–1.4) and as the
        /// countdown length of the held black after Finish.
        /// </summary>
        private const float TFadeIn = 1.4f;
        /// <summary>
        /// This constant and the two below are compared with real time t, not kitchen time. The
        /// fade to black runs over 47.2–48.3, and the title shows over 48.5–51.8.
        /// </summary>
        private const float TFadeOut = 47.2f; // long black hold before Boot
        private const float TTitle = 48.5f;
        private const float TEnd = 51.8f;

        // Dedicated stage (the player's own warm kitchen lives inside Boot/World).
        private static readonly Vector3 StageOrigin = new Vector3(-400f, 0f, 200f);

        /// <summary>
        /// Built at most once, by AcquireKitchen or Begin, and reused by later runs. OnDestroy
        /// destroys it.
        /// </summary>
        private Kitchen kitchen;
        /// <summary>
        /// Built on the first EnterAerial and kept for later runs. It is hidden whenever the aerial
        /// shot is not running.
        /// </summary>
        private StreetBlackout street;
        /// <summary>
        /// Guards EnterAerial and LeaveAerial so the street, lamp mask, survivors, beacon and FOV
        /// switch only once per change.
        /// </summary>
        private bool inAerial;
        /// <summary>
        /// Aerial time seen on the previous aerial frame, used to fire each aerial sound once. A
        /// value of -1 means nothing has played yet in this pass.
        /// </summary>
        private float lastU;

        private PlayerController pc;
        private HeroLight hero;
        private HeroBody body;
        private IntroLight lampLight, candleLight, glowLight, fillLight;
        private Material moteMat;
        private AudioSource sfx, fridgeSrc, candleSrc;
        /// <summary>
        /// Head local position captured right after ResetHead. The kitchen pass writes it back
        /// every frame because the aerial pass moves the head in world space.
        /// </summary>
        private Vector3 headBase;

        private bool active, skipping;
        /// <summary>
        /// lastT is the kitchen time from the previous kitchen frame and is the lower bound for
        /// Crossed. Starting it at -1 lets a cue placed at time 0 fire.
        /// </summary>
        private float skipT, t, lastT = -1f;
        /// <summary>
        /// Seconds of held black left after Finish. Update counts it down even once active is
        /// false.
        /// </summary>
        private float postFade;
        /// <summary>
        /// fadeA is the full-screen black alpha and flashA the warm-white burn flash alpha, both
        /// read by OnGUI.
        /// </summary>
        private float fadeA, flashA;

        /// <summary>
        /// Lets other code get the kitchen before the intro runs. It is built hidden, and a later
        /// Begin reuses the same instance and shows it.
        /// </summary>
        public Kitchen AcquireKitchen()
        {
            if (kitchen == null)
            {
                kitchen = Kitchen.Build(StageOrigin);
                kitchen.Root.gameObject.SetActive(false);
            }
            return kitchen;
        }

        /// <summary>
        /// Returns false if GameManager, player, hero, shaders or body are missing, in which case
        /// active stays false and nothing plays. On success it leaves the intro running with frame
        /// 0 already posed.
        /// </summary>
        public bool Begin()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Player == null || gm.Hero == null) return false;
            if (Gfx.UnlitShader == null || Gfx.WorldShader == null) return false;
            pc = gm.Player; hero = gm.Hero; body = pc.Body;
            if (body == null) return false;

            // Same lazy build as AcquireKitchen, so whichever runs first creates the single
            // kitchen.
            if (kitchen == null) kitchen = Kitchen.Build(StageOrigin);
            kitchen.Root.gameObject.SetActive(true);
            // Needs body.Hands, so it must follow the body assignment above.
            BuildExtras();
            // Hides the hero light for the opening. The kitchen pass ramps GlowScale back up after
            // the burn, and End sets it to 1.
            hero.GlowScale = 0f;
            pc.TeleportTo(kitchen.World(Kitchen.SeatRoot), 0f);
            pc.ResetHead();
            // Captured after ResetHead so headBase is the neutral seat position, not a pose left
            // from gameplay.
            headBase = pc.Head.localPosition;
            body.HideBody = true;
            body.OverrideW = 1f;
            body.ArmScale = 0.72f;
            // Lets the hand rig push against the mug while the grip pose holds it.
            body.HandObstacle = kitchen.MugPush;

            // New light objects are made on each Begin. The previous run's lights were already
            // unregistered by End, so LightField never holds both sets.
            lampLight = new IntroLight { Pos = kitchen.World(Kitchen.LampPos), Radius = 8.5f, Intensity = 1f, Col = new Color(1f, 0.8f, 0.52f) };
            candleLight = new IntroLight { Pos = kitchen.World(Kitchen.FlamePos), Radius = 3.6f, Intensity = 0.55f, Col = new Color(1f, 0.68f, 0.34f) };
            glowLight = new IntroLight { Pos = kitchen.World(Kitchen.FlamePos), Radius = 0f, Intensity = 0f, Col = new Color(1f, 0.78f, 0.42f) };
            fillLight = new IntroLight { Pos = kitchen.World(Kitchen.SeatRoot), Radius = 1.7f, Intensity = 0.7f, Col = new Color(1f, 0.8f, 0.56f) };
            LightField.Register(lampLight); LightField.Register(candleLight);
            LightField.Register(glowLight); LightField.Register(fillLight);

            // Each audio source is created once. On a repeat Begin the looping sources already
            // exist and were stopped by End, so they are restarted at their starting volume
            // instead.
            if (sfx == null) sfx = ProcAudio.Source(gameObject, "tick", false, 1f);
            if (fridgeSrc == null) fridgeSrc = ProcAudio.Source(gameObject, "fridge", true, 0.12f);
            else { AudioMix.SetVolume(fridgeSrc, 0.12f); fridgeSrc.Play(); }
            if (candleSrc == null) candleSrc = ProcAudio.Source(gameObject, "crackle", true, 0.10f);
            else { AudioMix.SetVolume(candleSrc, 0.10f); candleSrc.Play(); }
            // Mutes the gameplay drone. The kitchen pass fades it in from TBlackout, and End
            // restores it to 0.35.
            if (pc.DroneSrc != null) AudioMix.SetVolume(pc.DroneSrc, 0f);

            // Resets all timeline and cue state so a second Begin replays from the start. lastT =
            // -1 and lastTickSec = -1 let cues and ticks at the very beginning fire again.
            t = 0f; lastT = -1f; skipping = false; skipT = 0f; fadeA = 1f; flashA = 0f; postFade = 0f;
            lastTickSec = -1f; cityWasLive = false; inAerial = false; lastU = -1f;
            if (street != null) street.Root.gameObject.SetActive(false);
            // Matches WaveX's pre-blackout value of 300. The per-frame SetCity calls only begin at
            // kitchen time 9.5.
            kitchen.SetCity(300f, 0f);           // dark plain before the sweep arrives
            active = true;
            // Poses frame 0 at once, so the first rendered frame already shows the seated kitchen
            // view.
            Evaluate(0f);
            return true;
        }

        /// <summary>
        /// Stops without calling GameManager.FinishIntro and without the held black that Finish
        /// leaves.
        /// </summary>
        public void Abort()
        {
            if (!active) return;
            active = false;
            End();
        }

        /// <summary>
        /// Reached from Update at TEnd or 0.45 s after a skip. The active check keeps End and
        /// FinishIntro from running twice.
        /// </summary>
        private void Finish()
        {
            if (!active) return;
            active = false;
            End();
            // Update keeps counting this down and OnGUI keeps drawing while it is above zero, so
            // the screen stays black and then fades up over 1.4 s after the intro ends.
            postFade = TFadeIn;          // Boot's fade-up rides the same held black
            fadeA = 1f;
            var gm = GameManager.Instance;
            if (gm != null) gm.FinishIntro();
        }

        private void End()
        {
            // Runs first so that an intro ended mid-aerial also restores the lamp mask, survivors,
            // beacon, street visibility and camera FOV.
            LeaveAerial();
            if (lampLight != null) LightField.Unregister(lampLight);
            if (candleLight != null) LightField.Unregister(candleLight);
            if (glowLight != null) LightField.Unregister(glowLight);
            if (fillLight != null) LightField.Unregister(fillLight);
            if (kitchen != null) kitchen.Root.gameObject.SetActive(false);
            // Hides only the halos and motes. They stay built and are reused by the next Begin
            // through BuildExtras.
            for (int h = 0; h < 2; h++) if (handHalo[h] != null) handHalo[h].gameObject.SetActive(false);
            for (int i = 0; i < motes.Count; i++) motes[i].T.gameObject.SetActive(false);
            if (fridgeSrc != null) fridgeSrc.Stop();
            if (candleSrc != null) candleSrc.Stop();
            // Reapplies the shared graphics globals after the intro overwrote sky, fog and
            // exposure through ApplySky and EvaluateAerial.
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
            if (pc != null && pc.DroneSrc != null) AudioMix.SetVolume(pc.DroneSrc, 0.35f);
        }

        /// <summary>
        /// Clears the static lamp mask first so Lamp does not keep a mask that belongs to the
        /// street being destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            Lamp.IntroMask = null;
            if (kitchen != null) kitchen.Destroy();
            if (street != null) street.Destroy();
        }

        // ---- the crane ---------------------------------------------------------

        private float prevFov = 76f;

        /// <summary>
        /// Shows the street set and points the static Lamp.IntroMask at its lamp mask. It hides
        /// survivors and the beacon and narrows the FOV to 74, saving the previous FOV for
        /// LeaveAerial.
        /// </summary>
        private void EnterAerial()
        {
            inAerial = true; lastU = -1f;
            if (street == null) street = StreetBlackout.Build();
            street.Root.gameObject.SetActive(true);
            // Sets a starting wave so the street has a defined state until the first
            // EvaluateAerial call gives per-frame values.
            street.SetWave(9999f, 0f, 0f);
            Lamp.IntroMask = street.LampMask;
            Survivor.IntroHideAll(true);
            LevelBuilder.SetBeaconVisible(false);
            if (pc != null && pc.Cam != null) { prevFov = pc.Cam.fieldOfView; pc.Cam.fieldOfView = 74f; }
            // Refreshes the level culler after the camera jumps to the aerial position.
            if (LevelBuilder.Culler != null) LevelBuilder.Culler.Refresh();
        }

        /// <summary>
        /// Undoes EnterAerial. The inAerial check lets End and Evaluate call it freely.
        /// </summary>
        private void LeaveAerial()
        {
            if (!inAerial) return;
            inAerial = false;
            Lamp.IntroMask = null;
            Survivor.IntroHideAll(false);
            LevelBuilder.SetBeaconVisible(true);
            if (street != null) street.Root.gameObject.SetActive(false);
            if (pc != null && pc.Cam != null) pc.Cam.fieldOfView = prevFov;
        }

        /// <summary>
        /// u is seconds into the aerial shot (0 to AerialLen), and real is transport time used only
        /// for the cut fades.
        /// </summary>
        private void EvaluateAerial(float u, float real)
        {
            if (!inAerial) EnterAerial();
            // Restores the shared globals each frame and then overrides fog, because the kitchen
            // pass's ApplySky values would otherwise stay in effect.
            Gfx.ApplyGlobals();
            Shader.SetGlobalFloat("_PG_Fog", 0.019f);
            // u in [0, 8.6]: descend from high over the dark blocks.
            float n = Mathf.Clamp01(u / AerialLen);
            // Smoothstep of n. For example, n = 0.5 gives e = 0.5 and n = 0.25 gives e = 0.15625.
            float e = n * n * (3f - 2f * n);
            Vector3 aloft = new Vector3(35.2f, 10.5f, 57f);
            Vector3 land = new Vector3(36.6f, 8.4f, 82f);
            // Blends the linear and eased progress half and half, so the camera starts moving at
            // once but still slows near the landing. At n = 0.25 the factor is 0.203.
            Vector3 p = Vector3.Lerp(aloft, land, Mathf.Lerp(n, e, 0.5f));
            // Angles are in degrees. The slow sines add a small handheld drift on top of the
            // lerped framing.
            float pitch = Mathf.Lerp(9f, 6f, n) + 0.4f * Mathf.Sin(u * 0.9f);
            float yaw = Mathf.Lerp(-2.5f, 2f, n) + 0.5f * Mathf.Sin(u * 0.6f + 1f);
            float roll = 0.7f * Mathf.Sin(u * 0.5f);
            pc.Head.position = p; pc.Head.rotation = Quaternion.Euler(pitch, yaw, roll);
            // Lamp value goes 188 → 40 over u 0.9–6.3. haze rises over 0.9–2, peaks at 0.82, and
            // falls over 6.3–7.4.
            float lamp = Mathf.Lerp(188f, 40f, S(0.9f, 6.3f, u));
            float haze = 0.82f * S(0.9f, 2f, u) * (1f - S(6.3f, 7.4f, u));
            street.SetWave(lamp, u, haze);
            // Each sound fires on the frame where u first passes its mark. Because EnterAerial
            // sets lastU to -1, each fires once per pass.
            if (lastU < 0.35f && u >= 0.35f) ProcAudio.OneShot(sfx, "rumble", 0.6f, 0.9f);
            if (lastU < 3.4f && u >= 3.4f) ProcAudio.OneShot(sfx, "swell", 0.45f, 0.8f);
            if (lastU < 6f && u >= 6f) ProcAudio.OneShot(sfx, "powerdown", 0.7f, 0.9f);
            lastU = u;
            // While skipping, Update drives fadeA itself, so the cut fade must not overwrite it.
            if (!skipping) fadeA = CutFade(real);
        }

        // ---- extras: hand glow, motes ------------------------------------------

        private Material[] handHaloMat = new Material[2];
        private Transform[] handHalo = new Transform[2];
        private bool builtOnce;
        private readonly List<Mote> motes = new List<Mote>();

        /// <summary>
        /// The first call creates two hand halos and 24 motes. Later calls only show the halos
        /// again, because the motes are switched on and off per frame in EvaluateKitchen.
        /// </summary>
        private void BuildExtras()
        {
            if (builtOnce)
            {
                // Only the halos are shown again here; the motes stay hidden until their time
                // window in EvaluateKitchen.
                for (int h = 0; h < 2; h++) handHalo[h].gameObject.SetActive(true);
                return;
            }
            builtOnce = true;
            for (int h = 0; h < 2; h++)
            {
                var rig = body.Hands[h];
                // The alpha starts at 0. EvaluateKitchen sets the alpha from glowR and glowL each
                // frame.
                handHaloMat[h] = Gfx.Unlit(new Color(1f, 0.78f, 0.42f, 0f), Gfx.TexHalo, true, false, 0f);
                // Parented to the hand rig root so the halo follows the hand with no per-frame
                // placement.
                var obj = Gfx.Sprite(rig.Root, new Vector3(0f, -0.03f, 0.07f), new Vector2(0.34f, 0.34f), handHaloMat[h]);
                obj.name = "IntroHandGlow";
                handHalo[h] = obj.transform;
            }
            moteMat = Gfx.Unlit(new Color(1f, 0.74f, 0.36f, 0.9f), Gfx.TexHalo, true, false, 0f);
            // A fixed seed gives the same mote durations and offsets on every run.
            var rng = new System.Random(5);
            for (int k = 0; k < 24; k++)
            {
                var m = new Mote();
                var obj = Gfx.Sprite(transform, Vector3.zero, new Vector2(0.05f, 0.05f), moteMat);
                obj.name = "IntroMote"; obj.SetActive(false);
                m.T = obj.transform;
                // Start times are in kitchen time and staggered 0.055 s apart. For example, k = 0
                // starts at 19.68 and k = 23 at 20.945.
                m.Start = TBurn + 0.08f + k * 0.055f;
                // Each mote's flight lasts between 0.55 and 0.9 seconds.
                m.Dur = 0.55f + (float)rng.NextDouble() * 0.35f;
                // Start offset around the flame. x and z fall in ±0.025, and y falls in
                // -0.015..0.035 because of the -0.3 bias.
                m.Off = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.3f, (float)rng.NextDouble() - 0.5f) * 0.05f;
                motes.Add(m);
            }
        }

        // ---- per-frame loop ------------------------------------------------------

        public float Elapsed { get { return t; } }
        /// <summary>
        /// Reports whether the intro is currently running; this is false again after Finish or
        /// Abort.
        /// </summary>
        public bool Active { get { return active; } }

        /// <summary>
        /// Advances transport time by frame delta. This makes frame-rate-independent but uneven
        /// steps, which is why cues use crossing checks rather than equality.
        /// </summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            // Runs before the active check so the post-Finish fade keeps going. fadeA goes from 1
            // to 0 over TFadeIn.
            if (postFade > 0f) { postFade -= dt; fadeA = Mathf.Clamp01(postFade / TFadeIn); }
            if (!active) return;
            t += dt;
            // Skipping is ignored for the first 0.8 s.
            if (t > 0.8f && SkipPressed()) Skip();
            // During a skip the timeline keeps playing under a fade that reaches full black in
            // 0.45 s, and then Finish runs. The Max keeps any darker fade already on screen from
            // lightening.
            if (skipping) { skipT += dt; Evaluate(t); fadeA = Mathf.Max(fadeA, Mathf.Clamp01(skipT / 0.45f)); if (skipT >= 0.45f) Finish(); return; }
            Evaluate(t);
            if (t >= TEnd) Finish();
        }

        /// <summary>
        /// Starts the skip fade. Repeat calls during a skip, and calls while inactive, do nothing.
        /// </summary>
        public void Skip()
        {
            if (!active || skipping) return;
            skipping = true; skipT = 0f;
        }

        /// <summary>
        /// Returns true on the frame Space, Enter, Esc or the primary mouse button goes down.
        /// </summary>
        internal static bool SkipPressed()
        {
            return GameInput.Down(GKey.Space) || GameInput.Down(GKey.Enter) || GameInput.Down(GKey.Esc) || GameInput.MouseDown(0);
        }

        /// <summary>
        /// Jumps the timeline and sets the previous-time markers just below the new time. Cues
        /// before newT stay silent, while a cue exactly at newT and the tick for its current second
        /// still fire.
        /// </summary>
        public void DebugSeek(float newT)
        {
            t = newT;
            float k = KitchenTime(newT);
            lastT = k - 0.001f;
            lastTickSec = Mathf.Floor(k) - 1f;
            // Clamped at -1, so a seek before the aerial shot leaves it at the no-sound-yet value.
            lastU = Mathf.Max(-1f, newT - TAerial - 0.001f);
        }

        // ---- math helpers --------------------------------------------------------

        internal static float S(float a, float b, float x)
        {
            // Smoothstep of x between a and b, clamped to 0..1. For example, S(2, 3.3, 2.65) gives
            // c = 0.5 and returns 0.5.
            float c = Mathf.Clamp01((x - a) / (b - a));
            return c * c * (3f - 2f * c);
        }

        // Hermite spline through authored keys, with flat ends. Kept C1 so the
        // camera never jerks at a key.
        private static float Spline(float[] ts, float[] vs, float x)
        {
            // Needs matching ts and vs arrays of at least two keys, with ts increasing. Values
            // before the first or after the last key are held flat.
            int n = ts.Length;
            if (x <= ts[0]) return vs[0];
            if (x >= ts[n - 1]) return vs[n - 1];
            int i = 0;
            while (i < n - 2 && x >= ts[i + 1]) i++;
            float h = ts[i + 1] - ts[i];
            float u = (x - ts[i]) / h;
            // Tangents are central differences over the neighbouring keys, which makes adjacent
            // segments share slopes. At the first and last segment a one-sided slope is used
            // instead.
            float ma = i > 0 ? (vs[i + 1] - vs[i - 1]) / (ts[i + 1] - ts[i - 1]) : (vs[i + 1] - vs[i]) / h;
            float mb = i + 2 < n ? (vs[i + 2] - vs[i]) / (ts[i + 2] - ts[i]) : (vs[i + 1] - vs[i]) / h;
            float u2 = u * u, u3 = u2 * u;
            // Cubic Hermite basis with tangents scaled by segment length h. At u = 0 it returns
            // vs[i] and at u = 1 it returns vs[i+1].
            return (2f * u3 - 3f * u2 + 1f) * vs[i] + (u3 - 2f * u2 + u) * h * ma + (-2f * u3 + 3f * u2) * vs[i + 1] + (u3 - u2) * h * mb;
        }

        /// <summary>
        /// One hand keyframe: time T, stage-local position P, forward F and up U for LookRotation,
        /// and finger openness O.
        /// </summary>
        private struct HKey { public float T; public Vector3 P, F, U; public float O; public HKey(float t, Vector3 p, Vector3 f, Vector3 u, float o) { T = t; P = p; F = f; U = u; O = o; } }

        /// <summary>
        /// Before the first key it returns that key's pose. Past the last key, i stops at the final
        /// segment and S clamps to 1, so the last key is held.
        /// </summary>
        private static void SampleHand(HKey[] k, float x, float side, out Vector3 p, out Quaternion r, out float o)
        {
            if (x <= k[0].T)
            {
                p = k[0].P;
                r = Quaternion.LookRotation(k[0].F, k[0].U);
                o = k[0].O;
                return;
            }
            int i = 0;
            while (i < k.Length - 2 && x >= k[i + 1].T) i++;
            // Eased interpolation means each hand slows to rest at every key, and keys with equal
            // poses make holds.
            float s = S(k[i].T, k[i + 1].T, x);
            p = Vector3.Lerp(k[i].P, k[i + 1].P, s);
            // side is -1 for the left hand and +1 for the right; it is passed to
            // HeroBody.HandSlerp with the two key rotations.
            r = HeroBody.HandSlerp(Quaternion.LookRotation(k[i].F, k[i].U), Quaternion.LookRotation(k[i + 1].F, k[i + 1].U), s, side);
            o = Mathf.Lerp(k[i].O, k[i + 1].O, s);
        }

        // Left hand: lets go of the mug after the power-off, rests, then rises
        // to the chest after the burn.
        private static readonly HKey[] KeysL = new[]
        {
            new HKey(12f,   new Vector3(Kitchen.MugRest.x - 0.085f, 0.846f, Kitchen.MugRest.z), new Vector3(0f, 0.15f, 1f), new Vector3(-1f, 0f, 0f), 0.42f),
            new HKey(13.4f, new Vector3(-0.16f, 0.81f, 0.22f), new Vector3(0f, -0.05f, 1f), new Vector3(0f, 1f, 0f), 0.6f),
            new HKey(22f,   new Vector3(-0.16f, 0.81f, 0.22f), new Vector3(0f, -0.05f, 1f), new Vector3(0f, 1f, 0f), 0.6f),
            new HKey(23.8f, new Vector3(-0.17f, 1.06f, 0.05f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f),
            new HKey(60f,   new Vector3(-0.17f, 1.06f, 0.05f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f)
        };
        // Right hand: lets go of the mug, reaches to the candle, touches it at
        // TBurn, then pulls back and stays up.
        private static readonly HKey[] KeysR = new[]
        {
            new HKey(12f,   new Vector3(Kitchen.MugRest.x + 0.125f, 0.846f, Kitchen.MugRest.z), new Vector3(0f, 0.15f, 1f), new Vector3(1f, 0f, 0f), 0.42f),
            new HKey(13.4f, new Vector3(0.15f, 0.81f, 0.2f), new Vector3(0f, -0.05f, 1f), new Vector3(0f, 1f, 0f), 0.6f),
            new HKey(16.0f, new Vector3(0.15f, 0.81f, 0.2f), new Vector3(0f, -0.05f, 1f), new Vector3(0f, 1f, 0f), 0.6f),
            new HKey(19.2f, new Vector3(0.32f, 1.04f, 0.25f), new Vector3(0f, -0.25f, 1f), new Vector3(0f, 1f, 0f), 0.9f),
            new HKey(19.6f, new Vector3(0.32f, 1.04f, 0.25f), new Vector3(0f, -0.25f, 1f), new Vector3(0f, 1f, 0f), 0.9f),
            new HKey(20.3f, new Vector3(0.16f, 1.12f, 0.02f), new Vector3(0f, 1f, -0.15f), new Vector3(0f, 0f, 1f), 1f),
            new HKey(24f,   new Vector3(0.15f, 1.08f, 0.06f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f),
            new HKey(60f,   new Vector3(0.15f, 1.08f, 0.06f), new Vector3(0f, 1f, -0.2f), new Vector3(0f, 0f, 1f), 0.95f)
        };

        // A slight forward lean over the counter.
        private static readonly Vector3 IntroLean = new Vector3(0f, -0.02f, 0.1f);

        /// <summary>
        /// One subtitle shown between A and B seconds of real time t.
        /// </summary>
        private struct Cap
        {
            public float A, B;
            public string Text;
            public Cap(float a, float b, string text) { A = a; B = b; Text = text; }
        }

        /// <summary>
        /// Matched against real time t in OnGUI, not kitchen time. Each caption fades in and out
        /// over 0.5 s inside its window.
        /// </summary>
        private static readonly Cap[] Caps = new[]
        {
            new Cap(0.7f, 4f, "Обычный город. Обычный вечер."),
            new Cap(4.3f, 7.2f, "Кухня, горячий кофе, тишина."),
            new Cap(7.4f, 10.2f, "По радио: «…авария на подстанции, возможны перебои со светом…»"),
            new Cap(10.4f, 12.3f, "И вдруг половина города погасла."),
            new Cap(13f, 16.8f, "Тьма шла по улицам и глотала огни."),
            new Cap(17f, 20.9f, "Квартал за кварталом. Окно за окном."),
            new Cap(21.6f, 24.6f, "У меня на кухне осталась только свеча."),
            new Cap(25.2f, 28.1f, "Я потянулся к ней — и обжёгся."),
            new Cap(29.2f, 32.6f, "Боли не было. А рука… светилась."),
            new Cap(33f, 37.4f, "Я моргнул — свет не погас. Что со мной?.."),
            new Cap(37.8f, 42.6f, "Надо выйти на улицу. Узнать, что стало с городом."),
            new Cap(43f, 47f, "Может, там ещё остались люди.")
        };

        /// <summary>
        /// Camera keys in kitchen time. CamT, CamYaw and CamPit each hold 24 entries and must stay
        /// the same length for Spline. Yaw and pitch are degrees.
        /// </summary>
        private static readonly float[] CamT = { 0, 1.8f, 3, 4.2f, 5.6f, 7, 8.8f, 9.6f, 10.6f, 11.4f, 12.4f, 14, 16, 17.6f, 19, 19.6f, 20.2f, 21, 23, 26, 29, 32, 37, 45 };
        private static readonly float[] CamYaw = { 2, 2, 1, 1, 0, -7, -3, 0, 0, 0, 0, 3, 8, 18, 22, 22, 20, 14, 8, 4, 0, 0, 0, 0 };
        private static readonly float[] CamPit = { 28, 27, 20, 22, 12, 3, 2, -6, -26, -30, -2, 0, 4, 14, 17, 17, 10, 12, 13, 10, 6, 2, 0, 0 };

        // ---- the frame -----------------------------------------------------------

        private float lastTickSec = -1f;
        /// <summary>
        /// Stage-local hand positions from this frame. They are the fallback for glow and mote
        /// targets when a hand has no Root.
        /// </summary>
        private readonly Vector3[] handPos = new Vector3[2];
        /// <summary>
        /// True on the previous kitchen frame if the city view was being updated.
        /// </summary>
        private bool cityWasLive;

        // Map transport time to kitchen state-machine time: the kitchen holds at
        // TAerial for AerialLen seconds while the street scene runs.
        public static float KitchenTime(float real)
        {
            // Time is unchanged before the aerial shot, frozen at TAerial during it, and shifted
            // back by AerialLen after it. For example, real 15 gives 12.5 and real 30 gives 21.4.
            if (real < TAerial) return real;
            if (real >= TAerial + AerialLen) return real - AerialLen;
            return TAerial;
        }

        // Inverse, for debug capture seeks.
        public static float RealTime(float kitchenT)
        {
            // Kitchen times at or past TAerial map to after the aerial window. For example, 12.5
            // gives 21.1, never a time inside the shot.
            if (kitchenT < TAerial) return kitchenT;
            return kitchenT + AerialLen;
        }

        // One fade-black per cut into and out of the aerial shot.
        private static float CutFade(float r)
        {
            // Black ramps up over 0.45 s before the cut in, ramps down over 0.6 s after it, and
            // rises again over the last 0.6 s of the shot. After the cut back it clears over 0.5
            // s.
            const float a = TAerial, b = TAerial + AerialLen;
            if (r < a) return S(a - 0.45f, a, r);
            if (r < b) return Mathf.Max(1f - S(a, a + 0.6f, r), S(b - 0.6f, b, r));
            return 1f - S(b, b + 0.5f, r);
        }

        private static float LampLevel(float x)
        {
            // Full brightness until 8.9, then Perlin noise switches between 1 and 0.25 until
            // TBlackout. From 10 to 12 it is a noisy 0.3–0.9 with dips to a fifth, and from
            // TLampDies on it is 0. The noise depends only on x, so the flicker repeats exactly.
            if (x >= TLampDies) return 0f;
            if (x < 8.9f) return 1f;
            float n = Mathf.PerlinNoise(x * 17f, 4.2f);
            if (x < TBlackout) return n > 0.6f ? 0.25f : 1f;
            return Mathf.Clamp01(0.3f + 0.6f * n) * (n > 0.7f ? 0.2f : 1f);
        }

        /// <summary>
        /// Returns 300 before TBlackout, then eases 75 to -8 over 10–12.4, then -8 to -95 over
        /// 12.4–31.
        /// </summary>
        private static float WaveX(float x)
        {
            if (x < TBlackout) return 300f;
            if (x < 12.4f) return Mathf.Lerp(75f, -8f, S(TBlackout, 12.4f, x));
            return Mathf.Lerp(-8f, -95f, S(12.4f, 31f, x));
        }

        /// <summary>
        /// Does nothing until Begin has set the kitchen and player. Inside the aerial window it
        /// runs the street shot; otherwise it runs the kitchen pass on frozen-or-shifted kitchen
        /// time.
        /// </summary>
        private void Evaluate(float real)
        {
            if (kitchen == null || pc == null) return;
            if (real >= TAerial && real < TAerial + AerialLen)
            {
                EvaluateAerial(real - TAerial, real);
                return;
            }
            // Covers leaving the window forward and a DebugSeek to a time outside it.
            if (inAerial) LeaveAerial();
            EvaluateKitchen(KitchenTime(real), real);
        }

        // x is state-machine time (see KitchenTime), real is transport time
        // used for the fades.
        private void EvaluateKitchen(float x, float real)
        {
            // World-space origin of the stage, added to stage-local positions for lights and
            // motes.
            Vector3 o = kitchen.Origin;

            // ---- sky & lamps ------------------------------------------------
            ApplySky(x);

            // ---- camera ----------------------------------------------------
            float yaw = Spline(CamT, CamYaw, x) + 0.35f * Mathf.Sin(x * 0.7f);
            float pitch = Spline(CamT, CamPit, x) + 0.3f * Mathf.Sin(x * 1.1f);
            // Burn jolt: pitch drops 9 degrees at TBurn and decays by e^-6 per second, so after
            // 0.5 s only about 0.45 degrees are left.
            if (x >= TBurn)
            {
                float jolt = Mathf.Exp(-(x - TBurn) * 6f);
                pitch -= 9f * jolt;
                yaw -= 3f * jolt;
            }
            // Must be written every kitchen frame, because the aerial pass set the head's world
            // position.
            pc.Head.localPosition = headBase;
            pc.Head.localRotation = Quaternion.Euler(pitch, yaw, 0f);

            // ---- mug & steam -----------------------------------------------
            float sip = S(2f, 3.3f, x) * (1f - S(4.2f, 5.6f, x));
            Vector3 mug = Vector3.Lerp(Kitchen.MugRest, new Vector3(0f, 0.92f, 0.02f), sip);
            kitchen.Mug.localPosition = mug;
            // Steam fades out between TLampDies and 14.
            float steamA = 1f - S(TLampDies, 14f, x);
            for (int i = 0; i < kitchen.Steam.Length; i++)
            {
                // Each puff's phase is offset by i/3. Because scale is multiplied by sin(pi*ph), a
                // puff shrinks to nothing before it wraps back to the bottom.
                float ph = Mathf.Repeat(x * 0.45f + i / 3f, 1f);
                kitchen.Steam[i].localPosition = mug + new Vector3(Mathf.Sin(ph * 6f + i * 2f) * 0.012f, 0.137f + ph * 0.18f, 0f);
                float sc = (0.05f + 0.05f * ph) * Mathf.Sin(Mathf.PI * ph) * steamA;
                kitchen.Steam[i].localScale = new Vector3(sc, sc, 1f);
            }

            // ---- hands -----------------------------------------------------
            for (int h = 0; h < 2; h++)
            {
                Vector3 hpos; Quaternion hrot; float open;
                // Before TLampDies the hands grip the moving mug. After it, the keyframes take
                // over.
                if (x < TLampDies)
                {
                    // Grip pose while the mug moves. The first entry of KeysL and KeysR (t = 12 =
                    // TLampDies) uses the same x/z offsets, rotation and openness, so the switch
                    // to SampleHand does not jump.
                    hpos = mug + new Vector3(0f, 0.055f, 0f) + new Vector3(h == 0 ? -0.085f : 0.125f, 0f, 0f);
                    hrot = Quaternion.LookRotation(new Vector3(0f, 0.15f, 1f), new Vector3(h == 0 ? -1f : 1f, 0f, 0f));
                    open = 0.42f;
                }
                else SampleHand(h == 0 ? KeysL : KeysR, x, h == 0 ? -1f : 1f, out hpos, out hrot, out open);
                handPos[h] = hpos;
                // Overrides are relative to SeatRoot. handPos keeps the kitchen-local value as a
                // fallback for hands with no Root.
                body.OverridePos[h] = hpos - Kitchen.SeatRoot;
                body.OverrideRot[h] = hrot;
                body.OverrideOpen[h] = open;
            }
            // The blend weight from these hand overrides goes from 1 to 0 over kitchen time
            // 30.5–36.5.
            body.OverrideW = 1f - S(30.5f, 36.5f, x);
            // A bump that rises over 18.4–19.2 and falls over 19.8–20.6. It leans the shoulders
            // further toward the candle during the reach.
            float reach = S(18.4f, 19.2f, x) * (1f - S(19.8f, 20.6f, x));
            body.ShoulderShift = IntroLean + new Vector3(0.02f, -0.02f, 0.08f) * reach;
            // Skin tone starts at 1.7 and settles to 1 over 20.6–24.1.
            body.SetSkinTone(Mathf.Lerp(1.7f, 1f, S(20.6f, 24.1f, x)));

            // ---- lamp ------------------------------------------------------
            float lamp = LampLevel(x);
            lampLight.Intensity = 1f * lamp;
            // The bulb colour and halo alpha follow the same LampLevel value as the lamp light, so
            // all three go dark together.
            kitchen.BulbMat.SetColor("_Color", Color.Lerp(new Color(0.1f, 0.09f, 0.08f), new Color(1f, 0.92f, 0.72f), lamp));
            kitchen.LampHaloMat.SetColor("_Color", new Color(1f, 0.78f, 0.42f, 0.3f * lamp));

            // ---- candle ----------------------------------------------------
            float flick = 0.86f + 0.14f * Mathf.PerlinNoise(x * 9f, 1.3f) + 0.05f * Mathf.Sin(x * 23f);
            // The flame stays full until TBurn, then dies out over 19.9–21.3.
            float alive = x < TBurn ? 1f : 1f - S(19.9f, 21.3f, x);
            // Half-sine flare over 0.35 s from TBurn. It peaks at 19.775 with value 1, where the
            // flame scale doubles plus 10% (×2.1), and it is 0 again by 19.95.
            float flare = x >= TBurn && x < 19.95f ? Mathf.Sin((x - TBurn) / 0.35f * Mathf.PI) : 0f;
            float sway = 0.004f * Mathf.Sin(x * 3.1f) + (x > TLampDies ? 0.007f * (Mathf.PerlinNoise(x * 2.3f, 9f) - 0.4f) : 0f);
            Vector3 flame = Kitchen.FlamePos + new Vector3(sway, 0f, 0f);
            float fs = alive * flick * (1f + 1.1f * flare);
            kitchen.Flame.localPosition = flame;
            kitchen.Flame.localScale = new Vector3(0.05f * fs, 0.11f * fs, 1f);
            kitchen.FlameCore.localPosition = flame + new Vector3(0f, -0.012f * fs, 0f);
            kitchen.FlameCore.localScale = new Vector3(0.022f * fs, 0.05f * fs, 1f);
            kitchen.FlameHalo.localPosition = flame;
            float halo = 0.55f * (0.9f + 0.2f * flick) * alive * (1f + 0.8f * flare);
            kitchen.FlameHalo.localScale = new Vector3(halo, halo, 1f);
            // The candle light rises from 0.85 to 1.2 over 11.8–13, as the lamp dies.
            float candleBoost = 0.85f + 0.35f * S(11.8f, 13f, x);
            candleLight.Pos = o + flame;
            candleLight.Intensity = candleBoost * flick * alive * (1f + 0.8f * flare);
            candleLight.Radius = 3.6f;

            // ---- smoke -----------------------------------------------------
            const float smokeT = 20.8f;
            // Smoke alpha holds at 0.2, then fades out over 23.3–26.3.
            kitchen.SmokeMat.SetColor("_Color", new Color(0.55f, 0.55f, 0.6f, 0.2f * (1f - S(smokeT + 2.5f, smokeT + 5.5f, x))));
            for (int i = 0; i < kitchen.Smoke.Length; i++)
            {
                // Puff i starts 0.7·i s after 20.8 and is shown for 6 s, rising 0.1 per second and
                // growing as it goes.
                float st = x - smokeT - i * 0.7f;
                bool on = st > 0f && st < 6f;
                kitchen.Smoke[i].gameObject.SetActive(on);
                if (on)
                {
                    kitchen.Smoke[i].localPosition = Kitchen.FlamePos + new Vector3(0.02f * Mathf.Sin(st * 2f + i), 0.03f + 0.1f * st, 0.01f * Mathf.Cos(st * 1.7f));
                    float sc = 0.05f + 0.04f * st;
                    kitchen.Smoke[i].localScale = new Vector3(sc, sc, 1f);
                }
            }

            // ---- burn & hand glow ------------------------------------------
            float burnt = x >= TBurn ? 1f : 0f;
            // The burn flash starts at 0.85 and decays by e^-3.2 per second. For example, 0.5 s
            // after TBurn it is about 0.17.
            flashA = x >= TBurn ? 0.85f * Mathf.Exp(-(x - TBurn) * 3.2f) : 0f;
            // Max keeps a stronger damage flash from elsewhere from being lowered.
            if (x >= TBurn) hero.DamageFlash = Mathf.Max(hero.DamageFlash, 0.6f * Mathf.Exp(-(x - TBurn) * 3.5f));
            float glowR = S(19.7f, 22.2f, x);
            float glowL = S(23f, 25.5f, x);
            hero.GlowScale = 0.5f * S(21.2f, 25.1f, x);
            // The hand rig root's world position is used when it exists; otherwise stage origin
            // plus this frame's override position.
            Vector3 handR = o + handPos[1];
            Vector3 handL = o + handPos[0];
            if (body.Hands[1].Root != null) handR = body.Hands[1].Root.position;
            if (body.Hands[0].Root != null) handL = body.Hands[0].Root.position;
            // As glowL rises, the glow light slides from the right hand to the midpoint between
            // both hands.
            Vector3 glowPos = Vector3.Lerp(handR, (handR + handL) * 0.5f, glowL);
            glowLight.Pos = glowPos + new Vector3(0f, 0.05f, 0f);
            float glow = Mathf.Max(glowR, glowL);
            glowLight.Radius = 3.6f * glow;
            glowLight.Intensity = 1f * glow * burnt;
            Transform cam = pc.Cam.transform;
            // Kept just in front of and below the camera so the near hands stay lit. Its intensity
            // drops to 35% over TBurn–22.6.
            fillLight.Pos = cam.position + cam.forward * 0.22f + Vector3.down * 0.04f;
            fillLight.Intensity = 0.7f * (1f - 0.65f * S(TBurn, 22.6f, x));
            handHaloMat[1].SetColor("_Color", new Color(1f, 0.78f, 0.42f, 0.55f * glowR * (0.9f + 0.1f * flick)));
            handHaloMat[0].SetColor("_Color", new Color(1f, 0.78f, 0.42f, 0.55f * glowL * (0.9f + 0.1f * flick)));

            // ---- motes: flame to hand --------------------------------------
            for (int i = 0; i < motes.Count; i++)
            {
                Mote m = motes[i];
                // f is the mote's normalized life; the mote is shown only while f is strictly
                // between 0 and 1.
                float f = (x - m.Start) / m.Dur;
                bool on = f > 0f && f < 1f;
                if (m.T.gameObject.activeSelf != on) m.T.gameObject.SetActive(on);
                if (on)
                {
                    Vector3 from = o + Kitchen.FlamePos + m.Off;
                    Vector3 to = handR;
                    Vector3 mid = (from + to) * 0.5f + new Vector3(0f, 0.16f, 0.03f);
                    float e = f * f * (3f - 2f * f);
                    // Quadratic Bezier from flame to right hand through a point raised 0.16,
                    // driven by the smoothstepped f so each mote eases in and out.
                    m.T.position = (1f - e) * (1f - e) * from + 2f * (1f - e) * e * mid + e * e * to;
                    // The size swells and then shrinks to near zero, and the 1-0.55f factor makes
                    // it arrive smaller than it left.
                    float sc = 0.06f * (1f - 0.55f * f) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(f * 0.9f + 0.05f));
                    m.T.localScale = new Vector3(sc, sc, 1f);
                }
            }

            // ---- city through the window -----------------------------------
            float wave = WaveX(x);
            // The city view is updated from kitchen time 9.5. cityWasLive allows one more call
            // after going below 9.5 (a backward seek), which resets the view to the pre-blackout
            // wave of 300.
            bool cityLive = x >= 9.5f;
            if (cityLive || cityWasLive) kitchen.SetCity(wave, x);
            cityWasLive = cityLive;
            float haze = 0.22f * S(10.5f, TAerial, x) * (1f - S(32f, 38f, x) * 0.4f);
            kitchen.SetHaze(wave, haze);
            // The second argument grows by one every 60 seconds of kitchen time.
            kitchen.SetClock(7f, 42f + x / 60f, x);

            // ---- sound -----------------------------------------------------
            if (x < TBurn)
            {
                // One tick per whole kitchen second from 0.5 until TBurn. lastTickSec keeps a
                // second from ticking twice.
                float sec = Mathf.Floor(x);
                if (sec != lastTickSec && x >= 0.5f)
                {
                    lastTickSec = sec;
                    ProcAudio.OneShot(sfx, "tick", 0.22f, 1f);
                }
            }
            // Crossed depends on lastT, which is set at the end of this method. lastT stays at
            // TAerial through the aerial window, so cues after it still fire once when the kitchen
            // resumes.
            if (Crossed(8.4f, x)) ProcAudio.OneShot(sfx, "rumble", 0.55f, 1f);
            // The fridge hum loop stops together with the power-down sound.
            if (Crossed(11.98f, x))
            {
                ProcAudio.OneShot(sfx, "powerdown", 0.8f, 1f);
                if (fridgeSrc != null) fridgeSrc.Stop();
            }
            // The sizzle plays and the candle crackle loop stops at the burn.
            if (Crossed(TBurn, x))
            {
                ProcAudio.OneShot(sfx, "sizzle", 0.9f, 1f);
                if (candleSrc != null) candleSrc.Stop();
            }
            if (Crossed(19.95f, x)) ProcAudio.OneShot(sfx, "swell", 0.7f, 1f);
            if (Crossed(20.5f, x)) ProcAudio.OneShot(sfx, "inhale", 0.45f, 0.85f);
            if (Crossed(21.8f, x)) ProcAudio.OneShot(sfx, "heart", 0.8f, 1f);
            if (Crossed(22.8f, x)) ProcAudio.OneShot(sfx, "heart", 0.7f, 1f);
            if (Crossed(24f, x)) ProcAudio.OneShot(sfx, "heart", 0.55f, 0.95f);
            if (Crossed(25.2f, x)) ProcAudio.OneShot(sfx, "heart", 0.45f, 0.9f);
            if (Crossed(39.9f, x)) ProcAudio.OneShot(sfx, "orb", 0.5f, 0.7f);
            // The drone fades in from silence to 0.35 over TBlackout–17.
            if (pc.DroneSrc != null) AudioMix.SetVolume(pc.DroneSrc, 0.35f * S(TBlackout, 17f, x));
            // The crackle loop's volume follows the flame flicker until the loop is stopped at
            // TBurn.
            if (candleSrc != null && candleSrc.isPlaying) AudioMix.SetVolume(candleSrc, 0.1f * flick);

            // The darkest of the opening fade-up, the closing fade-down and the aerial cut fades
            // wins. All are in real time.
            if (!skipping) fadeA = Mathf.Max(Mathf.Max(1f - S(0f, TFadeIn, real), S(TFadeOut, 48.3f, real)), CutFade(real));
            lastT = x;
        }

        /// <summary>
        /// Only fires moving forward across the mark. A backward seek fires nothing unless lastT is
        /// moved, which DebugSeek does.
        /// </summary>
        private bool Crossed(float at, float x)
        {
            return lastT < at && x >= at;
        }

        private void ApplySky(float x)
        {
            // warm goes from 1 to 0 over TBlackout–14.5, lerping the sky from its evening colours
            // to the dark palette. Fog and exposure are set every kitchen frame.
            float warm = 1f - S(TBlackout, 14.5f, x);
            Vector4 horizon = Vector4.Lerp(new Vector4(0.05f, 0.064f, 0.104f, 0f), new Vector4(0.24f, 0.115f, 0.12f, 0f), warm);
            Vector4 zenith = Vector4.Lerp(new Vector4(0.006f, 0.01f, 0.026f, 0f), new Vector4(0.022f, 0.032f, 0.085f, 0f), warm);
            Vector4 skyGlow = Vector4.Lerp(new Vector4(0.95f, 0.62f, 0.32f, 0f) * 0.35f, new Vector4(0.95f, 0.46f, 0.22f, 0f), warm);
            Shader.SetGlobalVector("_PG_SkyHorizon", horizon);
            Shader.SetGlobalVector("_PG_SkyZenith", zenith);
            Shader.SetGlobalVector("_PG_SkyGlow", skyGlow);
            Shader.SetGlobalFloat("_PG_Fog", 0.009f);
            Shader.SetGlobalFloat("_PG_Exposure", 1.5f * Gfx.Brightness);
        }

        // ---- overlay -------------------------------------------------------------

        private GUIStyle capStyle, hintStyle, titleStyle, subStyle;
        private int lastFs = -1;

        private void EnsureStyles()
        {
            // The caption size is 3.6% of screen height, at least 14; for example, a 1080-pixel
            // height gives 39. The styles are rebuilt only when this size changes.
            int fs = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 0.036f));
            if (capStyle != null && lastFs == fs) return;
            lastFs = fs;
            capStyle = new GUIStyle(GUI.skin.label);
            capStyle.fontSize = fs;
            capStyle.alignment = TextAnchor.UpperCenter;
            capStyle.wordWrap = true;
            // The hint, title and subtitle styles copy capStyle and then change their size and
            // alignment.
            hintStyle = new GUIStyle(capStyle);
            hintStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(fs * 0.58f));
            hintStyle.alignment = TextAnchor.LowerRight;
            hintStyle.wordWrap = false;
            titleStyle = new GUIStyle(capStyle);
            titleStyle.fontSize = Mathf.RoundToInt(fs * 3.3f);
            titleStyle.fontStyle = FontStyle.Bold;
            titleStyle.alignment = TextAnchor.MiddleCenter;
            subStyle = new GUIStyle(capStyle);
            subStyle.fontSize = Mathf.RoundToInt(fs * 1.1f);
            subStyle.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Draws a black copy 2 pixels down-right at 85% of the text alpha, then the text itself.
        /// The text colour is set on every style state so hover or focus cannot show a different
        /// colour.
        /// </summary>
        private static void Shadowed(Rect r, string s, GUIStyle st, Color c)
        {
            GUI.color = Color.white;
            st.normal.textColor = new Color(0f, 0f, 0f, c.a * 0.85f);
            st.hover.textColor = st.normal.textColor;
            st.active.textColor = st.normal.textColor;
            st.focused.textColor = st.normal.textColor;
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), s, st);
            st.normal.textColor = c;
            st.hover.textColor = c;
            st.active.textColor = c;
            st.focused.textColor = c;
            GUI.Label(r, s, st);
        }

        private void OnGUI()
        {
            // Draws only during Repaint, so each overlay is drawn once per frame.
            if (Event.current.type != EventType.Repaint) return;
            // Keeps drawing after the intro ends while the post-Finish black is still held.
            if (!active && postFade <= 0f) return;
            EnsureStyles();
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
                // Letterbox bars take 9.5% of screen height at the top and bottom.
                float bar = h * 0.095f;
                GUI.color = new Color(0f, 0f, 0f, 1f);
                GUI.DrawTexture(new Rect(0f, 0f, w, bar), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0f, h - bar, w, bar), Texture2D.whiteTexture);
                for (int i = 0; i < Caps.Length; i++)
                {
                    Cap cap = Caps[i];
                    // Caption alpha ramps over 0.5 s at each end. For example, at t = 1.0 the
                    // first caption (A = 0.7) has alpha 0.6.
                    if (t < cap.A || t > cap.B) continue;
                    float a = Mathf.Clamp01(Mathf.Min((t - cap.A) / 0.5f, (cap.B - t) / 0.5f));
                    GUI.color = new Color(0f, 0f, 0f, 0.38f * a);
                    GUI.DrawTexture(new Rect(0f, h - bar - h * 0.13f, w, h * 0.13f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    Shadowed(new Rect(w * 0.12f, h - bar - h * 0.115f, w * 0.76f, h * 0.1f), cap.Text, capStyle, new Color(1f, 0.95f, 0.82f, a));
                }
                // The title fades in over 0.8 s from TTitle and fades out over the last 0.8 s
                // before TEnd.
                if (t >= TTitle)
                {
                    float a = Mathf.Clamp01(Mathf.Min((t - TTitle) / 0.8f, (TEnd - t) / 0.8f));
                    Shadowed(new Rect(0f, h * 0.36f, w, h * 0.16f), "ТЛЕЮЩАЯ ТЬМА", titleStyle, new Color(1f, 0.82f, 0.48f, a));
                    Shadowed(new Rect(0f, h * 0.53f, w, h * 0.06f), "не дай погаснуть", subStyle, new Color(1f, 0.92f, 0.75f, a * 0.8f));
                }
                // The skip hint is shown from 1.5 s until the title appears.
                if (t > 1.5f && t < TTitle)
                    Shadowed(new Rect(w * 0.5f, h - bar - h * 0.045f, w * 0.48f, h * 0.04f), "Пробел — пропустить", hintStyle, new Color(1f, 0.92f, 0.75f, 0.5f));
            }
            // Drawn after the fade and captions, so the burn flash covers them as well.
            if (active && flashA > 0.01f)
            {
                GUI.color = new Color(1f, 0.97f, 0.88f, flashA);
                GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
            }
            // Resets GUI.color so later OnGUI drawing is not tinted.
            GUI.color = Color.white;
        }

        // ---- nested types --------------------------------------------------------

        private class IntroLight : ILightSource
        {
            /// <summary>
            /// Plain fields that EvaluateKitchen changes each frame. LightField reads them through
            /// the ILightSource properties below.
            /// </summary>
            public Vector3 Pos;
            public float Radius;
            public float Intensity;
            public Color Col = Color.white;
            public Vector3 LightPosition { get { return Pos; } }
            public float LightRadius { get { return Radius; } }
            public float LightIntensity { get { return Intensity; } }
            public Color LightColor { get { return Col; } }
        }

        /// <summary>
        /// One ember sprite: its transform, start time in kitchen time, flight duration in seconds,
        /// and offset from the flame.
        /// </summary>
        private class Mote
        {
            public Transform T;
            public float Start;
            public float Dur;
            public Vector3 Off;
        }
    }
}
