/*
 * Builds a fixed 40 by 68 cell street grid once, then answers walkability, progress, district and
 * path queries on it in world metres. Build first runs Layout to paint cell kinds, walls and point
 * lists, then ComputeFields derives DistBus, MaxDist and District from that layout, so every query
 * depends on Build having run. Blocked marks board-wall cells separately from Kind, which lets
 * IsRoad, LineClear and FindPath either honour walls or pass through them. FindPath runs Dijkstra
 * over cell ids x*H+z with static buffers that are reinitialised on each call, then straightens
 * the resulting cell chain with LineClear through Smooth.
 */
using System.Collections.Generic;

namespace SelvoVio
{
    // Карта ночного города. Сетка ячеек 40×68, Cell=6 м. Строится кодом.
    // Координаты: cx = floor(x/6) в [0,39], cz = floor(z/6) в [0,67].
    public static class CityMap
    {
        public const float Cell = 6f;
        public const int W = 40, H = 68;

        // Вид ячейки
        public const byte Building = 0;
        public const byte Street = 1;
        public const byte Alley = 2;
        public const byte Plaza = 3;
        public const byte Tunnel = 4;

        /// <summary>
        /// Indexed [cx, cz] and holds one of the five kind constants above; any cell Layout does
        /// not paint keeps the default 0, which is Building.
        /// </summary>
        public static readonly byte[,] Kind = new byte[W, H];
        public static readonly byte[,] District = new byte[W, H]; // 0 Z 1 T 2 I 3 N
        /// <summary>
        /// Filled by ComputeFields as 6 m per 4-neighbour step outward from the bus cell over
        /// non-Building cells; cells it cannot reach keep Inf.
        /// </summary>
        public static readonly float[,] DistBus = new float[W, H]; // метров до шоссе
        public static readonly bool[,] Blocked = new bool[W, H];  // занято клеткой Wall
        /// <summary>
        /// Denominator for progress: the DistBus value at the start cell, forced to 1 when that
        /// value is unreachable or below 1.
        /// </summary>
        public static float MaxDist = 1;

        public static readonly List<CellRect> Walls = new List<CellRect>(); // дощатые стены
        public static readonly List<CellPos> Hearths = new List<CellPos>();
        public static readonly List<CellPos> Survivors = new List<CellPos>();
        public static readonly List<CellPos> Generators = new List<CellPos>();
        public static readonly List<CellPos> Pizzas = new List<CellPos>();

        // Якоря в ячейках
        public static int StartX, StartZ;
        public static int BusX, BusZ;
        public static CellRect Station, ExitRoad;

        /// <summary>
        /// Guards Layout and ComputeFields, which append to the point and wall lists and would
        /// duplicate every entry if they ran a second time.
        /// </summary>
        static bool built;
        const float Inf = 1e9f;

        public static void Build()
        {
            if (!built)
            {
                built = true;
                Layout();
                ComputeFields();
            }
            // ResetWalls only sets cells to true, so any wall cell cleared elsewhere since the
            // last Build is re-marked from the Walls list.
            ResetWalls(); // стены восстанавливаются и при повторном запуске
        }

        // Заново помечает все клетки дощатых стен.
        public static void ResetWalls()
        {
            for (int i = 0; i < Walls.Count; i++)
            {
                CellRect r = Walls[i];
                for (int x = r.X0; x <= r.X1; x++)
                    for (int z = r.Z0; z <= r.Z1; z++) Blocked[x, z] = true;
            }
        }

        // ---------------------------------------------------------------- разметка

        static void Fill(int x0, int z0, int x1, int z1, byte k)
        {
            // Each cell is clipped to the grid, so rectangles may overhang the edges; a reversed
            // range such as x0 > x1 paints nothing.
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (x >= 0 && x < W && z >= 0 && z < H) Kind[x, z] = k;
        }

        /// <summary>
        /// Records the rectangle for ResetWalls and blocks it at once. It indexes Blocked directly,
        /// so coordinates must lie inside the grid. Kind is left unchanged, so the cell still
        /// counts as road when walls are ignored.
        /// </summary>
        static void Wall(int x0, int z0, int x1, int z1)
        {
            Walls.Add(new CellRect(x0, z0, x1, z1));
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++) Blocked[x, z] = true;
        }

