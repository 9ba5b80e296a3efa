/*
 * Paints signs and posters into one shared 1024×1024 pixel buffer and uploads that buffer as a
 * single texture. Begin clears the buffer and the cache and opens the atlas. Sign and Poster then
 * reserve a rectangle for each new key through Alloc, paint into it, and cache its UV corners and
 * aspect. End builds Tex from the buffer and closes the atlas. From then on, any new key gets the
 * white fallback, and that fallback stays cached until the next Begin.
 */
using UnityEngine;

namespace SelvoVio
{
    // Один общий атлас на таблички, вывески и афиши. Каждая запись отдаёт аспект текста,
    // чтобы плоскость растягивали по нему без деформации.
    //
    // Атлас заполняется между Begin и End; записи кэшируются по ключу, а когда места
    // нет или атлас закрыт, запись получает белую заглушку.
    public static class SignAtlas
    {
        public const int Size = 1024;
        /// <summary>
        /// Gap left between packed rectangles. Sign also adds it to its inner padding.
        /// </summary>
        private const int Gutter = 4;
        public static Texture2D Tex;
        /// <summary>
        /// The CPU copy of the atlas. It exists only between Begin and End.
        /// </summary>
        private static Color32[] px;
        /// <summary>
        /// Shelf-packing cursor: cx is the next free x in the current row, cy is that row's bottom,
        /// and rowH is the tallest rectangle placed in it so far.
        /// </summary>
        private static int cx;
        private static int cy;
        private static int rowH;
        private static bool open;

        /// <summary>
        /// Where one packed rectangle sits in UV space, and its width-to-height ratio.
        /// </summary>
        private struct Entry
        {
            public Vector2 UV0;
            public Vector2 UV1;
            public float Aspect;
        }
        /// <summary>
        /// Maps drawing keys to entries, including white fallbacks. It is cleared only in Begin, so
        /// old UVs are never reused for a new texture.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Entry> cache =
            new System.Collections.Generic.Dictionary<string, Entry>();

        public static void Begin()
        {
            // Begin throws away the previous texture before a new atlas is built.
            if (Tex != null) { Gfx.ReleaseWorldTexture(Tex); Object.Destroy(Tex); }
            Tex = null;
            px = new Color32[Size * Size];
            // Unpainted texels stay fully transparent.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 0);
            // Белый угол 32x32 с нулевой альфой под запасную запись.
            for (int k = 0; k < 32; k++)
                for (int k2 = 0; k2 < 32; k2++)
                    px[k * Size + k2] = new Color32(255, 255, 255, 0);
            // Packing starts to the right of the white corner, after one gutter; the first row is at
            // least as tall as the corner, so the next row starts above it.
            cx = 32 + Gutter;
            // rowH starts at the corner's height, so the first row wraps above the white corner.
            cy = 0;
            rowH = 32;
            cache.Clear();
            open = true;
        }

        public static void End()
        {
            // Calling End twice, or without Begin, does nothing.
            if (!open) return;
            open = false;
            // Mipmaps are enabled, and the clamp wrap keeps edge texels from sampling the opposite
            // side.
            Tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, anisoLevel = 2 };
            Tex.SetPixels32(px);
            // The second argument drops the texture's readable CPU copy. Together with px being
            // nulled, this means nothing can be painted again until Begin.
            Tex.Apply(true, true);
            px = null;
        }

        /// <summary>
        /// Height used so far, including the current row.
        /// </summary>
        public static int UsedRows => cy + rowH;

        /// <summary>
        /// When the rectangle doesn't fit in the row's remaining width, a new row starts at x=0
        /// above the tallest item. For example, cx=900 and w=150 gives 900+150+4 &gt; 1024, so cx
        /// becomes 0 and cy becomes 0+32+4 = 36.
        /// </summary>
        private static bool Alloc(int w, int h, out int x, out int y)
        {
            if (cx + w + Gutter > Size) { cx = 0; cy += rowH + Gutter; rowH = 0; }
            // Fails only on height, leaving the caller to use the white fallback.
            if (cy + h + Gutter > Size) { x = y = 0; return false; }   // места нет
            x = cx; y = cy; cx += w + Gutter; if (h > rowH) rowH = h;
            return true;
        }

