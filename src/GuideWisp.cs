/*
 * A guide light that, when asked, finds a path from the hero to the bus door and drifts along it.
 * It pauses while the hero lags behind or the ground ahead is not road, and it lights its
 * surroundings as a light source. TryCast checks the game state, the cooldown and the hero's
 * light, then pays and calls Begin. Begin turns the path into cumulative lengths that PointAt uses
 * to map a distance to a world point. Update runs every frame: it ticks the static cooldown, fades
 * sparks and, while the guide is active, moves and redraws it. Static fields keep the cooldown and
 * usage flags when the object is recreated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// Проводник: огонёк медленно плывёт по найденному пути к двери автобуса. Первый раз бесплатно,
    /// дальше за свет; после — перезарядка. Таймер: по истечении гаснет. Отстал — ждёт, догонишь —
    /// ведёт дальше; 55 м — гаснет. Преграда впереди (стена Тьмы) — ждёт; выжжешь — ведёт дальше.
    /// Огонёк сам светит.
    public class GuideWisp : MonoBehaviour, ILightSource
    {
        /// <summary>
        /// Set by Create; OnDestroy clears it only if it still points at the object being
        /// destroyed, so TryCast does nothing until Create has run.
        /// </summary>
        public static GuideWisp Instance;
        static float cooldownLeft;
        static bool freeUsed;
        /// <summary>
        /// Becomes true on any player attempt, even one refused because the guide is active or
        /// cooling down; KeepKnown overwrites it directly.
        /// </summary>
        static bool playerActivated;

        public static float CooldownLeft => cooldownLeft;
        public static bool PlayerActivated => playerActivated;

        public static GuideWisp Create(Transform parent)
        {
            var go = new GameObject("GuideWisp");
            go.transform.SetParent(parent, false);
            var g = go.AddComponent<GuideWisp>();
            g.Setup();
            Instance = g;
            return g;
        }

        public static void CancelActive()
        {
            if (Instance != null) Instance.Stop();
        }

        public static void KeepKnown(bool known)
        {
            playerActivated = known;
        }

        public static void ResetAll()
        {
            freeUsed = false;
            playerActivated = false;
            cooldownLeft = 0f;
            CancelActive();
        }

        // ---------- вид (тёплый огонёк + след) ----------
        const int TrailN = 48;
        Transform orbT, haloT, ringT;
        Material orbMat, haloMat, ringMat;
        /// <summary>
        /// Ring buffer of spark sprites; trailHead is the slot written most recently.
        /// </summary>
        readonly Transform[] trail = new Transform[TrailN];
        readonly Material[] trailMat = new Material[TrailN];
        /// <summary>
        /// 99 marks an idle slot, since UpdateTrail skips ages above 8.
        /// </summary>
        readonly float[] trailAge = new float[TrailN];
        int trailHead;
        AudioSource snd;

        /// <summary>
        /// Only the orb, halo and ring are hidden here; the wisp is still registered with
        /// LightField, but its radius and intensity stay 0 until Begin sets active.
        /// </summary>
        void Setup()
        {
            orbMat = Gfx.Unlit(new Color(1f, 0.93f, 0.62f, 1f), null, false, false, 0.05f);
            orbT = Gfx.Prim(PrimitiveType.Sphere, transform, Vector3.zero, new Vector3(0.34f, 0.34f, 0.34f), orbMat, false).transform;
            haloMat = Gfx.Unlit(new Color(1f, 0.85f, 0.45f, 0.7f), Gfx.TexHalo, true, false, 0.05f);
            haloT = Gfx.Sprite(transform, Vector3.zero, new Vector2(2.4f, 2.4f), haloMat, false).transform;
            ringMat = Gfx.Unlit(new Color(1f, 0.95f, 0.7f, 0.8f), Gfx.TexRing, true, false, 0.05f);
            ringT = Gfx.Sprite(transform, Vector3.zero, new Vector2(0.9f, 0.9f), ringMat, false).transform;
            for (int i = 0; i < TrailN; i++)
            {
                trailMat[i] = Gfx.Unlit(new Color(1f, 0.85f, 0.45f, 0f), Gfx.TexHalo, true, false, 0.05f);
                trail[i] = Gfx.Sprite(transform, Vector3.zero, new Vector2(0.5f, 0.5f), trailMat[i], false).transform;
                trailAge[i] = 99f;
                trail[i].gameObject.SetActive(false);
            }
            snd = ProcAudio.Source(gameObject, "wake", false, 1f, false, AudioBus.Auto);
            SetVisible(false);
            LightField.Register(this);
        }

        void OnDestroy()
        {
            LightField.Unregister(this);
            if (Instance == this) Instance = null;
        }

        void SetVisible(bool v)
        {
            orbT.gameObject.SetActive(v);
            haloT.gameObject.SetActive(v);
            ringT.gameObject.SetActive(v);
        }

        // ---------- игровая логика ----------
        System.Collections.Generic.List<Pt> path;
        /// <summary>
        /// cum[i] is the path length from path[0] to path[i]; it stays in step with path and is
        /// rebuilt by Begin.
        /// </summary>
        float[] cum;
        float total;
        float along;
        float timeLeft;
        float pulse;
        /// <summary>
        /// Stays 1 until the last 2 seconds of timeLeft, then falls linearly to 0.
        /// </summary>
        float fade = 1f;
        float trailAcc;
        /// <summary>
        /// Limits the wall message to once per blocked stretch; it resets as soon as the road ahead
        /// clears.
        /// </summary>
        bool active, wallNotified;
        Vector3 pos;

        public static bool IsActive => Instance != null && Instance.active;

        public static void TryCast(bool byPlayer = false)
        {
            if (Instance == null) return;
            var p = PlayerController.Instance;
            var gm = GameManager.Instance;
            if (p == null || gm == null || gm.State != GameState.Playing || gm.Paused) return;
            if (Instance.active)
            {
                if (byPlayer) playerActivated = true;
                gm.Notify("Проводник уже ведёт тебя: иди за огоньком");
                return;
            }
            // Refuses silently, with no message, while the hero is in last breath.
            if (p.Hero.InLastBreath) return;
            if (cooldownLeft > 0f)
            {
                if (byPlayer) playerActivated = true;
                gm.Notify("Проводник отдыхает: " + Mathf.CeilToInt(cooldownLeft) + " с");
                return;
            }
            // The first successful cast is free but still needs at least 3 light, because the
            // check is Life < cost + 3.
            float cost = freeUsed ? GameConfig.GuideCost : 0f;
            if (p.Hero.Life < cost + 3f)
            {
                gm.Notify("Мало света для Проводника");
                return;
            }
            Vector3 heroPos = p.transform.position;
            Pt goal = CityMap.CenterOf(CityMap.BusX, CityMap.BusZ);
            if (Bus.Instance != null)
                goal = new Pt(Bus.Instance.DoorPos.x, Bus.Instance.DoorPos.z);
            var path = CityMap.FindPath(new Pt(heroPos.x, heroPos.z), goal, true, 80f);
            // Rejecting paths shorter than 2 points guarantees Begin at least one segment; a
            // failed search spends nothing and starts no cooldown.
            if (path == null || path.Count < 2)
            {
                gm.Notify("Проводник не нашёл пути");
                return;
            }
            // Payment, freeUsed and the cooldown are applied only after a path exists; the
            // cooldown starts now and runs while the guide is still leading.
            if (cost > 0f) p.Hero.Spend(cost, LightReason.Guide);
            freeUsed = true;
            cooldownLeft = GameConfig.GuideCooldown;
            Instance.Begin(path, heroPos);
            if (byPlayer) playerActivated = true;
            gm.Notify("Проводник показывает путь к автобусу: иди за огоньком");
        }

        /// <summary>
        /// For points (0,0), (3,4), (3,10) cum becomes 0, 5, 11 and total 11; along starts at
        /// min(3, total), so the wisp appears up to 3 units ahead of the path start.
        /// </summary>
        void Begin(System.Collections.Generic.List<Pt> p, Vector3 heroPos)
        {
            path = p;
            cum = new float[p.Count];
            float sum = 0f;
            cum[0] = 0f;
            for (int i = 1; i < p.Count; i++)
            {
                float dx = p[i].X - p[i - 1].X, dz = p[i].Z - p[i - 1].Z;
                sum += Mathf.Sqrt(dx * dx + dz * dz);
                cum[i] = sum;
            }
            total = sum;
            along = Mathf.Min(3f, total);
            timeLeft = GameConfig.GuideTime;
            fade = 1f;
            wallNotified = false;
            trailAcc = 0f;
            pos = PointAt(along) + new Vector3(0f, 1.6f, 0f);
            active = true;
            SetVisible(true);
            ProcAudio.OneShot(snd, "wake", 0.6f, 1.4f);
        }

        void Stop()
        {
            active = false;
            SetVisible(false);
        }

        /// <summary>
        /// Finds the first point whose cum reaches s and interpolates inside that segment. With the
        /// cum above and s = 8, index 2 is chosen, segLen is 6 and t is 0.5, giving (3, 0, 7).
        /// Segments shorter than 0.001 use t = 0; s beyond total returns the last point; y is
        /// always 0.
        /// </summary>
        Vector3 PointAt(float s)
        {
            if (path == null || path.Count == 0) return Vector3.zero;
            if (s <= 0f) return new Vector3(path[0].X, 0f, path[0].Z);
            for (int i = 1; i < path.Count; i++)
            {
                if (s <= cum[i])
                {
                    float segLen = cum[i] - cum[i - 1];
                    float t = segLen > 0.001f ? (s - cum[i - 1]) / segLen : 0f;
                    return new Vector3(
                        Mathf.Lerp(path[i - 1].X, path[i].X, t), 0f,
                        Mathf.Lerp(path[i - 1].Z, path[i].Z, t));
                }
            }
            var last = path[path.Count - 1];
            return new Vector3(last.X, 0f, last.Z);
        }

        void Update()
        {
            var gm = GameManager.Instance;
            float dt = Time.deltaTime;
            // A zero step while paused or without a GameManager freezes the cooldown, the spark
            // fade and the timer together.
            if (gm == null || gm.Paused) dt = 0f;
            if (cooldownLeft > 0f) cooldownLeft = Mathf.Max(0f, cooldownLeft - dt);
            // Sparks keep fading even after Stop, so the trail dies out on its own.
            UpdateTrail(dt);
            if (!active) return;
            var p = PlayerController.Instance;
            // Outside the Playing state this returns before the timer, so guide time is not spent.
            if (p == null || gm == null || gm.State != GameState.Playing) return;
            Vector3 hero = p.transform.position;

            // таймер
            timeLeft -= dt;
            if (timeLeft <= 0f) { Stop(); return; }
            // With 1.5 s left, fade is 0.75.
            fade = Mathf.Clamp01(timeLeft / 2f);

            float hx = hero.x - pos.x, hz = hero.z - pos.z;
            float heroDist = Mathf.Sqrt(hx * hx + hz * hz);
            // Measured in the XZ plane from the hero to the wisp, not to the path; beyond 55 units
            // the guide ends and the cooldown keeps running.
            if (heroDist > 55f)
            {
                Stop();
                return;
            }
            bool waiting = heroDist > GameConfig.GuideWaitDist;

            // стена впереди по пути — ждать, разжечь Светом
            Vector3 ahead = PointAt(Mathf.Min(along + 3.5f, total));
            // The check samples 3.5 units ahead, clamped to total, so at the path end it tests the
            // goal point itself.
            bool blocked = !CityMap.IsRoad(ahead.x, ahead.z, true);

            float prev = along;
            // along never passes total; at the end the wisp hovers at the goal until the timer or
            // the distance check stops it.
            if (!waiting && !blocked && along < total)
                along = Mathf.Min(total, along + GameConfig.GuideSpeed * dt);
            if (blocked && !wallNotified)
            {
                wallNotified = true;
                gm.Notify("Проводник ждёт у стены Тьмы: выжги её (ЛКМ)");
            }
            if (!blocked) wallNotified = false;

            // ---------- вид ----------
            float bob = Mathf.Sin(Time.time * 3.1f) * 0.18f;
            pos = PointAt(along) + new Vector3(0f, 1.7f + bob, 0f);
            pulse += dt * (waiting || blocked ? 10f : 4.5f);
            // Only actual forward movement accumulates, so no sparks appear while waiting or
            // blocked; one is dropped roughly every 1.3 units of travel.
            trailAcc += (along - prev);
            if (trailAcc > 1.3f)
            {
                trailAcc = 0f;
                SpawnSpark(pos);
            }
            // k lies in 0.5..1, so the core scales between 0.34 and 0.391.
            float k = 0.75f + 0.25f * Mathf.Sin(pulse);
            float core = 0.34f * (0.85f + 0.3f * k);
            orbT.position = pos;
            orbT.localScale = new Vector3(core, core, core);
            // The orb darkens its RGB with fade, while the halo and ring fade through alpha
            // instead.
            orbMat.SetColor("_Color", new Color(1f * fade, 0.93f * fade, 0.62f * fade, 1f));
            haloT.position = pos;
            float size = 2.2f + 0.8f * k;
            haloT.localScale = new Vector3(size, size, 1f);
            haloMat.SetColor("_Color", new Color(1f, 0.85f, 0.45f, 0.7f * fade));
            ringT.position = pos;
            ringT.localScale = new Vector3(0.7f + 0.5f * Mathf.Abs(Mathf.Sin(pulse * 0.5f)), 0.7f + 0.5f * Mathf.Abs(Mathf.Sin(pulse * 0.5f)), 1f);
            ringMat.SetColor("_Color", new Color(1f, 0.95f, 0.7f, 0.8f * fade));

            // The label is requested every frame; waiting takes precedence over blocked when both
            // hold.
            if (waiting)
                GameUI.Label(pos + Vector3.up * 0.9f, "жду тебя…", new Color(1f, 0.9f, 0.6f, 1f), 12f, pos, 0.88f);
            else if (blocked)
                GameUI.Label(pos + Vector3.up * 0.9f, "здесь Тьма: ЛКМ", new Color(0.9f, 0.7f, 1f, 1f), 12f, pos, 0.88f);
        }

        void SpawnSpark(Vector3 p)
        {
            // The head advances before writing, so after 48 sparks the oldest slot is reused.
            trailHead = (trailHead + 1) % TrailN;
            trail[trailHead].position = p;
            trailAge[trailHead] = 0f;
            trail[trailHead].gameObject.SetActive(true);
        }

        void UpdateTrail(float dt)
        {
            for (int i = 0; i < TrailN; i++)
            {
                if (trailAge[i] > 8f)
                {
                    continue;
                }
                trailAge[i] += dt;
                float k = 1f - trailAge[i] / 8f;
                // Age reaches 8 here, the slot is hidden, and on the next frame with a nonzero
                // step it exceeds 8 and is skipped.
                if (k <= 0f)
                {
                    trail[i].gameObject.SetActive(false);
                    continue;
                }
                float s = 0.5f * (0.6f + 0.4f * k);
                trail[i].localScale = new Vector3(s, s, 1f);
                // Alpha falls with the square of the remaining life, from 0.75 down to 0.
                trailMat[i].SetColor("_Color", new Color(1f, 0.85f, 0.45f, 0.75f * k * k));
            }
        }

        // ILightSource
        public Vector3 LightPosition => pos;
        /// <summary>
        /// Radius and intensity drop to 0 the moment Stop clears active and shrink with fade during
        /// the last 2 seconds.
        /// </summary>
        public float LightRadius => active ? 7f * fade : 0f;
        public float LightIntensity => active ? 0.7f * fade : 0f;
        public Color LightColor => new Color(1f, 0.88f, 0.55f, 1f);
    }
}