        /// <summary>
        /// Paints a hand-placed map from south (low cz) to north and sets the anchor cells. Later
        /// Fill calls overwrite earlier ones, and Station and ExitRoad repeat the rectangles filled
        /// just before them.
        /// </summary>
        static void Layout()
        {
            // --- Юг: родной порт и переправа ---
            Fill(2, 2, 9, 8, Plaza);
            Fill(5, 9, 6, 24, Street);          // причал
            Fill(2, 25, 11, 29, Plaza);         // пост лоцмана

            Fill(2, 9, 2, 24, Alley);
            Fill(7, 14, 10, 14, Alley);         // поперечная

            Fill(8, 19, 8, 24, Alley);
            Fill(4, 30, 4, 38, Alley);
            Fill(4, 38, 9, 38, Alley);          // перемычка
            Fill(9, 30, 9, 38, Alley);

            // Набережная (cz 27..28)
            Fill(12, 27, 29, 28, Street);
            Wall(20, 27, 20, 28);
            Fill(16, 29, 16, 31, Alley);

            Fill(25, 23, 25, 26, Alley);

            // Парк
            Fill(30, 24, 37, 31, Plaza);
            Fill(30, 20, 30, 23, Alley);
            Fill(22, 29, 22, 33, Alley);
            Fill(22, 33, 27, 33, Alley);

            Fill(27, 29, 27, 33, Alley);

            // Восток
            Fill(33, 32, 34, 47, Street);
            // Painted after the Street strip 33..34 × 32..47, so these cells end up as Tunnel;
            // swapping the two calls would erase the tunnel.
            Fill(33, 38, 34, 43, Tunnel);       // туннель
            Fill(35, 36, 37, 36, Alley);        // перемычка
            Fill(28, 34, 32, 34, Alley);
            Fill(28, 34, 28, 46, Alley);
            Fill(28, 46, 32, 46, Alley);        // развилка
            Fill(30, 48, 37, 53, Plaza);        // аэропорт
            Fill(14, 50, 29, 51, Street);
            Wall(22, 50, 22, 51);
            Fill(16, 46, 16, 49, Alley);
            Fill(21, 52, 21, 53, Alley);
            Fill(26, 52, 26, 54, Alley);
            Fill(18, 54, 26, 54, Alley);
            Fill(18, 52, 18, 54, Alley);

            // Центр
            Fill(8, 48, 13, 55, Plaza);
            Fill(4, 50, 7, 50, Alley);
            Fill(10, 56, 11, 59, Street);

            // Станция и выезд
            Fill(3, 60, 18, 65, Plaza);
            Fill(19, 62, 22, 62, Alley);
            Fill(10, 66, 11, 67, Street);
            Station = new CellRect(3, 60, 18, 65);
            ExitRoad = new CellRect(10, 66, 11, 67);
            StartX = 5; StartZ = 6;
            BusX = 10; BusZ = 63;

            // --- Очаги ---
            Hearths.Add(new CellPos(4, 7));     // родной порт
            Hearths.Add(new CellPos(3, 26));    // пост лоцмана
            Hearths.Add(new CellPos(31, 25));   // парк
            Hearths.Add(new CellPos(31, 49));   // аэропорт

            // --- Выжившие ---
            Survivors.Add(new CellPos(6, 13));
            Survivors.Add(new CellPos(2, 17));
            Survivors.Add(new CellPos(8, 20));
            Survivors.Add(new CellPos(7, 38));
            Survivors.Add(new CellPos(34, 27));
            Survivors.Add(new CellPos(24, 33));
            Survivors.Add(new CellPos(37, 36));
            Survivors.Add(new CellPos(28, 40));
            Survivors.Add(new CellPos(4, 50));
            Survivors.Add(new CellPos(22, 62));

            // Генератор
            Generators.Add(new CellPos(37, 36));

            // Пункты семьи
            Pizzas.Add(new CellPos(9, 14));
            Pizzas.Add(new CellPos(2, 12));
            Pizzas.Add(new CellPos(16, 30));
            Pizzas.Add(new CellPos(25, 25));
            Pizzas.Add(new CellPos(30, 22));
            Pizzas.Add(new CellPos(28, 44));
            Pizzas.Add(new CellPos(16, 48));
            Pizzas.Add(new CellPos(21, 53));
        }

