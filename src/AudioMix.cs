/*
 * Keeps a static registry of audio sources, each with its own volume and a bus, and sets every
 * source's volume to its own volume times the matching GameSettings bus level. Register and
 * SetVolume apply the result at once. Any active instance's LateUpdate reapplies all voices each
 * frame, so changes to the settings reach every sound, and voices whose source has been destroyed
 * are dropped. The static collections are shared by all instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>Applies player-controlled volume groups without rewiring every sound instance.</summary>
    [DefaultExecutionOrder(1000)]
    public sealed class AudioMix : MonoBehaviour
    {
        static readonly List<Voice> voices = new List<Voice>();
        static readonly Dictionary<AudioSource, Voice> bySource = new Dictionary<AudioSource, Voice>();

        public static int VoiceCount => voices.Count;

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so the shared collections
        /// start empty each play session even if statics outlive the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            voices.Clear();
            bySource.Clear();
        }

        public static void Register(AudioSource source, AudioBus bus, float volume)
        {
            Voice voice = new Voice { Source = source, Bus = bus, Volume = Mathf.Clamp01(volume) };
            voices.Add(voice);
            // Registering the same source again adds a second list entry, while the lookup keeps
            // only the newest voice.
            bySource[source] = voice;
            Apply(voice);
        }

        public static float Volume(AudioSource source)
        {
            if (source == null) return 0;
            return bySource.TryGetValue(source, out Voice voice) ? voice.Volume : source.volume;
        }

        public static void SetVolume(AudioSource source, float volume)
        {
            if (source == null) return;
            if (!bySource.TryGetValue(source, out Voice voice))
            {
                source.volume = Mathf.Clamp01(volume);
                return;
            }
            voice.Volume = Mathf.Clamp01(volume);
            Apply(voice);
        }

        static void Apply(Voice voice)
        {
            float bus = voice.Bus == AudioBus.Ambience ? GameSettings.AmbienceVolume
                : voice.Bus == AudioBus.Interface ? GameSettings.InterfaceVolume : GameSettings.EffectsVolume;
            float output = voice.Volume * Mathf.Clamp01(bus);
            // Output starts at -1, so the first Apply always writes. After that, a change smaller
            // than 0.000001 is skipped. Example: Volume 0.5 on a bus at 0.8 gives 0.4.
            if (Mathf.Abs(output - voice.Output) < 0.000001f) return;
            voice.Output = output;
            voice.Source.volume = output;
        }

        public static void ApplyAll()
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = voices.Count - 1; i >= 0; i--)
            {
                Voice voice = voices[i];
                if (voice.Source == null) { bySource.Remove(voice.Source); voices.RemoveAt(i); }
                else Apply(voice);
            }
        }

        void LateUpdate() => ApplyAll();

        public static void AddTunnelZone(Transform parent)
        {
            GameObject z = new GameObject("TunnelReverb");
            z.transform.SetParent(parent, false);
            // Set in world space after parenting, so the zone stays at this point whatever the
            // parent's transform.
            z.transform.position = new Vector3(204, 2, 246);
            AudioReverbZone r = z.AddComponent<AudioReverbZone>();
            r.reverbPreset = AudioReverbPreset.StoneCorridor;
            r.minDistance = 5; r.maxDistance = 20;
        }

        sealed class Voice
        {
            public AudioSource Source;
            public AudioBus Bus;
            public float Volume;
            public float Output = -1;
        }
    }
}
