/*
 * Plays four looping synthesized layers and, when loaded, a streamed final-minute clip. Awake
 * renders the layers once and starts them together; each LateUpdate then sets their gains from the
 * game state. During play the gains follow a smoothed danger intensity: ReadDanger collects enemy
 * proximity plus hero and director flags, and the static EvaluateDanger folds them into a 0..1
 * target that Intensity eases toward. The title, intro and ending states use fixed or time-driven
 * curves instead. UpdateFinalTrack runs before the layer gains are set because its finalLevel
 * scales every layer by (1 - finalLevel), so the streamed track replaces the layers rather than
 * playing over them.
 */
using UnityEngine;

namespace SelvoVio
{
    // Four synthesized looping layers whose gains follow the current danger intensity, plus an
    // optional streamed final-minute track that takes over while the bus stand is running.
    public sealed class MusicDirector : MonoBehaviour
    {
        /// <summary>
        /// DefaultVolume is layer 0's gain during play. MixGain is both the top of layer 1's play
        /// range and the last multiplier on every layer volume in MoveGain.
        /// </summary>
        public const float DefaultVolume = 0.65f;
        public const float MixGain       = 0.8f;
        public const string FinalClipPath = "Music/FinalMinute";
        /// <summary>
        /// Mutable at runtime; it scales only the final track's volume, together with the music
        /// volume setting, in UpdateFinalTrack.
        /// </summary>
        public static float FinalTrackGain = 0.5f;
        // Loaded from Resources at FinalClipPath; when absent only the synthesized layers play.

        private GameManager gm;
        /// <summary>
        /// The same index in sources, clips and gains refers to the same layer. Layer 0 follows
        /// baseVol, and layers 2 and 3 are silenced while paused.
        /// </summary>
        private readonly AudioSource[] sources = new AudioSource[SuspenseScore.Layers];
        private readonly AudioClip[]   clips   = new AudioClip[SuspenseScore.Layers];
        private readonly float[]       gains   = new float[SuspenseScore.Layers];
        private AudioSource finalSource;
        private AudioClip   finalClip;
        /// <summary>
        /// The 0..1 fade level of the final track. It rises at 2.5 per second (0.4 s to full) and
        /// falls at 1.2 per second, and it also pushes the layers down through masterVol.
        /// </summary>
        private float       finalLevel;
        /// <summary>
        /// True while the final track is paused along with the game, so Pause and UnPause are each
        /// issued once per transition.
        /// </summary>
        private bool        finalHeld;

        public float Intensity { get; private set; }
        public float TargetIntensity { get; private set; }
        public AudioClip FinalClip
        {
            get => finalClip;
            set
            {
                // Assigning the current clip again does nothing; a different clip first stops the
                // final track and resets its level, so a fade never carries over onto a new clip.
                if (finalClip == value) return;
                StopFinalTrack();
                finalClip = value;
                if (finalSource != null)
                    finalSource.clip = value;
            }
        }
        public bool FinalTrackActive { get; private set; }
        public bool FinalTrackHeld => finalHeld;
        public float FinalTrackLevel => finalLevel;
        public float FinalTrackTime => finalSource != null && finalSource.clip != null
            ? finalSource.time
            : 0f;

        private void Awake()
        {
            gm = GetComponent<GameManager>();
            for (int i = 0; i < sources.Length; i++)
            {
                // Each layer gets its own stereo clip of SuspenseScore.Frames samples at
                // SuspenseScore.Rate, filled from SuspenseScore.Render(i). The source starts at
                // volume 0 and only MoveGain raises it.
                clips[i] = AudioClip.Create("Suspense_" + i, SuspenseScore.Frames, 2, SuspenseScore.Rate, false);
                clips[i].SetData(SuspenseScore.Render(i), 0);
                AudioSource src = gameObject.AddComponent<AudioSource>();
                src.clip         = clips[i];
                src.loop         = true;
                src.playOnAwake  = false;
                src.spatialBlend = 0f;
                src.dopplerLevel = 0f;
                src.priority     = 32;
                src.volume       = 0f;
                sources[i]       = src;
            }

            // A little runway for the device clock, then all four layers move as one sample-
            // accurate loop. Layer music only ever changes gain, never pitch or loop length.
            double start = AudioSettings.dspTime + 0.15;
            for (int i = 0; i < sources.Length; i++) sources[i].PlayScheduled(start);

            // The final source does not loop; UpdateFinalTrack stops asking for it 0.05 s before
            // the clip ends.
            finalSource = gameObject.AddComponent<AudioSource>();
            finalSource.loop = false;
            finalSource.playOnAwake = false;
            finalSource.spatialBlend = 0f;
            finalSource.dopplerLevel = 0f;
            finalSource.priority = 32;
            finalSource.volume = 0f;
            // Written to the field directly rather than through FinalClip, which skips the
            // stop-and-reset path for a source that has never played.
            finalClip = Resources.Load<AudioClip>(FinalClipPath);
            finalSource.clip = finalClip;
        }