        // ---------------------------------------------------------------- поля

        static void ComputeFields()
        {
            // 1) BFS от шоссе по проходимым клеткам
            for (int x = 0; x < W; x++)
                for (int z = 0; z < H; z++) DistBus[x, z] = Inf;
            // Breadth-first search gives shortest distances here because every step costs the same
            // Cell metres, so a cell's first arrival is its best. Blocked is not consulted, so
            // walls do not lengthen DistBus.
            var q = new Queue<int>();
            DistBus[BusX, BusZ] = 0;
            // A queue item packs a cell as x*H+z. For the bus cell (10, 63) that is 743, which
            // decodes back through 743/68 = 10 and 743%68 = 63.
            q.Enqueue(BusX * H + BusZ);
            int[] dx = { 1, -1, 0, 0 }, dz = { 0, 0, 1, -1 };
            while (q.Count > 0)
            {
                int id = q.Dequeue();
                int x = id / H, z = id % H;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + dx[k], nz = z + dz[k];
                    if (nx < 0 || nx >= W || nz < 0 || nz >= H) continue;
                    if (Kind[nx, nz] == Building) continue;
                    // A finite value means the cell was already reached, so each cell is enqueued
                    // at most once.
                    if (DistBus[nx, nz] < Inf) continue;
                    DistBus[nx, nz] = DistBus[x, z] + Cell;
                    q.Enqueue(nx * H + nz);
                }
            }
            // Example: if the start cell is 40 steps from the bus, MaxDist is 240 m.
            MaxDist = DistBus[StartX, StartZ];
            // Prevents division by Inf or by zero in ProgressOfCell when the start is unreachable
            // or is the bus cell itself.
            if (MaxDist >= Inf || MaxDist < 1) MaxDist = 1;

