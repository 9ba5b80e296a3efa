/*
 * Runs a scripted end-to-end regression of the game when the process is started with -pg-smoke. A
 * replay input provider takes the place of live devices, so every key, mouse button and look delta
 * reaches the game the same way player input would. Start is one long coroutine that presses keys,
 * teleports and aims the player, waits in real time, and then asserts on game, economy, audio,
 * ending and menu state through Check. An error-log hook and a 170 second timeout add failures of
 * their own. With -pg-ai only the navigation checks run, and Finish writes the PASS/FAIL report
 * and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Runtime regression through real gameplay input. Disabled in interactive
    /// gameplay; enabled with -pg-smoke for build verification.
    /// </summary>
    public sealed class GameSmoke : MonoBehaviour
    {
        /// <summary>
        /// Scripted IGameInput. Key and Mouse record held state and arm a one-frame press for the
        /// next frame; LookOnce arms a look delta the same way. Every query compares the armed
        /// frame with Time.frameCount, so Down, MouseDown and LookDelta report a press or a
        /// non-zero delta on exactly the frame after the call. Key codes index 64-entry arrays, so
        /// every GKey used must cast below 64. Mouse buttons must be 0 or 1.
        /// </summary>
        private sealed class ReplayInput : IGameInput
        {
            private Vector2 look;
            private int lookFrame;

            private readonly bool[] held =
                new bool[64];
            private readonly int[] pressed =
                new int[64];
            private readonly bool[] mouseHeld = new bool[2];
            private readonly int[] mousePressed = new int[2];

            /// <summary>
            /// Sets every press slot and the look frame to -1, a frame number Time.frameCount never
            /// reaches, so nothing reports a press before one has been armed.
            /// </summary>
            public ReplayInput()
            {
                for (int i = 0; i < pressed.Length; i++) pressed[i] = -1;
                for (int i = 0; i < mousePressed.Length; i++) mousePressed[i] = -1;
                lookFrame = -1;
            }

            /// <summary>
            /// A press is armed only on the transition from up to down. A second down call while
            /// the key is held keeps the earlier frame, so the key must be released before it can
            /// produce another Down. Example: a call on frame 100 makes Down true on frame 101
            /// only.
            /// </summary>
            public void Key(GKey key, bool down)
            {
                if (down && !held[(int)key])
                    pressed[(int)key] = Time.frameCount + 1;
                held[(int)key] = down;
            }

            public void Mouse(int button, bool down)
            {
                if (down && !mouseHeld[button])
                    mousePressed[button] = Time.frameCount + 1;
                mouseHeld[button] = down;
            }

            /// <summary>
            /// The new delta replaces any pending one and is seen on the next frame only. LookDelta
            /// returns zero on every other frame, so a single call turns the camera once.
            /// </summary>
            public void LookOnce(Vector2 delta)
            {
                look = delta;
                lookFrame = Time.frameCount + 1;
            }

            public bool Held(GKey key) { return held[(int)key]; }
            public bool Down(GKey key)
            { return pressed[(int)key] == Time.frameCount; }
            public bool MouseHeld(int button) { return mouseHeld[button]; }
            public bool MouseDown(int button)
            { return mousePressed[button] == Time.frameCount; }
            public Vector2 LookDelta()
            {
                return lookFrame == Time.frameCount ? look : Vector2.zero;
            }
            /// <summary>
            /// The wheel is never replayed and always reads zero.
            /// </summary>
            public float Scroll() { return 0f; }
        }

        /// <summary>
        /// True from Awake until Finish or OnDestroy clears it.
        /// </summary>
        public static bool Running { get; private set; }
        /// <summary>
        /// The resolved output folder, set in Awake. The light report checked near the end of the
        /// scenario is looked for in this same folder.
        /// </summary>
        public static string OutputDirectory { get; private set; }

        private GameManager gm;
        private ReplayInput input;
        private readonly StringBuilder report = new StringBuilder();
        private string output;
        /// <summary>
        /// Counts failed Check calls plus the errors, exceptions and asserts caught by OnLog. Any
        /// non-zero value makes Finish report failure and exit with code 1.
        /// </summary>
        private int failures;
        private bool finished;
        /// <summary>
        /// Realtime at the end of Awake. Update measures the 170 second budget from here, so paused
        /// or slowed game time does not stretch it.
        /// </summary>
        private float began;

        /// <summary>
        /// Adds the component only when -pg-smoke is among the command-line arguments; otherwise
        /// the game keeps its normal input. The component goes on the manager's own GameObject
        /// because Awake reads the GameManager from there.
        /// </summary>
        public static void AttachIfRequested(GameManager manager)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-pg-smoke") < 0) return;
            manager.gameObject.AddComponent<GameSmoke>();
        }

        /// <summary>
        /// Prepares a repeatable run before Start's first frame: it installs the replay provider,
        /// resolves the output folder, empties the records file and pins the settings the checks
        /// depend on.
        /// </summary>
        private void Awake()
        {
            Running = true;
            gm = GetComponent<GameManager>();
            input = new ReplayInput();
            GameInput.Provider = input;
            // Defaults to a Smoke folder under the persistent data path. A -pg-smoke-out argument
            // followed by a path replaces it, resolved to an absolute path. A trailing
            // -pg-smoke-out with no value is ignored.
            output = Path.Combine(Application.persistentDataPath, "Smoke");
            string[] args = Environment.GetCommandLineArgs();
            int outputIndex = Array.IndexOf(args, "-pg-smoke-out");
            if (outputIndex >= 0 && outputIndex + 1 < args.Length)
                output = Path.GetFullPath(args[outputIndex + 1]);
            Directory.CreateDirectory(output);
            OutputDirectory = output;
            // Records are redirected into the output folder and the file is deleted, so the
            // classic victory and endless checks later can expect rank 1.
            RecordsStore.PathOverride = Path.Combine(output, "records.txt");
            if (File.Exists(RecordsStore.PathOverride))
                File.Delete(RecordsStore.PathOverride);
            RecordsStore.Forget();
            // Background running, standard difficulty, full volumes and no pause on focus loss
            // keep the checks independent of window focus. The bus mute checks also rely on every
            // volume starting above zero.
            Application.runInBackground = true;
            GameSettings.Difficulty = Challenge.Standard;
            GameSettings.InterfaceVolume = GameSettings.AmbienceVolume =
                GameSettings.EffectsVolume = 1f;
            GameSettings.PauseOnFocusLost = false;
            GameSettings.Apply();
            began = Time.realtimeSinceStartup;
            // The handler is subscribed last, so only errors logged after setup count as failures.
            // OnDestroy removes it again.
            Application.logMessageReceived += OnLog;
        }

        /// <summary>
        /// Counts exceptions, errors and asserts from anywhere in the game as failures and copies
        /// each message and stack trace into the report. Warnings and plain logs, including Check's
        /// own lines, are not counted.
        /// </summary>
        private void OnLog(string message, string stack, LogType kind)
        {
            if (kind == LogType.Exception || kind == LogType.Error ||
                kind == LogType.Assert)
            {
                failures++;
                report.AppendLine(kind + ": " + message + "\n" + stack);
            }
        }

        /// <summary>
        /// Timeout guard. Once 170 realtime seconds have passed, an unfinished run gets a timeout
        /// failure and is finished, so a scenario that stalls cannot hang the build job.
        /// </summary>
        private void Update()
        {
            if (!finished && Time.realtimeSinceStartup - began > 170f)
            {
                Check(false, "timeout");
                Finish();
            }
        }

        /// <summary>
        /// Records one assertion. A false condition adds a failure, and the PASS or FAIL line goes
        /// both into the report and into the log with a [PGSmoke] prefix.
        /// </summary>
        private void Check(bool condition, string message)
        {
            if (!condition) failures++;
            string line = (condition ? "PASS " : "FAIL ") + message;
            report.AppendLine(line);
            Debug.Log("[PGSmoke] " + line);
        }

        /// <summary>
        /// Taps a key through the replay provider. The key is held for two frames, with its single
        /// Down on the first of them, and then released, so the next tap of the same key arms a
        /// fresh press.
        /// </summary>
        private IEnumerator Key(GKey key)
        {
            input.Key(key, true);
            yield return null;
            yield return null;
            input.Key(key, false);
        }

        /// <summary>
        /// Stands the player at the given horizontal distance from focus and aims at it. Sixteen
        /// candidates on a circle are tried 22.5 degrees apart, starting due -z of the focus. The
        /// first one that CityMap allows, and whose body sphere touches no solid collider except
        /// the player, is used. If none qualifies, the player still goes due -z. Yaw comes from
        /// Atan2(x, z), so a yaw of 0 faces +z.
        /// </summary>
        private void Approach(Vector3 focus, float distance)
        {
            Vector3 stand = focus + Vector3.back * distance;
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI / 8f;
                Vector3 candidate = new Vector3(
                    focus.x + Mathf.Sin(angle) * distance, .1f,
                    focus.z - Mathf.Cos(angle) * distance);
                if (!CityMap.CanStand(candidate.x, candidate.z, .5f, true))
                    continue;
                bool blocked = false;
                foreach (var hit in Physics.OverlapSphere(
                             candidate + Vector3.up * .9f, .42f))
                {
                    if (!hit.isTrigger &&
                        !hit.transform.IsChildOf(gm.Player.transform))
                    { blocked = true; break; }
                }
                if (!blocked) { stand = candidate; break; }
            }
            stand.y = .1f;
            Vector3 toward = focus - stand;
            float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            gm.Player.TeleportTo(stand, yaw);
            // Pitch is measured from the camera after the teleport, since eye height sets the
            // vertical offset; looking up gives a negative angle. Example: a focus 1 m above the
            // eye and 1 m away gives pitch -45, sent as a delta of 45 / MouseSens. The delta is
            // negated under InvertY, so the player's look code undoes the same scaling and sign.
            Vector3 offset = focus - gm.Player.Cam.transform.position;
            float pitch = -Mathf.Atan2(offset.y,
                new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg;
            input.LookOnce(new Vector2(0f,
                -pitch / gm.Player.MouseSens * (GameSettings.InvertY ? -1f : 1f)));
        }

        /// <summary>
        /// Turns and tilts the camera from an exact, pre-checked standing
        /// point. Use this when Approach() would search from inside geometry.
        /// </summary>
        private void FaceFrom(Vector3 stand, Vector3 aim)
        {
            stand.y = .1f;
            Vector3 toward = aim - stand;
            float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            gm.Player.TeleportTo(stand, yaw);
            // Aims the same way Approach does, but the standing point is used as given, with only
            // its height forced to .1 and no free-space search.
            Vector3 offset = aim - gm.Player.Cam.transform.position;
            float pitch = -Mathf.Atan2(offset.y,
                new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg;
            input.LookOnce(new Vector2(0f,
                -pitch / gm.Player.MouseSens *
                    (GameSettings.InvertY ? -1f : 1f)));
        }

        /// <summary>
        /// The main scenario. Its steps share state in order: each continues from where the
        /// previous one left the player, economy, bus and menu, so reordering them changes what
        /// later checks see. An exception in any step ends the coroutine; OnLog counts it and the
        /// Update timeout then finishes the run.
        /// </summary>
        private IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            // -pg-ai replaces the whole scenario with the navigation checks and finishes right
            // after them.
            if (Array.IndexOf(args, "-pg-ai") >= 0)
            {
                yield return AiChecks();
                Finish();
                yield break;
            }
            // Real-time waits are used throughout because several checks pause the game at time
            // scale zero. This first wait lets the title scene settle.
            yield return new WaitForSecondsRealtime(1.5f);
            Check(gm.State == GameState.Title &&
                FindMusic().Length == 4,
                "title and four music stems");
            // Counts for the default layout: 8 pizzas placed with none missed, and 10 survivors.
            Check(LevelBuilder.PizzasPlaced == 8 &&
                LevelBuilder.PizzasMissed == 0 &&
                Survivor.All.Count == 10,
                "golden layout: 8 pizzas, 10 survivors");
            // Collider positions are synced before the lamp overlap queries. Hearth lamps are
            // skipped. A lamp touching a solid collider counts as inside, and only lamps that are
            // not inside are tested for room along their arm, so each lamp adds to at most one
            // count.
            Physics.SyncTransforms();
            int insideLamps = 0;
            int cramped = 0;
            foreach (Lamp street in Lamp.All)
            {
                if (street.IsHearth) continue;
                if (street.SolidContact(0) != null) insideLamps++;
                else if (!LevelBuilder.LampHasRoom(
                              street.BasePos, street.ArmDir)) cramped++;
            }
            Check(insideLamps == 0 && cramped == 0,
                "street lamps stand clear of buildings: inside " +
                insideLamps + ", cramped " + cramped);
            Check(LevelBuilder.FurnitureInTrees(null) == 0,
                "street furniture never stands in a tree trunk");
            // Menu input goes through the same provider: Enter starts the intro and Space skips
            // it.
            yield return Key(GKey.Enter);
            yield return new WaitForSecondsRealtime(1.2f);
            Check(gm.State == GameState.Intro,
                "Enter starts intro through menu input");
            yield return Key(GKey.Space);
            yield return new WaitForSecondsRealtime(.8f);
            Check(gm.State == GameState.Playing && !gm.Intro.Active,
                "Space skips intro through input");
            // The hands are procedural bodies: a wedge palm, fourteen
            // tapered phalange segments and five nails per hand.
            int palms = 0, fingers = 0, nails = 0;
            // boneRig requires 14 joints and a palm on each hand. The piece counts are summed over
            // both hands, so 2 palms, 28 segments and 10 nails are expected.
            bool boneRig = true;
            for (int i = 0; i < 2; i++)
            {
                HeroBody.HandRig hand = gm.Player.Body.Hands[i];
                foreach (MeshRenderer r in hand.Root
                         .GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r.name == "PalmMesh") palms++;
                    else if (r.name == "Phalanx") fingers++;
                    else if (r.name == "Nail") nails++;
                }
                boneRig &= hand.Fx.joints.Length == 14 &&
                    hand.Palm != null;
            }
            Check(palms == 2 && fingers == 14 * 2 && nails == 10 && boneRig,
                "each hand has a wedge palm, 14 tapered finger segments and " +
                "5 nails (" + palms + " palms, " + fingers + " segments, " +
                nails + " nails for two hands)");
            // Every readable mesh with normals must have unit-length ones
            // everywhere; a zero normal renders black.
            int corruptNormals = 0, meshesChecked = 0;
            // Meshes that are not CPU-readable or have no normals are skipped, since their normals
            // cannot be inspected. A squared length below .25 means a normal shorter than .5.
            foreach (MeshFilter filter in FindObjectsByType<MeshFilter>())
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                Vector3[] normals = mesh.normals;
                if (normals.Length == 0) continue;
                meshesChecked++;
                for (int i = 0; i < normals.Length; i++)
                    if (normals[i].sqrMagnitude < .25f) corruptNormals++;
            }
            Check(corruptNormals == 0,
                "no scene mesh has a zero normal, which would render black " +
                "(" + meshesChecked + " meshes checked, " +
                corruptNormals + " bad)");
            // The field of view is set to 92, checked on the player camera after Apply, and then
            // restored, so later steps see the player's own value.
            float previousFov = GameSettings.FieldOfView;
            GameSettings.FieldOfView = 92f;
            GameSettings.Apply();
            Check(Mathf.Abs(gm.Player.Cam.fieldOfView - 92f) < .01f,
                "FOV applies live");
            GameSettings.FieldOfView = previousFov;
            GameSettings.Apply();

            // Two identical upward look deltas are sent, each from a fresh teleport to the start
            // position with yaw 0. Without inversion the camera must look up; with inversion it
            // must look down. The player's setting is restored afterwards.
            bool originalInvert = GameSettings.InvertY;
            gm.Player.TeleportTo(LevelBuilder.StartPos, 0f);
            GameSettings.InvertY = false;
            input.LookOnce(new Vector2(0f, 4f));
            yield return new WaitForSecondsRealtime(.1f);
            float normalY = gm.Player.Cam.transform.forward.y;
            gm.Player.TeleportTo(LevelBuilder.StartPos, 0f);
            GameSettings.InvertY = true;
            input.LookOnce(new Vector2(0f, 4f));
            yield return new WaitForSecondsRealtime(.1f);
            Check(normalY > 0f &&
                gm.Player.Cam.transform.forward.y < 0f,
                "mouse Y inversion reverses live look input");
            GameSettings.InvertY = originalInvert;
            // Each bus is zeroed on its own, and ApplyAll must silence only its own sources:
            // effects on the player's Sfx, ambience on the drone. The volumes are then restored,
            // and music stem 0 must still be playing.
            float originalEffects = GameSettings.EffectsVolume;
            float originalAmbience = GameSettings.AmbienceVolume;
            float originalUi = GameSettings.InterfaceVolume;
            GameSettings.EffectsVolume = 0f;
            AudioMix.ApplyAll();
            Check(gm.Player.Sfx.volume == 0f && gm.Player.DroneSrc.volume > 0f,
                "effect bus mutes independently of ambience");

            GameSettings.EffectsVolume = originalEffects;
            GameSettings.AmbienceVolume = 0f;
            AudioMix.ApplyAll();
            Check(gm.Player.DroneSrc.volume == 0f && gm.Player.Sfx.volume > 0f,
                "ambience bus mutes independently of effects");
            GameSettings.AmbienceVolume = originalAmbience;
            GameSettings.InterfaceVolume = originalUi;
            AudioMix.ApplyAll();
            Check(FindMusic()[0].isPlaying,
                "bus controls preserve scheduled music");

            // Takes the first usable street lamp with more than .8 charge. Life is set to 35
            // first. Holding E for .7 seconds must then drain the lamp and book more than 2 light
            // of lamp income.
            Lamp lamp = null;
            foreach (Lamp item in Lamp.All)
            {
                if (!item.IsHearth && !item.IsDecoy && !item.Dead &&
                    item.Charge > .8f) { lamp = item; break; }
            }
            Check(lamp != null, "full usable lamp exists");
            if (lamp != null)
            {
                gm.Hero.SetLife(35f, LightReason.Debug);
                Approach(lamp.FocusPoint, 2.1f);
                yield return new WaitForSecondsRealtime(.2f);
                float charge = lamp.Charge;
                Check(gm.Player.FocusType == FocusKind.Lamp,
                    "gaze selects lamp");
                input.Key(GKey.E, true);
                yield return new WaitForSecondsRealtime(.7f);
                input.Key(GKey.E, false);
                Check(lamp.Charge < charge && gm.Economy.Amount(
                    LightReason.Lamp, true) > 2.0,
                    "holding E transfers lamp light and records actual income");
                // A pause must not leave the inhale loop playing.
                gm.SetPaused(true);
                // With time paused at zero, every player AudioSource playing the inhale clip must
                // fade below .001 within .6 real seconds.
                yield return new WaitForSecondsRealtime(.6f);
                bool loopQuiet = true;
                foreach (AudioSource s in
                    gm.Player.GetComponentsInChildren<AudioSource>())
                    if (s.clip == ProcAudio.Get("inhale") &&
                        s.volume > .001f) loopQuiet = false;
                Check(loopQuiet,
                    "pausing during inhale fades its loop with unscaled time");
                gm.SetPaused(false);
            }

            yield return new WaitForSecondsRealtime(.3f);
            // The first survivor is woken by holding F for 1.5 seconds. At least 11 light of wake
            // spending must appear in the ledger.
            Survivor sleeper = Survivor.All[0];
            gm.Hero.SetLife(90f, LightReason.Debug);
            Approach(sleeper.FocusPoint, 2f);
            yield return new WaitForSecondsRealtime(.2f);
            Check(gm.Player.FocusType == FocusKind.Sleeper,
                "gaze selects sleeping survivor");
            input.Key(GKey.F, true);
            yield return new WaitForSecondsRealtime(1.5f);
            input.Key(GKey.F, false);
            Check(sleeper.IsAwake && gm.SurvivorsWoken > 0 &&
                gm.Economy.Amount(LightReason.Wake, false) >= 11,
                "holding F wakes a survivor through focus / actions / economy");

            // A single E tap on the first pizza must finish all three bites within two seconds and
            // book exactly 24 light of income, within .01.
            Pizza pizza = Pizza.All[0];
            gm.Hero.SetLife(40f, LightReason.Debug);
            Approach(pizza.FocusPoint, 2f);
            yield return new WaitForSecondsRealtime(.3f);
            Check(gm.Player.FocusType == FocusKind.Pizza,
                "gaze selects pizza");
            yield return Key(GKey.E);
            yield return new WaitForSecondsRealtime(2f);
            Check(pizza.Finished && pizza.BitesDone == 3 &&
                Math.Abs(gm.Economy.Amount(LightReason.Pizza, true) - 24) < .01,
                "E eats pizza: three bites, exactly 24 light");

            // One character controller: ground check, gravity and jump
            // live inside it.
            gm.Hero.SetLife(100f, LightReason.Debug);
            // The start position is read one frame after the teleport. Holding W and Q for .8
            // seconds must then carry the player more than 1 m.
            gm.Player.TeleportTo(LevelBuilder.StartPos, 0f);
            yield return null;
            Vector3 before = gm.Player.transform.position;
            input.Key(GKey.W, true);
            input.Key(GKey.Q, true);
            yield return new WaitForSecondsRealtime(.8f);
            input.Key(GKey.W, false);
            input.Key(GKey.Q, false);
            Check(Vector3.Distance(before,
                    gm.Player.transform.position) > 1f,
                "W moves through native character controller");
            yield return new WaitForSecondsRealtime(.2f);

            // The step clock is driven by how far the head has actually
            // travelled through its own bob, so it agrees with the sound.
            FieldInfo footField = typeof(PlayerController).GetField(
                "lastFoot", BindingFlags.Instance | BindingFlags.NonPublic);
            // lastFoot is a private counter read by reflection, so renaming it makes GetField
            // return null and this step throw. Three seconds of walking from the start must add 6
            // to 9 steps.
            gm.Player.TeleportTo(LevelBuilder.StartPos, 0f);
            yield return null;
            int foot0 = (int)footField.GetValue(gm.Player);
            input.Key(GKey.W, true);
            yield return new WaitForSecondsRealtime(3.0f);
            input.Key(GKey.W, false);
            int feet = (int)footField.GetValue(gm.Player) - foot0;
            Check(feet >= 6 && feet <= 9,
                "footsteps follow the head bob: " + feet +
                " steps in 3 s of walking");
            yield return new WaitForSecondsRealtime(.2f);

            // The first growth wall is approached from 8 m and aimed at 2 m above its centre.
            // Holding the left button for 4.5 seconds at full life must kill it and book at least
            // 4.9 light of shot spending and over 15 of beam spending.
            Growth wall = Growth.All[0];
            Vector3 shotWallPoint = wall.Center + Vector3.up * 2f;
            Approach(shotWallPoint, 8f);
            gm.Hero.SetLife(100f, LightReason.Debug);
            input.Mouse(0, true);
            yield return new WaitForSecondsRealtime(4.5f);
            input.Mouse(0, false);
            yield return new WaitForSecondsRealtime(.5f);
            Check(wall.Dead && gm.Economy.Amount(LightReason.Shot, false) >= 4.9 &&
                gm.Economy.Amount(LightReason.Beam, false) > 15,
                "holding LMB merges beam and burns blocking darkness wall");

            // A two-frame right-button tap must book at least 19.9 light under the flash category
            // alone.
            gm.Hero.SetLife(90f, LightReason.Debug);
            input.Mouse(1, true);
            yield return null;
            yield return null;
            input.Mouse(1, false);
            yield return new WaitForSecondsRealtime(.6f);
            Check(gm.Economy.Amount(LightReason.Flash, false) >= 19.9,
                "RMB flash uses its own expense category");

            // ---- Darkness vaults ----
            // Each is solved here by rotating mirrors for real and
            // firing the beam for real.
            bool vaultsSolvable = LevelBuilder.Vaults.Count == 3;
            // Exactly three vaults must exist, and each must pass the static solvability trace.
            // Only the first vault is then solved through input.
            foreach (LightVault check in LevelBuilder.Vaults)
                vaultsSolvable &= LevelBuilder.VaultSolvable(check);
            Check(vaultsSolvable,
                "three light vaults exist and every one is solvable by the " +
                "real beam trace");
            LightVault vault = LevelBuilder.Vaults.Count > 0
                ? LevelBuilder.Vaults[0]
                : null;
            if (vault != null)
            {
                Enemy.ClearAll();
                gm.Hero.SetLife(100f, LightReason.Debug);
                // Looking at the sealing wall ignores it: ordinary light only
                // loses itself on the darkness.
                Vector3 outward = vault.Gate - vault.Center;
                outward.y = 0;
                outward.Normalize();
                // The outward direction runs from the vault centre through its gate, flattened.
                // The player stands 6 m outside the gate and aims 1.6 m above the seal centre.
                // After 1.5 seconds of beam, the seal must keep its full health to within .01.
                FaceFrom(vault.Gate + outward * 6f,
                    vault.Seal.Center + Vector3.up * 1.6f);
                yield return new WaitForSecondsRealtime(.3f);
                input.Mouse(0, true);
                yield return new WaitForSecondsRealtime(1.5f);
                input.Mouse(0, false);
                yield return new WaitForSecondsRealtime(.3f);
                Check(!vault.Seal.Dead &&
                    vault.Seal.Health >= vault.Seal.MaxHealth - .01f,
                    "darkness seal ignores direct light");

                LightOptic mirror = vault.Mirrors[0];
                // The player stands 2 m from the first mirror, on the side facing the vault's
                // standing point, and looks at the mirror's focus point.
                Vector3 towardInside = mirror.transform.position -
                    vault.Stand;
                towardInside.y = 0f;
                towardInside.Normalize();
                FaceFrom(mirror.transform.position - towardInside * 2f,
                    mirror.FocusPoint);
                yield return new WaitForSecondsRealtime(.3f);
                Check(gm.Player.FocusType == FocusKind.Optic,
                    "gaze selects the mirror");
                // Mirror steps wrap in four, so the presses needed are the forward distance modulo
                // 4. Example: solution 1 from step 3 gives (1 - 3 + 4) & 3 = 2 presses. The check
                // needs at least one press, so a mirror that starts on its solution fails. The
                // extra frame after each tap keeps E up between presses.
                int presses = (vault.Solution[0] - mirror.Step + 4) & 3;
                for (int i = 0; i < presses; i++)
                {
                    yield return Key(GKey.E);
                    yield return null;
                }
                Check(presses > 0 && mirror.Step == vault.Solution[0],
                    "E turns the mirror to the solution (" + presses +
                    " presses)");
                // From the vault's own standing point and aim, 4.5 seconds of beam must reach the
                // seal by reflection. At least three uncollected orbs within 3 m of the vault
                // centre count as freed light.
                gm.Hero.SetLife(100f, LightReason.Debug);
                FaceFrom(vault.Stand, vault.StandAim);
                yield return new WaitForSecondsRealtime(.3f);
                input.Mouse(0, true);
                yield return new WaitForSecondsRealtime(4.5f);
                input.Mouse(0, false);
                yield return new WaitForSecondsRealtime(.4f);
                int shardsBack = 0;
                foreach (LightOrb shard in LightOrb.All)
                    if (!shard.Collected &&
                        Vector3.Distance(shard.transform.position,
                            vault.Center) < 3f) shardsBack++;
                Check(vault.Seal.Dead && shardsBack >= 3,
                    "a reflected beam burns the seal and frees the light " +
                    "inside (" + shardsBack + " shards)");

                // Wall regrowth after death must not close an opened vault.
                vault.Seal.ResetToInitial();
                Check(vault.Seal.Dead,
                    "an opened vault stays open when the walls regrow " +
                    "after dying");

                // A sealed vault is not announced as a road wall in the
                // neighbourhood.
                if (LevelBuilder.Vaults.Count > 1)
                {
                    // The player is put 5 m outside the second vault's gate. The objective check
                    // runs only when no unsealed, living wall lies within 30 m; otherwise no line
                    // is recorded at all.
                    LightVault far = LevelBuilder.Vaults[1];
                    Vector3 outward2 = far.Gate - far.Center;
                    outward2.y = 0;
                    gm.Player.TeleportTo(far.Gate + outward2.normalized * 5f +
                        Vector3.up * .1f, 0f);
                    bool wallNearby = false;
                    foreach (Growth growth in Growth.All)
                        if (!growth.Sealed && !growth.Dead &&
                            Vector3.Distance(growth.Center, gm.Player.transform
                                .position) < 30f) wallNearby = true;
                    if (!wallNearby)
                        Check(!gm.ObjectiveText().Contains("стена Тьмы"),
                            "a vault seal is not announced as a wall " +
                            "blocking the road");
                }
            }

            // Escape pauses the game. With time at zero, expected light must move by less than
            // .001 over .3 real seconds. A second Escape must resume at time scale 1.
            yield return Key(GKey.Esc);
            yield return new WaitForSecondsRealtime(.3f);
            Check(gm.Paused && Time.timeScale == 0f,
                "Escape pauses gameplay");
            double lightAtPause = gm.Economy.ExpectedLight;
            yield return new WaitForSecondsRealtime(.3f);
            Check(Math.Abs(gm.Economy.ExpectedLight - lightAtPause) < .001,
                "pause does not spend or earn light");
            yield return Key(GKey.Esc);
            yield return new WaitForSecondsRealtime(.2f);
            Check(!gm.Paused && Time.timeScale == 1f,
                "Escape resumes gameplay");

            // OnApplicationFocus is invoked on the manager through SendMessage to simulate losing
            // and regaining focus. Regaining focus must leave the game paused. The step then
            // unpauses itself and turns the option back off.
            GameSettings.PauseOnFocusLost = true;
            gm.SendMessage("OnApplicationFocus", false);
            Check(gm.Paused && Time.timeScale == 0f,
                "focus loss pauses an active game");
            gm.SendMessage("OnApplicationFocus", true);
            Check(gm.Paused, "focus return waits for the player to resume");
            gm.SetPaused(false);
            GameSettings.PauseOnFocusLost = false;
            // ExpectedLight is the ledger's running balance. After all the transfers so far, it
            // must agree with the hero's life to within .01.
            Check(Math.Abs(gm.Economy.ExpectedLight -
                        gm.Hero.Life) < .01f,
                "ledger reconciles with actual hero light");

            // ---- Minute of suspense around the bus ----
            Enemy.ClearAll();
            // Enemies are cleared so nothing interrupts the bus sequence. The player stands 1.2 m
            // from the bus door's focus point.
            Bus bus = Bus.Instance;
            gm.Hero.SetLife(100f, LightReason.Debug);
            Approach(bus.FocusPoint, 1.2f);
            yield return new WaitForSecondsRealtime(.2f);
            Check(gm.Player.FocusType == FocusKind.Bus,
                "gaze selects bus door");
            // The final track assigned to the music director must be a stereo clip between 55 and
            // 75 seconds long. Its length and sample rate are appended to the report line.
            MusicDirector score = GetComponent<MusicDirector>();
            AudioClip realTrack = score.FinalClip;
            bool trackReady = realTrack != null &&
                realTrack.channels == 2 && realTrack.length > 55f &&
                realTrack.length < 75f;
            Check(trackReady,
                "the final-minute track from Resources/Music is in the " +
                "build and loads as a stereo clip" +
                (realTrack == null ? " (not found)"
                    : " (" + realTrack.length.ToString("0.0") + " s, " +
                      realTrack.frequency + " Hz)"));
            // A silent stand-in clip replaces the real track for now; the
            // real track is put back further down.
            AudioClip stubFinal = AudioClip.Create("TestFinalTrack",
                600000, 1, 8000, false);
            // AudioClip.Create makes a mono clip of 600000 samples at 8000 Hz, 75 seconds long.
            // That clip is used as FinalClip while F feeds the bus, and the loaded clip waits in
            // realTrack.
            score.FinalClip = stubFinal;
            input.Key(GKey.F, true);
            yield return new WaitForSecondsRealtime(5.5f);
            input.Key(GKey.F, false);
            // After 5.5 seconds of holding F, the bus must be running the final stand with at
            // least BusNeed charge, and a non-zero feed expense must be recorded.
            bool stoodFinal = bus.State == Bus.Mode.Running &&
                gm.Dir.FinalStand && bus.Charge >= GameConfig.BusNeed &&
                gm.Economy.Amount(LightReason.FeedBus, false) > 0;
            Check(stoodFinal, "F charges bus and starts final stand; " +
                "hero contribution=" + gm.Economy.Amount(LightReason.FeedBus, false).ToString("0.0"));
            // The stand length must be 60 seconds. Between 50 and 60 seconds left confirms that
            // the stand started during the feeding window.
            Check(Math.Abs(bus.StandLength - 60f) < .01f &&
                bus.FinalLeft > 50f && bus.FinalLeft < 60f,
                "the final stand lasts a whole minute (" +
                bus.FinalLeft.ToString("0.0") + " s left, length " +
                bus.StandLength.ToString("0") + " s)");
            Check(gm.Dir.InHearth && gm.Dir.IsInHearth(bus.DoorPos),
                "the running bus is the last hearth: light does not " +
                "smolder at its door");
            // Three seconds into the stand, the adaptive score must target full intensity and have
            // risen above .85.
            yield return new WaitForSecondsRealtime(3f);
            Check(score.TargetIntensity == 1f && score.Intensity > .85f,
                "final stand raises adaptive score");
            gm.Hero.SetLife(100f, LightReason.Debug);

            // ---- Final-minute track ----
            yield return new WaitForSecondsRealtime(1.5f);
            // Another 1.5 seconds on, the final track must be nearly at full level, while stems 0
            // and 3 in FindMusic order must be below .05.
            AudioSource[] stemsNow = FindMusic();
            Check(score.FinalTrackActive && score.FinalTrackLevel > .95f &&
                stemsNow[0].volume < .05f && stemsNow[3].volume < .05f,
                "the last minute plays its own track and the stems step " +
                "aside");
            // Pausing must hold the final track, and resuming must release it.
            gm.SetPaused(true);
            yield return new WaitForSecondsRealtime(.3f);
            Check(score.FinalTrackActive && score.FinalTrackHeld,
                "the track waits while the game is paused");
            gm.SetPaused(false);
            yield return new WaitForSecondsRealtime(.3f);
            Check(score.FinalTrackActive && !score.FinalTrackHeld,
                "the track goes on after the pause");

            // The bus must stay put while the stand is still running.
            Check(bus.State == Bus.Mode.Running &&
                bus.FinalLeft > 35f && bus.FinalLeft < 56f,
                "the bus does not leave before the minute is up (" +
                bus.FinalLeft.ToString("0") + " s left)");

            // Life is lowered and death is forced directly. R must respawn the hero with more than
            // 50 life and book respawn income, and the ledger must still match life.
            gm.Hero.SetLife(30f, LightReason.Debug);
            gm.OnHeroDied();
            yield return Key(GKey.R);
            yield return new WaitForSecondsRealtime(.4f);
            Check(gm.State == GameState.Playing && gm.Hero.Life > 50f &&
                gm.Economy.Amount(LightReason.Respawn, true) > 0,
                "R respawns and accounts for restored light");
            Check(Math.Abs(gm.Economy.ExpectedLight -
                        gm.Hero.Life) < .01f,
                "ledger reconciles after respawn");
            // The track dies with the stand: once the bus is back to idle
            // the ramp must close and the four stems must return.
            yield return new WaitForSecondsRealtime(.9f);
            Check(!score.FinalTrackActive &&
                score.FinalTrackLevel < .001f,
                "the track ends with the stand: the bus is back to idle " +
                "and the stems return");
            // The real track again, muted, with a freshly fed bus.
            score.FinalClip = realTrack;
            // The listener is muted, and feeding BusNeed plus one starts a stand with the loaded
            // clip. After 2.5 seconds, the track position must be between 1.5 and 4.5 seconds, so
            // it keeps pace with the stand.
            AudioListener.volume = 0f;
            Bus.Instance.Feed(GameConfig.BusNeed + 1f);
            yield return new WaitForSecondsRealtime(2.5f);
            Check(score.FinalTrackActive && score.FinalTrackLevel > .9f &&
                score.FinalTrackTime > 1.5f && score.FinalTrackTime < 4.5f,
                "the real final-minute track plays with the final stand " +
                "and keeps up with it (" +
                score.FinalTrackTime.ToString("0.0") + " s in)");
            GameSettings.Apply();

            // ---- Ending (finale): boarding and the final quiet minute ----
            Bus.Instance.BoardedCount = 6;
            // Six boarded passengers and .05 seconds left force the departure. Within 1.2 seconds,
            // the ending must be running with the bus under script control.
            Bus.Instance.FinalLeft = .05f;
            yield return new WaitForSecondsRealtime(1.2f);
            Check(gm.State == GameState.Ending && gm.Ending.Active &&
                Bus.Instance.Scripted,
                "the bus leaving with the people starts the ending");
            // The camera must sit within .6 m of the seat eye point on the bus, and the bus must
            // have moved past its start along +z.
            Vector3 seat = Bus.Instance.transform.position + RideStage.SeatEye;
            Check(Vector3.Distance(gm.Player.Cam.transform.position, seat) < .6f &&
                Bus.Instance.transform.position.z > Bus.Instance.StartPos.z,
                "ending: the camera rides inside the moving bus");

            // Two-bone elbow IK: bone lengths are never broken, the elbow
            // bends towards the pole, and the hand turn slerps smoothly.
            Vector3 armRoot = new Vector3(-.25f, 1.37f, 0f);
            // Shoulder, wrist and pole target are given in arm space, with upper and fore bones of
            // .31 and .30 m. The wrist is about .53 m from the shoulder, under the .61 m reach, so
            // a real bend is solved. The elbow must keep both lengths within 2 mm and lie on the
            // pole side of the shoulder–wrist midpoint.
            Vector3 armRest = new Vector3(-.2f, 1.2f, .5f);
            Vector3 armTarget = new Vector3(-.55f, -1f, -.45f);
            Vector3 elbow = HeroBody.SolveElbow(
                armRoot, armRest, .31f, .30f, armTarget);
            bool segmentsHold =
                Mathf.Abs((elbow - armRoot).magnitude - .31f) < .002f &&
                Mathf.Abs((armRest - elbow).magnitude - .30f) < .002f;
            bool elbowTowardsPole =
                Vector3.Dot(elbow - (armRoot + armRest) * .5f,
                    armTarget) > .05f;
            // A wrist out of reach: the arm stretches straight, and the
            // elbow must never go NaN.
            Vector3 stretched = HeroBody.SolveElbow(
                armRoot, armRoot + new Vector3(0f, 0f, 1.2f),
                .31f, .30f, armTarget);
            // With the wrist 1.2 m away, beyond the .61 m of both bones, the angle at the elbow
            // must exceed 160 degrees and the elbow's x must be a real number.
            bool stretchedStraight = Vector3.Angle(
                    armRoot - stretched,
                    (armRoot + new Vector3(0f, 0f, 1.2f)) - stretched)
                > 160f && !float.IsNaN(stretched.x);
            Check(segmentsHold && elbowTowardsPole && stretchedStraight,
                "the arm solver keeps the bone lengths, bends towards the " +
                "pole and stretches straight when the wrist is out of reach");

            // Two key hand rotations, with HandSlerp's last argument picking the turn direction. A
            // quarter of the way through, the back of the hand (local up) must point to +x for +1
            // and to -x for -1.
            Quaternion handStart = Quaternion.LookRotation(
                new Vector3(0f, -.05f, 1f), Vector3.up);
            Quaternion handEnd = Quaternion.LookRotation(
                new Vector3(0f, 1f, -.2f), new Vector3(0f, 0f, 1f));
            Vector3 backA = HeroBody.HandSlerp(
                handStart, handEnd, .25f, +1f) * Vector3.up;
            Vector3 backB = HeroBody.HandSlerp(
                handStart, handEnd, .25f, -1f) * Vector3.up;
            Check(backA.x > .5f && backB.x < -.5f,
                "hands turn the logical way: right palm to the left, left " +
                "palm to the right (back of hand x " + backA.x.ToString("0.00") +
                " / " + backB.x.ToString("0.00") + ")");
            // Forty equal steps of the +1 turn are summed. The total path must stay under 260
            // degrees, no step may exceed twice the average step, and the last step must land
            // within .5 degrees of the end key.
            float slerpTotal = 0f, slerpWorst = 0f;
            Quaternion slerpPrevious = handStart;
            for (int i = 1; i <= 40; i++)
            {
                Quaternion step = HeroBody.HandSlerp(
                    handStart, handEnd, i / 40f, +1f);
                float angle = Quaternion.Angle(slerpPrevious, step);
                slerpTotal += angle;
                slerpWorst = Mathf.Max(slerpWorst, angle);
                slerpPrevious = step;
            }
            // One arc through slerp: never a jump, and it lands on the key
            // pose itself.
            Check(slerpTotal < 260f && slerpWorst < slerpTotal / 40f * 2f &&
                Quaternion.Angle(slerpPrevious, handEnd) < .5f,
                "the hand turn is smooth and lands on the key (path " +
                slerpTotal.ToString("0") + " deg, worst step " +
                slerpWorst.ToString("0.0") + ")");

            // Dawn with the darkness ("рано утром, а там
            // тьма"): what rises ahead of the bus is the Darkness.
            gm.Ending.DebugSeek(11.9f);
            // DebugSeek jumps the ending timeline to an absolute second. Each seek is followed by
            // a short real-time wait, so the frame shows that moment before anything is read.
            yield return new WaitForSecondsRealtime(.3f);
            Check(gm.Ending.DarknessVisible,
                "ending: the dawn ahead turns out to be the Darkness");
            Check(gm.Ending.HasDriver,
                "ending: a driver sits at the wheel of the bus");

            // Who rides: nobody sits right at the driver's
            // shoulder.
            Check(gm.Ending.DriverClearance > 1.5f &&
                gm.Ending.DriverClearance < 8f,
                "ending: six residents ride and nobody sits right behind " +
                "the driver (nearest resident " +
                gm.Ending.DriverClearance.ToString("0.0") + " m)");
            // At 14.2 seconds more than 100 darkness puffs must be drawn, and at 15.3 seconds more
            // than 20 inside the cabin.
            gm.Ending.DebugSeek(14.2f);
            yield return new WaitForSecondsRealtime(.3f);
            Check(gm.Ending.DarkPuffsDrawn > 100,
                "ending: the Darkness is a wall of smoke that reaches the " +
                "bus (" + gm.Ending.DarkPuffsDrawn + " puffs drawn)");

            gm.Ending.DebugSeek(15.3f);
            yield return new WaitForSecondsRealtime(.3f);
            Check(gm.Ending.CabinPuffsDrawn > 20,
                "ending: the Darkness seeps into the cabin (" +
                gm.Ending.CabinPuffsDrawn + " puffs drawn)");

            // At 18.9 seconds the hero must be within 5 cm of the kitchen seat root in world
            // space, with the kitchen active. The head must be clear of the mug and table, and the
            // curtains may overlap the sill by less than .0005.
            gm.Ending.DebugSeek(18.9f);
            yield return new WaitForSecondsRealtime(.4f);
            // The hero is back at the kitchen table.
            Kitchen room = gm.Intro.AcquireKitchen();
            Vector3 rest = room.World(Kitchen.SeatRoot);
            Check(Vector3.Distance(gm.Player.transform.position, rest) < .05f &&
                room.Root.gameObject.activeSelf,
                "ending: the hero wakes up at the kitchen table");
            Check(gm.Ending.MugClearance() > .12f && gm.Ending.TableClearance() > .1f,
                "ending: the sleeping head rests beside the coffee mug, " +
                "never in it (clearance " +
                gm.Ending.MugClearance().ToString("0.00") + " m)");
            Check(Kitchen.CurtainSillOverlap() < .0005f,
                "kitchen: the curtains hang above the windowsill and never " +
                "go through it (" + Kitchen.CurtainReport() + ")");

            // Both arms at two moments: palms raised and hands on the lap.
            // The seek only holds the image, so the cutscene itself never
            // knows the check ran.
            int pose = 0;
            // The two seeks land at 25.9 and 29.9 seconds. For each arm, the upper and fore bones
            // must stay within 1 cm of .31 and .30 m, and the elbow angle must lie between 60 and
            // 150 degrees. The measured values go into the report line.
            while (pose < 2)
            {
                gm.Ending.DebugSeek(18.4f +
                    (pose == 0 ? 7.5f : 11.5f));
                yield return new WaitForSecondsRealtime(.6f);
                bool segmentsOk = true, elbowOk = true;
                string arms = "";
                for (int side = 0; side < 2; side++)
                {
                    Vector3 rootPos, elbowPos, wristPos;
                    gm.Player.Body.GetArm(side, out rootPos, out elbowPos,
                        out wristPos);
                    float upper = (elbowPos - rootPos).magnitude;
                    float fore = (wristPos - elbowPos).magnitude;
                    float bend = Vector3.Angle(
                        rootPos - elbowPos, wristPos - elbowPos);
                    segmentsOk &= Mathf.Abs(upper - .31f) < .01f &&
                        Mathf.Abs(fore - .30f) < .01f;
                    elbowOk &= bend > 60f && bend < 150f;
                    arms += (side == 0 ? " L " : " R ") +
                        upper.ToString("0.00") + "+" + fore.ToString("0.00") +
                        " m, " + bend.ToString("0") + " deg;";
                }
                Check(segmentsOk && elbowOk,
                    "ending: the arms bend at the elbow with constant bone " +
                    "lengths (" + (pose == 0
                        ? "palms raised" : "hands on the lap") + "):" + arms);
                pose++;
            }

            // The sleeping hands meet the mug itself at four moments: while
            // the palms are up, while they are still climbing, and once they
            // sit on the lap. The vessel and the handle are the invariant.
            float mugPenetration = 0f, mugMostPushed = 0f;
            // The four moments seek to 20.2, 20.6, 21.0 and 22.4 seconds. The worst penetration
            // and the largest push across both hands must stay under 2 mm and 9 cm; the report
            // prints them in millimetres and centimetres.
            foreach (float moment in new float[] { 1.8f, 2.2f, 2.6f, 4f })
            {
                gm.Ending.DebugSeek(18.4f + moment);
                yield return new WaitForSecondsRealtime(.45f);
                for (int side = 0; side < 2; side++)
                {
                    mugPenetration = Mathf.Max(mugPenetration,
                        gm.Player.Body.HandPenetration(side));
                    Vector3 pushed = gm.Player.Body.GetHandPush(side);
                    mugMostPushed = Mathf.Max(mugMostPushed,
                        pushed.magnitude);
                }
            }
            Check(mugPenetration < .002f && mugMostPushed < .09f,
                "ending: hands never go through the mug or its handle " +
                "(still inside by " +
                (mugPenetration * 1000f).ToString("0.0") + " mm, pushed out by " +
                "at most " + (mugMostPushed * 100f).ToString("0.0") + " cm)");

            // Space skips the quiet minute straight to the result.
            yield return Key(GKey.Space);
            // Space must jump to the victory screen and hide the kitchen. 2.8 seconds later, stem
            // 0 must have faded below .001.
            yield return new WaitForSecondsRealtime(1.0f);
            Check(gm.State == GameState.Victory && !gm.Ending.Active &&
                !gm.Intro.AcquireKitchen().Root.gameObject.activeSelf,
                "Space skips the ending to the result screen");
            yield return new WaitForSecondsRealtime(2.8f);
            Check(FindMusic()[0].volume < .001f, "victory fades score");
            // The per-action light report is looked for in this run's output folder and must
            // mention the Beam category.
            string localReport = Path.Combine(output, "last-run-light.csv");
            Check(File.Exists(localReport) &&
                File.ReadAllText(localReport).Contains("Beam"),
                "local report includes per-action light transfers");
            // Awake deleted the records file, so this classic win must take rank 1, write the file
            // and be the single entry returned by Top(0, 1).
            Check(gm.LastRecord != null && gm.LastRank == 1 &&
                File.Exists(RecordsStore.FilePath) &&
                RecordsStore.Table.Top(0, 1).Count == 1,
                "classic victory goes into the records table " +
                "(first place, file written)");
            // Two Downs and Enter in the victory menu open the report page. The menu's private
            // page and recentReport fields are read by reflection and compared by name, so
            // renaming either field or the page values breaks these checks.
            yield return Key(GKey.Down);
            yield return Key(GKey.Down);
            yield return Key(GKey.Enter);
            FieldInfo page = typeof(MenuUI).GetField("page",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Check(page.GetValue(gm.Menu).ToString() == "Report",
                "victory menu opens light report through keyboard input");
            yield return Key(GKey.Tab);
            FieldInfo recentReport = typeof(MenuUI).GetField("recentReport",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Check((bool)recentReport.GetValue(gm.Menu),
                "Tab switches report to rolling minute");
            // The first restart sets the baseline. After three more, the material count may grow
            // by at most one and the audio voice count must be unchanged. The new run must start
            // with zero income and expense and still have four stems.
            gm.QuitToMenu();
            yield return new WaitForSecondsRealtime(.8f);
            AudioMix.ApplyAll();
            int materialCount =
                Resources.FindObjectsOfTypeAll<Material>().Length;
            int voiceCount = AudioMix.VoiceCount;
            for (int i = 0; i < 3; i++)
            {
                gm.QuitToMenu();
                yield return new WaitForSecondsRealtime(.8f);
            }
            AudioMix.ApplyAll();
            int materialCount2 =
                Resources.FindObjectsOfTypeAll<Material>().Length;
            Check(materialCount2 <= materialCount + 1,
                "materials stabilise across restarts: " + materialCount +
                " -> " + materialCount2);
            Check(AudioMix.VoiceCount == voiceCount,
                "audio registry releases destroyed world voices");
            Check(FindMusic().Length == 4 &&
                Math.Abs(gm.Economy.TotalIncome) < .001 &&
                gm.Economy.TotalExpense == 0,
                "new run resets economy and reuses music stems");
            CheckEffects();

            // Fifty orbs are spawned and then cleared. Two frames are waited because Unity
            // destroys objects at the end of a frame, and the material count must then be no
            // higher than before spawning.
            int beforeOrbs = Resources.FindObjectsOfTypeAll<Material>().Length;
            for (int i = 0; i < 50; i++)
                LightOrb.Spawn(LevelBuilder.StartPos, 6f);
            yield return null;
            LightOrb.ClearAll();
            yield return null;
            yield return null;
            int afterOrbs = Resources.FindObjectsOfTypeAll<Material>().Length;
            Check(afterOrbs <= beforeOrbs,
                "50 discarded orbs release 100 native materials: " +
                beforeOrbs + " -> " + afterOrbs);

            // Enemies are bodies: one root each, parts by the dozen, and
            // their materials leave with them just like the orbs'.
            Vector3 foeAt = NearbyFree(LevelBuilder.StartPos, 6f);
            // Each pass spawns four of kind 0 and one each of kinds 1 and 2 at one free point,
            // then clears them. The baseline is read at the start of the second pass, so materials
            // that remain after the first pass fall outside the comparison. Part counts come from
            // the first spawn of each kind.
            int[] foeParts = new int[3];
            int foeBefore = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1)
                    foeBefore = Resources.FindObjectsOfTypeAll<Material>()
                        .Length;
                for (int kind = 0; kind < 3; kind++)
                    for (int n = 0; n < (kind == 0 ? 4 : 1); n++)
                    {
                        Enemy foe = Enemy.Spawn((EnemyKind)kind, foeAt);
                        if (n == 0) foeParts[kind] = foe.BodyParts;
                    }
                yield return null;
                Enemy.ClearAll();
                yield return null;
                yield return null;
            }
            int foeAfter = Resources.FindObjectsOfTypeAll<Material>().Length;
            Check(foeParts[0] >= 12 && foeParts[1] >= 10 && foeParts[2] >= 30,
                "enemies are 3D bodies made of parts: shade " + foeParts[0] +
                ", snuffer " + foeParts[1] + ", eater " + foeParts[2]);
            Check(foeAfter <= foeBefore,
                "enemy bodies release their own materials: " +
                foeBefore + " -> " + foeAfter);

            // Enter and Space from the title start a classic run and skip its intro. Three seconds
            // later both hints must be showing, and the guide's cooldown must be running without a
            // player activation.
            yield return Key(GKey.Enter);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Key(GKey.Space);
            yield return new WaitForSecondsRealtime(3f);
            // A fresh run starts with both hints. The guide's own
            // automatic first start does not dismiss the control line —
            // only pressing G does.
            Check(gm.State == GameState.Playing && gm.ControlHintsVisible,
                "new run shows the control hints strip");
            Check(GuideWisp.CooldownLeft > 0f && !GuideWisp.PlayerActivated,
                "automatic guide start does not count as the player's own");
            // A shade is spawned about 9 m ahead of the player along +z and stunned for 5 seconds.
            // This coroutine then moves it along +x at 3 m/s for .9 real seconds.
            Vector3 shadeSpot = NearbyFree(
                gm.Player.transform.position +
                new Vector3(0f, 0f, 9f), 3f);
            Enemy test = Enemy.Spawn(EnemyKind.Shade, shadeSpot);
            if (test == null)
                Check(false, "the test shade could not be spawned");
            else
            {
                test.Stun(5f);
                // The shade is pushed along x for a short realtime budget and
                // its heading is read over the last part of the push.
                float deadline = Time.realtimeSinceStartup + .9f;
                Vector3 turnFrom = test.transform.position;
                bool turnMarked = false;
                while (Time.realtimeSinceStartup < deadline &&
                       test != null)
                {
                    test.transform.position += new Vector3(
                        3f * Time.deltaTime, 0, 0);
                    // turnFrom is marked once, .25 seconds before the deadline, so only the end of
                    // the push is measured; at 3 m/s that covers about .75 m.
                    if (!turnMarked && Time.realtimeSinceStartup >
                        deadline - .25f)
                    {
                        turnFrom = test.transform.position;
                        turnMarked = true;
                    }
                    yield return null;
                }
                // Unity's null test also catches a destroyed enemy. A horizontal move under .2 m
                // scores -1 and fails. Otherwise facing is the cosine between the shade's forward
                // and its motion, and it must exceed .85, about 32 degrees.
                if (test == null)
                    Check(false, "the test shade disappeared while it was moved");
                else
                {
                    Vector3 moved = test.transform.position - turnFrom;
                    moved.y = 0;
                    float facing = moved.magnitude > .2f
                        ? Vector3.Dot(test.transform.forward,
                            moved.normalized) : -1f;
                    Check(facing > .85f,
                        "a shade turns its face the way it moves (cos " +
                        facing.ToString("0.00") + ", moved " +
                        moved.magnitude.ToString("0.0") + " m)");
                }
            }
            Enemy.ClearAll();
            // SurvivorsWoken is set to 1 to meet the guide hint condition and restored afterwards.
            // The objective must name the G guide key until G is pressed, and drop it after.
            int wokenBefore = gm.SurvivorsWoken;
            gm.SurvivorsWoken = 1; // hint condition: someone is awake
            Check(gm.ObjectiveText().Contains("G — Проводник"),
                "objective line mentions the guide until the player uses it");
            yield return Key(GKey.G);
            yield return new WaitForSecondsRealtime(.2f);
            Check(GuideWisp.PlayerActivated &&
                !gm.ObjectiveText().Contains("G — Проводник"),
                "pressing G removes the guide hint");
            gm.SurvivorsWoken = wokenBefore;

            // The control hints are gone once the first hearth after the
            // start is reached.
            Lamp firstHearthAfter = null;
            // The first hearth after the start is the one with the smallest progress that exceeds
            // the checkpoint's by more than .01. Teleporting beside it must hide the control
            // hints.
            foreach (Lamp lampOfHearth in Lamp.All)
                if (lampOfHearth.IsHearth &&
                    lampOfHearth.Progress >
                        gm.Dir.Checkpoint.Progress + .01f)
                    if (firstHearthAfter == null ||
                        lampOfHearth.Progress < firstHearthAfter.Progress)
                        firstHearthAfter = lampOfHearth;
            Check(firstHearthAfter != null && gm.ControlHintsVisible,
                "control hints are still shown before the first hearth " +
                "after the start");
            if (firstHearthAfter != null)
            {
                gm.Player.TeleportTo(
                    NearbyFree(firstHearthAfter.BasePos, 3f), 0f);
                yield return new WaitForSecondsRealtime(.4f);
                Check(!gm.ControlHintsVisible,
                    "reaching the first hearth hides the control hints");
            }

            // After returning to the menu, a new run must bring both hints back.
            gm.QuitToMenu();
            yield return new WaitForSecondsRealtime(.8f);
            Check(gm.ControlHintsVisible && !GuideWisp.PlayerActivated,
                "a new run brings both hints back");
            // One Down and Enter on the title menu start endless mode: city 1, no intro, three
            // returns.
            yield return Key(GKey.Down);
            yield return Key(GKey.Enter);
            yield return new WaitForSecondsRealtime(.6f);
            Check(gm.Endless && gm.City == 1 &&
                gm.State == GameState.Playing && !gm.Intro.Active &&
                gm.ReturnsLeft == 3,
                "title menu starts the endless city without the intro");

            // A cleared city stays counted and the run simply goes on.
            int lampsFirst = Lamp.All.Count;
            // In endless mode, Win must count the city without creating a record. R then loads
            // city 2 with seed 1, one extra return and the play clock carried over. The next city
            // must keep the same survivor and lamp counts, raise pressure and not show the control
            // hints.
            gm.Win();
            yield return new WaitForSecondsRealtime(.4f);
            Check(gm.State == GameState.Victory && gm.CitiesCleared == 1 &&
                gm.LastRecord == null,
                "endless: a finished city is counted, the run goes on");

            float timeFirst = gm.PlayTime;
            yield return Key(GKey.R);
            yield return new WaitForSecondsRealtime(1f);
            Check(gm.State == GameState.Playing && gm.City == 2 &&
                GameDifficulty.City == 2 && LevelBuilder.CitySeed == 1 &&
                gm.ReturnsLeft == 4 &&
                gm.PlayTime >= timeFirst - .01f,
                "endless: R brings the next city, the run clock and returns " +
                "carry over");
            Check(Survivor.All.Count == 10 &&
                Lamp.All.Count == lampsFirst &&
                GameDifficulty.PressureScale > 1.1f &&
                !gm.ControlHintsVisible,
                "endless: the next city keeps the street map, is more " +
                "dangerous, and does not repeat the control hints");

            // With one return left, dying must not end the run. R spends that return, and a second
            // death with none left must end the run, rank first and store a best entry of one
            // city.
            gm.ReturnsLeft = 1;
            gm.OnHeroDied();
            Check(gm.State == GameState.Dead && !gm.RunOver,
                "endless: dying with a return left is not the end");
            yield return Key(GKey.R);
            yield return new WaitForSecondsRealtime(.4f);
            Check(gm.State == GameState.Playing && gm.ReturnsLeft == 0,
                "endless: R spends a return to the hearth");
            gm.OnHeroDied();
            Check(gm.State == GameState.Dead && gm.RunOver &&
                gm.LastRank == 1 && RecordsStore.Table.Best(1, 1) != null &&
                RecordsStore.Table.Best(1, 1).Cities == 1,
                "endless: dying without returns ends the run and writes it " +
                "to the records table");

            // R after the end must start over at city 1 with three returns. Quitting to the menu
            // must then restore the classic city and seed 0.
            yield return Key(GKey.R);
            yield return new WaitForSecondsRealtime(1f);
            Check(gm.State == GameState.Playing && gm.Endless &&
                gm.City == 1 && !gm.RunOver && GameDifficulty.City == 1 &&
                gm.ReturnsLeft == 3,
                "endless: R after the end starts a fresh run from the first " +
                "city");

            gm.QuitToMenu();
            yield return new WaitForSecondsRealtime(.8f);
            Check(!gm.Endless && gm.City == 1 && GameDifficulty.City == 1 &&
                LevelBuilder.CitySeed == 0,
                "leaving the endless run restores the classic city");

            // The records table: opened from the title menu and showing what
            // the runs above earned.
            yield return Key(GKey.Down);
            // Menu pages are reached by counting Down presses from wherever the cursor stands, so
            // changing the title menu order changes which page these keys open.
            yield return Key(GKey.Down);
            yield return Key(GKey.Enter);
            Check(page.GetValue(gm.Menu).ToString() == "Records",
                "title menu opens the records table");
            // Tab must move the records table to mode 1, read from the private recordsMode field.
            // Esc must return to the Root page.
            yield return Key(GKey.Tab);
            FieldInfo mode = typeof(MenuUI).GetField("recordsMode",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Check((int)mode.GetValue(gm.Menu) == 1,
                "Tab switches the records table to the endless city");
            yield return Key(GKey.Esc);
            Check(page.GetValue(gm.Menu).ToString() == "Root",
                "Esc leaves the records table");

            yield return Key(GKey.Down);
            yield return Key(GKey.Down);
            yield return Key(GKey.Down);
            yield return Key(GKey.Down);
            yield return Key(GKey.Enter);
            Check(page.GetValue(gm.Menu).ToString() == "Settings",
                "title menu opens settings through keyboard input");
            // Right must set Harsh in both the stored setting and the live difficulty. Left is
            // pressed next to step back, and two Tabs must then reach settings tab 2.
            yield return Key(GKey.Right);
            Check(GameSettings.Difficulty == Challenge.Harsh &&
                GameDifficulty.Mode == Challenge.Harsh,
                "difficulty selector applies live");
            yield return Key(GKey.Left);
            yield return Key(GKey.Tab);
            yield return Key(GKey.Tab);
            FieldInfo tab = typeof(MenuUI).GetField("settingsTab",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Check((int)tab.GetValue(gm.Menu) == 2,
                "Tab reaches sound settings");
            // The key is chosen to move the slider away from its nearer end: Left above .5, Right
            // otherwise. A change of more than .049 counts as a response.
            float oldVolume = GameSettings.Volume;
            yield return Key(oldVolume > .5f ? GKey.Left : GKey.Right);
            Check(Mathf.Abs(GameSettings.Volume - oldVolume) > .049f,
                "audio slider responds to keyboard");
            // Reaching the end of the scenario finishes the run with the collected result.
            Finish();
        }

        /// <summary>
        /// Reads every sample of the 29 procedural effect clips and keeps the largest absolute
        /// value. That peak must not pass .9 (with a tiny float margin) and must exceed .1, so a
        /// set of silent clips also fails.
        /// </summary>
        private void CheckEffects()
        {
            string[] names =
            {
                "drone", "heart", "hum", "crackle", "inhale", "exhale",
                "flash", "beam", "wake", "lampdie", "shadedie", "hit",
                "tide", "win", "eater", "shade", "step", "step2", "rustle",
                "engine", "orb", "munch", "fridge", "tick", "powerdown",
                "rumble", "sizzle", "swell", "drip"
            };
            float max = 0f;
            foreach (string name in names)
            {
                AudioClip clip = ProcAudio.Get(name);
                float[] data = new float[clip.samples * clip.channels];
                clip.GetData(data, 0);
                foreach (float value in data)
                    max = Mathf.Max(max, Mathf.Abs(value));
            }
            Check(max <= .90001f && max > .1f,
                names.Length + " procedural effects have sample headroom; " +
                "max=" + max.ToString("0.000"));
        }

        /// <summary>A standable point whose body space holds no solid
        /// collider other than the player, enemies or survivors.</summary>
        private bool Free(Vector3 point)
        {
            if (!CityMap.CanStand(point.x, point.z, .5f, true)) return false;
            // The body sphere is .3 m at .9 m up, smaller than Approach's .42 m. Enemies and
            // survivors are ignored, so a spot crowded by actors still counts as free.
            foreach (var hit in Physics.OverlapSphere(point + Vector3.up * .9f, .3f))
                if (!hit.isTrigger &&
                    !hit.transform.IsChildOf(gm.Player.transform) &&
                    hit.GetComponentInParent<Enemy>() == null &&
                    hit.GetComponentInParent<Survivor>() == null)
                    return false;
            return true;
        }

        /// <summary>
        /// Tries 32 points 11.25 degrees apart on the circle, starting due +z of center, and
        /// returns the first free one at height .1. If none is free, it returns center itself,
        /// unchecked and at its own height.
        /// </summary>
        private Vector3 NearbyFree(Vector3 center, float radius)
        {
            for (int i = 0; i < 32; i++)
            {
                float angle = i * Mathf.PI / 16f;
                Vector3 candidate = new Vector3(
                    center.x + Mathf.Sin(angle) * radius, .1f,
                    center.z + Mathf.Cos(angle) * radius);
                if (Free(candidate)) return candidate;
            }
            return center;
        }

        /// <summary>
        /// Navigation-only run. Light upkeep is zeroed, enemy spawns and the eater are moved out of
        /// reach, and every growth is burned so that walls do not block routes.
        /// </summary>
        private IEnumerator AiChecks()
        {
            // Light upkeep, spawns and darkness walls are switched off so
            // that only navigation is tested.
            gm.State = GameState.Playing;
            GameConfig.SmolderPerSec = GameConfig.AuraCostK = 0f;
            GameConfig.ShadesBase = GameConfig.ShadesPerDistrict =
                GameConfig.ShadesTide = GameConfig.ShadesFinal = 0;
            GameConfig.SnufferIntervalMin = GameConfig.SnufferIntervalMax =
                GameConfig.SpawnIntervalMin = GameConfig.SpawnIntervalMax =
                10000f;
            GameConfig.EaterAtProgress = 2f;
            foreach (Growth growth in Growth.All) growth.Burn(10000f);
            yield return new WaitForSecondsRealtime(.2f);
            // For each hearth district, the player stands near its centre and three foes of kinds
            // 0 to 2 spawn at 7, 9 and 11 m. For 3 real seconds, every living foe's position is
            // tested against Free on each frame; the total sampled must exceed 1000 with no
            // violations.
            int checkedPositions = 0, violations = 0;
            for (int district = 0;
                 district < CityMap.Hearths.Count; district++)
            {
                Enemy.ClearAll();
                Pt center = CityMap.CenterOf(
                    CityMap.Hearths[district].X,
                    CityMap.Hearths[district].Z);
                Vector3 stand = NearbyFree(
                    new Vector3(center.X, .1f, center.Z), 2.5f);
                gm.Player.TeleportTo(stand, 0f);
                gm.Hero.SetLife(100f, LightReason.Debug);
                yield return null;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 at = NearbyFree(stand, 7f + i * 2f);
                    // NearbyFree may fall back to an unchecked point, so Free is tested again
                    // before spawning, and a spot that fails just skips that foe.
                    if (Free(at)) Enemy.Spawn((EnemyKind)i, at);
                }
                yield return null;
                yield return null;
                float until = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < until)
                {
                    foreach (Enemy foe in Enemy.All)
                    {
                        if (foe == null || foe.Health <= 0f) continue;
                        checkedPositions++;
                        if (!Free(foe.transform.position)) violations++;
                    }
                    yield return null;
                }
            }
            Check(checkedPositions > 1000 && violations == 0,
                "enemy navigation in four districts: positions=" +
                checkedPositions + ", violations=" + violations);
            Enemy.ClearAll();
            yield return null;
            // Each survivor must have a path of at least two points to the bus cell's centre. The
            // player is teleported up to 12 m along the first route segment. 4.5 seconds later,
            // the survivor must be within 6 m of the player or have closed in by more than 2 m.
            Pt destination = CityMap.CenterOf(CityMap.BusX, CityMap.BusZ);
            for (int i = 0; i < Survivor.All.Count; i++)
            {
                Survivor survivor = Survivor.All[i];
                Vector3 start = survivor.transform.position;
                // Re-anchor the survivor before testing whether a path
                // exists.
                survivor.ReviveAt(start);
                List<Pt> route = CityMap.FindPath(
                    new Pt(start.x, start.z), destination);
                Check(route != null && route.Count > 1,
                    "survivor " + i + " has an open route after walls burn");
                // Without a usable route the failure is already recorded, so the follow test is
                // skipped for that survivor.
                if (route == null || route.Count < 2) continue;
                Vector3 next = new Vector3(route[1].X, .1f, route[1].Z);
                Vector3 toward = next - start;
                toward.y = 0;
                Vector3 checkpoint = start + toward.normalized *
                    Mathf.Min(12f, toward.magnitude);
                checkpoint = NearbyFree(checkpoint, 1.1f);
                gm.Player.TeleportTo(checkpoint, 0f);
                gm.Hero.SetLife(100f, LightReason.Debug);
                float before = Vector3.Distance(start, checkpoint);
                yield return new WaitForSecondsRealtime(4.5f);
                float after = Vector3.Distance(survivor.transform.position,
                    gm.Player.transform.position);
                Check(after <= 6f || after < before - 2f,
                    "survivor " + i + " follows its route segment: " +
                    before.ToString("0.0") + " -> " + after.ToString("0.0") + "m");
            }
        }

        /// <summary>
        /// Music stems are the manager's own AudioSources whose clip name starts with Suspense_, in
        /// GetComponents order; the checks index this array at 0 and 3.
        /// </summary>
        private AudioSource[] FindMusic()
        {
            List<AudioSource> stems = new List<AudioSource>();
            foreach (AudioSource source in gm.GetComponents<AudioSource>())
                if (source.clip != null &&
                    source.clip.name.StartsWith("Suspense_"))
                    stems.Add(source);
            return stems.ToArray();
        }

        /// <summary>
        /// Runs only once, so the timeout and the end of the scenario cannot both write the report.
        /// It hands input back, resets time scale and cursor, appends the failure count and
        /// verdict, writes regression-result.txt to the output folder, and quits with exit code 1
        /// when anything failed.
        /// </summary>
        private void Finish()
        {
            if (finished) return;
            finished = true;
            GameInput.Provider = null;
            Running = false;
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            report.AppendLine("failures=" + failures);
            report.AppendLine(failures == 0
                ? "PG REGRESSION: OK"
                : "PG REGRESSION: FAILED");
            File.WriteAllText(Path.Combine(output, "regression-result.txt"),
                report.ToString());
            // Leave the process through the engine so the application log
            // and native resources shut down normally while CI still sees the
            // regression result.
            Application.Quit(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Removes the log handler and the replay provider if the component is destroyed before
        /// Finish has run.
        /// </summary>
        private void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
            GameInput.Provider = null;
            Running = false;
        }
    }
}
