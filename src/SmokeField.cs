using System;
using UnityEngine;

namespace SelvoVio
{
    // Дым из карт, повёрнутых к камере. Каждая карта несёт позицию, размер, поворот, кадр
    // атласа 2x2 и цвет; все карты собраны в один меш с вершинами в мировых координатах.
    public sealed class SmokeField
    {
        /// <summary>
        /// Filled by the caller. Its length is fixed by count.
        /// </summary>
        public readonly Puff[] Puffs;

        private readonly GameObject go;
        private readonly Mesh mesh;
        private readonly Material mat;
        private readonly Vector3[] verts;
        private readonly Vector2[] uvs;
        private readonly Color32[] cols;
        private readonly float[] keys;
        private readonly int[] order;

        private const int TileSize = 128;

        public float NearA = 1.2f;   // ближе этой дистанции карта не видна
        public float NearB = 5.0f;   // дальше этой дистанции карта видна полностью

        public SmokeField(Transform parent, Texture2D atlas, int count, int renderQueue, string name)
        {
            Puffs = new Puff[count];
            verts = new Vector3[count * 4];
            uvs = new Vector2[count * 4];
            cols = new Color32[count * 4];
            keys = new float[count];
            order = new int[count];

            var tris = new int[count * 6];
            for (int i = 0; i < count; i++)
            {
                // Two triangles 0-1-2 and 0-2-3 per card, matching the vertex order written in
                // Rebuild.
                int v = i * 4, t = i * 6;
                tris[t] = v; tris[t + 1] = v + 1; tris[t + 2] = v + 2;
                tris[t + 3] = v; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
            }

            mesh = new Mesh { name = "PG_" + name };
            mesh.MarkDynamic();
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.colors32 = cols;
            mesh.triangles = tris;
            // Вершины задаются в мировых координатах; большой ящик границ, чтобы меш не отсекался.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(2.0e4f, 2.0e4f, 2.0e4f));

            mat = Gfx.Unlit(Color.white, atlas, alpha: true);
            mat.renderQueue = renderQueue;
            go = Gfx.MeshObject(parent, mesh, mat, name);
            go.transform.localPosition = Vector3.zero;       // мировые координаты
            go.transform.localRotation = Quaternion.identity;
        }

        public void SetActive(bool on)
        {
            // Skips the call when the state would not change.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        public void Destroy()
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (mat != null) UnityEngine.Object.Destroy(mat);
        }

        // Перестройка геометрии: карты разворачиваются к камере с учётом её up. Дальние карты
        // идут первыми, чтобы ближние ложились поверх. Возвращает, сколько карт ушло в треугольники.
        public int Rebuild(Vector3 camPos, Quaternion camRot)
        {
            Vector3 rx = camRot * Vector3.right, ry = camRot * Vector3.up;
            int n = 0;
            for (int i = 0; i < Puffs.Length; i++)
            {
                // Invisible or tiny cards are left out before sorting.
                if (Puffs[i].Tint.a <= 0.002f || Puffs[i].Size <= 0.01f) continue;
                // Negative squared distance, so an ascending sort puts the farthest card first.
                keys[n] = -(Puffs[i].Pos - camPos).sqrMagnitude;
                order[n] = i;
                n++;
            }
            // Сортировка пары массивов ключ-индекс.
            Array.Sort(keys, order, 0, n);
            // Вблизи камеры карта плавно гаснет, чтобы проход сквозь дым не закрывал обзор.
            int k = 0;
            for (int j = 0; j < n; j++)
            {
                var p = Puffs[order[j]];
                // Fade by real distance: with NearA 1.2 and NearB 5.0, a card 3.1 away gets t =
                // 0.5 and factor 0.5.
                float s = Smooth(NearA, NearB, Mathf.Sqrt(-keys[j]));
                float a = p.Tint.a * s;
                if (a <= 0.002f) continue;
                float r = p.Roll * Mathf.Deg2Rad;
                float cr = Mathf.Cos(r), sr = Mathf.Sin(r);
                Vector3 halfRight = (rx * cr + ry * sr) * (p.Size * 0.5f);   // размах
                Vector3 halfUp = (-rx * sr + ry * cr) * (p.Size * 0.5f);     // крутится квадрат
                int v = k * 4;
                verts[v] = p.Pos - halfRight - halfUp;
                verts[v + 1] = p.Pos - halfRight + halfUp;
                verts[v + 2] = p.Pos + halfRight + halfUp;
                verts[v + 3] = p.Pos + halfRight - halfUp;
                // Bit 0 of Tile picks the column and bit 1 the row, e.g. tile 3 starts at (0.5,
                // 0.5). Higher bits are ignored.
                float uo = (p.Tile & 1) * 0.5f, vo = ((p.Tile >> 1) & 1) * 0.5f;
                // An inset of 0.004, about one pixel in the 256-pixel atlas, so filtering does not
                // bleed in the neighbouring tile.
                uvs[v] = new Vector2(uo + 0.004f, vo + 0.004f);
                uvs[v + 1] = new Vector2(uo + 0.004f, vo + 0.5f - 0.004f);
                uvs[v + 2] = new Vector2(uo + 0.5f - 0.004f, vo + 0.5f - 0.004f);
                uvs[v + 3] = new Vector2(uo + 0.5f - 0.004f, vo + 0.004f);
                var col = new Color32((byte)Mathf.Clamp(p.Tint.r * 255f, 0f, 255f),
                                      (byte)Mathf.Clamp(p.Tint.g * 255f, 0f, 255f),
                                      (byte)Mathf.Clamp(p.Tint.b * 255f, 0f, 255f),
                                      (byte)Mathf.Clamp(a * 255f, 0f, 255f));
                cols[v] = col; cols[v + 1] = col; cols[v + 2] = col; cols[v + 3] = col;
                k++;
            }
            // Unused quads have zero area, so their stale UVs and colours never show.
            for (int v = k * 4; v < verts.Length; v++) verts[v] = camPos; // лишние карты схлопываются в точку
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.colors32 = cols;
            // The box is centred on the camera, so the cards stay inside it as the camera moves.
            mesh.bounds = new Bounds(camPos, new Vector3(2.0e4f, 2.0e4f, 2.0e4f));
            return k;   // карт, ушедших в треугольники
        }