            // 2) Район: Z до прогресса 0.28, T до 0.52, I до 0.78, дальше N.
            for (int x = 0; x < W; x++)
                for (int z = 0; z < H; z++)
                {
                    if (Kind[x, z] == Building) continue;
                    // With MaxDist 240, a cell 120 m from the bus gives p = 0.5 and district 1.
                    // The bus cell gives 1 and district 3, and the start cell gives 0 and district
                    // 0.
                    float p = ProgressOfCell(x, z);
                    District[x, z] = p < 0.28f ? (byte)0 : p < 0.52f ? (byte)1 : p < 0.78f ? (byte)2 : (byte)3;
                }
            // отдать Building-клетки ближайшему району процедурой расширения
            var seeds = new Queue<int>();
            for (int x = 0; x < W; x++)
                for (int z = 0; z < H; z++)
                    if (Kind[x, z] != Building) seeds.Enqueue(x * H + z);
            var done = new bool[W, H];
            for (int x = 0; x < W; x++)
                for (int z = 0; z < H; z++) done[x, z] = Kind[x, z] != Building;
            while (seeds.Count > 0)
            {
                int id = seeds.Dequeue();
                int x = id / H, z = id % H;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + dx[k], nz = z + dz[k];
                    if (nx < 0 || nx >= W || nz < 0 || nz >= H) continue;
                    if (done[nx, nz]) continue;
                    done[nx, nz] = true;
                    District[nx, nz] = District[x, z];
                    seeds.Enqueue(nx * H + nz);
                }
            }
        }

        static float ProgressOfCell(int x, int z)
        {
            float d = DistBus[x, z];
            // Unreachable cells count as progress 0. Cells farther from the bus than the start
            // clamp to 0, because their d exceeds MaxDist.
            if (d >= Inf) return 0;
            float p = 1f - d / MaxDist;
            if (p < 0) p = 0;
            if (p > 1) p = 1;
            return p;
        }

        // ---------------------------------------------------------------- выборки

        public static int CX(float wx) { return (int)System.Math.Floor(wx / Cell); }
        public static int CZ(float wz) { return (int)System.Math.Floor(wz / Cell); }
        /// <summary>
        /// Returns the world centre of a cell; cell (2, 3) centres at (15, 21).
        /// </summary>
        public static Pt CenterOf(int cx, int cz) { return new Pt((cx + 0.5f) * Cell, (cz + 0.5f) * Cell); }
        public static bool InGrid(int cx, int cz) { return cx >= 0 && cx < W && cz >= 0 && cz < H; }
        // Улица, аллея, пол туннеля или площадь — здесь можно ходить.
        public static bool IsRoadCell(int cx, int cz) { return InGrid(cx, cz) && Kind[cx, cz] != Building; }
        /// <summary>
        /// Checks only the cell that contains the point. With respectWalls false, wall cells pass,
        /// because Wall never changes Kind.
        /// </summary>
        public static bool IsRoad(float wx, float wz, bool respectWalls)
        {
            int cx = CX(wx), cz = CZ(wz);
            if (!IsRoadCell(cx, cz)) return false;
            if (respectWalls && Blocked[cx, cz]) return false;
            return true;
        }
        public static float Progress(float wx, float wz)
        {
            int rx, rz;
            // Points more than three cells from any road return 0, the same value as the start end
            // of the map.
            if (!NearestRoad(wx, wz, out rx, out rz)) return 0f;
            return ProgressOfCell(rx, rz);
        }
        public static int DistrictAt(float wx, float wz)
        {
            // Coordinates outside the grid are clamped to the border cell instead of failing.
            // Building cells return the district the flood in ComputeFields gave them.
            return District[System.Math.Max(0, System.Math.Min(W - 1, CX(wx))),
                            System.Math.Max(0, System.Math.Min(H - 1, CZ(wz)))];
        }

        /// <summary>
        /// Returns the point's own cell when it is walkable. Otherwise it scans squares of radius 1
        /// to 3 and stops at the first radius that holds any walkable cell, picking the one whose
        /// centre is nearest by squared distance. On false, rx and rz still hold the point's own
        /// cell.
        /// </summary>
        public static bool NearestRoad(float wx, float wz, out int rx, out int rz)
        {
            int cx = CX(wx), cz = CZ(wz);
            if (IsRoadCell(cx, cz)) { rx = cx; rz = cz; return true; }
            float best = Inf;
            rx = cx; rz = cz;
            for (int ring = 1; ring <= 3; ring++)
            {
                for (int x = cx - ring; x <= cx + ring; x++)
                    for (int z = cz - ring; z <= cz + ring; z++)
                    {
                        if (!IsRoadCell(x, z)) continue;
                        Pt c = CenterOf(x, z);
                        float d = (c.X - wx) * (c.X - wx) + (c.Z - wz) * (c.Z - wz);
                        if (d < best) { best = d; rx = x; rz = z; }
                    }
                if (best < Inf) return true;
            }
            return false;
        }

        // Точка стоит на проходимой клетке и со всех сторон от неё до радиуса r
        // те же условия. Когда respectWalls == false, клетки Wall считаются проходимыми.
        public static bool CanStand(float wx, float wz, float r, bool respectWalls = true)
        {
            // Tests the centre and eight points on a circle of radius r. d = r·0.7071 places the
            // diagonal samples on that circle, so r = 1 gives diagonal offsets of about 0.707.
            if (!IsRoad(wx, wz, respectWalls)) return false;
            // Radii below 0.05 m reduce to the single centre test.
            if (r < 0.05f) return true;
            float d = r * 0.7071f;
            return IsRoad(wx + r, wz, respectWalls) && IsRoad(wx - r, wz, respectWalls) &&
                   IsRoad(wx, wz + r, respectWalls) && IsRoad(wx, wz - r, respectWalls) &&
                   IsRoad(wx + d, wz + d, respectWalls) && IsRoad(wx - d, wz + d, respectWalls) &&
                   IsRoad(wx + d, wz - d, respectWalls) && IsRoad(wx - d, wz - d, respectWalls);
        }

        // Есть ли пешком путь между точками (дощатые стены — препятствия).
        public static bool HasPath(float ax, float az, float bx, float bz)
        {
            // Calls FindPath with allowWalls false, so a route through a wall cell counts as no
            // path. The smoothed point list is built and then discarded.
            return FindPath(new Pt(ax, az), new Pt(bx, bz), false, 0) != null;
        }

        // Есть ли прямая линия между точками по проходимым клеткам с отступом margin.
        public static bool LineClear(float ax, float az, float bx, float bz, float margin = 0f, bool respectWalls = true)
        {
            // Samples the segment at most 1 m apart: steps = floor(len) + 1, so a 5.5 m line is
            // tested at 7 points including both ends.
            float dx = bx - ax, dz = bz - az;
            float len = (float)System.Math.Sqrt(dx * dx + dz * dz);
            // A segment shorter than 0.01 m collapses to a single point test.
            if (len < 0.01f) return IsRoad(ax, az, respectWalls);
            // (px, pz) is the unit normal of the segment. When margin is set, each sample also
            // tests both sides, which checks a corridor 2·margin wide.
            float px = -dz / len, pz = dx / len;
            int steps = (int)(len / 1f) + 1;
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float x = ax + dx * t, z = az + dz * t;
                if (!IsRoad(x, z, respectWalls)) return false;
                if (margin > 0.01f)
                {
                    if (!IsRoad(x + px * margin, z + pz * margin, respectWalls)) return false;
                    if (!IsRoad(x - px * margin, z - pz * margin, respectWalls)) return false;
                }
            }
            return true;
        }

        // ---------------------------------------------------------------- поиск пути (мин-куча node, key)

        static readonly float[] pdist = new float[W * H];
        static readonly int[] pprev = new int[W * H];
        static readonly int[] heapNode = new int[W * H * 5];
        static readonly float[] heapKey = new float[W * H * 5];

        /// <summary>
        /// Binary min-heap push: the new entry goes in at count and sifts up while its parent's key
        /// is strictly larger.
        /// </summary>
        static void HeapPush(ref int count, int node, float key)
        {
            int i = count++;
            heapNode[i] = node;
            heapKey[i] = key;
            while (i > 0)
            {
                int p = (i - 1) / 2;
                if (heapKey[p] <= heapKey[i]) break;
                int tn = heapNode[p]; heapNode[p] = heapNode[i]; heapNode[i] = tn;
                float tk = heapKey[p]; heapKey[p] = heapKey[i]; heapKey[i] = tk;
                i = p;
            }
        }

        /// <summary>
        /// Removes the root, so count must be above zero. The last entry moves to the root and
        /// sifts down toward the smaller child until neither child is smaller.
        /// </summary>
        static void HeapPop(ref int count, out int node, out float key)
        {
            node = heapNode[0]; key = heapKey[0];
            count--;
            heapNode[0] = heapNode[count];
            heapKey[0] = heapKey[count];
            int i = 0;
            for (;;)
            {
                int l = i * 2 + 1, r = l + 1, m = i;
                if (l < count && heapKey[l] < heapKey[m]) m = l;
                if (r < count && heapKey[r] < heapKey[m]) m = r;
                if (m == i) break;
                int tn = heapNode[m]; heapNode[m] = heapNode[i]; heapNode[i] = tn;
                float tk = heapKey[m]; heapKey[m] = heapKey[i]; heapKey[i] = tk;
                i = m;
            }
        }

        // Поиск пути по улицам, аллеям и полу туннелей. Дощатая стена со штрафом wallCost:
        // клетки-стены проходимы, если allowWalls. Возвращает null если пути нет.
        public static List<Pt> FindPath(Pt from, Pt to, bool allowWalls = false, float wallCost = 0f)
        {
            int sx, sz, ex, ez;
            if (!NearestRoad(from.X, from.Z, out sx, out sz)) return null;
            if (!NearestRoad(to.X, to.Z, out ex, out ez)) return null;

            for (int i = 0; i < W * H; i++) { pdist[i] = Inf; pprev[i] = -1; }
            int start = sx * H + sz;
            int goal = ex * H + ez;
            pdist[start] = 0f;
            int heapCount = 0;
            HeapPush(ref heapCount, start, 0f);
            int[] dx = { 1, -1, 0, 0 }, dz = { 0, 0, 1, -1 };
            while (heapCount > 0)
            {
                int cur; float curKey;
                HeapPop(ref heapCount, out cur, out curKey);
                // Lazy deletion: an entry whose key is above the recorded best is a stale
                // duplicate from an earlier, worse push, so it is skipped.
                if (curKey > pdist[cur]) continue;
                // Breaking at the goal is correct because Dijkstra fixes a node's distance when it
                // pops with its best key.
                if (cur == goal) break;
                int cx = cur / H, cz = cur % H;
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + dx[k], nz = cz + dz[k];
                    if (!IsRoadCell(nx, nz)) continue;
                    float cost = 1f;
                    // Example: with allowWalls and wallCost 10, crossing one wall cell costs 11,
                    // so any detour of up to 10 extra cells is preferred.
                    if (Blocked[nx, nz])
                    {
                        if (!allowWalls) continue;
                        cost += wallCost;
                    }
                    int nid = nx * H + nz;
                    float nd = curKey + cost;
                    if (nd < pdist[nid])
                    {
                        pdist[nid] = nd;
                        pprev[nid] = cur;
                        // Keeps one slot spare. If the heap is full, the improved distance is
                        // still recorded but the cell is not queued.
                        if (heapCount < heapNode.Length - 1)
                            HeapPush(ref heapCount, nid, nd);
                    }
                }
            }
            // Also null when the goal is reachable only through walls and allowWalls is false.
            if (pdist[goal] >= Inf) return null;
            var path = new List<Pt>();
            int idWalk = goal;
            while (idWalk != -1) { path.Add(CenterOf(idWalk / H, idWalk % H)); idWalk = pprev[idWalk]; }
            path.Reverse();
            // The start cell comes first because the backward walk ends at its pprev of -1. When
            // start and goal share a cell, the list has one element, so only from is kept.
            path[0] = from;
            if (path.Count > 1) path[path.Count - 1] = to;
            // Smoothing always respects walls with a 0.5 m margin, whatever allowWalls is. Where
            // no clear line exists it falls back to the next cell centre, so any wall crossing
            // stays in the path.
            return Smooth(path, 0.5f, true);
        }

        // Спрямление пути по прямым видимости.
        static List<Pt> Smooth(List<Pt> pts, float margin, bool respectWalls)
        {
            // Greedy: from each kept point it tries later points from the end backwards and takes
            // the farthest that LineClear accepts. The immediate neighbour is taken without a
            // check, so the loop always advances. The input list must not be empty.
            var res = new List<Pt>();
            res.Add(pts[0]);
            int i = 0;
            while (i < pts.Count - 1)
            {
                int j = pts.Count - 1;
                while (j > i + 1 && !LineClear(pts[i].X, pts[i].Z, pts[j].X, pts[j].Z, margin, respectWalls))
                    j--;
                res.Add(pts[j]);
                i = j;
            }
            return res;
        }

        public static float PathLength(List<Pt> p)
        {
            // -1 marks a missing path, so callers can tell it apart from a zero-length one.
            if (p == null) return -1f;
            float sum = 0f;
            for (int i = 1; i < p.Count; i++)
            {
                float dx = p[i].X - p[i - 1].X, dz = p[i].Z - p[i - 1].Z;
                sum += (float)System.Math.Sqrt(dx * dx + dz * dz);
            }
            return sum;
        }

        // ---------------------------------------------------------------- отладка

        public static string ToAscii()
        {
            var sb = new System.Text.StringBuilder();
            // Rows print from cz 67 down to 0 so that north is at the top, and each row starts
            // with a two-digit row number.
            for (int z = H - 1; z >= 0; z--)
            {
                sb.Append(z.ToString("00")).Append(' ');
                for (int x = 0; x < W; x++)
                {
                    char c = '#';
                    byte k = Kind[x, z];
                    if (k == Street) c = '.';
                    else if (k == Alley) c = ',';
                    else if (k == Plaza) c = 'o';
                    else if (k == Tunnel) c = '=';
                    // Later overlays replace earlier ones in this order: wall, hearth, survivor,
                    // generator, start, bus. Survivors show as 1 to 9 and then as letters, so
                    // index 9 appears as A.
                    if (Blocked[x, z]) c = 'W';
                    for (int i = 0; i < Hearths.Count; i++)
                        if (Hearths[i].X == x && Hearths[i].Z == z) c = 'H';
                    for (int i = 0; i < Survivors.Count; i++)
                        if (Survivors[i].X == x && Survivors[i].Z == z) c = (char)(i < 9 ? '1' + i : 'A' + (i - 9));
                    for (int i = 0; i < Generators.Count; i++)
                        if (Generators[i].X == x && Generators[i].Z == z) c = 'g';
                    if (x == StartX && z == StartZ) c = 'S';
                    if (x == BusX && z == BusZ) c = 'B';
                    sb.Append(c);
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
