/*
 * Keeps a registry of light sources that other code adds and removes, and answers two questions
 * from it. Sample sums the falloff-weighted intensity at a point on the CPU. PushToShaders selects
 * up to sixteen sources and writes them into two global shader arrays. Registration skips
 * duplicates and ignores null. The sort in PushToShaders reads the shared sortOrigin field, so
 * that field must be set just before sorting.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SelvoVio
{
    /// <summary>
    /// Общее световое поле. Источники света регистрируются сами, а шейдеры получают
    /// до шестнадцати ближайших источников с позицией, радиусом и цветом.
    /// </summary>
    public static class LightField
    {
        public const int MaxShaderLights = 16;

        static readonly List<ILightSource> sources = new List<ILightSource>(64);
        /// <summary>
        /// Reused candidate list for PushToShaders, rebuilt on each call.
        /// </summary>
        static readonly List<ILightSource> scratch = new List<ILightSource>(64);
        static readonly Vector4[] posArr = new Vector4[MaxShaderLights];
        static readonly Vector4[] colArr = new Vector4[MaxShaderLights];
        /// <summary>
        /// The delegate is cached so that Sort calls do not create a new one. CompareByDist takes
        /// its origin from sortOrigin because a Comparison receives only the two items.
        /// </summary>
        static readonly System.Comparison<ILightSource> byDist = CompareByDist;
        /// <summary>
        /// -1 marks property IDs that have not been looked up yet; ResetStatics restores it so they
        /// are fetched again.
        /// </summary>
        static int idPos = -1;
        static Vector3 sortOrigin;
        static int idCol;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            sources.Clear();
            scratch.Clear();
            idPos = -1;
        }

        public static void Register(ILightSource s)
        {
            if (s == null)
                return;
            // Contains is a linear scan that keeps each source in the list at most once.
            if (!sources.Contains(s))
                sources.Add(s);
        }

        public static void Unregister(ILightSource s)
        {
            sources.Remove(s);
        }

        public static void Clear()
        {
            sources.Clear();
        }

        public static int Count { get { return sources.Count; } }

        /// <summary>Квадратичный спад до нуля на заданном радиусе.</summary>
        public static float Falloff(float dist, float radius)
        {
            if (radius <= 0.001f || dist >= radius)
                return 0f;
            // Example: a distance of 2 and a radius of 4 give k 0.5 and a factor of 0.25; at the
            // radius and beyond, the result is 0.
            float k = 1f - dist / radius;
            return k * k;
        }

        /// <summary>
        /// Суммарный вклад источников света в точке <paramref name="p"/>,
        /// исключая <paramref name="ignore"/>.
        /// </summary>
        public static float Sample(Vector3 p)
        {
            return Sample(p, null);
        }

        public static float Sample(Vector3 p, ILightSource ignore)
        {
            float sum = 0f;
            for (int i = 0; i < sources.Count; i++)
            {
                ILightSource src = sources[i];
                // ignore lets a source measure the light around it without counting itself; null
                // ignores nothing.
                if (src == ignore)
                    continue;
                float intensity = src.LightIntensity;
                if (intensity <= 0.001f)
                    continue;
                float d = (src.LightPosition - p).magnitude;
                sum += intensity * Falloff(d, src.LightRadius);
            }
            return sum;
        }

        /// <summary>
        /// Загружает в шейдеры до MaxShaderLights источников света: <paramref name="first"/> занимает
        /// индекс 0, остальные сортируются по расстоянию до камеры за вычетом половины радиуса.
        /// Цвет уже умножен на интенсивность, пустые слоты обнулены.
        /// </summary>
        public static void PushToShaders(Vector3 camPos, ILightSource first)
        {
            if (idPos < 0)
            {
                idPos = Shader.PropertyToID("_PG_Lights");
                idCol = Shader.PropertyToID("_PG_LightColors");
            }

            scratch.Clear();
            for (int i = 0; i < sources.Count; i++)
            {
                ILightSource s = sources[i];
                if (s == first)
                    continue;
                // These thresholds (0.01 and 0.1) are stricter than Sample's 0.001, and they are
                // not applied to first, which gets slot 0 whenever it is non-null.
                if (s.LightIntensity <= 0.01f || s.LightRadius <= 0.1f)
                    continue;
                scratch.Add(s);
            }
            sortOrigin = camPos;
            scratch.Sort(byDist);

            int n = 0;
            // When first is null, all sixteen slots go to the sorted candidates.
            if (first != null) { Fill(n, first); n++; }
            for (int i = 0; i < scratch.Count && n < MaxShaderLights; i++) { Fill(n, scratch[i]); n++; }
            for (; n < MaxShaderLights; n++)
            {
                // Unused slots get zero radius in w and zero colour, while filled slots have
                // colour w set to 1.
                posArr[n] = Vector4.zero;
                colArr[n] = Vector4.zero;
            }
            Shader.SetGlobalVectorArray(idPos, posArr);
            Shader.SetGlobalVectorArray(idCol, colArr);
        }

        static void Fill(int n, ILightSource s)
        {
            Vector3 pos = s.LightPosition;
            posArr[n] = new Vector4(pos.x, pos.y, pos.z, s.LightRadius);
            Color c = s.LightColor;
            float intensity = s.LightIntensity;
            colArr[n] = new Vector4(c.r * intensity, c.g * intensity, c.b * intensity, 1f);
        }

        static int CompareByDist(ILightSource a, ILightSource b)
        {
            // Half the radius is subtracted so big lights rank nearer. One 10 units away with
            // radius 8 scores 6 and beats one 7 units away with radius 0.5, which scores 6.75.
            float da = (a.LightPosition - sortOrigin).magnitude - a.LightRadius * 0.5f;
            float db = (b.LightPosition - sortOrigin).magnitude - b.LightRadius * 0.5f;
            return da.CompareTo(db);
        }
    }
}