        /// <summary>
        /// Five octaves divided by their weight sum, so the result stays in the PerlinNoise range.
        /// </summary>
        private static float Fbm(float x, float y)
        {
            float v = 0f, amp = 0.5f, freq = 1f, sum = 0f;
            for (int o = 0; o < 5; o++)
            {
                v += amp * Mathf.PerlinNoise(x * freq, y * freq);
                sum += amp;
                amp *= 0.52f;
                freq *= 2.03f;
            }
            return v / sum;
        }

        /// <summary>
        /// a and b must differ, or the division is by zero.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Атлас 2x2 карточек дыма по TileSize пикселей. Высота клуба это круг плюс шум
        // с искажением области; яркость берётся из освещения по нормалям высоты, альфа это
        // маска клуба, гаснущая к краю карточки.
        public static Texture2D MakeAtlas()
        {
            int G = TileSize;
            // A 256x256 atlas without mips.
            var tex = new Texture2D(G * 2, G * 2, TextureFormat.RGBA32, false);
            var px = new Color32[G * 2 * G * 2];
            // Высоты с полем в один пиксель по краям для центральных разностей.
            float[] hgt = new float[(G + 2) * (G + 2)];
            Vector3 light = new Vector3(0.45f, 0.55f, 0.7f).normalized;
            for (int ti = 0; ti < 4; ti++)
            {
                // A different noise offset per tile, so the four tiles differ.
                float ox = 3.7f + ti * 13.1f, oz = 9.2f + ti * 7.7f;
                for (int t = -1; t <= G; t++)
                    for (int s = -1; s <= G; s++)
                    {
                        // Pixel centres mapped to -1..1 across the tile.
                        float cu = (s + 0.5f) / G * 2f - 1f, cv = (t + 0.5f) / G * 2f - 1f;
                        float r = Mathf.Sqrt(cu * cu + cv * cv);
                        float warpU = Fbm(cu * 1.3f + ox + 5.2f, cv * 1.3f + oz + 1.3f) - 0.5f;
                        float warpV = Fbm(cu * 1.3f + ox + 8.1f, cv * 1.3f + oz + 3.7f) - 0.5f;
                        // warpU and warpV warp the coordinates of billow, breaking the round shape into
                        // billows.
                        float billow = Fbm(cu * 2.1f + warpU * 1.8f + ox, cv * 2.1f + warpV * 1.8f + oz);
                        // The base dome (0.95 - r) is positive inside radius 0.95. Noise pushes
                        // the outline in and out.
                        hgt[(t + 1) * (G + 2) + (s + 1)] = (0.95f - r) * 1.25f + (billow - 0.5f) * 1.4f;
                    }
                for (int t = 0; t < G; t++)
                    for (int s = 0; s < G; s++)
                    {
                        float cu = (s + 0.5f) / G * 2f - 1f, cv = (t + 0.5f) / G * 2f - 1f;
                        float r = Mathf.Sqrt(cu * cu + cv * cv);
                        int o = (t + 1) * (G + 2) + (s + 1);
                        float h = hgt[o];
                        // Alpha rises with height over 0..0.42 and is forced to zero from radius
                        // 0.84 to 1, so the tile's square edge never shows.
                        float w = Smooth(0f, 0.42f, h) * (1f - Smooth(0.84f, 1f, r));
                        // Central differences across two pixels give the height slope used as the
                        // normal.
                        float spx = (hgt[o + 1] - hgt[o - 1]) * G * 0.25f;
                        float spz = (hgt[o + G + 2] - hgt[o - (G + 2)]) * G * 0.25f;
                        float ndotl = Mathf.Clamp01(Vector3.Dot(new Vector3(-spx * 0.35f, -spz * 0.35f, 1f).normalized, light));
                        float thin = 1f - Smooth(0.1f, 0.9f, w);
                        // Thin parts, where w is low, are brightened, so puff edges read lighter
                        // than the lit core.
                        byte L = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.25f + 0.6f * ndotl * (1f - 0.55f * w) + 0.25f * thin) * 255f);
                        // Tile placement uses the same bits as the UV offsets in Rebuild.
                        int pu = (ti & 1) * G + s, pv = ((ti >> 1) & 1) * G + t;
                        px[pv * G * 2 + pu] = new Color32(L, L, L, (byte)Mathf.RoundToInt(w * 255f));
                    }
            }
            tex.SetPixels32(px);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply(false);
            return tex;
        }

        public struct Puff
        {
            public Vector3 Pos;
            public float Size;
            public float Roll;
            public int Tile;
            public Color Tint; // цвет вершин; альфа ещё гасится вблизи камеры
        }
    }
}
