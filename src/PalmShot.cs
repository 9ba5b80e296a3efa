/*
 * Runs the hero's mouse-fired palm attacks. A left-button shot charges, then becomes a beam that
 * keeps going while the button is held, then fades. A right-button flash damages, stuns and
 * reveals targets within a radius. Update reads input, and FireShot or FireFlash spends life light
 * and sets the shared mode. Tick, driven from outside with a time step, advances the phase timers,
 * rebuilds recoil and finger pose, traces the aim through BeamTrace, and draws each hand's beam,
 * orb, flare and palm light. Init must run first, because it wires the player, hero, camera and
 * hands and builds the effect objects.
 */
using UnityEngine;

namespace SelvoVio {
    /// <summary>
    /// Система «ладоней» героя: луч, световой сгусток и вспышка.
    /// Управление строго на мышь: WASD — только передвижение,
    /// огонь из ладоней — мышью.
    ///
    /// Свет — это жизненная энергия: каждый выстрел и вспышка тратят её,
    /// а восполняется она у лампы.
    /// </summary>
    public class PalmShot : MonoBehaviour {
        // ============================ ВХОДНЫЕ ПОЛЯ ============================
        [Header("Руки")]
        public Transform handsRoot;          // HeroBody назначает принудительно
        public HandFx leftHand;              // то же
        public HandFx rightHand;             // то же
        [Header("Камера и прицел")]
        public Camera cam;                   // назначает Init
        /// <summary>
        /// All layers by default. The mask is passed unchanged to BeamTrace.Trace.
        /// </summary>
        public LayerMask hitMask = ~0;
        /// <summary>
        /// Trace length for the aim ray and its reflections.
        /// </summary>
        public float maxRange = GameConfig.CombatRange;
        [Header("Управление")]
        public int shotButton = 0;           // 0 — ЛКМ
        public int flashButton = 1;          // ПКМ

        // Стоимость: ДОЛЯ от максимального жизненного света (GameConfig).
        [Header("Жизненный свет (доля от максимума)")]
        public float shotCost = GameConfig.ShotCost / GameConfig.MaxLight;
        /// <summary>
        /// These costs are multiplied back by GameConfig.MaxLight when spent. For example, a
        /// flashCost of 0.2 with a MaxLight of 100 spends 20 life per flash.
        /// </summary>
        public float flashCost = GameConfig.NovaCost / GameConfig.MaxLight;
        /// <summary>
        /// Drained every frame only after the beam has run 0.2 s, scaled by dt.
        /// </summary>
        public float beamDrainPerSecond = GameConfig.BeamDrainPerSec / GameConfig.MaxLight;

        [Header("Выстрел и непрерывный луч (ЛКМ)")]
        public float shotDamage = GameConfig.ShotDamage;
        /// <summary>
        /// Dealt in chunks once per TickInterval rather than per frame, so each chunk is
        /// holdDamagePerSecond × 0.1.
        /// </summary>
        public float holdDamagePerSecond = GameConfig.HoldDps;
        /// <summary>
        /// Seconds for mergeT to go from 0 to 1. Tick clamps it to at least 0.01 so the division
        /// stays finite.
        /// </summary>
        public float mergeTime = GameConfig.MergeTime;
        /// <summary>
        /// Beam width factor at full merge, lerped from 1 by mergeT.
        /// </summary>
        public float mergedWidthMultiplier = GameConfig.MergedWidthMul;

        [Header("Вспышка (ПКМ)")]
        public float flashRadius = GameConfig.NovaRadius;
        public float flashDamage = GameConfig.NovaDamage;
        /// <summary>
        /// Passed to Enemy.Nova together with flashDamage.
        /// </summary>
        public float flashStunTime = GameConfig.NovaStun;

        [Header("Размеры эффектов")]
        public float beamWidth = 0.08f;
        public float beamCoreWidth = 0.03f;
        public float orbSize = 0.12f;
        /// <summary>
        /// Length of the two cross arms of the flare. The diagonal arms get 0.7 of this.
        /// </summary>
        public float flareSize = 0.5f;
        /// <summary>
        /// Multiplies the glow value before it reaches each palm light's Intensity.
        /// </summary>
        public float lightIntensity = 0.45f;
        /// <summary>
        /// Offset in palm-local space, converted to world space with TransformPoint to give the
        /// beam origin.
        /// </summary>
        public Vector3 palmOffset = new Vector3(0f, 0f, 0.08f);

        [Header("Отдача и тряска")]
        public float recoilDistance = 0.08f;   // кулак откатывается назад
        public float recoilAngle = 6f;         // кулак наклоняется вверх
        public float shakeAmount = 0.03f;
        /// <summary>
        /// Axis in each joint's local frame around which the fingers open.
        /// </summary>
        public Vector3 jointAxis = Vector3.right;