        /// <summary>
        /// Pixels outside the atlas are silently dropped, so the drawing code never needs to clip.
        /// </summary>
        private static void Put(int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= Size || y >= Size) return;
            px[y * Size + x] = c;
        }

        /// <summary>
        /// Alpha is always set to 255, so every painted pixel is opaque whatever alpha the input
        /// colour has.
        /// </summary>
        private static Color32 Mul(Color32 c, float k)
        {
            return new Color32((byte)Mathf.Clamp(c.r * k, 0, 255), (byte)Mathf.Clamp(c.g * k, 0, 255),
                               (byte)Mathf.Clamp(c.b * k, 0, 255), 255);
        }

        // Детерминированный хэш для пятен и выцветания.
        private static int Hash(int a, int b)
        {
            // Callers mask the result with 0xff to get noise in the range 0–255.
            int h = a * 73856093 ^ b * 19349663;
            h = (h ^ (h >> 13)) * 1540483477;
            return (h ^ (h >> 15)) & 0x7fffffff;
        }

        // Растровый шрифт 5x7: первый символ строки это буква, дальше семь рядов по пять точек
        // сверху вниз, 1 это точка. Незнакомые символы рисуются как "?".
        private static readonly string[] Font = {
            "А01110/10001/10001/11111/10001/10001/10001",
            "Б11111/10000/10000/11110/10001/10001/11110",
            "В11110/10001/10001/11110/10001/10001/11110",
            "Г11111/10000/10000/10000/10000/10000/10000",
            "Д00110/01010/01010/01010/01010/11111/10001",
            "Е11111/10000/10000/11110/10000/10000/11111",
            "Ё01010/11111/10000/11110/10000/10000/11111",
            "Ж10101/10101/10101/01110/10101/10101/10101",
            "З11110/00001/00001/01110/00001/00001/11110",
            "И10001/10001/10011/10101/11001/10001/10001",
            "Й01010/10001/10011/10101/11001/10001/10001",
            "К10001/10010/10100/11000/10100/10010/10001",
            "Л00111/01001/01001/01001/01001/01001/10001",
            "М10001/11011/10101/10101/10001/10001/10001",
            "Н10001/10001/10001/11111/10001/10001/10001",
            "О01110/10001/10001/10001/10001/10001/01110",
            "П11111/10001/10001/10001/10001/10001/10001",
            "Р11110/10001/10001/11110/10000/10000/10000",
            "С01110/10001/10000/10000/10000/10001/01110",
            "Т11111/00100/00100/00100/00100/00100/00100",
            "У10001/10001/10001/01111/00001/00001/01110",
            "Ф00100/01110/10101/10101/01110/00100/00100",
            "Х10001/10001/01010/00100/01010/10001/10001",
            "Ц10010/10010/10010/10010/10010/11111/00001",
            "Ч10001/10001/10001/01111/00001/00001/00001",
            "Ш10101/10101/10101/10101/10101/10101/11111",
            "Щ10101/10101/10101/10101/10101/11111/00001",
            "Ъ11000/01000/01000/01110/01001/01001/01110",
            "Ы10001/10001/10001/11001/10101/10101/11001",
            "Ь10000/10000/10000/11110/10001/10001/11110",
            "Э01110/10001/00001/01111/00001/10001/01110",
            "Ю10010/10101/10101/11101/10101/10101/10010",
            "Я01111/10001/10001/01111/00101/01001/10001",
            "001110/10001/10011/10101/11001/10001/01110",
            "100100/01100/00100/00100/00100/00100/01110",
            "201110/10001/00001/00010/00100/01000/11111",
            "311110/00001/00001/01110/00001/00001/11110",
            "400010/00110/01010/10010/11111/00010/00010",
            "511111/10000/11110/00001/00001/10001/01110",
            "600110/01000/10000/11110/10001/10001/01110",
            "711111/00001/00010/00100/01000/01000/01000",
            "801110/10001/10001/01110/10001/10001/01110",
            "901110/10001/10001/01111/00001/00010/01100",
            "-00000/00000/00000/11111/00000/00000/00000",
            ".00000/00000/00000/00000/00000/01100/01100",
            "!00100/00100/00100/00100/00100/00000/00100",
            ":00000/01100/01100/00000/01100/01100/00000",
            "/00001/00010/00010/00100/01000/01000/10000",
            "+00000/00100/00100/11111/00100/00100/00000",
            "?01110/10001/00001/00110/00100/00000/00100"
        };
        /// <summary>
        /// Maps each glyph's character to its seven rows joined by '/'.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<char, string> glyphs =
            new System.Collections.Generic.Dictionary<char, string>();
        static SignAtlas()
        {
            // If two table entries begin with the same character, the later one wins.
            for (int i = 0; i < Font.Length; i++) glyphs[Font[i][0]] = Font[i].Substring(1);
        }

        /// <summary>
        /// Each character takes 6·sc pixels (five dots plus one gap) and a space takes 4·sc; the
        /// final gap is subtracted. Two letters at sc=2 give 12+12−2 = 22. An empty string returns
        /// −sc.
        /// </summary>
        public static int TextWidth(string text, int sc)
        {
            int w = 0;
            for (int i = 0; i < text.Length; i++) w += (text[i] == ' ' ? 4 : 6) * sc;
            return w - sc;
        }

        /// <summary>
        /// y is the bottom of the glyph cell. The top font row is drawn at the highest y, which
        /// puts the text upright in texture space. Each dot becomes an sc×sc block, so at sc=2 the
        /// top row covers rows y+12 and y+13.
        /// </summary>
        private static void DrawText(string text, int x, int y, int sc, Color32 ink)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == ' ') { x += 4 * sc; continue; }
                string g;
                // This fallback depends on '?' being in the font table.
                if (!glyphs.TryGetValue(ch, out g)) g = glyphs['?'];
                var rows = g.Split('/');
                for (int y0 = 0; y0 < 7; y0++)
                    for (int x0 = 0; x0 < 5; x0++)
                        if (rows[y0][x0] == '1')
                            for (int sy = 0; sy < sc; sy++)
                                for (int sx = 0; sx < sc; sx++)
                                    Put(x + x0 * sc + sx, y + (6 - y0) * sc + sy, ink);
                x += 6 * sc;
            }
        }

        /// <summary>
        /// The UVs are pulled in by half a texel so that bilinear sampling stays inside the
        /// rectangle and does not pick up the gutter. For example, w=60 and h=20 give Aspect 3.
        /// </summary>
        private static Entry Make(int x, int y, int w, int h)
        {
            return new Entry
            {
                UV0 = new Vector2((x + 0.5f) / Size, (y + 0.5f) / Size),
                UV1 = new Vector2((x + w - 0.5f) / Size, (y + h - 0.5f) / Size),
                Aspect = (float)w / h
            };
        }

        /// <summary>
        /// Uses a square aspect of 1, whatever text was asked for.
        /// </summary>
        private static Entry WhiteEntry()
        {
            // Белый угол из Begin с отступом 4 пикселя внутрь.
            return new Entry { UV0 = new Vector2(4f / Size, 4f / Size),
                               UV1 = new Vector2(28f / Size, 28f / Size), Aspect = 1f };
        }

        public static void Sign(string text, Color32 board, Color32 ink, int scale,
                                out Vector2 uv0, out Vector2 uv1, out float aspect)
        {
            // The key uses only the RGB of both colours, so colours that differ only in alpha
            // share one entry.
            var key = "S|" + text + "|" + board.r + "," + board.g + "," + board.b + "|" +
                      ink.r + "," + ink.g + "," + ink.b + "|" + scale;
            Entry e;
            if (!cache.TryGetValue(key, out e))
            {
                // Example: two letters at scale 2 give pad 8 and framePad 7, so w = 22+16 = 38 and
                // h = 14+14 = 28.
                int pad = Gutter + scale * 2, framePad = 3 + scale * 2;
                int w = TextWidth(text, scale) + pad * 2;
                int h = 7 * scale + framePad * 2;
                // A closed or full atlas falls back to the white corner, and that result is cached
                // below like any other.
                if (!open || !Alloc(w, h, out int x, out int y)) { e = WhiteEntry(); }
                else
                {
                    var darker = Mul(board, 0.55f);
                    var lighter = Mul(board, 1.18f);
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            // Distance to the nearest border: 0–1 gives a dark frame, 2 a light
                            // inner line, and anything further in is the board.
                            int edge = Mathf.Min(Mathf.Min(xx, w - 1 - xx), Mathf.Min(yy, h - 1 - yy));
                            Color32 c;
                            if (edge < 2) c = darker;
                            else if (edge == 2) c = lighter;
                            else
                            {
                                // Лёгкий градиент по высоте плюс пятна.
                                float k = 0.92f + 0.12f * ((float)yy / h) + 0.05f * (((Hash(xx, yy + y) & 0xff) / 255f) - 0.5f);
                                c = Mul(board, k);
                            }
                            Put(x + xx, y + yy, c);
                        }
                    // The text starts inside the frame and padding, so it never overlaps the
                    // border.
                    DrawText(text, x + pad, y + framePad, scale, ink);
                    e = Make(x, y, w, h);
                }
                // Caching happens even for the white fallback.
                cache[key] = e;
            }
            uv0 = e.UV0; uv1 = e.UV1; aspect = e.Aspect;
        }

        // Афиши: заголовок, подпись, орнамент по остатку варианта от деления на три и две
        // штриховые линии внизу. Подписей меньше, чем заголовков, они идут по кругу.
        private static readonly string[] PosterHead =
        { "КИНО", "ЦИРК", "КОНЦЕРТ", "ВЫБОРЫ", "ТЕАТР", "ЯРМАРКА", "ЦЕНЫ", "ВНИМАНИЕ",
          "НЕ ГАСНИ", "ПОМОГИТЕ", "ИЩУ ЛЮДЕЙ", "ЖДИ СВЕТА" };
        private static readonly string[] PosterSub =
        { "СЕГОДНЯ", "ВХОД СВОБОДНЫЙ", "20:00", "ВСЕ НА РЫНОК", "БИЛЕТЫ", "ВЫХОД ЗАКРЫТ",
          "ОСТОРОЖНО", "ДОМ 12 КВ 7", "ТЕМНО", "ЛЮДИ ЖИВЫ" };
        public static int PosterVariants => PosterHead.Length;

        /// <summary>
        /// One cached poster per variant.
        /// </summary>
        public static void Poster(int variant, out Vector2 uv0, out Vector2 uv1, out float aspect)
        {
            // Any integer is wrapped into 0..11; for example, −1 gives ((−1 % 12) + 12) % 12 = 11.
            variant = ((variant % PosterHead.Length) + PosterHead.Length) % PosterHead.Length;
            // The key holds only the normalized variant, because the poster's look follows
            // entirely from it.
            var key = "P|" + variant;
            Entry e;
            if (!cache.TryGetValue(key, out e))
            {
                var head = PosterHead[variant];
                var sub = PosterSub[variant % PosterSub.Length];
                // Headings longer than eight characters are drawn at scale 1 so they stay narrow.
                int headScale = head.Length > 8 ? 1 : 2;
                // The wider of the two lines sets the width, plus 7 px on each side. Height is
                // fixed at 96.
                int w = Mathf.Max(TextWidth(head, headScale), TextWidth(sub, 1)) + 14;
                int h = 96;
                if (!open || !Alloc(w, h, out int x, out int y)) { e = WhiteEntry(); }
                else
                {
                    // Выцветшие бумага и краска.
                    var bg = new[] { new Color32(196, 188, 160, 255), new Color32(40, 70, 120, 255),
                                     new Color32(200, 170, 60, 255), new Color32(150, 44, 40, 255),
                                     new Color32(60, 90, 70, 255), new Color32(120, 110, 100, 255) };
                    var fg = new[] { new Color32(150, 30, 28, 255), new Color32(240, 236, 220, 255),
                                     new Color32(30, 28, 26, 255), new Color32(240, 230, 210, 255),
                                     new Color32(236, 230, 200, 255), new Color32(24, 24, 28, 255) };
                    // Because 5 and 6 share no factor, variants 0–5 each get a different colour
                    // pair: 0→1, 1→0, 2→5.
                    int bi = (variant * 5 + 1) % bg.Length;
                    var board = bg[bi]; var ink = fg[bi];
                    // С седьмого варианта объявления на бумаге: седьмое жёлтое, остальные серые, текст тёмный.
                    if (variant >= 7) { board = variant == 7 ? new Color32(206, 170, 50, 255)
                        : new Color32(168, 160, 138, 255); ink = new Color32(26, 24, 22, 255); }
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            // Выцветание: мелкий шум и пятна, темнеющие к низу листа; рамка в один пиксель.
                            float fade = 0.10f * ((Hash(xx, yy + variant * 131) & 0xff) / 255f);
                            // The stain term works in 5×7 blocks and removes up to 0.12, most
                            // strongly at yy=0. That keeps pal between about 0.78 and 1.0.
                            float pal = 0.9f + fade - 0.12f * (1 - (float)yy / h) * (((Hash(xx / 5, yy / 7 + variant) & 0xff) / 255f));
                            // The outermost pixel ring is drawn at half brightness.
                            bool rim = Mathf.Min(Mathf.Min(xx, w - 1 - xx), Mathf.Min(yy, h - 1 - yy)) < 1;
                            Put(x + xx, y + yy, rim ? Mul(board, 0.5f) : Mul(board, pal));
                        }
                    int x2 = x + (w - TextWidth(head, headScale)) / 2;
                    // The glyphs are 7·headScale tall, so the heading's top sits 6 px below the
                    // poster's top edge.
                    DrawText(head, x2, y + h - 7 * headScale - 6, headScale, ink);
                    var inkD = Mul(ink, 0.9f);
                    // These locals hide the static packing cursor cx and cy. They mark the
                    // ornament's centre, 50 px above the bottom, and leave packing untouched.
                    int cx = x + w / 2, cy = y + 50;
                    for (int ddx = -22; ddx <= 22; ddx++)
                        for (int ddy = -22; ddy <= 22; ddy++)
                        {
                            bool hit;
                            // The ring covers squared radii between 144 and 400, that is, radii
                            // from 12 to 20 pixels.
                            if (variant % 3 == 0) hit = ddx*ddx + ddy*ddy < 400 && ddx*ddx + ddy*ddy > 144; // кольцо
                            else if (variant % 3 == 1) hit = ddy > -18 && ddy < 18 && Mathf.Abs(ddx) < (18 - ddy) * 0.6f && Mathf.Abs(ddx) > (14 - ddy) * 0.6f - 3; // треуг.
                            else hit = (ddx + ddy) % 8 == 0 && Mathf.Abs(ddx) < 20 && Mathf.Abs(ddy) < 20; // сетка
                            if (hit) Put(cx + ddx, cy + ddy, inkD);
                        }
                    // The subtitle is drawn at scale 1, centred, with its bottom 16 px above the
                    // poster's base.
                    DrawText(sub, x + (w - TextWidth(sub, 1)) / 2, y + 16, 1, ink);
                    for (int line = 0; line < 2; line++)
                    {
                        // Two lines, at 6 and 11 px above the base, with a 6 px margin on each
                        // side.
                        int ly = y + 6 + line * 5;
                        for (int xx2 = 6; xx2 < w - 6; xx2++)
                            if ((Hash(xx2 / 3, line + variant * 7) & 3) != 0) Put(x + xx2, ly, Mul(ink, 1.25f));
                    }
                    e = Make(x, y, w, h);
                }
                // Caching happens even for the white fallback.
                cache[key] = e;
            }
            uv0 = e.UV0; uv1 = e.UV1; aspect = e.Aspect;
        }
    }
}
