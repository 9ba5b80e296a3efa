// Stand-in for Unity's engine: Resources. Assets live as files under Resources/ next to the built
// assembly (copied there from src/Resources); of them only WAV clips are loaded by path.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        // The live objects of a type (destroyed ones left out).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return new List<T>(Object.Live<T>()).ToArray();
        }

        // An AudioClip from Resources/<path>.wav (PCM, 8 or 16 bit), the same object on each
        // load; null for a missing file or another asset type.
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(AudioClip)) return null;
            AudioClip clip;
            if (clips.TryGetValue(path, out clip) && clip != null) return clip as T;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".wav");
            if (!File.Exists(file)) return null;
            clip = ReadWav(File.ReadAllBytes(file), Path.GetFileName(path));
            clips[path] = clip;
            return clip as T;
        }

        static AudioClip ReadWav(byte[] b, string name)
        {
            int channels = 1, rate = 0, bits = 16, at = 12;
            while (at + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                at += 8;
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(b, at + 2);
                    rate = BitConverter.ToInt32(b, at + 4);
                    bits = BitConverter.ToInt16(b, at + 14);
                }
                else if (id == "data")
                {
                    int bytes = bits / 8, frames = Math.Min(size, b.Length - at) / (bytes * channels);
                    float[] data = new float[frames * channels];
                    for (int i = 0; i < data.Length; i++)
                        data[i] = bits == 8 ? (b[at + i] - 128) / 128f : BitConverter.ToInt16(b, at + 2 * i) / 32768f;
                    AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                at += size + (size & 1);
            }
            return null;
        }
    }
}
