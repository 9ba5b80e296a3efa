/*
 * Drives one night enemy per GameObject. Spawn creates the object and calls Setup, which picks
 * per-kind stats, moves the enemy onto a standable cell, turns it toward the player, builds the
 * rig and audio, and registers it in All. Each Update advances timers and removes enemies too far
 * from the player. It then dispatches on Kind to a behaviour routine that either attacks or moves
 * through MoveToward, which uses map paths when the line is blocked and hands each step to Step
 * for collision-aware sliding and detours. Damage flows through TakeDamage into Die and Collapse,
 * and EnemyCorpse then folds the rig and destroys the object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Полупрозрачный силуэт, живущий ночью. Вся механика здесь — про свет:
    ///   - Shade горит на свету и уходит от игрока, иначе крадётся к ближайшему
    ///     уязвимому — игроку или проснувшемуся выжившему;
    ///   - Snuffer охотится на лампы (кроме приманок), выжившие — крайний случай;
    ///   - Eater добивает выживших поблизости и отбрасывает подошедшего игрока.
    /// </summary>
    public class Enemy : MonoBehaviour, ILightTarget, IFlashTarget
    {
        /// <summary>
        /// Registry of live enemies: Setup adds to it, and OnDestroy, Die and Remove take entries
        /// out. CountOf reads every entry without a null check, so it depends on those removals.
        /// </summary>
        public static readonly List<Enemy> All = new List<Enemy>();

        public EnemyKind Kind;
        public float Health;
        public float HitRadius;

        float maxHealth;
        /// <summary>
        /// Turn speed in degrees per second for AnimateBody; Setup overwrites this default for
        /// every kind.
        /// </summary>
        float turnRate = 240f;

        float speed;
        float centerY;
        /// <summary>
        /// Counts down every frame and may go negative; the behaviour routines do nothing except
        /// burning while it is positive, and Stun only ever lengthens it.
        /// </summary>
        float stun;
        /// <summary>
        /// Separate cooldowns let the Eater bite a survivor and hit the player on independent 2.5
        /// second timers.
        /// </summary>
        float attackCd;
        float heroCd;
        float retargetT;
        float age;
        float seed;
        /// <summary>
        /// Set to at least 0.6 on each hit and decays at 6 per second, so a fresh 0.6 pulse fades
        /// in 0.1 s.
        /// </summary>
        float hitPulse;
        bool dead;

        Lamp targetLamp;
        Survivor targetSurvivor;
        EnemyRig rig;

        /// <summary>
        /// Point above the feet by the per-kind centerY, for example 2.4 units up for an Eater.
        /// </summary>
        public Vector3 Center => transform.position + Vector3.up * centerY;

        public int BodyParts => rig == null ? 0 : rig.RendererCount;

        /// <summary>
        /// A light hit counts as beam damage, so a kill this way can drop an orb; a flash only
        /// stuns.
        /// </summary>
        public void OnLightHit(float damage) { ShotHit(damage); }
        public void OnFlash(float stunTime) { Stun(stunTime); }

        [Header("debug")]
        public bool DebugAttack;

        public static Enemy Spawn(EnemyKind kind, Vector3 pos)
        {
            var go = new GameObject(kind.ToString());
            // Height is forced to ground level; Setup may still shift x and z through SnapToRoad.
            pos.y = 0f;
            go.transform.position = pos;
            var e = go.AddComponent<Enemy>();
            e.Setup(kind);
            return e;
        }

        public static void ClearAll()
        {
            // Destroy is deferred to the end of the frame, so OnDestroy's removals run after
            // All.Clear has already emptied the list.
            for (int i = All.Count - 1; i >= 0; i--)
                if (All[i] != null) Destroy(All[i].gameObject);
            All.Clear();
        }

        public static int CountOf(EnemyKind k)
        {
            int n = 0;
            for (int i = 0; i < All.Count; i++) if (All[i].Kind == k) n++;
            return n;
        }

        void Setup(EnemyKind kind)
        {
            Kind = kind;
            // Random value in the range 0 to 50, passed to the rig so enemies of one kind do not
            // animate identically.
            seed = Random.value * 50f;
            // Темп по видам: гасители бегут 5.6, тени 3.4, Пожиратель 1.7.
            switch (kind)
            {
                case EnemyKind.Shade:
                    maxHealth = 25f; speed = 3.4f; HitRadius = 0.9f; centerY = 1.3f;
                    navRadius = 0.55f; turnRate = 260f;
                    break;
                case EnemyKind.Snuffer:
                    maxHealth = 12f; speed = 5.6f; HitRadius = 0.6f; centerY = 1.6f;
                    navRadius = 0.4f; turnRate = 480f;
                    break;
                default: // Eater
                    maxHealth = 160f; speed = 1.7f; HitRadius = 1.8f; centerY = 2.4f;
                    navRadius = 1.5f; turnRate = 90f;
                    break;
            }
            Health = maxHealth;
            // A random initial delay of up to 0.6 s staggers the first path searches of enemies
            // spawned together.
            repathT = Random.Range(0f, 0.6f);
            // Chooses which perpendicular side the first detour in Step tries.
            slideSide = Random.value < 0.5f ? 1f : -1f;
            // Runs before yaw and lastPos are set, so both use the final position.
            SnapToRoad();

            var pl = PlayerController.Instance;
            if (pl != null)
            {
                Vector3 d = pl.transform.position - transform.position;
                // Atan2(x, z) gives yaw measured from +z; a player straight along +x yields 90
                // degrees.
                yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            }
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Seeding lastPos here keeps the first AnimateBody velocity from measuring a jump from
            // the origin.
            lastPos = transform.position;

            rig = EnemyRig.Create(kind, transform, seed);

            // Шаги: Пожиратель слышен издалека, тени почти беззвучны.
            if (kind == EnemyKind.Eater)
                ProcAudio.Source(gameObject, "eater", true, 0.6f, true);
            else
                ProcAudio.Source(gameObject, "shade", true, kind == EnemyKind.Shade ? 0.22f : 0.14f, true);

            All.Add(this);
        }

        void OnDestroy()
        {
            // Removing an entry that Die or Remove already took out is harmless. Dispose also runs
            // when EnemyCorpse destroys the object.
            All.Remove(this);
            if (rig != null) rig.Dispose();
        }

        /// <summary>
        /// Ground-plane distance that ignores height; (3, 5, 4) against the origin gives 5.
        /// </summary>
        static float Horizontal(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // ---------- навигация по рельсам улиц ----------

        float navRadius = 0.5f;
        float slideSide = 1f;
        List<Pt> path;
        int pathIdx;
        float repathT;
        Vector3 pathTarget;
        float detourT;
        Vector3 detourDir;

        /// <summary>
        /// Первоначальное размещение: если на месте стоять нельзя, переносит
        /// в центр ближайшей клетки дороги.
        /// </summary>
        void SnapToRoad()
        {
            // Moves only when CanStand rejects the spot and NearestRoad finds a cell; height is
            // kept.
            Vector3 p = transform.position;
            if (CityMap.CanStand(p.x, p.z, navRadius)) return;
            if (!CityMap.NearestRoad(p.x, p.z, out int c, out int r)) return;
            Pt ce = CityMap.CenterOf(c, r);
            transform.position = new Vector3(ce.X, p.y, ce.Z);
        }

        /// <summary>
        /// Shared buffer of 8 results; overlaps beyond eight are not seen.
        /// </summary>
        static readonly Collider[] solidBuf = new Collider[8];

        // Есть ли в объёме тени твёрдый коллайдер (кроме персонажей и пола).
        bool SolidAt(Vector3 p)
        {
            // Capsule from 0.3 to 1.6 units above p with radius 0.8 × navRadius (0.44 for a
            // Shade); trigger colliders are ignored.
            int n = Physics.OverlapCapsuleNonAlloc(
                p + Vector3.up * 0.3f, p + Vector3.up * 1.6f,
                navRadius * 0.8f, solidBuf, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = solidBuf[i];
                if (c == null || c is CharacterController) continue;
                if (c.name == "Floor") continue; // пол препятствием не считается
                return true;
            }
            return false;
        }

        // Точка проходима по карте и свободна от коллайдеров
        // (если тень уже внутри блокера, коллайдеры не проверяются, чтобы могла выйти).
        bool Open(Vector3 p, bool alreadyInside) =>
            CityMap.CanStand(p.x, p.z, navRadius) && (alreadyInside || !SolidAt(p));

        /// <summary>
        /// Взгляд вперёд на 1.2/2.4/3.6/4.8 м по направлению шага.
        /// </summary>
        bool LookAheadClear(Vector3 pos, Vector3 delta)
        {
            // A zero-length step counts as clear. The loop probes 1.2, 2.4, 3.6 and 4.8 units
            // ahead, and the small epsilon keeps float accumulation from dropping the last probe.
            // Probes always test colliders.
            float dm = delta.magnitude;
            if (dm < 1e-5f) return true;
            Vector3 dir = delta / dm;
            for (float look = 1.2f; look <= 4.9f + 1e-3f; look += 1.2f)
                if (!Open(pos + dir * look, false)) return false;
            return true;
        }

        /// <summary>
        /// Один шаг: прямо, иначе скольжение вдоль одной из осей, иначе обход
        /// перпендикулярно шагу; в крайнем случае — вынести к ближайшей дороге.
        /// </summary>
        void Step(Vector3 delta)
        {
            // Order of attempts: a straight step, then axis slides, then a perpendicular detour,
            // then a pull toward the road. The first that succeeds ends the step.
            delta.y = 0f;
            Vector3 pos = transform.position;
            Vector3 target = pos + delta;
            // Computed once, so every candidate below skips the collider test while the enemy
            // already overlaps something and can walk out.
            bool inside = SolidAt(pos);
            // Во время обхода прямой шаг разрешён, только если впереди свободно.
            if (Open(target, inside) &&
                (detourT <= 0f || LookAheadClear(pos, delta)))
            {
                transform.position = target;
                // A successful straight step cancels any running detour.
                detourT = 0f;
                return;
            }

            // Скольжение вдоль осей.
            float len = delta.magnitude;
            // An axis slide is tried only when that component is at least 35% of the step. For
            // delta (0.3, 0, 0.1), len ≈ 0.316: x passes (0.3 ≥ 0.11) and z fails (0.1 < 0.11).
            // Both slides are off during a detour.
            if (detourT <= 0f && Mathf.Abs(delta.x) >= 0.35f * len)
            {
                Vector3 sx = new Vector3(target.x, pos.y, pos.z);
                if (Open(sx, inside)) { transform.position = sx; return; }
            }

            if (detourT <= 0f && Mathf.Abs(delta.z) >= 0.35f * len)
            {
                Vector3 sz = new Vector3(pos.x, pos.y, target.z);
                if (Open(sz, inside)) { transform.position = sz; return; }
            }

            // Обход перпендикулярно шагу, держится ограниченное время.
            float m = delta.magnitude;
            const float detourSecs = 4f;
            if (m > 1e-5f)
            {
                if (detourT <= 0f)
                {
                    // Rotates the step a quarter turn and keeps its length m. With delta (0, 0,
                    // 0.1) and slideSide 1, detourDir is (-1, 0, 0). The detour lasts 4 s, and its
                    // timer only counts down while this branch runs.
                    detourDir = new Vector3(-delta.z, 0f, delta.x) / m * slideSide;
                    detourT = detourSecs;
                }
                detourT -= Time.deltaTime;
                Vector3 perp = pos + detourDir * m;
                if (!Open(perp, inside))
                {
                    // Эта сторона закрыта: развернуться в другую.
                    detourDir = -detourDir;
                    // Flips slideSide as well, so the next detour starts on the side that was just
                    // tried.
                    slideSide = -slideSide;
                    perp = pos + detourDir * m;
                }
                if (Open(perp, inside)) { transform.position = perp; return; }
            }

            // Страховка: вынести к ближайшей проходимой точке дороги.
            if (!CityMap.CanStand(pos.x, pos.z, navRadius))
            {
                if (CityMap.NearestRoad(pos.x, pos.z, out int c2, out int r2))
                {
                    Pt ce = CityMap.CenterOf(c2, r2);
                    Vector3 toRoad = new Vector3(ce.X - pos.x, 0f, ce.Z - pos.z);
                    float roadDist = toRoad.magnitude;
                    if (roadDist > 0.01f)
                        transform.position = pos + toRoad / roadDist * Mathf.Min(roadDist, delta.magnitude + 0.05f);
                }
            }
        }

        /// <summary>Двигаться к точке. Прямо, если линия свободна, иначе по пути с карты.</summary>
        bool MoveToward(Vector3 target, float spd, float dt, float stopDist)
        {
            // Returns true when within stopDist or after stepping, and false only when no usable
            // path exists. Callers in this class ignore the result.
            Vector3 pos = transform.position;
            Vector3 dir = target - pos;
            dir.y = 0f;
            if (dir.magnitude <= stopDist) return true;
            // Путь ищется заново по таймеру или когда цель заметно сместилась.
            Vector3 step = target;
            if (CityMap.LineClear(pos.x, pos.z, target.x, target.z, navRadius * 0.8f))
            {
                // Dropping the path forces a fresh search as soon as the line becomes blocked
                // again.
                path = null;
            }
            else
            {
                repathT -= dt;
                Vector3 drift = target - pathTarget;
                drift.y = 0f;
                // Searches again when there is no path, when the 0.7 to 1.0 s timer runs out, or
                // when the target has moved more than 4 units (16 squared) since the last search.
                if (path == null || repathT <= 0f || drift.sqrMagnitude > 16f)
                {
                    repathT = 0.7f + Random.Range(0f, 0.3f);
                    pathTarget = target;
                    path = CityMap.FindPath(new Pt(pos.x, pos.z), new Pt(target.x, target.z));
                    // Starts at index 1, skipping the path's first point.
                    pathIdx = 1;
                }
                if (path == null || path.Count < 2) return false; // пути нет: ждать
                if (pathIdx >= path.Count) pathIdx = path.Count - 1;
                Vector3 toWp = new Vector3(path[pathIdx].X, 0f, path[pathIdx].Z) - pos;
                toWp.y = 0f;
                // Advances to the next waypoint within 1.4 units, never past the last one.
                if (toWp.magnitude < 1.4f && pathIdx < path.Count - 1) pathIdx++;
                step = new Vector3(path[pathIdx].X, 0f, path[pathIdx].Z);
            }
            Vector3 delta = step - pos;
            delta.y = 0f;
            // Step length is spd × dt; a Shade at 3.4 with dt 0.02 moves 0.068. Moves under 0.01
            // units are skipped.
            if (delta.sqrMagnitude > 1e-4f) Step(delta.normalized * spd * dt);
            return true;
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            // While the game is not playing, is paused, or has no player, no timers advance and
            // nothing animates.
            if (gm == null || dead) return;
            if (gm.State != GameState.Playing || gm.Paused) return;
            PlayerController pl = PlayerController.Instance;
            if (pl == null) return;

            float dt = Time.deltaTime;
            age += dt;
            stun -= dt;
            attackCd -= dt;
            heroCd -= dt;
            hitPulse = Mathf.MoveTowards(hitPulse, 0f, dt * 6f);
            // A full bite of 1 decays at 3.5 per second, so it lasts about 0.29 s.
            biteT = Mathf.MoveTowards(biteT, 0f, dt * 3.5f);

            if (Horizontal(transform.position, pl.transform.position) > 85f)
            {
                // Distant enemies vanish with no orb, no kill notice and no collapse.
                Remove(); // слишком далеко от игрока
                return;
            }

            // Cleared every frame; Attack sets them again only when the behaviour is in range this
            // frame.
            attacking = false;   // чтобы плавно вернуться в ходьбу, как только отпустила игрока
            hasFace = false;

            switch (Kind)
            {
                case EnemyKind.Shade: UpdateShade(dt, pl); break;
                case EnemyKind.Snuffer: UpdateSnuffer(dt, pl); break;
                default: UpdateEater(dt, pl); break;
            }

            // A burning Shade or Snuffer may have died inside its routine, and the rig then
            // belongs to EnemyCorpse.
            if (dead) return;
            AnimateBody(dt);
        }

        // ---------------- анимация ----------------

        Vector3 lastPos;
        Vector3 moveVel;
        float yaw;
        bool attacking;
        bool hasFace;
        Vector3 faceTarget;
        float biteT;

        void AnimateBody(float dt)
        {
            Vector3 pos = transform.position;
            // Raw velocity from the frame's displacement. It then moves toward raw by 1 −
            // e^(−9·dt), about 0.14 per frame at 60 fps.
            Vector3 raw = dt > 0f ? (pos - lastPos) / dt : Vector3.zero;
            raw.y = 0f;
            lastPos = pos;
            // Сглаженная скорость движения.
            moveVel = Vector3.Lerp(moveVel, raw, 1f - Mathf.Exp(-9f * dt));

            Vector3 faceDir = Vector3.zero;
            if (hasFace) faceDir = faceTarget - pos;            // когда атакует — смотреть на цель
            else if (moveVel.magnitude > 0.35f) faceDir = moveVel;
            faceDir.y = 0f;
            // A squared length of 4e-4 means a direction shorter than 0.02 is ignored.
            if (faceDir.sqrMagnitude > 4e-4f)
            {
                float goal = Mathf.Atan2(faceDir.x, faceDir.z) * Mathf.Rad2Deg;
                // Turning is capped at turnRate × dt; an Eater at 90 degrees per second turns 1.5
                // degrees per frame at 60 fps.
                yaw = Mathf.MoveTowardsAngle(yaw, goal, turnRate * dt);
                transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }

            var pose = new EnemyPose
            {
                Age = age,
                Speed = moveVel.magnitude,
                Attacking = attacking || DebugAttack,
                Stun = Mathf.Max(0f, stun),
                Hit = hitPulse,
                Bite = biteT
            };
            rig.Animate(pose, dt);
        }

        void Attack(Vector3 target)
        {
            // Sets only the pose and facing; callers apply any damage themselves.
            attacking = true;
            hasFace = true;
            faceTarget = target;
        }

        // ---------------- логика видов ----------------

        void UpdateShade(float dt, PlayerController pl)
        {
            Vector3 pos = transform.position;
            float lit = LightField.Sample(pos + Vector3.up * 1.2f);
            // Above the fear level, burn damage scales with the light sampled 1.2 up. The Shade
            // flees straight from the player at 1.2× speed through Step without pathing, and since
            // stun is checked later, a stunned Shade still flees.
            if (lit > GameConfig.ShadeLightFear)
            {
                Health -= lit * GameConfig.ShadeBurnPerLight * dt;
                // Горит и уходит от игрока.
                Vector3 away = pos - pl.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = Vector3.right;
                Step(away.normalized * speed * 1.2f * dt);
                if (Health <= 0f) Die(DamageKind.Light);
                return;
            }
            if (stun > 0f) return;

            // Цель: ближайший уязвимый — игрок или проснувшийся выживший.
            float bestDist = 45f;
            Vector3 best = pos;
            bool any = false, hero = false;
            Survivor sv = null;

            float heroD = Horizontal(pos, pl.transform.position);
            if ((!pl.Hero.Covered || heroD <= 3f) && heroD < bestDist)
            {
                bestDist = heroD;
                best = pl.transform.position;
                any = true;
                hero = true;
            }
            for (int i = 0; i < Survivor.All.Count; i++)
            {
                Survivor s = Survivor.All[i];
                if (!s.IsAwake) continue;
                float d = Horizontal(pos, s.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = s.transform.position;
                    sv = s;
                    any = true;
                    hero = false;
                }
            }

            if (!any)
            {
                // With nothing eligible, the Shade drifts toward the player at half speed and
                // stops at 2.
                MoveToward(pl.transform.position, speed * 0.5f, dt, 2f);
                return;
            }
            // The 1.2 stop distance sits inside the 1.3 attack range, so arriving with a clear
            // line puts the Shade in range.
            if (bestDist > 1.3f || !CityMap.LineClear(pos.x, pos.z, best.x, best.z))
            {
                MoveToward(best, speed, dt, 1.2f);
                return;
            }
            if (hero)
            {
                Attack(pl.transform.position);
                // Per-second rates are multiplied by dt, so damage accrues smoothly while in
                // contact.
                pl.Hero.Damage(GameConfig.ShadeDpsHero * dt, LightReason.Enemy);
            }
            else if (sv != null)
            {
                Attack(best);
                sv.Hurt(GameConfig.ShadeDpsSurvivor * dt);
            }
        }

        void UpdateSnuffer(float dt, PlayerController pl)
        {
            Vector3 pos = transform.position;

            // Засветился — горит.
            float lit = LightField.Sample(pos + Vector3.up * 1.5f);
            // Fixed threshold of 1.2 and 6 health per unit of light per second; unlike the Shade,
            // a lit Snuffer keeps hunting.
            if (lit > 1.2f)
            {
                Health -= lit * 6f * dt;
                if (Health <= 0f) { Die(DamageKind.Light); return; }
            }
            if (stun > 0f) return;

            // Цель: ближайшая лампа (с учётом заряда), выжившие — крайний случай.
            retargetT -= dt;
            // Picks a target once per second, or immediately when it has none.
            if (retargetT <= 0f || (targetLamp == null && targetSurvivor == null))
            {
                retargetT = 1f;
                targetLamp = null;
                targetSurvivor = null;
                float best = 60f;
                for (int i = 0; i < Lamp.All.Count; i++)
                {
                    Lamp lamp = Lamp.All[i];
                    if (lamp.Dead || lamp.IsDecoy) continue;   // приманку обходит стороной
                    // Cost is distance plus 10 × charge. A lamp 8 away at charge 0.5 scores 13 and
                    // beats a lamp 5 away at charge 1, which scores 15. Survivors use plain
                    // distance against the same best, up to 60.
                    float d = Horizontal(pos, lamp.BasePos) + lamp.Charge * 10f;   // заряженная — как дальше
                    if (d < best) { best = d; targetLamp = lamp; targetSurvivor = null; }
                }
                for (int i = 0; i < Survivor.All.Count; i++)
                {
                    Survivor s = Survivor.All[i];
                    if (!s.IsAwake) continue;
                    float d = Horizontal(pos, s.transform.position);
                    if (d < best) { best = d; targetSurvivor = s; targetLamp = null; }
                }
            }

            if (targetLamp != null)
            {
                // Both targets are now null, so the next frame retargets.
                if (targetLamp.Dead) { targetLamp = null; return; }
                Vector3 lp = targetLamp.BasePos;
                Vector3 d = new Vector3(lp.x - pos.x, 0f, lp.z - pos.z);
                // Attacks within 1.4 with a clear line; the 1.2 stop distance brings it into that
                // range.
                if (d.magnitude > 1.4f || !CityMap.LineClear(pos.x, pos.z, lp.x, lp.z))
                {
                    MoveToward(lp, speed, dt, 1.2f);
                    return;
                }
                Attack(lp);
                targetLamp.Snuff(GameConfig.SnufferDpsLamp * dt);
            }
            else if (targetSurvivor != null)
            {
                if (!targetSurvivor.IsAwake) { targetSurvivor = null; return; }
                Vector3 sp = targetSurvivor.transform.position;
                Vector3 d = sp - pos;
                d.y = 0f;
                if (d.magnitude > 1.2f || !CityMap.LineClear(pos.x, pos.z, sp.x, sp.z))
                {
                    MoveToward(sp, speed, dt, 1.1f);
                    return;
                }
                Attack(sp);
                targetSurvivor.Hurt(GameConfig.SnufferDpsSurvivor * dt);
            }
            else
            {
                // Огня нет: медленно бредёт к игроку.
                MoveToward(pl.transform.position, speed * 0.4f, dt, 2f);
            }
        }

        void UpdateEater(float dt, PlayerController pl)
        {
            // Stun blocks the whole routine, including the player knockback below.
            if (stun > 0f) return;
            Vector3 pos = transform.position;

            // Сначала добивает выжившего поблизости, иначе идёт к игроку.
            Survivor victim = null;
            // The nearest awake survivor within 70 is preferred; otherwise the player is the
            // target.
            float bestD = 70f;
            for (int i = 0; i < Survivor.All.Count; i++)
            {
                Survivor s = Survivor.All[i];
                if (!s.IsAwake) continue;
                float d = Horizontal(pos, s.transform.position);
                if (d < bestD) { bestD = d; victim = s; }
            }
            Vector3 target = victim != null ? victim.transform.position : pl.transform.position;

            Vector3 toTarget = target - pos;
            toTarget.y = 0f;
            if (toTarget.magnitude > 2f || !CityMap.LineClear(pos.x, pos.z, target.x, target.z))
            {
                MoveToward(target, speed, dt, 1.8f);
            }
            else
            {
                Attack(target);
                // In range, only survivors are bitten here, once every 2.5 s; the player is
                // handled separately below.
                if (victim != null && attackCd <= 0f)
                {
                    attackCd = 2.5f;
                    biteT = 1f;
                    victim.Hurt(GameConfig.EaterBiteSurvivor);
                    GameManager gm = GameManager.Instance;
                    // The message appears only when this bite leaves the survivor Dead.
                    if (gm != null && victim.State == Survivor.Mode.Dead)
                        gm.Notify("Пожиратель проглотил огонёк");
                }
            }

            // Игрок подошёл вплотную — удар и отбрасывание.
            if (heroCd <= 0f && Horizontal(pos, pl.transform.position) < 2.4f &&
                CityMap.LineClear(pos.x, pos.z, pl.transform.position.x, pl.transform.position.z))
            {
                // Runs whatever the current target is: within 2.4 with a clear line, it deals
                // damage and pushes the player 9 along the horizontal direction away, falling back
                // to forward when they overlap.
                heroCd = 2.5f;
                biteT = 1f;
                pl.Hero.Damage(GameConfig.EaterHeroDamage, LightReason.Enemy);
                Vector3 away = pl.transform.position - pos;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                pl.Push(away.normalized * 9f);
            }
        }

        // ---------------- оглушение ----------------

        public void Stun(float seconds)
        {
            if (dead) return;
            // Keeps the longer stun; with 1.5 s left, Stun(1) changes nothing.
            if (seconds > stun) stun = seconds;
        }

        /// <summary>
        /// Ближняя вспышка: оглушает и наносит урон <paramref name="dmg"/>.
        /// </summary>
        public void Nova(float dmg, float stunTime)
        {
            if (dead) return;
            // Stun is applied before the damage, which may kill through Die.
            Stun(stunTime);
            TakeDamage(dmg, DamageKind.Flash);
        }

        /// <summary>Луч фонарика.</summary>
        public void ShotHit(float dmg) => TakeDamage(dmg, DamageKind.Beam);

        public void TakeDamage(float dmg, DamageKind kind)
        {
            if (dead) return;
            Health -= dmg;
            // Feeds the hit flash in AnimateBody's pose.
            hitPulse = Mathf.Max(hitPulse, 0.6f);
            if (Health <= 0f) Die(kind);
        }

        void Die(DamageKind kind)
        {
            if (dead) return;
            // Set first, so repeated hits in the same frame cannot run the death twice.
            dead = true;

            // Огонёк только за луч или вспышку (вспышка отдаёт долю).
            if (kind == DamageKind.Beam || kind == DamageKind.Flash)
            {
                float value = Kind == EnemyKind.Shade ? GameConfig.OrbValueShade
                            : (Kind == EnemyKind.Snuffer ? GameConfig.OrbValueSnuffer : GameConfig.OrbValueEater);
                if (kind == DamageKind.Flash) value *= GameConfig.FlashOrbShare;
                LightOrb.Spawn(transform.position + Vector3.up * 0.9f, value);
            }
            GameManager gm = GameManager.Instance;
            if (gm != null) gm.OnEnemyKilled(this);

            PlayerController pl = PlayerController.Instance;
            if (pl != null) ProcAudio.OneShot(pl.Sfx, "shadedie", 0.6f, Random.Range(0.9f, 1.1f));

            TimedFx.Spawn(Center, 0.5f, 3f, new Color(0.7f, 0.8f, 1f, 0.6f), 0.3f);
            // Removed at once because the object lives on as a corpse.
            All.Remove(this);

            Collapse();
        }

        // ---------------- уход (а не исчезновение) ----------------

        /// <summary>
        /// Побеждённый силуэт складывается на месте; звуки гаснут сразу.
        /// </summary>
        void Collapse()
        {
            // Every AudioSource on the object is stopped. The Enemy component stays, but dead
            // keeps its Update idle.
            foreach (AudioSource a in GetComponents<AudioSource>()) a.Stop();

            if (rig == null) { Destroy(gameObject); return; }     // нечему складываться

            // Both components share one GameObject, so when the corpse destroys it,
            // Enemy.OnDestroy disposes the rig.
            gameObject.AddComponent<EnemyCorpse>().Init(rig);
        }

        // Отладка:
        public void DebugBite() => biteT = 1f;

        void Remove()
        {
            // Removal without an orb, a kill notification or a collapse.
            dead = true;
            All.Remove(this);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Останки: за полсекунды складывают модель и удаляют объект.
    /// </summary>
    public sealed class EnemyCorpse : MonoBehaviour
    {
        EnemyRig rig;
        float t;

        public void Init(EnemyRig r) { rig = r; }

        void Update()
        {
            // Unscaled time makes the fold independent of Time.timeScale.
            t += Time.unscaledDeltaTime;
            // Maps 0 to 0.5 s onto u from 0 to 1; at t = 0.25, u = 0.5.
            float u = Mathf.Clamp01(t / 0.5f);
            if (rig != null) rig.Collapse(u);
            // The rig gets Collapse(1) before the object is destroyed.
            if (u >= 1f) Destroy(gameObject);
        }
    }
}
