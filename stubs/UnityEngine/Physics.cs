// Stand-in for Unity's engine (UnityEngine): physics queries and the character controller.
// Colliders are boxes or capsules (a sphere is a capsule of no length) placed by their transforms
// and kept in a grid of their world bounds; queries test the colliders in the cells they cross.
// Written from the game's calls and Unity's documented behaviour.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1
    }

    public struct RaycastHit
    {
        Collider hitCollider;

        internal RaycastHit(Collider c, Vector3 p, Vector3 n, float d)
        {
            hitCollider = c;
            point = p;
            normal = n;
            distance = d;
        }

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get { return hitCollider; } }
    }

    public static class Physics
    {
        const float Cell = 4f;
        // A collider spread over more cells than this (the floor) is tested by every query instead.
        const int BigCells = 256;

        static readonly List<Collider> all = new List<Collider>();
        static readonly List<Collider> fresh = new List<Collider>();
        static readonly List<Collider> big = new List<Collider>();
        static readonly Dictionary<long, List<Collider>> grid = new Dictionary<long, List<Collider>>();
        static readonly List<Collider> found = new List<Collider>();
        static readonly List<Collider> hits = new List<Collider>();
        static readonly Shape probe = new Shape();
        static int stamp;
        static int frame = -1;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            float len = direction.magnitude;
            if (len < 1e-6f || maxDistance <= 0f) return false;
            Vector3 d = direction / len;
            float best = Mathf.Min(maxDistance, 1e5f);
            Vector3 end = origin + d * best;
            Prepare();
            Gather(Shape.Least(origin, end), Shape.Most(origin, end));
            bool any = false;
            for (int i = 0; i < found.Count; i++)
            {
                Collider c = found[i];
                float t;
                Vector3 n;
                if (Takes(c, layerMask, queryTriggerInteraction) && c.S.Ray(origin, d, best, out t, out n))
                {
                    best = t;
                    hitInfo = new RaycastHit(c, origin + d * t, n, t);
                    any = true;
                }
            }
            return any;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
                                            QueryTriggerInteraction queryTriggerInteraction)
        {
            probe.SetBox(center, orientation, new Vector3(Mathf.Abs(halfExtents.x), Mathf.Abs(halfExtents.y), Mathf.Abs(halfExtents.z)));
            Overlap(layerMask, queryTriggerInteraction);
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            probe.SetCapsule(position, position, radius);
            Overlap(~0, QueryTriggerInteraction.UseGlobal);
            return hits.ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
                                                QueryTriggerInteraction queryTriggerInteraction)
        {
            probe.SetCapsule(point0, point1, radius);
            Overlap(layerMask, queryTriggerInteraction);
            return hits.ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
                                                 int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            probe.SetCapsule(point0, point1, radius);
            Overlap(layerMask, queryTriggerInteraction);
            int n = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // Places every collider where its transform now is. Without it, queries see the transforms
        // as they were at the first query of the frame (Unity syncs at its physics step).
        public static void SyncTransforms()
        {
            fresh.Clear();
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Collider c = all[i];
                if (c == null)
                {
                    Ungrid(c);
                    all[i] = all[all.Count - 1];
                    all.RemoveAt(all.Count - 1);
                }
                else Place(c);
            }
        }

        internal static void Add(Collider c)
        {
            all.Add(c);
            fresh.Add(c);
        }

        // A collider whose shape changed is placed again before the next query.
        internal static void Fresh(Collider c)
        {
            fresh.Add(c);
        }

        internal static void Prepare()
        {
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                SyncTransforms();
                return;
            }
            for (int i = 0; i < fresh.Count; i++)
                if (fresh[i] != null) Place(fresh[i]);
            fresh.Clear();
        }

        // A collider takes part if it is alive, enabled, active, in the mask and not a skipped trigger.
        internal static bool Takes(Collider c, int mask, QueryTriggerInteraction q)
        {
            return c != null && c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);
        }

        static void Overlap(int mask, QueryTriggerInteraction q)
        {
            hits.Clear();
            Prepare();
            Gather(probe.Min, probe.Max);
            for (int i = 0; i < found.Count; i++)
                if (Takes(found[i], mask, q) && found[i].S.Overlaps(probe)) hits.Add(found[i]);
        }

        // Fills found with the colliders whose bounds meet the box min..max.
        internal static List<Collider> Gather(Vector3 min, Vector3 max)
        {
            found.Clear();
            stamp++;
            for (int i = 0; i < big.Count; i++) Pick(big[i], min, max);
            int x0 = Mathf.FloorToInt(min.x / Cell), x1 = Mathf.FloorToInt(max.x / Cell);
            int z0 = Mathf.FloorToInt(min.z / Cell), z1 = Mathf.FloorToInt(max.z / Cell);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > 4096)
            {
                for (int i = 0; i < all.Count; i++)
                    if (all[i].Gridded && !all[i].Big) Pick(all[i], min, max);
                return found;
            }
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    List<Collider> list;
                    if (!grid.TryGetValue(Key(x, z), out list)) continue;
                    for (int i = 0; i < list.Count; i++) Pick(list[i], min, max);
                }
            return found;
        }

        static void Pick(Collider c, Vector3 min, Vector3 max)
        {
            if (c.Stamp == stamp) return;
            c.Stamp = stamp;
            Shape s = c.S;
            if (s.Min.x > max.x || s.Max.x < min.x || s.Min.y > max.y || s.Max.y < min.y
                || s.Min.z > max.z || s.Max.z < min.z) return;
            found.Add(c);
        }

        static long Key(int x, int z)
        {
            return ((long)x << 32) ^ (uint)z;
        }

        // Computes the world shape from the transform and moves the collider to its cells.
        internal static void Place(Collider c)
        {
            c.Place();
            Shape s = c.S;
            int x0 = Mathf.FloorToInt(s.Min.x / Cell), x1 = Mathf.FloorToInt(s.Max.x / Cell);
            int z0 = Mathf.FloorToInt(s.Min.z / Cell), z1 = Mathf.FloorToInt(s.Max.z / Cell);
            bool isBig = (long)(x1 - x0 + 1) * (z1 - z0 + 1) > BigCells;
            if (c.Gridded && c.Big == isBig && (isBig || (c.X0 == x0 && c.X1 == x1 && c.Z0 == z0 && c.Z1 == z1))) return;
            Ungrid(c);
            c.Gridded = true;
            c.Big = isBig;
            if (isBig)
            {
                big.Add(c);
                return;
            }
            c.X0 = x0; c.X1 = x1; c.Z0 = z0; c.Z1 = z1;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    List<Collider> list;
                    if (!grid.TryGetValue(Key(x, z), out list))
                    {
                        list = new List<Collider>();
                        grid[Key(x, z)] = list;
                    }
                    list.Add(c);
                }
        }

        static void Ungrid(Collider c)
        {
            if (!c.Gridded) return;
            c.Gridded = false;
            if (c.Big)
            {
                big.Remove(c);
                return;
            }
            for (int x = c.X0; x <= c.X1; x++)
                for (int z = c.Z0; z <= c.Z1; z++)
                {
                    List<Collider> list;
                    if (grid.TryGetValue(Key(x, z), out list)) list.Remove(c);
                }
        }
    }

    // A world shape: a box (centre C, unit axes X Y Z, half extents H) or, when Round, the points
    // within R of the segment A..B.
    sealed class Shape
    {
        internal bool Round;
        internal Vector3 C, X, Y, Z, H, A, B;
        internal float R;
        internal Vector3 Min, Max;

        internal void SetBox(Vector3 c, Quaternion q, Vector3 h)
        {
            Round = false;
            C = c; H = h;
            X = q * Vector3.right; Y = q * Vector3.up; Z = q * Vector3.forward;
            Vector3 e = new Vector3(
                Mathf.Abs(X.x) * h.x + Mathf.Abs(Y.x) * h.y + Mathf.Abs(Z.x) * h.z,
                Mathf.Abs(X.y) * h.x + Mathf.Abs(Y.y) * h.y + Mathf.Abs(Z.y) * h.z,
                Mathf.Abs(X.z) * h.x + Mathf.Abs(Y.z) * h.y + Mathf.Abs(Z.z) * h.z);
            Min = c - e; Max = c + e;
        }

        internal void SetCapsule(Vector3 a, Vector3 b, float r)
        {
            Round = true;
            A = a; B = b; R = r;
            Vector3 e = new Vector3(r, r, r);
            Min = Least(a, b) - e; Max = Most(a, b) + e;
        }

        // Distance from p to the surface (0 inside a box, below 0 inside a capsule); q is the
        // nearest point of the box, or of the capsule's segment.
        internal float Dist(Vector3 p, out Vector3 q)
        {
            if (Round)
            {
                q = OnSegment(A, B, p);
                return (p - q).magnitude - R;
            }
            Vector3 v = p - C;
            q = C + X * Mathf.Clamp(Vector3.Dot(v, X), -H.x, H.x) + Y * Mathf.Clamp(Vector3.Dot(v, Y), -H.y, H.y)
                + Z * Mathf.Clamp(Vector3.Dot(v, Z), -H.z, H.z);
            return (p - q).magnitude;
        }

        // Least distance from the segment a..b to the surface, at the segment's point p. The
        // distance is convex along the segment, so a golden-section search finds it.
        internal float SegDist(Vector3 a, Vector3 b, out Vector3 p, out Vector3 q)
        {
            Vector3 ab = b - a;
            if (ab.sqrMagnitude < 1e-10f)
            {
                p = a;
                return Dist(a, out q);
            }
            const float G = 0.618034f;
            float lo = 0f, hi = 1f, m1 = 1f - G, m2 = G;
            float f1 = Dist(a + ab * m1, out q), f2 = Dist(a + ab * m2, out q);
            for (int i = 0; i < 20 && f1 > 0f && f2 > 0f; i++)
            {
                if (f1 <= f2)
                {
                    hi = m2; m2 = m1; f2 = f1;
                    m1 = hi - G * (hi - lo);
                    f1 = Dist(a + ab * m1, out q);
                }
                else
                {
                    lo = m1; m1 = m2; f1 = f2;
                    m2 = lo + G * (hi - lo);
                    f2 = Dist(a + ab * m2, out q);
                }
            }
            p = a + ab * (f1 <= f2 ? m1 : m2);
            return Dist(p, out q);
        }

        // For a point inside the box: the face normal to leave by and how deep the point is.
        internal Vector3 Exit(Vector3 p, out float depth)
        {
            Vector3 v = p - C;
            float x = Vector3.Dot(v, X), y = Vector3.Dot(v, Y), z = Vector3.Dot(v, Z);
            float dx = H.x - Mathf.Abs(x), dy = H.y - Mathf.Abs(y), dz = H.z - Mathf.Abs(z);
            if (dy <= dx && dy <= dz)
            {
                depth = dy;
                return y < 0f ? -Y : Y;
            }
            if (dx <= dz)
            {
                depth = dx;
                return x < 0f ? -X : X;
            }
            depth = dz;
            return z < 0f ? -Z : Z;
        }

        // Whether this shape and the probe share volume (touching is not enough).
        internal bool Overlaps(Shape o)
        {
            Vector3 p, q;
            if (o.Round) return SegDist(o.A, o.B, out p, out q) < o.R;
            if (Round) return o.SegDist(A, B, out p, out q) < R;
            // Separating axis test of two boxes: their 3 + 3 axes and the 9 cross products.
            Vector3 d = o.C - C;
            for (int i = 0; i < 3; i++)
                if (Apart(o, d, Axis(i)) || Apart(o, d, o.Axis(i))) return false;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Apart(o, d, Vector3.Cross(Axis(i), o.Axis(j)))) return false;
            return true;
        }

        Vector3 Axis(int i)
        {
            return i == 0 ? X : i == 1 ? Y : Z;
        }

        float Reach(Vector3 l)
        {
            return H.x * Mathf.Abs(Vector3.Dot(X, l)) + H.y * Mathf.Abs(Vector3.Dot(Y, l)) + H.z * Mathf.Abs(Vector3.Dot(Z, l));
        }

        bool Apart(Shape o, Vector3 d, Vector3 l)
        {
            if (l.sqrMagnitude < 1e-8f) return false;
            return Mathf.Abs(Vector3.Dot(d, l)) >= Reach(l) + o.Reach(l);
        }

        // The nearest entry of the ray o + d t (d of length 1, 0 <= t <= max) into the shape. A ray
        // that starts inside does not hit it.
        internal bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = max;
            n = Vector3.zero;
            Vector3 q;
            if (Round)
            {
                if (Dist(o, out q) < 0f) return false;
                bool hit = Ball(o, d, A, ref t, ref n);
                if (Ball(o, d, B, ref t, ref n)) hit = true;
                // The side: the cylinder around A..B.
                Vector3 ba = B - A, oa = o - A;
                float bb = Vector3.Dot(ba, ba), bd = Vector3.Dot(ba, d), bo = Vector3.Dot(ba, oa);
                float k2 = bb - bd * bd, k1 = bb * Vector3.Dot(oa, d) - bo * bd;
                float k0 = bb * Vector3.Dot(oa, oa) - bo * bo - R * R * bb;
                float h = k1 * k1 - k2 * k0;
                if (bb > 1e-10f && k2 > 1e-10f && h >= 0f)
                {
                    float s = (-k1 - Mathf.Sqrt(h)) / k2;
                    float y = bo + s * bd;
                    if (s >= 0f && s <= t && y > 0f && y < bb)
                    {
                        t = s;
                        n = (oa + d * s - ba * (y / bb)) / R;
                        hit = true;
                    }
                }
                return hit;
            }
            Vector3 v = o - C;
            float ox = Vector3.Dot(v, X), oy = Vector3.Dot(v, Y), oz = Vector3.Dot(v, Z);
            if (Mathf.Abs(ox) <= H.x && Mathf.Abs(oy) <= H.y && Mathf.Abs(oz) <= H.z) return false;
            float lo = 0f, hi = max;
            Vector3 face = Vector3.zero;
            if (!Slab(ox, Vector3.Dot(d, X), H.x, X, ref lo, ref hi, ref face)
                || !Slab(oy, Vector3.Dot(d, Y), H.y, Y, ref lo, ref hi, ref face)
                || !Slab(oz, Vector3.Dot(d, Z), H.z, Z, ref lo, ref hi, ref face)) return false;
            t = lo;
            n = face;
            return true;
        }

        static bool Slab(float o, float d, float h, Vector3 axis, ref float lo, ref float hi, ref Vector3 face)
        {
            if (Mathf.Abs(d) < 1e-9f) return Mathf.Abs(o) <= h;
            float t1 = (-h - o) / d, t2 = (h - o) / d;
            if (t1 > t2)
            {
                float s = t1; t1 = t2; t2 = s;
            }
            if (t1 > lo)
            {
                lo = t1;
                face = d > 0f ? -axis : axis;
            }
            if (t2 < hi) hi = t2;
            return lo <= hi;
        }

        bool Ball(Vector3 o, Vector3 d, Vector3 c, ref float t, ref Vector3 n)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), k = Vector3.Dot(oc, oc) - R * R;
            float disc = b * b - k;
            if (disc < 0f) return false;
            float s = -b - Mathf.Sqrt(disc);
            if (s < 0f || s > t) return false;
            t = s;
            n = (oc + d * s) / R;
            return true;
        }

        internal static Vector3 Least(Vector3 a, Vector3 b)
        {
            return new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
        }

        internal static Vector3 Most(Vector3 a, Vector3 b)
        {
            return new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
    }

    public class Collider : Component
    {
        internal readonly Shape S = new Shape();
        // The grid cells the collider is listed in, and the last query that picked it.
        internal bool Gridded, Big;
        internal int X0, X1, Z0, Z1, Stamp;
        bool on = true;

        public bool enabled
        {
            get { return on; }
            set { on = value; Physics.Fresh(this); }
        }

        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                Physics.Place(this);
                return new Bounds((S.Min + S.Max) * 0.5f, S.Max - S.Min);
            }
        }

        internal override void OnAttached()
        {
            Physics.Add(this);
        }

        // Sets S from the transform.
        internal virtual void Place()
        {
        }

        internal static void AddPrimitiveCollider(GameObject go, PrimitiveType t)
        {
            if (t == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (t == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (t == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else if (t == PrimitiveType.Quad) go.AddComponent<MeshCollider>();
        }

        internal static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 c;
        Vector3 s = new Vector3(1f, 1f, 1f);

        public Vector3 center
        {
            get { return c; }
            set { c = value; Physics.Fresh(this); }
        }

        public Vector3 size
        {
            get { return s; }
            set { s = value; Physics.Fresh(this); }
        }

        internal override void Place()
        {
            Transform t = transform;
            Vector3 k = Abs(t.lossyScale);
            S.SetBox(t.TransformPoint(c), t.rotation, Abs(new Vector3(k.x * s.x, k.y * s.y, k.z * s.z)) * 0.5f);
        }
    }

    // CreatePrimitive's sphere: radius 0.5, scaled by the largest axis of the scale.
    public class SphereCollider : Collider
    {
        internal override void Place()
        {
            Transform t = transform;
            Vector3 k = Abs(t.lossyScale);
            S.SetCapsule(t.position, t.position, 0.5f * Mathf.Max(k.x, Mathf.Max(k.y, k.z)));
        }
    }

    // CreatePrimitive's cylinder: a capsule of height 2 and radius 0.5 along the local Y axis.
    public class CapsuleCollider : Collider
    {
        internal override void Place()
        {
            Transform t = transform;
            Vector3 k = Abs(t.lossyScale);
            float r = 0.5f * Mathf.Max(k.x, k.z);
            Vector3 half = t.rotation * Vector3.up * Mathf.Max(k.y - r, 0f);
            S.SetCapsule(t.position - half, t.position + half, r);
        }
    }

    // CreatePrimitive's quad: the 1 x 1 square in the local XY plane, as a box of no depth.
    public class MeshCollider : Collider
    {
        internal override void Place()
        {
            Transform t = transform;
            Vector3 k = Abs(t.lossyScale);
            S.SetBox(t.position, t.rotation, new Vector3(k.x * 0.5f, k.y * 0.5f, 0f));
        }
    }

    // An upright capsule at transform.position + center (rotation and scale left out, the capsule
    // stays upright as in Unity). Move goes up by the step offset, across, then down again,
    // pushing the capsule out of solid colliders after every short step, so it slides along
    // them and stands on what is below.
    public class CharacterController : Collider
    {
        Vector3 c;
        float h = 2f, r = 0.5f;
        bool grounded;
        Vector3 moved;
        float fall;
        static readonly List<Collider> near = new List<Collider>();

        public Vector3 center
        {
            get { return c; }
            set { c = value; Physics.Fresh(this); }
        }

        public float height
        {
            get { return h; }
            set { h = value; Physics.Fresh(this); }
        }

        public float radius
        {
            get { return r; }
            set { r = value; Physics.Fresh(this); }
        }

        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public bool isGrounded { get { return grounded; } }
        public Vector3 velocity { get { return moved; } }

        internal override void Place()
        {
            Vector3 p = transform.position + c;
            Vector3 half = Vector3.up * Mathf.Max(h * 0.5f - r, 0f);
            S.SetCapsule(p - half, p + half, r);
        }

        public void Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return;
            Physics.Prepare();
            Vector3 start = transform.position;
            Vector3 side = new Vector3(motion.x, 0f, motion.z);
            float lift = grounded && side.sqrMagnitude > 0f ? stepOffset : 0f;
            // Everything the capsule can reach in this move.
            float reach = motion.magnitude + lift + h * 0.5f + r + 0.1f;
            Vector3 e = new Vector3(reach, reach, reach);
            near.Clear();
            List<Collider> found = Physics.Gather(start + c - e, start + c + e);
            for (int i = 0; i < found.Count; i++)
                if (found[i] != this && Physics.Takes(found[i], ~0, QueryTriggerInteraction.Ignore)) near.Add(found[i]);

            bool ground = false;
            Vector3 pos = Sweep(start, Vector3.up * (lift + Mathf.Max(motion.y, 0f)), 0, ref ground);
            pos = Sweep(pos, side, 1, ref ground);
            pos = Sweep(pos, Vector3.up * (Mathf.Min(motion.y, 0f) - lift), 2, ref ground);
            grounded = ground;
            transform.position = pos;
            Physics.Place(this);
            moved = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
        }

        // speed in units a second; gravity builds up while the controller is off the ground.
        public bool SimpleMove(Vector3 speed)
        {
            if (grounded) fall = 0f;
            fall -= 9.81f * Time.deltaTime;
            Move(new Vector3(speed.x, fall, speed.z) * Time.deltaTime);
            return grounded;
        }

        // Moves by delta in steps of at most half the radius, pushing out after each. phase: 0 up,
        // 1 across, 2 down.
        Vector3 Sweep(Vector3 pos, Vector3 delta, int phase, ref bool ground)
        {
            int n = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / (Mathf.Max(r, 0.05f) * 0.5f)));
            for (int i = 0; i < n; i++)
                pos = PushOut(pos + delta / n, phase, ref ground);
            return pos;
        }

        Vector3 PushOut(Vector3 pos, int phase, ref bool ground)
        {
            float walkable = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            Vector3 half = Vector3.up * Mathf.Max(h * 0.5f - r, 0f);
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                for (int i = 0; i < near.Count; i++)
                {
                    Vector3 a = pos + c - half, b = pos + c + half, p, q;
                    Shape s = near[i].S;
                    if (s.Min.x > b.x + r || s.Max.x < a.x - r || s.Min.y > b.y + r || s.Max.y < a.y - r
                        || s.Min.z > b.z + r || s.Max.z < a.z - r) continue;
                    float d = s.SegDist(a, b, out p, out q);
                    if (d >= r) continue;
                    float depth = r - d;
                    Vector3 n = p - q;
                    float len = n.magnitude;
                    if (len > 1e-5f) n /= len;
                    else if (s.Round) n = Vector3.up;
                    else
                    {
                        float inside;
                        n = s.Exit(p, out inside);
                        depth = r + inside;
                    }
                    if (phase == 2 && n.y > 0.3f)
                    {
                        // Coming down onto something (an edge too) stands on it: straight up.
                        depth /= n.y;
                        n = Vector3.up;
                        ground = true;
                    }
                    else if (phase == 1 && n.y < walkable)
                    {
                        // Moving across, a contact too steep to walk on pushes sideways only,
                        // so the capsule does not climb walls or edges.
                        Vector3 flat = new Vector3(n.x, 0f, n.z);
                        float f = flat.magnitude;
                        if (f > 0.5f)
                        {
                            n = flat / f;
                            depth /= f;
                        }
                    }
                    pos += n * depth;
                    any = true;
                }
                if (!any) break;
            }
            return pos;
        }
    }
}