        /// <summary>
        /// OR'ed with the mouse hold, so the beam stays on while it is true, as long as Life
        /// exceeds 2.
        /// </summary>
        public bool ForceHold;           // скриптам/тестам: сделать удержание
        /// <summary>
        /// Rewritten on every Tick. It peaks at 0.9 when the flash bursts and is 0 otherwise.
        /// </summary>
        public float ScreenFlash;        // 0..1 для экранного эффекта
        /// <summary>
        /// Eases toward 1 while any attack is active, at 9 units per second.
        /// </summary>
        public float PoseWeight;         // аниматор складывает пальцы «пистолетом»
        /// <summary>
        /// Random screen-plane jitter, recomputed every Tick while shake is nonzero.
        /// </summary>
        public Vector3 ShakeOffset;

        private const float TickInterval = .1f;
        // -------- Состояние и кэш.
        private PlayerController pl;
        private HeroLight hero;
        private AudioSource sfx;
        private AudioSource beamLoop;

        /// <summary>
        /// None means idle. Both attacks start only from None, and Busy reports it.
        /// </summary>
        private Mode mode;
        private ShotPhase phase;
        private float ft;                // время текущего огня/вспышки
        private float fadeStart;         // ft в начале угасания
        private float mergeT;            // 0 — две ладони, 1 — одна
        /// <summary>
        /// Accumulates beam time for damage ticks. The remainder below TickInterval carries over to
        /// the next frame.
        /// </summary>
        private float tick;
        /// <summary>
        /// FireShot and FireFlash reset this, so the one-time damage or flash runs once per attack.
        /// </summary>
        private bool started;            // разовая логика фазы уже выполнена

        /// <summary>
        /// Set by UpdateAim along the camera's forward axis, at the first traced leg's distance.
        /// Both palm beams converge on it.
        /// </summary>
        private Vector3 aimPoint;        // точка прицела (центр экрана)
        private float aimDist = GameConfig.CombatRange;
        /// <summary>
        /// Captured once in Init. Tick adds recoil to this and never to the current position, so
        /// offsets do not accumulate.
        /// </summary>
        private Vector3 handsBasePos;
        private Quaternion handsBaseRot = Quaternion.identity;
        /// <summary>
        /// Countdown in seconds. Update decreases it, and NoLight re-arms it to 2.
        /// </summary>
        private float lowHint;
        /// <summary>
        /// Maximum number of reflected segments drawn. Further reflections get no visual, though
        /// DealShotDamage still damages along them.
        /// </summary>
        private const int ExtraBeams = 6;
        /// <summary>
        /// Parallel arrays indexed by slot: a root plus its outer and core cubes.
        /// </summary>
        private Transform[] extraRoot;
        private Transform[] extraOuter;
        private Transform[] extraCore;

        /// <summary>
        /// True from a successful FireShot or FireFlash until the phase timeline ends or CancelAll
        /// runs.
        /// </summary>
        public bool Busy { get { return mode != Mode.None; } }

        /// <summary>Попадание по прицелу — для лиц и звука урона.</summary>
        public event System.Action<Vector3> BeamHit;
        /// <summary>Вспышка раскрылась — без прямой ссылки на Director.</summary>
        public event System.Action FlashFired;

        // ============================ ИНИЦИАЛИЗАЦИЯ ============================
        public void Init(PlayerController pc, HeroBody body) {
            // body.Hands must have at least two entries: index 0 becomes the left hand and index 1
            // the right.
            pl = pc;
            hero = pc.Hero;
            cam = pc.Cam;
            // Руки принадлежат телу героя.
            handsRoot = body.HandsRoot;
            leftHand = body.Hands[0].Fx;
            rightHand = body.Hands[1].Fx;
            sfx = ProcAudio.Source(gameObject, "flash", false, 1f, false, AudioBus.Auto);
            // «Непрерывное жужжание» — зацикленный источник.
            beamLoop = ProcAudio.Source(gameObject, "beam", true, 0f, false, AudioBus.Auto);

            // Базовая локальная поза корня рук — от неё считается отдача.
            handsBasePos = handsRoot.localPosition;
            handsBaseRot = handsRoot.localRotation;
            // RegisterLights must come after Setup. Setup creates each hand's glow, and
            // RegisterLights skips any hand whose glow is still null.
            Setup(leftHand);
            Setup(rightHand);
            SetupExtraBeams();
            RegisterLights();
        }


