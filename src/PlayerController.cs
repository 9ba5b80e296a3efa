/*
 * Drives a first-person player every frame while the game is Playing and not paused. It handles
 * mouse look with an inhale bow, walking on a CharacterController with gravity and decaying
 * pushes, and a scored choice of the single interactable under the gaze. It also runs the E/F hold
 * actions that move light between the hero and that target. Init must run first, because it builds
 * the controller, head, camera, audio sources and focus ring that every Update step reads. Update
 * calls look, move, focus, actions, then audio/camera in that order, so actions use this frame's
 * focus and the bob uses this frame's walk phase. Outside play, the breath loops fade and all
 * focus and prompt state is cleared.
 */
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Control, camera and deciding what you're looking at and whether you're
    /// taking light or giving it. Prompts, the focus ring, the inhale/exhale loops
    /// and the heartbeat are computed here.
    /// </summary>
    public class PlayerController : MonoBehaviour
    {
        /// <summary>
        /// Set by Init and cleared in OnDestroy only while it still points at this instance, so
        /// destroying an older player does not unset a newer one.
        /// </summary>
        public static PlayerController Instance;

        public Camera Cam;
        public Transform Head;
        /// <summary>
        /// Reads Cam, so it is only valid after Init has created the camera.
        /// </summary>
        public Vector3 EyePos { get { return Cam.transform.position; } }
        /// <summary>
        /// walkedMeters drives the 24 m threshold in UpdateMove; this is the only place that resets
        /// it.
        /// </summary>
        public void ResetWalked() { walkedMeters = 0; }
        public CharacterController Cc;
        public HeroLight Hero;
        public HeroBody Body;
        public PalmShot Combat;

        public float MouseSens = 2.0f;
        public AudioSource Sfx { get { return sfx; } }
        public void ResetHead()
        {
            // UpdateLook rebuilds the head rotation on the next playing frame from pitch, bowDeg
            // and tabT, which are not reset here.
            Head.localPosition = headBase; Head.localRotation = Quaternion.identity;
            LookDownT = 0f; Inhaling = false; Exhaling = false;
        }

        public bool Inhaling;
        public bool Exhaling;
        float walkedMeters;
        /// <summary>
        /// 0..1 blend taken from the final head pitch, 0 at 28 degrees down and 1 at 68; it drives
        /// the lowpass, crackle and heartbeat volume.
        /// </summary>
        public float LookDownT;
        /// <summary>
        /// Horizontal speed over 6 m/s, clamped to 0..1; it scales the camera bob.
        /// </summary>
        public float MoveAmount;
        /// <summary>
        /// Grows by 1.9 radians per metre actually moved; it drives footsteps and head bob.
        /// </summary>
        public float WalkPhase;
        /// <summary>
        /// Mirrors the focused sleeper's wake progress and is zeroed at the start of every action
        /// frame.
        /// </summary>
        public float WakeProgress;
        /// <summary>
        /// Prompt texts are rebuilt every action frame; null means no prompt for that key.
        /// </summary>
        public string PromptE;
        public string PromptF;
        public FocusKind FocusType;
        float yaw;
        float pitch;
        /// <summary>
        /// Set by MenuSway so the first playing frame adopts the swayed heading instead of snapping
        /// back to the stored yaw.
        /// </summary>
        bool adoptYaw;
        /// <summary>
        /// Vertical velocity in m/s, integrated with gravity in UpdateMove.
        /// </summary>
        float vy;
        /// <summary>
        /// Extra downward pitch eased in while inhaling.
        /// </summary>
        float bowDeg;
        /// <summary>
        /// 0..1 blend toward a fixed 78-degree downward pitch while Tab is held.
        /// </summary>
        float tabT;
        const float StepVolume = 0.32f;
        /// <summary>
        /// Footfall index from the previous frame; a step sound plays when it changes.
        /// </summary>
        int lastFoot;
        float heartTimer;

        Vector3 headBase;
        /// <summary>
        /// External impulse in m/s, added to each move and decayed linearly.
        /// </summary>
        Vector3 pushVel;

        AudioSource sfx;
        AudioSource stepSrc;
        AudioSource heartSrc;
        AudioSource loopInhale;
        AudioSource loopExhale;
        AudioSource loopCrackle;
        AudioLowPassFilter lowpass;
        public AudioSource DroneSrc;

        // --- focus ----------------------------------------------------------
        // A scoring pass over everything worth looking at once a frame. Score is
        // angular distance from the gaze (plus a distance term), which is what
        // makes the target feel like it's *under* the crosshair rather than
        // merely nearby. A light badly enough out of view can't be chosen at
        // all: a focus you can tell is wrong turns every prompt into noise.
        Object focusObj;
        Vector3 focusPoint;
        /// <summary>
        /// Typed views of the focus, filled by `as` casts, so only the one matching the chosen
        /// object is non-null.
        /// </summary>
        Lamp fLamp; Survivor fSurv; LightOrb fOrb; Generator fGen; Pizza fPizza; LightOptic fOptic;
        GameObject focusRing;
        Material focusMat;

        /// <summary>
        /// Best candidate of the current scoring pass, reset at the start of UpdateFocus.
        /// </summary>
        FocusKind candKind; Object candObj; Vector3 candPoint; float candScore;
        /// <summary>
        /// The existing focus as re-scored this pass, used by the hysteresis check.
        /// </summary>
        FocusKind prevKind; Vector3 prevPoint; float prevScore; bool prevFound;

        // ---------------------------------------------------------------
        public void Init()
        {
            Instance = this;

            Cc = gameObject.AddComponent<CharacterController>();
            // With center at 0.9 and height 1.8, the capsule's bottom sits at the transform
            // origin.
            Cc.height = 1.8f; Cc.radius = 0.35f; Cc.center = new Vector3(0f, 0.9f, 0f);
            Cc.stepOffset = 0.32f; Cc.slopeLimit = 50f; Cc.skinWidth = 0.04f;

            var head = new GameObject("Head");
            Head = head.transform; Head.SetParent(transform, false);
            // Rest eye position; every frame, bob and shake offsets are added to this base rather
            // than to the previous position.
            headBase = new Vector3(0f, 1.62f, 0.16f);
            Head.localPosition = headBase;

            var cg = new GameObject("PlayerCamera");
            // The MainCamera tag lets Camera.main find this camera.
            cg.tag = "MainCamera";
            cg.transform.SetParent(Head, false);
            Cam = cg.AddComponent<Camera>();
            cg.AddComponent<AudioListener>();
            Cam.fieldOfView = 76f;
            Cam.nearClipPlane = 0.1f; Cam.farClipPlane = 600f;
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = new Color(0.03f, 0.04f, 0.08f, 1f);
            Cam.cullingMask = 0x3FFFFFFF;
            Gfx.CamTransform = cg.transform;

            Hero = gameObject.AddComponent<HeroLight>();
            Hero.Init(Head);

            Body = gameObject.AddComponent<HeroBody>();
            Body.Init(this);
            Combat = gameObject.AddComponent<PalmShot>();
            Combat.Init(this, Body);
            // Body and Combat reference each other, so Combat is handed to Body only after
            // PalmShot exists and is initialised.
            Body.Combat = Combat;

            var a = new GameObject("PlayerAudio"); a.transform.SetParent(Head, false);
            // All player sounds sit on one child of the head so they follow the camera; inhale and
            // exhale loops start silent and UpdateActions fades them.
            DroneSrc = ProcAudio.Source(a, "drone", true, 0.35f);
            sfx = ProcAudio.Source(a, "flash");
            stepSrc = ProcAudio.Source(a, "step");
            heartSrc = ProcAudio.Source(a, "heart");
            loopInhale = ProcAudio.Source(a, "inhale", true, 0f);
            loopExhale = ProcAudio.Source(a, "exhale", true, 0f);
            loopCrackle = ProcAudio.Source(a, "crackle", true, 0.10f);
            // The filter sits on the camera object next to the AudioListener; its cutoff follows
            // LookDownT.
            lowpass = cg.AddComponent<AudioLowPassFilter>();

            focusMat = Gfx.Unlit(new Color(1f, 0.92f, 0.6f, 0.9f), Gfx.TexRing, true, false, 0.05f);
            focusRing = Gfx.Sprite(null, Vector3.zero, new Vector2(0.6f, 0.6f), focusMat, false);
            focusRing.name = "FocusRing";
            // Hidden until UpdateFocus finds a target.
            focusRing.SetActive(false);

            RegisterLights();
        }

        public void RegisterLights()
        {
            // Null checks let this run again safely even if a component was not created.
            if (Hero != null) Hero.Register();
            if (Combat != null) Combat.RegisterLights();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ---------------------------------------------------------------
        public void TeleportTo(Vector3 pos, float yawDeg)
        {
            // An enabled CharacterController can override a direct transform write, so it is
            // switched off around the position change.
            Cc.enabled = false;
            transform.position = pos;
            Cc.enabled = true;
            // Clears fall speed, push and pitch so nothing carries across the teleport; adoptYaw
            // is cleared so yawDeg wins over any menu sway.
            yaw = yawDeg; pitch = 0f; adoptYaw = false; vy = 0f; pushVel = Vector3.zero;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (Combat != null) Combat.CancelAll();
        }

        /// <summary>External impulse. Decays over time.</summary>
        public void Push(Vector3 v) { pushVel += v; }

        // ---------------------------------------------------------------
        void Update()
        {
            var gm = GameManager.Instance;
            // Caps the step at 0.05 s, so a 0.2 s hitch moves and falls as if only 0.05 s had
            // passed.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            bool play = gm != null && gm.State == GameState.Playing && !gm.Paused;

            // Title sway runs before the play check, so it animates even though the rest of Update
            // is skipped.
            if (gm != null && gm.State == GameState.Title) MenuSway();

            if (!play)
            {
                // Unscaled time keeps the fade independent of Time.timeScale.
                SilenceLoops(Mathf.Min(Time.unscaledDeltaTime, 0.05f));
                return;
            }

            UpdateLook(dt);
            UpdateMove(dt);
            UpdateFocus();
            UpdateActions(dt);
            UpdateAudioAndCamera(dt);
        }

        void SilenceLoops(float dt)
        {
            // Sources exist only after Init, so this also guards calls made before it.
            if (loopInhale == null) return;
            // At 6 units per second, a loop at 0.55 reaches silence in about 0.09 s.
            AudioMix.SetVolume(loopInhale, Mathf.MoveTowards(AudioMix.Volume(loopInhale), 0f, dt * 6f));
            AudioMix.SetVolume(loopExhale, Mathf.MoveTowards(AudioMix.Volume(loopExhale), 0f, dt * 6f));
            Inhaling = false; Exhaling = false; PromptE = null; PromptF = null;
            WakeProgress = 0f; FocusType = FocusKind.None; focusObj = null;
            if (focusRing != null && focusRing.activeSelf) focusRing.SetActive(false);
        }

        void MenuSway()
        {
            float t = Time.unscaledTime;
            // The body swings ±16 degrees around the stored yaw on a slow sine, using unscaled
            // time.
            transform.rotation = Quaternion.Euler(0f, yaw + Mathf.Sin(t * 0.11f) * 16f, 0f);
            Head.localRotation = Quaternion.Euler(-2f + Mathf.Sin(t * 0.15f) * 1.5f, 0f, 0f);
            adoptYaw = true;
        }

        // --- look -----------------------------------------------------------
        void UpdateLook(float dt)
        {
            // Takes the heading the menu sway left behind, once.
            if (adoptYaw) { yaw = transform.eulerAngles.y; adoptYaw = false; }

            Vector2 look = GameInput.LookDelta();
            yaw += look.x * MouseSens;
            // With InvertY on, the sign flips so moving up looks down.
            pitch -= look.y * MouseSens * (GameSettings.InvertY ? -1f : 1f);
            // Positive pitch looks down in Unity, so the range is 80 degrees up to 89 degrees
            // down.
            pitch = Mathf.Clamp(pitch, -80f, 89f);

            transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            float targetBow = Inhaling ? 24f : 0f;
            // Frame-rate independent easing: each frame covers 1-exp(-6·dt) of the gap, about 9%
            // at dt 0.016.
            bowDeg = Mathf.Lerp(bowDeg, targetBow, 1f - Mathf.Exp(-6f * dt));

            float tabTarget = GameInput.Held(GKey.Tab) ? 1f : 0f;
            tabT = Mathf.Lerp(tabT, tabTarget, 1f - Mathf.Exp(-8f * dt));

            // Bow and Tab only change the displayed pitch, so pitch itself returns unchanged.
            // Example: pitch 10 with a full bow gives 34, and tabT 0.5 blends that to 56.
            float baseP = Mathf.Lerp(Mathf.Clamp(pitch + bowDeg, -80f, 89f), 78f, tabT);
            Head.localRotation = Quaternion.Euler(baseP, 0f, 0f);
            // Example: a final pitch of 48 degrees gives LookDownT 0.5.
            LookDownT = Mathf.Clamp01(Mathf.InverseLerp(28f, 68f, baseP));
        }

        // --- walk -----------------------------------------------------------
        void UpdateMove(float dt)
        {
            // Each axis is -1, 0 or 1, and opposite keys cancel.
            float h = (GameInput.Held(GKey.D) ? 1f : 0f) - (GameInput.Held(GKey.A) ? 1f : 0f);
            float v = (GameInput.Held(GKey.W) ? 1f : 0f) - (GameInput.Held(GKey.S) ? 1f : 0f);
            Vector3 wish = new Vector3(h, 0f, v);
            // A diagonal of length 1.41 is normalised to 1 so it is no faster than straight
            // movement.
            if (wish.sqrMagnitude > 1f) wish.Normalize();

            bool busy = Combat != null && Combat.Busy;
            // Sprint needs Shift with forward input and no breathing or combat. The multipliers
            // below stack, e.g. inhaling 4.2·0.4 = 1.68 m/s, and in last breath 1.68·0.25 = 0.42.
            float speed = (GameInput.Held(GKey.Shift) && v > 0.1f && !Inhaling && !Exhaling && !busy) ? 6.4f : 4.2f;
            if (Inhaling || Exhaling) speed *= 0.4f;
            if (busy) speed *= 0.7f;
            if (Hero.InLastBreath) speed *= 0.25f;

            Vector3 mv = transform.TransformDirection(wish) * speed;
            // While grounded, falling speed is held at -2 so the controller stays pressed to the
            // ground instead of building up speed.
            if (Cc.isGrounded && vy < 0f) vy = -2f;
            vy -= 22f * dt;
            mv.y = vy;
            mv += pushVel;
            // Added before decaying, so a new push acts in full this frame; a 7 m/s push fades out
            // in 0.5 s.
            pushVel = Vector3.MoveTowards(pushVel, Vector3.zero, dt * 14f);

            Cc.Move(mv * dt);

            // Below y -8 the player is sent to the director's checkpoint, or to the level start;
            // the return skips step and walk bookkeeping for this frame.
            if (transform.position.y < -8f)
            {
                var gm = GameManager.Instance;
                Vector3 chk = gm != null && gm.Dir != null
                    ? gm.Dir.CheckpointPos
                    : LevelBuilder.StartPos;
                TeleportTo(chk, yaw);
                return;
            }

            // Cc.velocity is what actually moved after collisions, so walking into a wall gives
            // almost no bob or steps.
            Vector3 hv = Cc.velocity;
            float moved = new Vector3(hv.x, 0f, hv.z).magnitude;
            MoveAmount = Mathf.Clamp01(moved / 6.0f);
            // A full 2π cycle takes about 3.3 m of travel.
            WalkPhase += moved * dt * 1.9f;

            walkedMeters += moved * dt;
            // Past 24 m, Think is called again on every moving frame with the same key until
            // ResetWalked runs.
            if (walkedMeters > 24f && GameManager.Instance != null)
                GameManager.Instance.Think("city",
                    "Весь город погас. А я — нет. Почему?..");

            // Two footfalls per full cycle; one sound per foot, not per frame.
            int foot = Mathf.FloorToInt((WalkPhase - Mathf.PI * 0.75f) / Mathf.PI);
            // The index goes up by one every π of phase, offset by 0.75π; odd and even indices
            // alternate step sounds. Volume: at 4.2 m/s the factor is 1, while 6.4 m/s clamps to
            // 1.35, whose 0.7 power is about 1.23.
            if (foot != lastFoot && Cc.isGrounded && moved > 0.5f)
                ProcAudio.OneShot(
                    stepSrc,
                    (foot & 1) == 0 ? "step" : "step2",
                    StepVolume * Mathf.Pow(Mathf.Clamp(moved / 4.2f, 0.55f, 1.35f), 0.7f) * Random.Range(0.85f, 1.0f),
                    Random.Range(0.94f, 1.06f));
            // Updated even when no sound plays, so a footfall skipped while airborne or slow is
            // not played late.
            lastFoot = foot;
        }

        // --- focus ----------------------------------------------------------
        static float Horiz(Vector3 a, Vector3 b)
        {
            // Ignores height, so reach checks using it are vertical cylinders.
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        static float Score(Vector3 eye, Vector3 fwd, Vector3 pt, float dist)
        {
            Vector3 to = pt - eye;
            float ang = Vector3.Angle(fwd, to);
            // Rejects targets more than 50 degrees off the gaze unless within 1.8 m. Each metre
            // weighs like 5 degrees: 60 degrees at 1 m scores 65, and at 2 m the target is
            // rejected.
            if (ang > 50f && dist > 1.8f) return -1f;
            return ang + dist * 5f;
        }

        void Offer(FocusKind kind, Object obj, Vector3 point, float score)
        {
            // A negative score means Score rejected the target.
            if (score < 0f) return;
            // Records the current focus's new score whether or not it wins, so hysteresis can
            // compare it.
            if (focusObj != null && obj == focusObj && kind == FocusType)
            {
                prevKind = kind; prevPoint = point; prevScore = score; prevFound = true;
            }
            // Strict less-than, so on ties the earlier offer wins; offer order is lamps,
            // survivors, orbs, pizzas, generators, mirrors, bus.
            if (score < candScore)
            {
                candScore = score; candKind = kind; candObj = obj; candPoint = point;
            }
        }

        void UpdateFocus()
        {
            Transform ct = Cam.transform;
            Vector3 eye = ct.position, fwd = ct.forward;
            Vector3 me = transform.position;

            // The sentinel score is beaten by any real offer.
            candScore = 1e9f; candKind = FocusKind.None; candObj = null;
            prevFound = false;

            // --- lamps ---
            for (int i = 0; i < Lamp.All.Count; i++)
            {
                var l = Lamp.All[i];
                float hd = Horiz(l.BasePos, me);
                // A hearth gets 1 m more reach, and since hd feeds Score, a 5-point bonus.
                if (l.IsHearth) hd -= 1f;
                if (hd > GameConfig.InhaleReach) continue;
                float s = Score(eye, fwd, l.FocusPoint, hd);
                float s2 = Score(eye, fwd, l.LightPosition, hd);
                // Takes the better of the two points, skipping a rejected one; if both are
                // negative, Offer drops the lamp.
                float best = (s < 0f) ? s2 : ((s2 < 0f) ? s : Mathf.Min(s, s2));
                Offer(FocusKind.Lamp, l, l.FocusPoint, best);
            }

            // --- survivors: asleep, or awake and hurt ---
            for (int i = 0; i < Survivor.All.Count; i++)
            {
                var sv = Survivor.All[i];
                // Wounded means awake and more than 8 below maximum health.
                bool asleep = sv.IsAsleep, wounded = sv.IsAwake && sv.Health < GameConfig.SurvivorMaxHealth - 8f;
                if (!(asleep || wounded)) continue;
                float hd = Horiz(sv.transform.position, me);
                if (hd > 3f) continue;
                float s = Score(eye, fwd, sv.FocusPoint, hd);
                Offer(asleep ? FocusKind.Sleeper : FocusKind.Hurt, sv, sv.FocusPoint, s);
            }

            // --- orbs ---
            for (int i = 0; i < LightOrb.All.Count; i++)
            {
                var o = LightOrb.All[i];
                if (o.Collected) continue;
                // Orbs use full 3D distance, unlike the horizontal checks elsewhere.
                float d = (o.transform.position - me).magnitude;
                if (d > GameConfig.OrbReach) continue;
                Offer(FocusKind.Orb, o, o.transform.position, Score(eye, fwd, o.transform.position, d));
            }

            for (int i = 0; i < Pizza.All.Count; i++)
            {
                var pz = Pizza.All[i];
                if (pz.Taken) continue;
                float d = Horiz(pz.transform.position, me);
                if (d > GameConfig.PizzaReach) continue;
                Offer(FocusKind.Pizza, pz, pz.FocusPoint, Score(eye, fwd, pz.FocusPoint, d));
            }

            // --- generators and mirrors ---
            for (int i = 0; i < Generator.All.Count; i++)
            {
                var g = Generator.All[i];
                if (g.Running) continue;
                float d = Horiz(g.BasePos, me);
                if (d > 3.2f) continue;
                Offer(FocusKind.Generator, g, g.FocusPoint, Score(eye, fwd, g.FocusPoint, d));
            }
            for (int i = 0; i < LightOptic.All.Count; i++)
            {
                var o = LightOptic.All[i];
                if (o.Kind != OpticKind.Mirror) continue;
                float d = Horiz(o.transform.position, me);
                if (d > LightOptic.ReachE) continue;
                Offer(FocusKind.Optic, o, o.FocusPoint, Score(eye, fwd, o.FocusPoint, d));
            }

            // --- bus ---
            var b = Bus.Instance;
            if (b != null && b.CanFeed)
            {
                float d = b.DistanceTo(me);
                // The bus skips Score, so it has no angle limit: 4 + 3 per metre, e.g. 10 at 2 m.
                if (d < 3.6f) Offer(FocusKind.Bus, b, b.FocusPoint, 4f + d * 3f);
            }

            // Hysteresis: keep what we already have unless something is clearly better.
            if (prevFound && prevScore <= candScore + 7f)
            {
                // Example: a held target now scoring 20 stays against a new best of 14 and is
                // replaced by 12.
                candKind = prevKind; candObj = focusObj; candPoint = prevPoint;
            }

            FocusType = candKind; focusObj = candObj; focusPoint = candPoint;
            fLamp = candObj as Lamp; fSurv = candObj as Survivor; fOrb = candObj as LightOrb;
            fGen = candObj as Generator; fPizza = candObj as Pizza; fOptic = candObj as LightOptic;

            if (FocusType != FocusKind.None)
            {
                if (!focusRing.activeSelf) focusRing.SetActive(true);
                focusRing.transform.position = focusPoint;
                // The scale pulses between 0.47 and 0.63 about once per second.
                float pulse = 0.55f + 0.08f * Mathf.Sin(Time.time * 6f);
                focusRing.transform.localScale = new Vector3(pulse, pulse, 1f);
            }
            else if (focusRing.activeSelf)
            {
                focusRing.SetActive(false);
            }
        }

        // --- actions --------------------------------------------------------
        void UpdateActions(float dt)
        {
            bool living = !Hero.InLastBreath;
            // Covering works only outside last breath; it blocks aura scrolling and every E/F
            // action below.
            bool covered = living && GameInput.Held(GKey.Q);
            Hero.Covered = covered;

            float scroll = GameInput.Scroll();
            if (scroll != 0f && !covered)
                Hero.AuraTarget = Mathf.Clamp(Hero.AuraTarget + scroll * 0.6f,
                                              GameConfig.AuraMin, GameConfig.AuraMax);
            if (living && GameInput.Down(GKey.G))
                GuideWisp.TryCast(true);

            // Cleared every frame so the flags reflect only this frame's hold; bow, loops and
            // camera read them.
            Inhaling = false; Exhaling = false; PromptE = null; PromptF = null; WakeProgress = 0f;

            bool busyNow = Combat != null && Combat.Busy;
            bool wantInhale = living && !covered && !busyNow && GameInput.Held(GKey.E);
            bool wantExhale = living && !covered && !busyNow && GameInput.Held(GKey.F);
            // With both keys held, inhale wins.
            if (wantInhale && wantExhale) wantExhale = false;

            switch (FocusType)
            {
                case FocusKind.Orb:
                    // Within 0.5 of maximum light, only a status prompt is shown and nothing is
                    // taken.
                    if (Hero.Life >= GameConfig.MaxLight - 0.5f) PromptE = "Свет полон";
                    else
                    {
                        PromptE = "[E] вдохнуть освобождённый свет";
                        if (wantInhale) { Inhaling = true; fOrb.Collect(); }
                    }
                    break;

                case FocusKind.Pizza:
                    if (Hero.Life >= GameConfig.MaxLight - 0.5f) PromptE = "Свет полон: пицца подождёт";
                    else
                    {
                        PromptE = "[E] съесть пиццу"; if (wantInhale) fPizza.Take();
                    }
                    break;

                case FocusKind.Lamp:
                    ActOnLamp(fLamp, wantInhale, wantExhale, dt);
                    break;

                case FocusKind.Optic:
                    PromptE = "[E] повернуть зеркало";
                    // Uses Down rather than Held, so each press turns the mirror once.
                    if (living && !covered && !busyNow && GameInput.Down(GKey.E)) fOptic.Rotate();
                    break;

                case FocusKind.Sleeper:
                    PromptF = "[F] выдох: разбудить (держать)";
                    // Waking needs more than 3 light; while not exhaling, progress drains at 0.5
                    // per second, so a full bar empties in 2 s.
                    if (wantExhale && Hero.Life > 3f)
                    {
                        Exhaling = true;
                        DoWake(fSurv, dt);
                    }
                    else fSurv.WakeProgress = Mathf.MoveTowards(fSurv.WakeProgress, 0f, dt * 0.5f);
                    WakeProgress = fSurv.WakeProgress;
                    break;

                case FocusKind.Hurt:
                    PromptF = "[F] выдох: отдать свет раненому (держать)";
                    if (wantExhale && Hero.Life > 3f)
                    {
                        Exhaling = true;
                        DoHeal(fSurv, dt);
                    }
                    break;

                case FocusKind.Bus:
                    PromptF = "[F] выдох: завести автобус (держать)";
                    if (wantExhale && Hero.Life > 4f)
                    {
                        Exhaling = true;
                        // The same amount is spent from the hero and fed to the bus.
                        float give = GameConfig.ExhaleRate * dt;
                        Hero.Spend(give, LightReason.FeedBus);
                        Bus.Instance.Feed(give);
                    }
                    break;

                case FocusKind.Generator:
                    PromptF = "[F] выдох: запустить генератор (держать)";
                    if (wantExhale && Hero.Life > 4f)
                    {
                        Exhaling = true;
                        float give = GameConfig.ExhaleRate * dt;
                        Hero.Spend(give, LightReason.FeedGenerator);
                        fGen.Feed(give);
                    }
                    break;
            }

            // At 4 units per second, the inhale loop reaches 0.55 in about 0.14 s and fades just
            // as fast.
            AudioMix.SetVolume(loopInhale, Mathf.MoveTowards(AudioMix.Volume(loopInhale), Inhaling ? 0.55f : 0f, dt * 4f));
            AudioMix.SetVolume(loopExhale, Mathf.MoveTowards(AudioMix.Volume(loopExhale), Exhaling ? 0.50f : 0f, dt * 4f));

            // Called on every inhaling frame with the same key.
            if (Inhaling && GameManager.Instance != null)
                GameManager.Instance.Think("inhale",
                    "Огонь входит в меня, как воздух. Он мой?.. Тогда и тратить его нужно осторожно.");
        }

        void ActOnLamp(Lamp l, bool wantE, bool wantF, float dt)
        {
            if (l.IsHearth)
            {
                // A hearth is never inhaled from; only feeding is offered.
                PromptE = "Очаг общий: его не выпить";
            }
            else if (!l.Dead)
            {
                // Decoys offer inhaling even at full light, so a full hero can still trigger the
                // decoy drain.
                if (Hero.Life >= GameConfig.MaxLight - 0.5f && !l.IsDecoy) PromptE = "Свет полон";
                else
                {
                    PromptE = "[E] вдох (держать): взять свет, лампа потускнеет";
                    if (wantE) { Inhaling = true; DoInhale(l, dt); }
                }
            }
            // Feeding is offered whenever charge is below maximum, for dead lamps and hearths too,
            // and needs more than 4 light.
            if (l.Charge < GameConfig.LampMaxCharge - 0.01f)
            {
                if (l.Dead) PromptF = "[F] выдох: зажечь лампу (держать)";
                else if (l.IsHearth) PromptF = "[F] выдох: раздуть очаг (держать)";
                else PromptF = "[F] выдох: раздуть лампу в очаг (держать)";
                if (wantF && Hero.Life > 4f)
                {
                    Exhaling = true;
                    DoFeed(l, dt);
                }
            }
        }

        void DoInhale(Lamp l, float dt)
        {
            if (l.IsDecoy)
            {
                l.DecoyTick(dt);
                // A decoy deals damage instead of giving light.
                Hero.Damage(GameConfig.DecoyDrain * dt, LightReason.Decoy);
                return;
            }
            // Hero gains what Take returns; the second argument is true when the hero is below 30%
            // light.
            float give = l.Take(GameConfig.InhaleRate * dt, Hero.Life01 < 0.3f);
            Hero.Gain(give, LightReason.Lamp);
        }

        void DoWake(Survivor s, float dt)
        {
            // prog is the share of a full wake done this frame, and cost takes the same share of
            // WakeCost; light already spent stays in Invested even if the progress later drains.
            float prog = dt / GameConfig.WakeTime;
            float cost = GameConfig.WakeCost * prog;
            Hero.Spend(cost, LightReason.Wake);
            s.Invested += cost;
            s.WakeProgress += prog;
            // Progress is not clamped; Wake fires on the frame it reaches 1.
            if (s.WakeProgress >= 1f) s.Wake();
        }

        void DoHeal(Survivor s, float dt)
        {
            float cost = GameConfig.HealRate * dt;
            Hero.Spend(cost, LightReason.Heal);
            // Health restored is the light spent times HealPerLight.
            s.Heal(cost * GameConfig.HealPerLight);
            s.Invested += cost;
        }

        void DoFeed(Lamp l, float dt)
        {
            float given = GameConfig.ExhaleRate * dt;
            Hero.Spend(given, LightReason.FeedLamp);
            // Light becomes a fraction of lamp capacity scaled by efficiency; e.g. 2 given at
            // efficiency 0.5 into capacity 10 adds 0.1 charge.
            l.Feed(given * GameConfig.ExhaleLampEff / GameConfig.LampCapacity);
        }

        // --- audio / camera -------------------------------------------------
        void UpdateAudioAndCamera(float dt)
        {
            // 0 at full light, 1 when empty.
            float hurt = 1f - Hero.Life01;

            heartTimer -= dt;
            if (heartTimer <= 0f)
            {
                // The next beat comes after 1.5 s when healthy and 0.5 s when empty, about 1 s at
                // half light.
                heartTimer = Mathf.Lerp(1.5f, 0.5f, hurt);
                // Looking down adds up to 0.2, and last breath forces full volume.
                float vol = Mathf.Lerp(0.12f, 0.85f, hurt) + LookDownT * 0.2f;
                if (Hero.InLastBreath) vol = 1f;
                ProcAudio.OneShot(heartSrc, "heart", Mathf.Clamp01(vol));
            }

            // Crackle rises with light held and with looking down.
            AudioMix.SetVolume(loopCrackle, 0.04f + 0.14f * Hero.Life01 + LookDownT * 0.25f);

            if (lowpass != null)
                lowpass.cutoffFrequency = Mathf.Lerp(22000f, 1600f, LookDownT);

            float moveAmt = MoveAmount;
            float bobHori = Mathf.Sin(WalkPhase) * 0.018f * moveAmt;
            // Vertical bob runs at twice the sway frequency, giving two dips per stride to match
            // two footfalls.
            float bobVert = Mathf.Sin(WalkPhase * 2f) * 0.032f * moveAmt;
            // Squaring keeps small flashes subtle: a flash of 0.5 shakes by 0.01 m.
            float dmgShake = Hero.DamageFlash * Hero.DamageFlash * 0.04f;
            Vector3 hardKick = (Combat != null && GameSettings.Shake)
                ? Combat.ShakeOffset : Vector3.zero;
            // Rebuilt from headBase each frame so offsets never accumulate.
            Head.localPosition = headBase + new Vector3(bobHori, bobVert, 0f)
                               + (dmgShake > 0.0005f ? Random.insideUnitSphere * dmgShake : Vector3.zero)
                               + hardKick;
            if (moveAmt > 0.01f)
            {
                float roll = Mathf.Sin(WalkPhase) * 0.9f * moveAmt;
                float nod = Mathf.Cos(WalkPhase * 2f) * 0.4f * moveAmt;
                // Applied on top of the rotation UpdateLook set this frame; that rotation is
                // rewritten each frame, so roll and nod do not build up.
                Head.localRotation = Head.localRotation * Quaternion.Euler(nod, 0f, roll);
            }
        }
    }
}
