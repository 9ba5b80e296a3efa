using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Deterministic value noise. `ValueTile` wraps at integer periods so a
    /// texture generated with periodX == width tiles seamlessly on X (and the
    /// same for Y). Pure and static.
    /// </summary>
    public static class Noise
    {
        /// <summary>
        /// Integer products wrap silently in C#'s default unchecked context, so any coordinates and
        /// seed are valid. Masking the sign bit keeps the result between 0 and 1.
        /// </summary>
        public static float Hash(int x, int y, int seed)
        {
            int h = x * 374761393 + y * 668265263 + seed * 1274126177;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0x7fffffff) * (1.0f / 2147483647.0f);
        }

        /// <summary>
        /// C#'s % keeps the dividend's sign, so -1 % 4 is -1; adding the period maps it to 3. A
        /// period of zero throws DivideByZeroException.
        /// </summary>
        static int Wrap(int i, int period)
        {
            int m = i % period;
            return m < 0 ? m + period : m;
        }

        public static float Value(float x, float y, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            // Smoothstep 3x²-2x³ has zero slope at both cell edges, so cells join without creases.
            // For example, xf = 0.5 gives u = 0.5.
            float u = xf * xf * (3 - 2 * xf), v = yf * yf * (3 - 2 * yf);
            float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed);
            float c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }

        /// <summary>2D value noise periodic in both axes (period in lattice cells).</summary>
        public static float ValueTile(float x, float y, int periodX, int periodY, int seed)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            float u = xf * xf * (3 - 2 * xf), v = yf * yf * (3 - 2 * yf);
            // Wrapping the lattice indices makes index periodX the same corner as 0, so the edge
            // cells blend back into the first column.
            int x0 = Wrap(xi, periodX), x1 = Wrap(xi + 1, periodX);
            int y0 = Wrap(yi, periodY), y1 = Wrap(yi + 1, periodY);
            float a = Hash(x0, y0, seed), b = Hash(x1, y0, seed);
            float c = Hash(x0, y1, seed), d = Hash(x1, y1, seed);
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }

        /// <summary>Tiling fbm sampled at (u,v) in [0,1). Seamless.</summary>
        public static float FbmTile(float u, float v, int baseFreq, int octaves, int seed)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            int f = baseFreq;
            // Octave i runs at baseFreq·2^i with its period equal to that frequency, so each
            // octave covers whole periods across [0,1). For example, base 4 with 3 octaves gives
            // 4, 8 and 16, weights 0.5, 0.25 and 0.125, and norm 0.875.
            for (int i = 0; i < octaves; i++)
            {
                sum += amp * ValueTile(u * f, v * f, f, f, seed + i * 17);
                norm += amp; amp *= 0.5f; f *= 2;
            }
            // With zero octaves this is 0/0, which gives NaN.
            return sum / norm;
        }

        /// <summary>Fill a float[n*n] field with seamless tiling fbm.</summary>
        public static float[] Field(int n, int baseFreq, int octaves, int seed)
        {
            var a = new float[n * n];
            float inv = 1f / n;
            // Samples run from 0 to (n-1)/n and never reach 1, so the last column's right
            // neighbour is column 0.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    a[y * n + x] = FbmTile(x * inv, y * inv, baseFreq, octaves, seed);
            return a;
        }

        /// <summary>
        /// Field of an axis-stretched tiling signal: frequency freqX horizontally,
        /// freqY vertically. Still seamless in both directions.
        /// </summary>
        public static float[] FieldStretched(int n, int freqX, int freqY, int seed)
        {
            var a = new float[n * n];
            float inv = 1f / n;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // two octaves of the stretched signal
                    float s = ValueTile(x * inv * freqX, y * inv * freqY, freqX, freqY, seed);
                    float d = ValueTile(x * inv * freqX * 2, y * inv * freqY * 2, freqX * 2, freqY * 2, seed + 5);
                    // The base octave is weighted 2:1 over the doubled one, and dividing by 3
                    // keeps the result in the hash range.
                    a[y * n + x] = (s * 2f + d) / 3f;
                }
            return a;
        }

        /// <summary>Bilinear sample of a tiling field at normalised (u,v), wrapping both ways.</summary>
        public static float Sample(float[] field, int n, float u, float v)
        {
            float x = u * n, y = v * n;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float xf = x - x0, yf = y - y0;
            // Out-of-range u and v wrap too. For n = 64 and u = 0.999, x is 63.94, so it blends
            // column 63 with column 0.
            int x1 = Wrap(x0 + 1, n), y1 = Wrap(y0 + 1, n);
            x0 = Wrap(x0, n); y0 = Wrap(y0, n);
            float a = field[y0 * n + x0], b = field[y0 * n + x1];
            float c = field[y1 * n + x0], d = field[y1 * n + x1];
            return a + (b - a) * xf + (c - a) * yf + (a - b - c + d) * xf * yf;
        }
    }
}