        /// <summary>
        /// Builds six hidden beam legs under this object, each a yellow outer cube and a white core
        /// cube. UpdateExtraBeams reuses them every frame.
        /// </summary>
        private void SetupExtraBeams() {
            Material outer = OwnedResources.Keep(gameObject, Gfx.Unlit(Yellow, null, false, true, 0f));
            Material core = OwnedResources.Keep(gameObject, Gfx.Unlit(White, null, false, true, 0f));
            extraRoot = new Transform[ExtraBeams];
            extraOuter = new Transform[ExtraBeams];
            extraCore = new Transform[ExtraBeams];
            for (int i = 0; i < ExtraBeams; i++) {
                extraRoot[i] = new GameObject("BeamLeg" + i).transform;
                extraRoot[i].SetParent(transform, false);
                extraOuter[i] = NewCube("Outer", extraRoot[i], outer);
                extraCore[i] = NewCube("Core", extraRoot[i], core);
                extraRoot[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Draws reflected trace segments only when all of these hold: shot mode, a fully revealed
        /// beam, visible thickness, and more than one traced segment. Slots are filled in trace
        /// order with reflected segments only. For example, a trace whose segments 1 and 2 are
        /// reflected uses slots 0 and 1 and hides slots 2 to 5.
        /// </summary>
        private void UpdateExtraBeams(float lenF, float th) {
            // Before Init the arrays are null, so Tick can call this safely.
            if (extraRoot == null) {
                return;
            }
            int used = 0;
            if (mode == Mode.Shot && lenF > 0.98f && th > 0.01f && BeamTrace.Count > 1) {
                float mergeMul = Mathf.Lerp(1f, mergedWidthMultiplier, mergeT);
                for (int i = 0; i < BeamTrace.Count && used < ExtraBeams; i++) {
                    BeamSeg s = BeamTrace.Segs[i];
                    if (!s.Reflected) {
                        continue;
                    }
                    Transform t = extraRoot[used];
                    if (!t.gameObject.activeSelf) {
                        t.gameObject.SetActive(true);
                    }
                    t.position = s.O;
                    t.rotation = Quaternion.LookRotation(s.D);
                    // Segments with Focus above 1.5 are drawn 1.35 times wider.
                    float focusWidth = s.Focus > 1.5f ? 1.35f : 1f;
                    SetBeam(extraOuter[used], beamWidth * th * mergeMul * focusWidth, s.Len);
                    SetBeam(extraCore[used], beamCoreWidth * th * mergeMul * focusWidth, s.Len);
                    used++;
                }
            }
            // Hides every slot not filled this frame, including all of them when the conditions
            // above fail.
            for (int i = used; i < ExtraBeams; i++) {
                if (extraRoot[i].gameObject.activeSelf) {
                    extraRoot[i].gameObject.SetActive(false);
                }
            }
        }


        /// <summary>
        /// Adds each hand's existing palm light to LightField. Hands without a glow are skipped.
        /// </summary>
        public void RegisterLights() {
            if (leftHand != null && leftHand.glow != null) {
                LightField.Register(leftHand.glow);
            }
            if (rightHand != null && rightHand.glow != null) {
                LightField.Register(rightHand.glow);
            }
        }

        /// <summary>
        /// Removes the same palm lights that RegisterLights added.
        /// </summary>
        private void OnDestroy() {
            if (leftHand != null && leftHand.glow != null) {
                LightField.Unregister(leftHand.glow);
            }
            if (rightHand != null && rightHand.glow != null) {
                LightField.Unregister(rightHand.glow);
            }
        }

        /// <summary>
        /// Builds one hand's beam, orb and flare objects under this component, not under the hand.
        /// Tick then places them in world space each frame. Each call creates its own pair of
        /// materials.
        /// </summary>
        private void Setup(HandFx h) {
            // До назначения рук — выходим.
            if (h == null || h.palm == null) {
                return;
            }
            Material outer = OwnedResources.Keep(gameObject, Gfx.Unlit(Yellow, null, false, true, 0f));
            Material core = OwnedResources.Keep(gameObject, Gfx.Unlit(White, null, false, true, 0f));

            // Луч
            h.beamRoot = new GameObject("Beam").transform;
            h.beamRoot.SetParent(transform, false);
            h.beamOuter = NewCube("Outer", h.beamRoot, outer);
            h.beamCore = NewCube("Core", h.beamRoot, core);
            h.beamRoot.gameObject.SetActive(false);

            // Сгусток света
            h.orb = new GameObject("Orb").transform;
            h.orb.SetParent(transform, false);
            h.orbOuter = NewCube("Outer", h.orb, outer);
            h.orbOuter.localScale = Vector3.one * orbSize;
            h.orbOuter.localRotation = Quaternion.Euler(40f, 40f, 0f);
            h.orbInner = NewCube("Inner", h.orb, core);
            h.orbInner.localScale = Vector3.one * orbSize * 0.5f;
            h.orb.gameObject.SetActive(false);

            // Вспышка — четыре куба-«лучика» крестом и по диагонали
            h.flare = new GameObject("Flare").transform;
            h.flare.SetParent(transform, false);
            // The first two angles form the cross and use the white core material at full length.
            // The last two are diagonals in the outer material at 0.7 length.
            float[] angles = { 0f, 90f, 45f, -45f };
            for (int i = 0; i < angles.Length; i++) {
                Transform arm = NewCube("Arm" + i, h.flare, i < 2 ? core : outer);
                arm.localRotation = Quaternion.Euler(0f, 0f, angles[i]);
                float len = i < 2 ? flareSize : flareSize * 0.7f;
                arm.localScale = new Vector3(len, 0.012f, 0.012f);
            }
            h.flare.gameObject.SetActive(false);

            // Starts at zero intensity, so its LightRadius is 0 until Tick raises it.
            h.glow = new PalmLight();
        }

        /// <summary>
        /// A unit cube at the parent's origin. SetBeam later stretches it into a beam segment.
        /// </summary>
        private static Transform NewCube(string name, Transform parent, Material mat) {
            GameObject g = Gfx.Prim(PrimitiveType.Cube, parent, Vector3.zero, Vector3.one, mat, false);
            g.name = name;
            return g.transform;
        }

        /// <summary>
        /// Returns to idle at once: base hand pose, hidden effects, zero glow and a silent hum.
        /// Phase, ft and tick are left as they are, because FireShot and FireFlash reset them.
        /// </summary>
        public void CancelAll() {
            mode = Mode.None;
            mergeT = 0;
            ScreenFlash = 0;
            ShakeOffset = Vector3.zero;
            PoseWeight = 0;
            if (handsRoot != null) {
                handsRoot.localPosition = handsBasePos;
                handsRoot.localRotation = handsBaseRot;
            }
            // Hands that Setup has not built yet, with a null beamRoot, are skipped.
            foreach (HandFx h in new[] { leftHand, rightHand }) {
                if (h == null || h.beamRoot == null) {
                    continue;
                }
                h.beamRoot.gameObject.SetActive(false);
                h.orb.gameObject.SetActive(false);
                h.flare.gameObject.SetActive(false);
                h.glow.Intensity = 0;
            }
            if (beamLoop != null) {
                AudioMix.SetVolume(beamLoop, 0);
            }
        }

        // ============================ ВВОД МЫШИ ============================
        private void Update() {
            // Outside play or while paused, CancelAll runs only if something is still active, so
            // it does not run on every frame.
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.State != GameState.Playing || gm.Paused) {
                if (mode != Mode.None || ScreenFlash > 0f) {
                    CancelAll();
                }
                return;
            }
            lowHint -= Time.deltaTime;
            // Clearing mode without CancelAll lets the next Tick compute all-zero values. That
            // hides the effects and eases PoseWeight back, instead of snapping.
            if (hero.InLastBreath || hero.Covered || pl.Inhaling || pl.Exhaling) {
                if (mode != Mode.None) {
                    mode = Mode.None;
                }
                return;
            }
            // Both buttons are read in the same frame. If the shot starts, FireFlash returns
            // because the mode is no longer None.
            if (GameInput.MouseDown(shotButton)) {
                FireShot();
            }
            if (GameInput.MouseDown(flashButton)) {
                FireFlash();
            }
        }

        /// <summary>
        /// Needs an idle state and a Life of at least cost + 1. With shotCost 0.05 and MaxLight
        /// 100, the cost is 5, so Life must be 6 or more, and pressing with less only calls
        /// NoLight.
        /// </summary>
        public void FireShot() {
            if (mode != Mode.None) {
                return;
            }
            if (hero.Life < shotCost * GameConfig.MaxLight + 1f) {
                NoLight();
                return;
            }
            // Любой свет из ладоней тратится из жизненного света героя.
            hero.Spend(shotCost * GameConfig.MaxLight, LightReason.Shot);
            if (GameManager.Instance != null) {
                GameManager.Instance.Think("shot", "Свет слушается руки и бьёт по Тьме. Выходит, это — оружие?.. Но он убавился.");
            }
            // Restarts the shot timeline from the Charge phase, unmerged, with an empty damage
            // tick accumulator.
            mode = Mode.Shot;
            phase = ShotPhase.Charge;
            ft = 0;
            mergeT = 0;
            tick = 0;
            started = false;
        }

        /// <summary>
        /// Same gate as FireShot, with flashCost. The flash timeline then runs in Tick.
        /// </summary>
        public void FireFlash() {
            if (mode != Mode.None) {
                return;
            }
            if (hero.Life < flashCost * GameConfig.MaxLight + 1f) {
                NoLight();
                return;
            }
            hero.Spend(flashCost * GameConfig.MaxLight, LightReason.Flash);
            if (GameManager.Instance != null) {
                GameManager.Instance.Think("flash", "Вспышка! Тьма отпрянула. Но каждая такая вспышка — мой собственный свет.");
            }
            mode = Mode.Flash;
            ft = 0;
            started = false;
        }

        /// <summary>
        /// Света не хватает: нажатие пропадает, а подсказка показывается
        /// не чаще раза в две секунды.
        /// </summary>
        private void NoLight() {
            // While the countdown is positive, repeated presses stay silent.
            if (lowHint > 0f) {
                return;
            }
            lowHint = 2f;
            GameManager gm = GameManager.Instance;
            if (gm != null) {
                gm.Notify("Мало света: отдышись у лампы");
            }
        }

        /// <summary>
        /// Полная пересборка позы в ОДНОМ проходе. Отдача —
        /// локальный сдвиг корня рук: newPos = basePos + recoil(локально).
        /// </summary>
        public void Tick(float dt) {
            // Rebuilds the whole pose from base values on every call, and returns before Init.
            // When the game is paused or not playing, dt is forced to 0: timers freeze, but
            // visuals are still refreshed.
            if (pl == null || handsRoot == null) {
                return;
            }
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Paused || gm.State != GameState.Playing) {
                dt = 0;
            }

            // 1) Параметры эффектов текущей фазы.
            float arm = 0;          // отдача кулака
            float screenFlash = 0;  // вспышка экрана
            float shake = 0;        // тряска экрана
            float jointOpen = 0;
            float power = 0;
            float orbScale = 0;
            float reveal = 0;
            float novaFlash = 0;
            float glow = 0;

            if (mode == Mode.Shot) {
                ft += dt;
                bool hold = (GameInput.MouseHeld(shotButton) || ForceHold) &&
                            hero.Life > 2f;   // без сил луч сжимается в одиночный выстрел
                if (phase == ShotPhase.Charge) {
                    // TickInterval also sets the charge length: r ramps 0..1 over the first 0.1 s.
                    // It is the damage tick period too, so changing it changes both.
                    if (ft < TickInterval) {
                        // For example, at ft 0.05, r is 0.5, giving jointOpen 0.3, arm 0.05,
                        // orbScale 0.5 and glow 0.2.
                        float r = ft / TickInterval;
                        jointOpen = 0.6f * r;
                        arm = 0.1f * r;
                        orbScale = r;
                        glow = 0.4f * r;
                    } else {
                        // The switch happens in the same call, so the Beam block below runs at
                        // once with bt near 0.
                        phase = ShotPhase.Beam;
                    }
                }
                if (phase == ShotPhase.Beam) {
                    float bt = ft - TickInterval;
                    // Even a tap keeps the beam until ft reaches 0.35, which is 0.25 s of beam.
                    // After that, the beam continues only while hold is true.
                    if (ft >= 0.35f && !hold) {
                        phase = ShotPhase.Fade;
                        fadeStart = ft;
                    } else {
                        // Один цельный луч: длина раскрывается почти сразу.
                        reveal = Mathf.Min(1f, bt / 0.06f);
                        power = 1f + 0.1f * Mathf.Sin(ft * 90f);
                        jointOpen = 0.8f;
                        // Recoil kicks to 0.4 at beam start and decays toward 0.1, with a small
                        // oscillation.
                        arm = 0.1f + 0.3f * Mathf.Exp(-bt * 12f) + 0.02f * Mathf.Sin(ft * 70f);
                        orbScale = 2.2f + mergeT;
                        shake = 0.04f + 0.02f * mergeT;
                        glow = 0.6f + 0.2f * mergeT;
                        // The single-shot damage and the shot sound fire once, on the first Beam
                        // frame.
                        if (!started) {
                            started = true;
                            DealShotDamage(shotDamage);
                            // Разовый хлопок выстрела.
                            ProcAudio.OneShot(sfx, "flash", 0.6f, UnityEngine.Random.Range(1.15f, 1.3f));
                        }
                        // Merging, drain and tick damage start after 0.2 s of beam, at ft 0.3, so
                        // even a tap drains briefly until 0.35. With a 0.25 s frame, the loop
                        // deals two ticks and carries 0.05 s over.
                        if (bt > 0.2f) {
                            mergeT = Mathf.MoveTowards(mergeT, 1f, dt / Mathf.Max(0.01f, mergeTime));
                            hero.Spend(beamDrainPerSecond * GameConfig.MaxLight * dt, LightReason.Beam);
                            tick += dt;
                            while (tick >= TickInterval) {
                                tick -= TickInterval;
                                DealShotDamage(holdDamagePerSecond * TickInterval);
                            }
                        }
                    }
                }
                // The fade lasts 0.15 s and scales everything down linearly from the values at
                // release. It starts in the same call that entered it, with f at 0.
                if (phase == ShotPhase.Fade) {
                    float f = (ft - fadeStart) / 0.15f;
                    if (f >= 1f) {
                        // Resetting mergeT here means the next shot starts from two separate
                        // beams.
                        mode = Mode.None;
                        mergeT = 0;
                    } else {
                        reveal = 1;
                        power = Mathf.Max(0.01f, 1f - f);                      // сечение сходит на нет
                        jointOpen = 0.8f * (1f - f);
                        arm = 0.1f * (1f - f);
                        orbScale = (2.2f + mergeT) * (1f - f);
                        glow = (0.6f + 0.2f * mergeT) * (1f - f);
                    }
                }
            } else if (mode == Mode.Flash) {
                ft += dt;
                // The flash timeline runs a wind-up from 0 to 0.25 s, a burst from 0.25 to 0.55 s,
                // a recovery from 0.55 to 0.9 s, and then returns to idle.
                if (ft < 0.25f) {
                    float u = ft / 0.25f;
                    jointOpen = 1.6f * u;
                    arm = 0.2f * u;
                    orbScale = 2f * u;
                    glow = 0.5f * u;
                } else if (ft < 0.55f) {
                    float f = ft - 0.25f;
                    // Opening jumps to 2.5 at the burst and decays to 1.2 over 0.1 s.
                    jointOpen = 1.2f + 1.3f * Mathf.Max(0f, 1f - f / 0.1f);  // рывок назад
                    arm = 0.2f + 0.5f * Mathf.Exp(-f * 10f);
                    orbScale = 3f + 6f * Mathf.Max(0f, 1f - f / 0.2f);
                    shake = 0.08f + 0.14f * Mathf.Max(0f, 1f - f / 0.25f);
                    glow = 1;
                    novaFlash = Mathf.Max(0f, 1f - f / 0.2f);
                    // The screen flash starts at 0.9 and reaches 0 after 0.3 s of burst.
                    screenFlash = 0.9f * Mathf.Max(0f, 1f - f / 0.3f);
                    if (!started) {
                        started = true;
                        // Damage and reveal happen once, on the first burst frame.
                        DoFlash();
                    }
                } else if (ft < 0.9f) {
                    float f = (ft - 0.55f) / 0.35f;
                    jointOpen = 1.2f * (1f - f);
                    arm = 0.2f * (1f - f);
                    orbScale = 3f * (1f - f);
                    glow = 1f - f;
                } else {
                    mode = Mode.None;
                }
            }

            ScreenFlash = screenFlash;
            // At 9 per second, the pose blend takes about 0.11 s to go fully in or out. It stays
            // still while dt is forced to 0.
            PoseWeight = Mathf.MoveTowards(PoseWeight, mode != Mode.None ? 1f : 0f, dt * 9f);

            // An arm value of 0.65 gives full recoil. The burst's peak of 0.7 gives about 1.08,
            // and the beam's start value of 0.4 gives about 0.62.
            float recoilScale = arm / 0.65f;
            // Отдача в ЛОКАЛЬНОМ пространстве корня рук: назад и немного вверх.
            handsRoot.localPosition = handsBasePos +
                                      new Vector3(0f, 0f, -recoilScale * recoilDistance);
            handsRoot.localRotation = handsBaseRot * Quaternion.Euler(-recoilScale * recoilAngle, 0f, 0f);
            if (shake > 0) {
                Vector3 jitter = new Vector3(UnityEngine.Random.value - .5f, UnityEngine.Random.value - .5f, 0f);
                // Each jitter component lies between -0.5 and 0.5. At a shake of 0.18, the offset
                // reaches ±shakeAmount on each axis.
                ShakeOffset = jitter * (shake / 0.18f * shakeAmount * 2f);
            } else {
                ShakeOffset = Vector3.zero;
            }

            // 2) Цель по прицелу (после движения корня).
            UpdateAim();

            // 3) Позиция ЛАДОНИ — начало луча.
            float bright = Mathf.Lerp(.5f, 1f, hero.Life01);
            // Life brightness scales beam thickness and orb size from 0.5 at empty Life to 1 at
            // full. Glow and flare are not scaled by it.
            Vector3 aLeft = leftHand.palm.TransformPoint(palmOffset);
            Vector3 aRight = rightHand.palm.TransformPoint(palmOffset);
            // The origin that both beams slide toward as mergeT grows.
            Vector3 beamMidpoint = (aLeft + aRight) * .5f;
            ApplyHand(leftHand, aLeft, beamMidpoint, false, reveal, power * bright, orbScale * bright, glow, jointOpen, novaFlash);
            ApplyHand(rightHand, aRight, beamMidpoint, true, reveal, power * bright, orbScale * bright, glow, jointOpen, novaFlash);
            // The reflected legs use the same reveal and thickness as the palm beams.
            UpdateExtraBeams(reveal, power * bright);

            if (beamLoop != null) {
                // The hum targets 0.35 only during the beam, once merging has begun. It eases at 6
                // per second using real frame time, not dt.
                float want = mode == Mode.Shot && phase == ShotPhase.Beam &&
                             mergeT > .05f ? .35f : 0f;
                AudioMix.SetVolume(beamLoop, Mathf.MoveTowards(AudioMix.Volume(beamLoop), want, Time.deltaTime * 6f));
            }
        }

        /// <summary>Трасса луча с отражениями от центра камеры.</summary>
        private void UpdateAim() {
            // Traces from the camera centre, not from the palms. canHit is true only during the
            // Beam phase.
            if (cam == null) {
                return;
            }
            Transform ct = cam.transform;
            bool canHit = mode == Mode.Shot && phase == ShotPhase.Beam;
            BeamTrace.Trace(ct.position, ct.forward, maxRange, hitMask, canHit);
            aimDist = BeamTrace.FirstLeg;
            aimPoint = ct.position + ct.forward * aimDist;
        }

        /// <summary>
        /// Урон идёт тем же путём, что визуальный луч: вдоль видимых сегментов
        /// и отражений. Сегмент останавливается на первой цели.
        /// </summary>
        private void DealShotDamage(float dmg) {
            // Each traced segment is damaged on its own, with damage scaled by its Focus, so one
            // call can hit one target per segment. BeamHit is raised on every call. Its point is
            // the first segment's hit point, or 0.3 past that segment's end when nothing is hit.
            // With no segments, it is the aim point.
            if (cam == null) {
                return;
            }
            Vector3 firstEnd = cam.transform.position + cam.transform.forward * aimDist;
            for (int i = 0; i < BeamTrace.Count; i++) {
                BeamSeg s = BeamTrace.Segs[i];
                float hitDist = DamageAlong(s, dmg * s.Focus);
                if (i == 0) {
                    firstEnd = s.O + s.D * hitDist;
                }
            }
            if (BeamHit != null) {
                BeamHit(firstEnd);
            }
        }

        /// <summary>
        /// Finds the nearest single target along one segment among enemies, living growths and
        /// living decoy lamps. Each later check only accepts hits no farther than the current
        /// nearest. Only that target takes damage. The return value is its distance, or Len + 0.3
        /// when nothing is hit.
        /// </summary>
        private float DamageAlong(BeamSeg seg, float dmg) {
            Vector3 o = seg.O;
            Vector3 d = seg.D;
            float first = seg.Len + 0.3f;   // за сегментом луч не достаёт
            ILightTarget firstTarget = null;

            for (int i = 0; i < Enemy.All.Count; i++) {    // без аллокаций
                Enemy e = Enemy.All[i];
                float t = Vector3.Dot(e.Center - o, d);
                // Enemies and lamps closer than 0.4 along the segment are ignored. Growths have no
                // such near limit.
                if (t < 0.4f || t > first) {
                    continue;
                }
                Vector3 closest = o + d * t;
                if ((e.Center - closest).magnitude < e.HitRadius) {
                    first = t;
                    firstTarget = e;
                }
            }
            Ray fwd = new Ray(o, d);
            for (int i = 0; i < Growth.All.Count; i++) {
                Growth g = Growth.All[i];
                if (g.Dead) {
                    continue;
                }
                float bt;
                if (g.WorldBounds.IntersectRay(fwd, out bt) && bt >= 0f && bt < first) {
                    first = bt;
                    firstTarget = g;
                }
            }
            // Ложная лампа: луч попадает и в неё.
            for (int i = 0; i < Lamp.All.Count; i++) {
                Lamp la = Lamp.All[i];
                if (!la.IsDecoy || la.Dead) {
                    continue;
                }
                float t = Vector3.Dot(la.LightPosition - o, d);
                if (t < 0.4f || t > first) {
                    continue;
                }
                Vector3 closest = o + d * t;
                // A decoy lamp counts as a 1-unit-radius sphere around its light position.
                if ((la.LightPosition - closest).magnitude < 1f) {
                    first = t;
                    firstTarget = la;
                }
            }
            // Наросты горят лучом с учётом отражения.
            Growth hitGrowth = firstTarget as Growth;
            // Growths receive the reflected flag through BurnBeam. Every other target type goes
            // through OnLightHit.
            if (hitGrowth != null) {
                    hitGrowth.BurnBeam(dmg, seg.Reflected);
            } else if (firstTarget != null) {
                firstTarget.OnLightHit(dmg);
            }
            return first;
        }

        /// <summary>
        /// ВСПЫШКА: удар светом по всему в радиусе. Каждая сущность
        /// получает урон своим собственным путём.
        /// </summary>
        private void DoFlash() {
            // Centred on the camera. Enemies are checked by centre distance, growths by the
            // nearest point of their bounds, and decoy lamps by light position.
            Vector3 at = cam.transform.position;
            float r = flashRadius;
            for (int i = Enemy.All.Count - 1; i >= 0; i--) {          // Nova убирает из списка сама
                Enemy e = Enemy.All[i];
                if ((e.Center - at).magnitude <= r) {
                    e.Nova(flashDamage, flashStunTime);
                }
            }
            for (int i = 0; i < Growth.All.Count; i++) {
                Growth g = Growth.All[i];
                if (!g.Dead && (g.WorldBounds.ClosestPoint(at) - at).magnitude <= r) {
                    // Growths take a fixed GameConfig amount, not flashDamage.
                    g.Burn(GameConfig.NovaDamageGrowth);
                }
            }
            for (int i = 0; i < Lamp.All.Count; i++) {
                Lamp la = Lamp.All[i];
                if (la.IsDecoy && !la.Dead && (la.LightPosition - at).magnitude <= r) {
                    // Вспышка разоблачает ложную лампу.
                    la.Reveal();
                }
            }
            // Set to 1 here. The hero side is what consumes this pulse.
            hero.FlashPulse = 1f;
            // Разовый хлопок вспышки.
            ProcAudio.OneShot(sfx, "flash", 1f, UnityEngine.Random.Range(.65f, .8f));
            if (FlashFired != null) {
                FlashFired();
            }
        }

        /// <summary>
        /// Поза и эффекты одной руки: пальцы, луч, сгусток, вспышка и свет ладони.
        /// </summary>
        private void ApplyHand(HandFx h, Vector3 origin, Vector3 mid, bool isRight,
                               float lenF, float th, float orbS, float li, float open, float fl) {
            // lenF is the beam's fraction of the distance to the aim point. th is thickness, orbS
            // the orb size, li the glow, open the finger opening and fl the flare scale. Before
            // Setup the hand is skipped.
            if (h == null || h.palm == null || h.beamRoot == null) {
                return;
            }

            // Пальцы поворачиваются от базовой позы пропорционально раскрытию.
            for (int i = 0; i < h.joints.Length; i++) {
                FingerJoint j = h.joints[i];
                if (j.t != null) {
                    // Rotation is always applied from baseRot, so an open value of 0 restores the
                    // base pose exactly.
                    j.t.localRotation = j.baseRot * Quaternion.AngleAxis(j.openAngle * open, jointAxis);
                }
            }

            // The origin slides from the palm to the midpoint as mergeT rises. At 0.5 it sits
            // halfway.
            Vector3 from = Vector3.Lerp(origin, mid, mergeT);
            // Above 0.98 merge, the right hand's beam and orb hide, and the left hand draws the
            // single beam from the midpoint. The right hand's flare and glow still show.
            bool skipRight = isRight && mergeT > 0.98f;   // объединились — один луч

            // Луч от ладони к точке прицела.
            float baseW = Mathf.Lerp(1f, mergedWidthMultiplier, mergeT);
            bool showBeam = lenF > 0.01f && th > 0.01f && !skipRight;
            h.beamRoot.gameObject.SetActive(showBeam);
            if (showBeam) {
                Vector3 toAim = aimPoint - from;
                // For example, with the aim point 10 m away and lenF 0.5, the beam is drawn 5 m
                // long.
                float dist = Mathf.Max(0.01f, toAim.magnitude * lenF);
                h.beamRoot.position = from;
                h.beamRoot.rotation = Quaternion.LookRotation(toAim.normalized);
                SetBeam(h.beamOuter, beamWidth * th * baseW, dist);
                SetBeam(h.beamCore, beamCoreWidth * th * baseW, dist);
            }

            // Сгусток — жёлтый вращающийся куб с белым ядром.
            bool showOrb = orbS > 0.01f && !skipRight;
            h.orb.gameObject.SetActive(showOrb);
            if (showOrb) {
                h.orb.position = from;
                // The orb grows up to 1.4 times its size when fully merged.
                h.orb.localScale = Vector3.one * (orbS * Mathf.Lerp(1f, 1.4f, mergeT));
                // The spin uses real frame time, so the orb keeps turning even when Tick's dt is
                // forced to 0.
                h.orbOuter.Rotate(0f, 200f * Time.deltaTime, 130f * Time.deltaTime, Space.World);
            }

            // Вспышка — лучики перед ладонью, повёрнутые к камере.
            bool showFlare = fl > .02f;
            h.flare.gameObject.SetActive(showFlare);
            if (showFlare) {
                // The flare sits 0.05 in front of the palm and faces the camera. The direction
                // check skips the turn when the camera is nearly at the flare.
                h.flare.position = origin + h.palm.forward * 0.05f;
                Vector3 look = cam.transform.position - h.flare.position;
                if (look.sqrMagnitude > .0001f) {
                    h.flare.rotation = Quaternion.LookRotation(look);
                }
                h.flare.localScale = Vector3.one * fl;
            }

            // The palm light sits 0.2 in front of the palm, and LightField reads it through
            // PalmLight.
            h.glow.Pos = origin + h.palm.forward * 0.2f;
            h.glow.Intensity = li * lightIntensity;
        }

        /// <summary>
        /// The unit cube is centred on its origin, so shifting it half its length puts its start at
        /// the beam root. For example, len 4 centres it at 2, so it spans 0 to 4 along local z.
        /// </summary>
        private static void SetBeam(Transform t, float width, float len) {
            t.localPosition = new Vector3(0f, 0f, len * .5f);
            t.localScale = new Vector3(width, width, len);
        }

        // ============================ МОДЕЛИ ============================
        /// <summary>Световой шарик ладони: источник света для LightField.</summary>
        public class PalmLight : ILightSource {
            /// <summary>
            /// Pos and Intensity are written by ApplyHand on every Tick.
            /// </summary>
            public Vector3 Pos;
            public float Intensity;
            public Vector3 LightPosition { get { return Pos; } }
            /// <summary>
            /// At an intensity of 0.02 or below, the radius is 0. For example, an intensity of 0.45
            /// gives a radius of 6.8.
            /// </summary>
            public float LightRadius { get { return Intensity > .02f ? 5f + Intensity * 4f : 0f; } }
            public float LightIntensity { get { return Intensity; } }
            /// <summary>
            /// Same tint as the beam's yellow, but fully opaque.
            /// </summary>
            public Color LightColor { get { return new Color(1f, 0.91f, 0.63f, 1f); } }
        }

        [System.Serializable]
        public class FingerJoint {
            public Transform t;
            /// <summary>
            /// Degrees at open = 1. The flash burst's peak opening of 2.5 turns a joint 37.5°.
            /// </summary>
            public float openAngle = 15f;
            [HideInInspector] public Quaternion baseRot = Quaternion.identity;
        }

        [System.Serializable]
        public class HandFx {
            public Transform palm;                  // внутренняя сторона ладони
            public FingerJoint[] joints;
            /// <summary>
            /// These are runtime objects built by Setup. CancelAll and ApplyHand treat a null
            /// beamRoot as a hand that has not been set up yet.
            /// </summary>
            [System.NonSerialized] public Transform beamRoot;
            [System.NonSerialized] public Transform beamOuter;
            [System.NonSerialized] public Transform beamCore;
            [System.NonSerialized] public Transform orb;
            [System.NonSerialized] public Transform orbOuter;
            [System.NonSerialized] public Transform orbInner;
            [System.NonSerialized] public Transform flare;
            [System.NonSerialized] public PalmLight glow;
        }

        private enum Mode { None, Shot, Flash }
        /// <summary>
        /// A shot always passes through Charge, then Beam, then Fade, and then returns to
        /// Mode.None.
        /// </summary>
        private enum ShotPhase { Charge, Beam, Fade }

        // Жёлтое — внешняя оболочка лучей, белое — ядро.
        private static readonly Color Yellow = new Color(1f, 0.91f, 0.63f, 0.6f);
        private static readonly Color White = Color.white;
    }
}
