/*
 * Synthesises every sound as a mono float buffer at a fixed sample rate and turns it into a Unity
 * AudioClip, cached under a string key. Callers go through Source or OneShot, which call Get; Get
 * returns the cached clip or calls Build, whose switch picks a generator. Each generator sizes its
 * buffer with Buf, fills it sample by sample, and passes it to Make, which limits the peak and
 * creates the clip. The static cache is the only shared state and is emptied by ResetStatics.
 * Noise-based generators use fixed seeds, so rebuilding a key gives the same samples.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Every sound in the game, synthesised from math. No audio files ship with
    /// the source. Clips are cached per key so many sources share one instance.
    /// </summary>
    public static class ProcAudio
    {
        /// <summary>
        /// Every generator turns sample index i into time as i / Rate, and Buf sizes buffers from
        /// it, so changing this value changes every clip's length in samples but not its length in
        /// seconds.
        /// </summary>
        const int Rate = 22050;   // half of 44.1k, and the clips are half the size for it
        const float TwoPi = 6.2831855f;

        /// <summary>
        /// Keyed by the same strings Build switches on; one clip per key is shared by all sources
        /// that ask for it.
        /// </summary>
        static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();

        /// <summary>
        /// SubsystemRegistration runs at the start of play before any scene loads, so clips left in
        /// the static dictionary from an earlier play session are destroyed and not handed out
        /// again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            foreach (var c in cache.Values) if (c != null) Object.Destroy(c);
            cache.Clear();
        }

        /// <summary>
        /// Returns a shared instance, so callers must not destroy or modify the clip. Any key Build
        /// does not know still gets a clip (the short silent one) and is cached like a real one.
        /// </summary>
        public static AudioClip Get(string key)
        {
            AudioClip c;
            // The c != null check uses Unity's destroyed-object test, so a cached clip that has
            // since been destroyed is rebuilt and replaces the dead entry.
            if (cache.TryGetValue(key, out c) && c != null) return c;
            c = Build(key);
            cache[key] = c;
            return c;
        }

        /// <summary>
        /// Adds a new AudioSource on each call, so calling it twice on one GameObject gives two
        /// sources. Volume goes to AudioMix together with the bus rather than onto the source here.
        /// </summary>
        public static AudioSource Source(GameObject go, string key, bool loop = false, float volume = 1f,
                                         bool spatial = false, AudioBus bus = AudioBus.Auto)
        {
            var s = go.AddComponent<AudioSource>();
            s.clip = Get(key);
            s.loop = loop;
            // Auto routes the five continuous sounds (drone, hum, crackle, fridge, engine) to
            // Ambience and every other key to Effects; an explicit bus overrides this.
            if (bus == AudioBus.Auto)
                bus = (key == "drone" || key == "hum" || key == "crackle" || key == "fridge" || key == "engine")
                    ? AudioBus.Ambience : AudioBus.Effects;
            AudioMix.Register(s, bus, volume);   // the mixer's fader, not this clip's
            s.playOnAwake = false;
            s.spatialBlend = spatial ? 1f : 0f;
            s.dopplerLevel = 0f;
            // Spatial sources are full volume within 2 units and fade linearly to silence at 26
            // units; 2D sources keep Unity's defaults.
            if (spatial) { s.minDistance = 2f; s.maxDistance = 26f; s.rolloffMode = AudioRolloffMode.Linear; }
            // Looping sources start immediately; one-shot sources are returned silent and are
            // meant to be fired through OneShot.
            if (loop) s.Play();
            return s;
        }

        /// <summary>
        /// The pitch is written to the source itself, so it remains set afterwards and also applies
        /// to anything else that source plays.
        /// </summary>
        public static void OneShot(AudioSource s, string key, float volume, float pitch = 1f)
        {
            if (s == null) return;
            s.pitch = pitch;
            s.PlayOneShot(Get(key), volume);
        }

        // === synthesis ======================================================

        static AudioClip Build(string key)
        {
            switch (key)
            {
                case "drone": return Drone();
                case "drip": return Drip();
                case "heart": return Heart();
                case "hum": return Hum();
                case "crackle": return Crackle();
                case "inhale": return Breath(true);
                case "exhale": return Breath(false);
                case "flash": return Flash();
                case "beam": return Beam();
                case "wake": return Wake();
                case "lampdie": return LampDie();
                case "shadedie": return ShadeDie();
                case "hit": return Hit();
                case "tide": return Tide();
                case "win": return Win();
                case "eater": return Eater();
                case "shade": return ShadeWhisper();
                case "step": return Footstep(0);
                case "step2": return Footstep(1);
                case "rustle": return Rustle();
                case "engine": return Engine();
                case "orb": return Orb();
                case "munch": return Munch();
                case "fridge": return Fridge();
                case "tick": return Tick();
                case "powerdown": return PowerDown();
                case "rumble": return Rumble();
                case "sizzle": return Sizzle();
                case "swell": return Swell();
                // Unknown keys get Rate / 10 zero samples, i.e. 2205 samples or a tenth of a
                // second of silence, named "silence" instead of the key.
                default: return Make("silence", new float[Rate / 10]);
            }
        }

        /// <summary>
        /// The main note starts at 520 + 420 = 940 Hz and sinks toward 520 Hz; the second note
        /// starts 0.12 s in at 650 Hz and sinks toward 430 Hz.
        /// </summary>
        static AudioClip Drip()
        {
            // Water falling: a pure falling pitch with a fast decay, then a
            // fainter second note at a lower pitch.
            float dur = 0.42f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float f = 520f + 420f * Mathf.Exp(-t * 34f);
                float drop = Mathf.Sin(TwoPi * f * t) * Mathf.Exp(-t * 21f);
                float t2 = t - 0.12f;
                float echo = t2 > 0f ? Mathf.Sin(TwoPi * (430f + 220f * Mathf.Exp(-t2 * 30f)) * t2) * Mathf.Exp(-t2 * 25f) : 0f;
                // 0.004 s is about 88 samples at this rate, a linear ramp down from 0.4.
                float click = t < 0.004f ? (1 - t / 0.004f) * 0.4f : 0f;   // the strike
                d[i] = 0.75f * (drop + 0.32f * echo) + click;
            }
            return Make("drip", d);
        }

        /// <summary>
        /// Only scales down: a buffer peaking at 1.2 is multiplied by 0.9 / 1.2 = 0.75, while one
        /// peaking at 0.5 is left as it is. The buffer is changed in place before being copied into
        /// a one-channel, non-streamed clip.
        /// </summary>
        static AudioClip Make(string name, float[] d)
        {
            float peak = 0;
            for (int i = 0; i < d.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            if (peak > 0.9f) for (int i = 0; i < d.Length; i++) d[i] *= 0.9f / peak;
            var c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Truncates to whole samples, e.g. 0.5 s gives 11025 samples.
        /// </summary>
        static float[] Buf(float seconds) { return new float[(int)(seconds * Rate)]; }

        /// <summary>
        /// Uniform value in [-1, 1); the shared Random carries the seed through the whole buffer.
        /// </summary>
        static float Noise(System.Random r) { return (float)(r.NextDouble() * 2 - 1); }

        static AudioClip ShadeWhisper()
        {
            // A sin² envelope over the full 4 s makes the breath start and end at zero, so it
            // fades in and out on its own.
            float dur = 4f; var d = Buf(dur);
            var r = new System.Random(9163);
            float lp = 0; // low-passed noise — breath, not hiss
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // One-pole low-pass: each sample moves 12% of the way toward the new noise value;
                // smaller factors elsewhere give darker noise.
                lp += (Noise(r) - lp) * 0.12f;
                float env = Mathf.Sin(Mathf.PI * t / dur);
                env *= env;
                // a breath with a barely-there tone underneath
                d[i] = 0.22f * lp * env + 0.07f * Mathf.Sin(TwoPi * 43f * t);
            }
            return Make("shade", d);
        }

        /// <summary>
        /// Every component completes a whole number of cycles in 4 s (55 Hz gives 220, 55.25 Hz
        /// gives 221, 82.5 Hz gives 330, 110.25 Hz gives 441), so the end joins the start without a
        /// click when looped.
        /// </summary>
        static AudioClip Drone()
        {
            // 4s loop of low sines with a slow swell on one of them.
            float dur = 4f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float swell = 0.6f + 0.4f * Mathf.Sin(TwoPi * 0.25f * t);  // 4s LFO: integer cycles
                d[i] = 0.16f * Mathf.Sin(TwoPi * 55f * t)
                     + 0.12f * Mathf.Sin(TwoPi * 55.25f * t)               // beat — tape warble
                     + 0.07f * Mathf.Sin(TwoPi * 82.5f * t) * swell
                     + 0.05f * Mathf.Sin(TwoPi * 110.25f * t);
            }
            return Make("drone", d);
        }

        static AudioClip Heart()
        {
            // Two beats in one second: the first at t = 0, the second gated on by t2 so it starts
            // 0.26 s later.
            float dur = 1f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float env1 = Mathf.Exp(-t * 26f);
                float thump = 0.9f * env1 * Mathf.Sin(TwoPi * 58f * t);
                float t2 = t - 0.26f;
                float env2 = t2 > 0f ? Mathf.Exp(-t2 * 30f) : 0f;
                float thump2 = 0.6f * env2 * Mathf.Sin(TwoPi * 52f * t2); // softer
                d[i] = thump + thump2;
            }
            return Make("heart", d);
        }

        /// <summary>
        /// The 1 s length holds exactly 100, 200 and 300 cycles, so the clip loops seamlessly.
        /// </summary>
        static AudioClip Hum()
        {
            // a fundamental with its octave and twelfth on top.
            float dur = 1f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                d[i] = 0.30f * Mathf.Sin(TwoPi * 100f * t)
                     + 0.15f * Mathf.Sin(TwoPi * 200f * t)     // octave
                     + 0.07f * Mathf.Sin(TwoPi * 300f * t);    // twelfth
            }
            return Make("hum", d);
        }

        static AudioClip Crackle()
        {
            // Noise is not periodic, so unlike the tonal loops this 2 s clip may click where it
            // wraps.
            float dur = 2f; var d = Buf(dur);
            var r = new System.Random(5);
            float env = 0;
            for (int i = 0; i < d.Length; i++)
            {
                // A new pop fires with probability 0.0012 per sample, about 26 per second on
                // average; its level is random between 0.25 and 1.
                if (r.NextDouble() < 0.0012) env = 0.25f + (float)r.NextDouble() * 0.75f;
                d[i] = Noise(r) * env * 0.5f;
                // Multiplying by 0.93 per sample halves a pop roughly every 9.5 samples, so each
                // is under a millisecond long.
                env *= 0.93f;
            }
            return Make("crackle", d);
        }

        static AudioClip Breath(bool inhale)
        {
            float dur = 1.4f; var d = Buf(dur);
            var r = new System.Random(inhale ? 11 : 12);
            float lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                // Here t is normalised to 0..1 across the clip, unlike the other generators, so
                // the envelope and the filter sweep both span the whole breath.
                float t = i / (float)Rate / dur;
                float env = Mathf.Sin(Mathf.PI * t);
                env *= env;
                float cut = inhale ? Mathf.Lerp(0.03f, 0.22f, t) : Mathf.Lerp(0.22f, 0.03f, t);
                lp += (Noise(r) - lp) * cut;      // rising cut = inhale brightens
                d[i] = lp * env * 1.8f;
            }
            return Make(inhale ? "inhale" : "exhale", d);
        }

        /// <summary>
        /// Frequency falls along a square-root curve, fast at first: at t = 0.125 s, sqrt(0.25) =
        /// 0.5 puts it at 820 Hz, halfway from 1500 to 140.
        /// </summary>
        static AudioClip Flash()
        {
            // a down-chirp with a burst of breath noise at the start.
            float dur = 0.5f; var d = Buf(dur);
            var r = new System.Random(3);
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float f = Mathf.Lerp(1500f, 140f, Mathf.Sqrt(t / dur));
                // The phase is accumulated from the current frequency instead of computing sin(2π
                // f t), so the sweep stays continuous; with a changing f, f·t would jump.
                ph += TwoPi * f / Rate;
                float env = Mathf.Exp(-t * 7f);
                // Noise is at 0.5 for the first 0.12 s and 0.1 after, all under the same decay.
                float breath = Noise(r) * (t < 0.12f ? (0.5f) : 0.1f);
                d[i] = (0.5f * Mathf.Sin(ph) + breath) * env;
            }
            return Make("flash", d);
        }

        static AudioClip Beam()
        {
            // 120 Hz sawtooth (five-partial sum) with a slow wobble.
            float dur = 1f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float s = 0;
                // Harmonics 1 to 5 at amplitude 1/k approximate a sawtooth; 120 Hz and 8 Hz both
                // complete whole cycles in the 1 s clip.
                for (int k = 1; k <= 5; k++) s += Mathf.Sin(TwoPi * 120f * k * t) / k;
                float wob = 0.85f + 0.15f * Mathf.Sin(TwoPi * 8f * t);
                d[i] = s * 0.28f * wob;
            }
            return Make("beam", d);
        }

        static AudioClip Wake()
        {
            // a little rising chime — the world coming back on
            float dur = 1.4f; var d = Buf(dur);
            float[] notes = { 523.25f, 659.25f, 783.99f }; // C E G, staggered bells
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float s = 0;
                for (int n = 0; n < 3; n++)
                {
                    // Each note enters 0.10 s after the previous one and then decays
                    // independently.
                    float st = n * 0.10f;
                    if (t < st) continue;
                    float tt = t - st;
                    s += Mathf.Sin(TwoPi * notes[n] * tt) * Mathf.Exp(-tt * 3.2f);
                }
                d[i] = s * 0.22f;
            }
            return Make("wake", d);
        }

        static AudioClip LampDie()
        {
            float dur = 0.7f; var d = Buf(dur);
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // A linear sweep over the clip: halfway, at 0.35 s, it is at 477.5 Hz.
                float f = Mathf.Lerp(900f, 55f, t / dur);     // down-chirp: the light going out
                ph += TwoPi * f / Rate;
                float env = Mathf.Exp(-t * 5f);
                d[i] = (0.4f * Mathf.Sin(ph) + 0.35f * Mathf.Sin(TwoPi * 48f * t) * Mathf.Exp(-t * 9f)) * env;
            }
            return Make("lampdie", d);
        }

        static AudioClip ShadeDie()
        {
            float dur = 0.5f; var d = Buf(dur);
            var r = new System.Random(8);
            float lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // The low-pass factor falls from 0.3 to 0.02, so the noise starts bright and dulls
                // as it fades.
                float cut = Mathf.Lerp(0.3f, 0.02f, t / dur);
                lp += (Noise(r) - lp) * cut;                  // brighten-then-die
                d[i] = lp * Mathf.Exp(-t * 6f) * 1.6f;
            }
            return Make("shadedie", d);
        }

        static AudioClip Hit()
        {
            float dur = 0.3f; var d = Buf(dur);
            var r = new System.Random(9);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // A 72 Hz thump decaying at 18 per second with a much shorter noise burst decaying
                // at 60 per second for the impact.
                d[i] = (0.8f * Mathf.Exp(-t * 18f) * Mathf.Sin(TwoPi * 72f * t)
                     + Noise(r) * 0.2f * Mathf.Exp(-t * 60f));
            }
            return Make("hit", d);
        }

        static AudioClip Tide()
        {
            float dur = 3f; var d = Buf(dur);
            var r = new System.Random(13);
            float lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                // Here u is the 0..1 position in the clip, used only for the sin² envelope that
                // brings the surge in and out.
                float t = i / (float)Rate, u = t / dur;
                float env = Mathf.Sin(Mathf.PI * u); env *= env;
                lp += (Noise(r) - lp) * 0.04f;        // very slow noise: the surge
                float tone = 0.5f * Mathf.Sin(TwoPi * 38f * t) + 0.25f * Mathf.Sin(TwoPi * 57f * t);
                d[i] = (tone * 0.5f + lp * 1.4f) * env;
            }
            return Make("tide", d);
        }

        static AudioClip Win()
        {
            float dur = 3.5f; var d = Buf(dur);
            // Four notes enter 0.4 s apart, the last at 1.2 s, and decay slowly enough to ring out
            // over the 3.5 s clip.
            float[] ch = { 261.63f, 329.63f, 392f, 523.25f };
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float s = 0;
                for (int n = 0; n < 4; n++)
                {
                    float st = n * 0.4f;
                    if (t < st) continue;
                    var e = Mathf.Exp(-(t - st) * 1.1f);
                    s += Mathf.Sin(TwoPi * ch[n] * (t - st)) * e;
                }
                d[i] = s * 0.2f;
            }
            return Make("win", d);
        }

        static AudioClip Eater()
        {
            // 45 Hz and 47 Hz beat against each other twice a second; all frequencies and the 1 Hz
            // pulse complete whole cycles in 2 s, so it loops cleanly.
            float dur = 2f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float pulse = 0.7f + 0.3f * Mathf.Sin(TwoPi * 1f * t);  // 1Hz beat
                d[i] = (0.35f * Mathf.Sin(TwoPi * 45f * t)
                      + 0.3f * Mathf.Sin(TwoPi * 47f * t)
                      + 0.12f * Mathf.Sin(TwoPi * 90f * t)) * pulse;
            }
            return Make("eater", d);
        }

        static AudioClip Rustle()
        {
            // foliage: a bright flick, not a hiss
            float dur = 0.14f; var d = Buf(dur);
            var r = new System.Random(21);
            float lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // A fairly open low-pass at 0.25 keeps some brightness; the exponential decay at
                // 38 per second ends it within the 0.14 s clip.
                lp += (Noise(r) - lp) * 0.25f;
                float env = Mathf.Exp(-t * 38f);
                d[i] = lp * env * 1.4f;
            }
            return Make("rustle", d);
        }

        static AudioClip Footstep(int variant)
        {
            // A pitched heel thump with its octave, a short ring, band-passed
            // noise for the grit, then a softer second contact as the weight settles.
            float dur = 0.22f; var d = Buf(dur);
            // Each variant has its own seed and pitches, so step and step2 differ both in tone and
            // in noise pattern.
            var r = new System.Random(variant == 0 ? 211 : 509);
            float f = variant == 0 ? 150f : 128f;     // two steps: low / lower still
            float ring = variant == 0 ? 480f : 430f;
            float lpSlow = 0, lpFast = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float n = Noise(r);
                lpSlow += (n - lpSlow) * 0.1f;
                lpFast += (n - lpFast) * 0.42f;
                // Subtracting the slower low-pass from the faster one removes both the lowest and
                // the highest noise, leaving a middle band.
                float band = lpFast - lpSlow;          // band-passed noise
                // The pitch starts 40% high and drops fast: variant 0 begins near 210 Hz and
                // settles at 150 Hz.
                float pitch = f * (1f + 0.4f * Mathf.Exp(-t * 70f));
                float thump = (Mathf.Sin(TwoPi * pitch * t) + 0.5f * Mathf.Sin(2f * TwoPi * pitch * t)) * Mathf.Exp(-t * 52f);
                float ringing = Mathf.Sin(TwoPi * ring * t) * Mathf.Exp(-t * 90f);
                float scuff = band * Mathf.Exp(-t * 300f);
                float grit = band * Mathf.Clamp01(t / 0.006f) * Mathf.Exp(-t * 20f);
                // The second contact is gated to start 0.065 s in.
                float t2 = t - 0.065f;
                float settle = t2 > 0f ? (0.35f * Mathf.Sin(TwoPi * f * 1.4f * t2) + 0.6f * band) * Mathf.Exp(-t2 * 80f) : 0f;
                d[i] = 0.55f * thump + 0.45f * ringing + 1.3f * scuff + 0.5f * grit + 0.9f * settle;
            }
            float peak = 0;
            for (int i = 0; i < d.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            // Normalises the step to a 0.85 peak whatever its raw level, so Make's 0.9 limit then
            // leaves it unchanged; the 0.001 threshold skips near-silent buffers.
            if (peak > 0.001f) for (int i = 0; i < d.Length; i++) d[i] *= 0.85f / peak;
            return Make(variant == 0 ? "step" : "step2", d);
        }

        /// <summary>
        /// 40, 80 and 120 Hz and the 6 Hz rev all complete whole cycles in 2 s, so the loop joins
        /// smoothly.
        /// </summary>
        static AudioClip Engine()
        {
            // a low fundamental with its second and third harmonics, revving at 6Hz.
            float dur = 2f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float rev = 0.8f + 0.2f * Mathf.Sin(TwoPi * 6f * t);
                d[i] = (0.35f * Mathf.Sin(TwoPi * 40f * t)
                      + 0.22f * Mathf.Sin(TwoPi * 80f * t)
                      + 0.10f * Mathf.Sin(TwoPi * 120f * t)) * rev;
            }
            return Make("engine", d);
        }

        static AudioClip Orb()
        {
            float dur = 0.4f; var d = Buf(dur);
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate, u = t / dur;
                // A linear rise from 880 to 1320 Hz across the 0.4 s, under a decay at 7 per
                // second.
                float f = Mathf.Lerp(880f, 1320f, u);
                ph += TwoPi * f / Rate;          // integrate: no clicks
                d[i] = Mathf.Sin(ph) * Mathf.Exp(-t * 7f) * 0.3f;
            }
            return Make("orb", d);
        }

        static AudioClip Munch()
        {
            // Three closely-spaced crisp pops over a short low thud.
            float dur = 0.26f; var d = Buf(dur);
            var r = new System.Random(41);
            float lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float n = Noise(r);
                lp += (n - lp) * 0.45f;          // LOW-passed body
                float body = lp - 0f;
                // The noise minus its low-passed part keeps only the fast changes, giving the
                // crisp pops.
                float hp = n - lp;               // high-passed snap: the crisp part
                // three closely-spaced pops, not a sustained scrape
                float env = Mathf.Exp(-t * 46f);
                // Pops enter at 0, 0.075 and 0.150 s, each quieter and shorter than the one
                // before.
                float pop2 = t > 0.075f ? Mathf.Exp(-(t - 0.075f) * 52f) * 0.7f : 0f;
                float pop3 = t > 0.150f ? Mathf.Exp(-(t - 0.150f) * 60f) * 0.45f : 0f;
                float thud = Mathf.Sin(TwoPi * 150f * t) * Mathf.Exp(-t * 34f) * 0.32f;
                d[i] = hp * 1.1f * (env + pop2 + pop3) + body * 0.35f * env + thud;
            }
            return Make("munch", d);
        }

        static AudioClip Fridge()
        {
            float dur = 2f; var d = Buf(dur);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // 50, 100 and 150 Hz give 100, 200 and 300 cycles in the 2 s clip, so with the
                // tremolo it loops seamlessly.
                float trem = 0.86f + 0.14f * Mathf.Sin(TwoPi * 0.5f * t);   // 0.5Hz: integer cycles
                d[i] = (0.2f * Mathf.Sin(TwoPi * 50f * t)
                      + 0.1f * Mathf.Sin(TwoPi * 100f * t)
                      + 0.04f * Mathf.Sin(TwoPi * 150f * t)) * trem;
            }
            return Make("fridge", d);
        }

        static AudioClip Tick()
        {
            float dur = 0.09f; var d = Buf(dur);
            var r = new System.Random(31);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // A 1750 Hz tone plus noise, decaying at 85 per second within the 0.09 s clip.
                d[i] = (Noise(r) * 0.45f + Mathf.Sin(TwoPi * 1750 * t) * 0.5f) * Mathf.Exp(-t * 85f);
            }
            return Make("tick", d);
        }

        static AudioClip PowerDown()
        {
            // the facility losing power
            float dur = 2.4f; var d = Buf(dur);
            var r = new System.Random(32); float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate, u = t / dur;
                // a siren that sags
                float f = Mathf.Lerp(540f, 26f, Mathf.Pow(u, 0.55f));
                ph += TwoPi * f / Rate;
                float env = Mathf.Exp(-t * 1.5f);
                float tone = 0.34f * Mathf.Sin(ph) * env;
                // and a low thump under it
                tone += 0.55f * Mathf.Exp(-t * 13f) * Mathf.Sin(TwoPi * 52 * t);
                // 0.02 s is 441 samples of raw noise added at the start.
                if (t < 0.02f) tone += Noise(r) * 0.6f;   // the relay
                d[i] = tone;
            }
            return Make("powerdown", d);
        }

        static AudioClip Rumble()
        {
            // the footing going — seismic, from somewhere below
            float dur = 3.6f; var d = Buf(dur);
            var r = new System.Random(33); float lp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate, u = t / dur;
                // Raising the sine envelope to 1.6 narrows it, so the rumble builds and fades more
                // slowly at the ends than a plain sine.
                float env = Mathf.Pow(Mathf.Sin(Mathf.PI * u), 1.6f);
                // At 0.018 the low-pass follows the noise far more slowly than the other filters
                // here, leaving mostly sub-audible movement scaled up by 2.6.
                lp += (Noise(r) - lp) * 0.018f;           // very slow noise
                // two low tones under the noise
                float swell = 0.34f * Mathf.Sin(TwoPi * 31f * t);
                swell += 0.2f * Mathf.Sin(TwoPi * 47f * t);
                d[i] = (swell + lp * 2.6f) * env;
            }
            return Make("rumble", d);
        }

        static AudioClip Sizzle()
        {
            // fast, high-passed hiss over a short low thump.
            float dur = 1.1f; var d = Buf(dur);
            var r = new System.Random(34); float hp = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // The first difference of the noise removes its slow movement, leaving the hiss.
                float n = Noise(r); float x = n - hp; hp = n;     // high-passed
                // The second factor is a fast attack from zero so the hiss does not start with a
                // click, while the first sets the slow decay.
                float env = Mathf.Exp(-t * 3.2f) * (1 - Mathf.Exp(-t * 70f));
                d[i] = (x * 0.5f) * env + 0.5f * Mathf.Exp(-t * 22f) * Mathf.Sin(TwoPi * 96 * t);
            }
            return Make("sizzle", d);
        }

        static AudioClip Swell()
        {
            // a slow swell of four stacked tones with a gentle vibrato.
            float dur = 3.4f; var d = Buf(dur);
            float[] tones = { 220f, 330f, 440f, 660f };
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate, u = t / dur;
                // The 0.7 power moves the envelope's peak earlier: it reaches full level at u ≈
                // 0.37, about 1.26 s in, before the high note enters at 1.5 s.
                float env = Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.7f));
                env *= env;
                // The vibrato moves every partial's frequency by ±0.4%: vib is the integral of
                // 1 + 0.004·sin(2π·5.5t), the time that the phase runs on. Each higher partial is
                // weighted 1/(1+0.6k).
                float vib = t - 0.004f * Mathf.Cos(TwoPi * 5.5f * t) / (TwoPi * 5.5f);   // breathing
                float swell = 0;
                for (int k = 0; k < tones.Length; k++) swell += Mathf.Sin(TwoPi * tones[k] * vib) / (1f + k * 0.6f);
                // a higher note over the top, late
                float m = t > 1.5f ? Mathf.Sin(TwoPi * 880f * (t - 1.5f))
                        * Mathf.Exp(-(t - 1.5f) * 2.2f) : 0;
                d[i] = swell * 0.17f * env + m * 0.16f;
            }
            return Make("swell", d);
        }
    }
}