        private void LateUpdate()
        {
            // Without a GameManager on the same object nothing updates, and the layers stay at the
            // volume 0 set in Awake.
            if (gm == null) return;
            bool playing = gm.State == GameState.Playing;
            TargetIntensity = playing ? ReadDanger() : 0f;
            // Unscaled time keeps the fades moving while timeScale is 0, and the 0.1 s cap stops
            // one long frame from jumping a fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Rising danger is followed quickly, relief settles slowly.
            if (!gm.Paused)
            {
                // Exponential easing: a rising target closes about 59% of the gap per second (1 -
                // e^-0.9), a falling one about 18% (1 - e^-0.2). Intensity is frozen while paused.
                float rate = TargetIntensity > Intensity ? 0.9f : 0.2f;
                Intensity = Mathf.Lerp(Intensity, TargetIntensity, 1f - Mathf.Exp(-rate * dt));
            }
            UpdateFinalTrack(playing, dt);
            // g[0] is never set; baseVol stands in for layer 0. Any state not handled below leaves
            // every target at 0, so all layers fade out.
            float[] g = new float[SuspenseScore.Layers];
            float baseVol = 0f;

            if (playing)
            {
                baseVol = DefaultVolume;
                // Example at Intensity 0.5: layer 1 = 0.64, layer 2 ≈ SmoothStep of 0.52 ≈ 0.48,
                // and layer 3 ≈ 0.04, so layer 3 barely sounds below about 0.42.
                g[1] = Mathf.Lerp(0.48f, MixGain, Intensity);
                g[2] = Mathf.SmoothStep(0f, 0.9f, Mathf.InverseLerp(0.12f, 0.85f, Intensity));
                g[3] = Mathf.SmoothStep(0f, 0.85f, Mathf.InverseLerp(0.42f, 1f, Intensity));
            }
            else if (gm.State == GameState.Title)
            {
                baseVol = 0.42f;
                g[1] = 0.32f;
            }
            else if (gm.State == GameState.Intro && gm.Intro != null)
            {
                // kitchenFade is 0 up to k = 8 and 1 from k = 19.6. At k = 13.8 it is 0.5, which
                // gives baseVol 0.28, layer 1 at 0.19 and layer 3 at 0.09.
                float k = IntroDirector.KitchenTime(gm.Intro.Elapsed);
                // Low at first, then opening up as the intro goes on.
                float kitchenFade = Mathf.InverseLerp(8.0f, 19.6f, k);
                baseVol = 0.12f + 0.32f * kitchenFade;
                g[1] = 0.1f + 0.18f * kitchenFade;
                g[3] = 0.18f * kitchenFade;
            }
            else if (gm.State == GameState.Ending && gm.Ending != null)
            {
                // Cross-fade towards the top layer, then fade everything out.
                float fadeOut = 1f - Mathf.InverseLerp(14.2f, 15.4f, gm.Ending.Elapsed);
                // blend runs from 10 to 14.6 s. fadeOut holds 1 until 14.2 s and reaches 0 at 15.4
                // s, so the ending is silent from then on.
                float blend = Mathf.InverseLerp(10.0f, 14.6f, gm.Ending.Elapsed);
                // Example at 12.3 s: blend is 0.5 and fadeOut is 1, so baseVol is 0.24, layer 1 is
                // 0.11 and layer 3 is 0.375.
                baseVol = fadeOut * Mathf.Lerp(0.30f, 0.18f, blend);
                g[1] = fadeOut * 0.22f * (1f - blend);
                g[3] = fadeOut * 0.75f * blend;
            }
            // Pause ducks globally (snapshot-style), it doesn't stop.
            float duck = gm.Paused ? 0.18f : 1f;
            // With the final track at full level, every layer target becomes 0. Layers 0 and 1 are
            // ducked to 18% while paused, and layers 2 and 3 are cut entirely.
            float masterVol = 1f - finalLevel;
            MoveGain(0, baseVol * duck * masterVol, dt);
            MoveGain(1, g[1] * duck * masterVol, dt);
            MoveGain(2, (gm.Paused ? 0f : g[2]) * masterVol, dt);
            MoveGain(3, (gm.Paused ? 0f : g[3]) * masterVol, dt);
        }

