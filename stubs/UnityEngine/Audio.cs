// Stand-in for Unity's engine: audio. Clips keep their samples and sources keep their play
// state on the frame clock; nothing is heard, no sound device is driven.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    /// <summary>
    /// Generic is 0 here, while Unity's enum starts with Off, so the int values of these presets
    /// differ from Unity's.
    /// </summary>
    public enum AudioReverbPreset { Generic, StoneCorridor }

    public static class AudioSettings
    {
        // The mixer clock follows the unscaled frame clock.
        public static double dspTime => Time.unscaledTime;
    }

    public sealed class AudioClip : Object
    {
        float[] data;   // interleaved samples
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip c = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            c.name = name;
            c.data = new float[lengthSamples * channels];
            return c;
        }

        // Offsets count sample frames; data past the clip's end wraps to its start.
        public bool SetData(float[] values, int offsetSamples)
        {
            for (int i = 0; i < values.Length; i++)
                data[(offsetSamples * channels + i) % data.Length] = values[i];
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> all = new List<AudioSource>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        // Playback position in the clip, in seconds.
        public float time { get; set; }

        bool playing, paused;
        double startAt = -1;     // dspTime of a scheduled start, -1 when none
        float oneShotLeft;       // clip seconds left of the longest one-shot

        public bool isPlaying => !paused && (playing || oneShotLeft > 0f);

        internal override void OnAttached()
        {
            all.Add(this);
        }

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            paused = false;
            startAt = -1;
        }

        public void PlayScheduled(double dspStart)
        {
            Play();
            if (playing) startAt = dspStart;
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            // volumeScale is ignored here, while in Unity it scales the one-shot's volume; nothing
            // is heard in either case in this stub.
            if (oneShot != null) oneShotLeft = Mathf.Max(oneShotLeft, oneShot.length);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            startAt = -1;
            oneShotLeft = 0f;
            time = 0f;
        }

        public void Pause()
        {
            paused = true;
        }

        public void UnPause()
        {
            paused = false;
        }

        // Called by the player loop once a frame, after LateUpdate.
        internal static void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                AudioSource s = all[i];
                if (s == null) { all.RemoveAt(i); continue; }
                if (s.paused) continue;
                s.oneShotLeft = Mathf.Max(0f, s.oneShotLeft - dt * s.pitch);
                if (!s.playing) continue;
                float run = dt;
                if (s.startAt >= 0)
                {
                    // A scheduled source sounds from its start time on, possibly mid-frame.
                    float late = (float)(AudioSettings.dspTime - s.startAt);
                    if (late <= 0f) continue;
                    run = Mathf.Min(dt, late);
                    s.startAt = -1;
                }
                s.time += run * s.pitch;
                float len = s.clip != null ? s.clip.length : 0f;
                if (s.time < len) continue;
                if (s.loop && len > 0f) s.time %= len;
                else { s.playing = false; s.time = 0f; }
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>
        /// This is a plain value that Tick never reads, while in Unity it scales all audio output.
        /// </summary>
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioReverbZone : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
    }
}
