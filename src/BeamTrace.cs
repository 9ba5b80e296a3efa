using UnityEngine;

namespace SelvoVio
{
    // The legs of the torch beam off the real collisions: a leg passing a lens ends at the lens
    // and continues with triple focus, and a leg hitting a mirror panel bounces off its plane
    // until the range, the bounce cap or open air ends it.
    // Single thread, static state, no allocation.
    public static class BeamTrace
    {
        public const int Max = 10;
        public const int MaxBounces = 4;

        public static readonly BeamSeg[] Segs = new BeamSeg[Max];
        public static int Count;
        // Total length of the legs before the first reflection.
        public static float FirstLeg;
        public static int Bounces;
        public static LightOptic LastMirror;

        public static void Trace(Vector3 o, Vector3 d, float range, int mask, bool touch)
        {
            Count = 0;
            FirstLeg = 0f;
            Bounces = 0;
            LastMirror = null;
            float remaining = range;
            bool reflected = false;
            float focus = 1f;
            // Each lens can be used only once per trace.
            ulong spentLenses = 0;
            int iterations = 0;
            while (remaining > 0.05f && Count < Max
                && iterations++ < 24)
            {
                float blockedD = remaining;
                LightOptic blocker = null;
                // The raw surface hit; the visible leg ends there unless a lens comes first.
                RaycastHit hit = new RaycastHit();
                if (Physics.Raycast(o, d, out hit, remaining, mask, QueryTriggerInteraction.Ignore))
                {
                    blockedD = hit.distance;
                    LightOptic oc = hit.collider.GetComponentInParent<LightOptic>();
                    // Only the collider named "MirrorPanel" reflects. Any other part of a mirror
                    // stops the beam like a wall.
                    if (oc != null && oc.Kind == OpticKind.Mirror
                        && hit.collider.gameObject.name == "MirrorPanel")
                        blocker = oc;
                }
                int nextIndex = -1;
                float nextD = blockedD;
                for (int i = 0; i < LightOptic.All.Count && i < 64; i++)
                {
                    LightOptic oc = LightOptic.All[i];
                    if (oc.Kind != OpticKind.Lens || (spentLenses & (1UL << i)) != 0UL) continue;
                    Vector3 c = oc.LensCenter;
                    // t is the distance along d to the lens centre's projection. Lenses nearer
                    // than 0.2 or beyond the blocking surface are ignored.
                    float t = Vector3.Dot(c - o, d);
                    if (t < 0.2f || t > blockedD) continue;
                    // The beam must pass within 0.7 units of the centre, since 0.49 = 0.7².
                    if ((o + d * t - c).sqrMagnitude > 0.49f) continue;
                    if (t < nextD) { nextD = t; nextIndex = i; }
                }
                if (nextIndex >= 0)
                {
                    // The leg ends beside the lens and continues in the same direction. Focus goes
                    // 1, 3, 9 with each lens.
                    Add(o, d, nextD, reflected, focus);
                    if (!reflected) FirstLeg += nextD;
                    spentLenses |= 1UL << nextIndex;
                    if (touch) LightOptic.All[nextIndex].Touch();
                    focus *= 3f;
                    o += d * nextD;
                    remaining -= nextD;
                }
                else
                {
                    Add(o, d, blockedD, reflected, focus);
                    if (!reflected) FirstLeg += blockedD;
                    if (blocker == null) break;             // open air: the beam escapes
                    Vector3 planeNormal = blocker.PlaneNormal;
                    // A hit off the panel plane, a grazing incidence, or no bounces left: the
                    // beam ends in this mirror.
                    if (Mathf.Abs(Vector3.Dot(hit.normal, planeNormal)) < 0.9f
                        || Mathf.Abs(Vector3.Dot(d, planeNormal)) < 0.05f
                        || Bounces >= MaxBounces)
                    {
                        LastMirror = blocker;
                        return;
                    }
                    if (touch) blocker.Touch();
                    d -= 2f * Vector3.Dot(d, planeNormal) * planeNormal;
                    d.Normalize();
                    // The new leg starts 0.03 units off the panel, so the next raycast does not
                    // hit the panel again at zero distance.
                    o = hit.point + d * 0.03f;
                    remaining -= blockedD;
                    reflected = true;
                    Bounces++;
                }
            }
        }

        private static void Add(Vector3 o, Vector3 d, float len, bool reflected, float focus)
        {
            if (Count >= Max) return;
            Segs[Count].O = o;
            Segs[Count].D = d;
            Segs[Count].Len = len;
            Segs[Count].Reflected = reflected;
            Segs[Count].Focus = focus;
            Count++;
        }
    }
}