        private void UpdateFinalTrack(bool playing, float dt)
        {
            Bus bus = Bus.Instance;
            // Plays only in the Playing state with a loaded clip and a running bus stand longer
            // than 0.5 s, and only until 0.05 s before the clip ends.
            bool shouldPlay = playing && finalClip != null && bus != null
                && bus.State == Bus.Mode.Running && bus.StandLength > 0.5f
                && bus.StandElapsed < finalClip.length - 0.05f;
            if (shouldPlay)
            {
                // The track position follows bus.StandElapsed, so activating partway through a
                // stand seeks into the clip instead of starting at 0.
                float at = bus.StandElapsed;
                if (!FinalTrackActive)
                {
                    FinalTrackActive = true;
                    finalHeld = false;
                    finalSource.clip = finalClip;
                    // The seek is clamped to at most 0.1 s before the end, and never below 0 even
                    // for very short clips.
                    finalSource.time = Mathf.Clamp(at, 0f, Mathf.Max(0f, finalClip.length - 0.1f));
                    finalSource.Play();
                }
                // A pause change takes precedence over resyncing in the same frame. A resync
                // happens only when drift exceeds 0.4 s, which avoids small seeks every frame.
                if (gm.Paused != finalHeld)
                {
                    // Pause freezes the actual track position rather than fading a timer around it.
                    finalHeld = gm.Paused;
                    if (finalHeld) finalSource.Pause();
                    else finalSource.UnPause();
                }
                else if (!finalHeld && Mathf.Abs(finalSource.time - at) > 0.4f)
                {
                    finalSource.time = Mathf.Clamp(at, 0f, Mathf.Max(0f, finalClip.length - 0.1f));
                }
                finalLevel = Mathf.MoveTowards(finalLevel, 1f, dt * 2.5f);
            }
            else
            {
                finalLevel = Mathf.MoveTowards(finalLevel, 0f, dt * 1.2f);
                // The source keeps playing through the fade-out and is stopped only once the level
                // is near 0.
                if (FinalTrackActive && finalLevel <= 0.001f) StopFinalTrack();
            }
            if (finalSource != null)
                finalSource.volume = finalLevel * Mathf.Clamp01(GameSettings.MusicVolume) * FinalTrackGain;
        }

        private void StopFinalTrack()
        {
            // Clearing FinalTrackActive makes the next qualifying frame call Play again with a
            // fresh seek.
            FinalTrackActive = false;
            finalHeld = false;
            finalLevel = 0f;
            if (finalSource != null)
            {
                finalSource.Stop();
                finalSource.volume = 0f;
            }
        }

        // Danger from nearby living enemies plus the hero's light, progress and director state.
        private float ReadDanger()
        {
            // Each living, active enemy adds its weight scaled from 0 at 24 units or more to full
            // at 4 or less; for example, an Eater at 14 units adds 0.4. The sum is left unclamped
            // here and is clamped in EvaluateDanger.
            float nearby = 0f;
            if (gm.Player != null)
            {
                Vector3 h = gm.Player.transform.position;
                for (int i = 0; i < Enemy.All.Count; i++)
                {
                    Enemy e = Enemy.All[i];
                    if (e == null || e.Health <= 0f || !e.gameObject.activeInHierarchy) continue;
                    float d = Vector3.Distance(h, e.transform.position);
                    // Eaters weigh 0.8 and other kinds weigh 0.48.
                    float weight = e.Kind == EnemyKind.Eater ? 0.8f : 0.48f;
                    nearby += Mathf.InverseLerp(24f, 4f, d) * weight;
                }
            }
            // A missing hero counts as full light, and a missing director as zero progress with
            // every flag false.
            return EvaluateDanger(gm.Hero != null ? gm.Hero.Life01 : 1f,
                gm.Hero != null && gm.Hero.InLastBreath,
                nearby,
                gm.Dir != null ? gm.Dir.HeroProgress : 0f,
                gm.Dir != null && gm.Dir.TideActive,
                gm.Dir != null && gm.Dir.FinalStand,
                gm.Dir != null && gm.Dir.InHearth);
        }

        public static float EvaluateDanger(float light, bool lastBreath,
            float nearby, float progress, bool tide, bool finalStand, bool hearth)
        {
            // threat is 0 at light 0.65 or more and 1 at 0.08 or less. Example: light 0.365,
            // progress 0.5 and nearby 0.4 give t = 0.1 + 0.07 + 0.22 + 0.22 = 0.61.
            float threat = Mathf.InverseLerp(0.65f, 0.08f, light);
            float t = Mathf.Clamp01(0.1f + Mathf.Clamp01(progress) * 0.14f + threat * 0.44f + Mathf.Clamp01(nearby) * 0.55f);
            // The order matters: first the tide floor, then the final stand or last breath forcing
            // 1, and the hearth cut to 28% only when none of those apply and nearby is under 0.1.
            if (tide) t = Mathf.Max(t, 0.76f);
            if (finalStand || lastBreath) t = 1f;
            if (hearth && !finalStand && !tide && nearby < 0.1f && !lastBreath) t *= 0.28f;
            return t;
        }

        private void MoveGain(int layer, float target, float dt)
        {
            // While the final track has any level, falling gains drop at 1.6 per second; otherwise
            // gains move at 0.45 per second, so a rise from 0 to 0.65 takes about 1.4 s.
            float rate = target < gains[layer] && finalLevel > 0f ? 1.6f : 0.45f;
            gains[layer] = Mathf.MoveTowards(gains[layer], target, dt * rate);
            sources[layer].volume = gains[layer] * Mathf.Clamp01(GameSettings.MusicVolume) * MixGain;
        }

        private void OnDestroy()
        {
            // The layer clips were created in Awake, so they are destroyed here; the final clip
            // came from Resources and is only stopped.
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] != null) sources[i].Stop();
                if (clips[i] != null) Destroy(clips[i]);
            }
            if (finalSource != null) finalSource.Stop();
        }
    }
}
