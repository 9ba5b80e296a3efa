/*
 * Director paces a run from the player's position: Tick converts that position to map progress,
 * then updates hearth checkpoints, the timed darkness tide and enemy spawning, in that order.
 * ResetAll must run before Tick, because it builds the hearth list from Lamp.All and picks the
 * starting checkpoint. Entering a hearth further along than the current checkpoint moves the
 * checkpoint and records which survivors are awake. Respawn uses that record and the checkpoint's
 * progress to choose what is restored, which tides can fire again, and whether the eater can
 * return.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    public class Director : MonoBehaviour
    {
        public bool InHearth;
        public Lamp Checkpoint;
        public Vector3 CheckpointPos;
        public bool FinalStand;

        public bool TideActive;
        public float TideLeft;
        public float HeroProgress;

        /// <summary>
        /// Progress thresholds for the three tides; tideDone is indexed in parallel, so both arrays
        /// must keep the same length.
        /// </summary>
        static readonly float[] TideAt = { 0.30f, 0.55f, 0.80f };
        /// <summary>
        /// Tide duration, in the same units as the dt passed to Tick.
        /// </summary>
        const float TideTotal = 28f;

        /// <summary>
        /// Survivors awake when the checkpoint was last set; Respawn revives exactly these beside
        /// CheckpointPos.
        /// </summary>
        readonly List<Survivor> checkpointFollowers = new List<Survivor>();
        readonly List<Lamp> hearths = new List<Lamp>();
        readonly bool[] tideDone = new bool[3];
        /// <summary>
        /// Delay before the first shade spawn check. It is also restored here by ResetAll and set
        /// to 8 by Respawn.
        /// </summary>
        float spawnTimer = 6f;
        float snufferTimer = 12f;
        float finalEaterTimer;
        bool eaterSpawned;

        public void ResetAll()
        {
            hearths.Clear();
            for (int i = 0; i < Lamp.All.Count; i++)
                if (Lamp.All[i].IsHearth) hearths.Add(Lamp.All[i]);
            Checkpoint = null;
            // The starting checkpoint is the hearth with the lowest progress, or null if there are
            // none. CheckpointPos still starts at the level start, not beside that hearth.
            for (int i = 0; i < hearths.Count; i++)
                if (Checkpoint == null || hearths[i].Progress < Checkpoint.Progress) Checkpoint = hearths[i];
            CheckpointPos = LevelBuilder.StartPos;
            checkpointFollowers.Clear();
            for (int i = 0; i < tideDone.Length; i++) tideDone[i] = false;
            TideActive = false; TideLeft = 0f; FinalStand = false; InHearth = false;
            HeroProgress = 0f; eaterSpawned = false;
            spawnTimer = 6f; snufferTimer = 12f;
        }

        /// <summary>
        /// Distance is measured on X and Z only and must be strictly below HearthRadius. The bus
        /// door counts as a hearth only while the bus is Running.
        /// </summary>
        public bool IsInHearth(Vector3 p)
        {
            for (int i = 0; i < hearths.Count; i++)
            {
                Lamp h = hearths[i];
                float dx = h.BasePos.x - p.x, dz = h.BasePos.z - p.z;
                if (dx * dx + dz * dz < GameConfig.HearthRadius * GameConfig.HearthRadius) return true;
            }
            var bus = Bus.Instance;
            if (bus != null && bus.State == Bus.Mode.Running)
            {
                float dx = bus.DoorPos.x - p.x, dz = bus.DoorPos.z - p.z;
                if (dx * dx + dz * dz < GameConfig.HearthRadius * GameConfig.HearthRadius) return true;
            }
            return false;
        }

        public void StartFinal()
        {
            FinalStand = true;
            finalEaterTimer = 5f;
            spawnTimer = 1f;
        }

        public void Tick(float dt)
        {
            var pl = PlayerController.Instance;
            var gm = GameManager.Instance;
            if (pl == null || gm == null) return;
            Vector3 hp = pl.transform.position;
            HeroProgress = CityMap.Progress(hp.x, hp.z);

            UpdateHearths(hp, gm);
            UpdateTide(dt, gm, pl);
            UpdateSpawning(dt, hp, pl);
        }

        void UpdateHearths(Vector3 hp, GameManager gm)
        {
            // Standing at the running bus sets InHearth, but the loop below finds no hearth in
            // range, so the checkpoint never moves there.
            InHearth = IsInHearth(hp);
            if (!InHearth) return;
            for (int i = 0; i < hearths.Count; i++)
            {
                Lamp h = hearths[i];
                float dx = h.BasePos.x - hp.x, dz = h.BasePos.z - hp.z;
                if (dx * dx + dz * dz > GameConfig.HearthRadius * GameConfig.HearthRadius) continue;
                // A hearth must be more than 0.01 progress ahead of the current checkpoint, so
                // re-entering the same or an earlier hearth changes nothing.
                if (Checkpoint == null || h.Progress > Checkpoint.Progress + 0.01f)
                {
                    SetCheckpoint(h);
                    gm.ControlHintsVisible = false;
                    gm.Notify("Очаг: сюда вы вернётесь, если свет погаснет");
                }
            }
        }

        /// <summary>
        /// Tries offsets of 2.8 in the order +x, -x, +z, -z and takes the first that is road with a
        /// clear line from the hearth; otherwise it falls back to the hearth's centre.
        /// </summary>
        static Vector3 SpotNear(Lamp h)
        {
            Vector3 c = h.BasePos;
            float[] ox = { 2.8f, -2.8f, 0f, 0f };
            float[] oz = { 0f, 0f, 2.8f, -2.8f };
            for (int i = 0; i < 4; i++)
            {
                if (CityMap.IsRoad(c.x + ox[i], c.z + oz[i], false) &&
                    CityMap.LineClear(c.x, c.z, c.x + ox[i], c.z + oz[i], 0.4f, false))
                    return new Vector3(c.x + ox[i], 0.1f, c.z + oz[i]);
            }
            return new Vector3(c.x, 0.1f, c.z);
        }

        void SetCheckpoint(Lamp h)
        {
            Checkpoint = h;
            CheckpointPos = SpotNear(h);
            checkpointFollowers.Clear();
            for (int i = 0; i < Survivor.All.Count; i++)
                if (Survivor.All[i].IsAwake) checkpointFollowers.Add(Survivor.All[i]);
        }

        void UpdateTide(float dt, GameManager gm, PlayerController pl)
        {
            // While no tide is running, at most one tide starts per call. If progress jumps from
            // 0.2 to 0.6, the 0.30 tide starts now, and the 0.55 tide starts on the first tick
            // after that one ends.
            if (!TideActive)
            {
                for (int i = 0; i < TideAt.Length; i++)
                {
                    if (tideDone[i] || HeroProgress < TideAt[i]) continue;
                    tideDone[i] = true;
                    TideActive = true; TideLeft = TideTotal;
                    gm.Notify("ПРИЛИВ ТЬМЫ: огни тускнеют");
                    ProcAudio.OneShot(pl.Sfx, "tide", 0.9f, 1.0f);
                    return;
                }
                return;
            }
            TideLeft -= dt;
            // The dimming ramps in over the first 3 units of duration and out over the last 3.
            // With TideLeft 27: min(27, 1) / 3 = 0.33, giving a factor of 0.87. Mid-tide the
            // factor reaches 0.60.
            float edge = Mathf.Clamp01(Mathf.Min(TideLeft, TideTotal - TideLeft) / 3f);
            gm.TideFactor = Mathf.Lerp(1f, 0.60f, edge);
            if (TideLeft <= 0f)
            {
                TideActive = false;
                gm.TideFactor = 1f;
                gm.Notify("Прилив отступил");
            }
        }

        void UpdateSpawning(float dt, Vector3 hp, PlayerController pl)
        {
            // Progress is split into quarter districts 0–3; for example, 0.55 × 4 = 2.2 gives
            // district 2.
            int district = Mathf.Clamp((int)(HeroProgress * 4f), 0, 3);
            float press = 1f + district * GameConfig.DistrictPressure
                + (TideActive ? GameConfig.TidePressure : 0f)
                + (FinalStand ? GameConfig.FinalPressure : 0f);
            int maxShades = GameConfig.ShadesBase + district * GameConfig.ShadesPerDistrict
                + (TideActive ? GameConfig.ShadesTide : 0)
                + (FinalStand ? GameConfig.ShadesFinal : 0);
            press *= GameDifficulty.PressureScale;
            maxShades += GameDifficulty.ExtraShades;
            // Hearth scaling applies only outside the final stand.
            if (InHearth && !FinalStand) press *= GameConfig.HearthPressure;

            spawnTimer -= dt;
            if (spawnTimer <= 0f)
            {
                // The timer rearms even when no shade spawns. Higher pressure shortens the
                // interval: a roll of 4 at press 2 gives 2. Max guards against division by very
                // small pressure.
                spawnTimer = Random.Range(GameConfig.SpawnIntervalMin, GameConfig.SpawnIntervalMax) / Mathf.Max(0.1f, press);
                if (Enemy.CountOf(EnemyKind.Shade) < maxShades && FindDarkSpot(hp, 20f, 36f, out Vector3 s))
                    Enemy.Spawn(EnemyKind.Shade, s);
            }

            snufferTimer -= dt;
            if (snufferTimer <= 0f)
            {
                snufferTimer = Random.Range(GameConfig.SnufferIntervalMin, GameConfig.SnufferIntervalMax) / Mathf.Max(0.1f, press);
                TrySpawnSnuffer(hp);
            }

            // Once the progress threshold is passed, the eater spawn is retried every tick until a
            // dark spot is found; after that, eaterSpawned blocks it.
            if (!eaterSpawned && !FinalStand && HeroProgress > GameConfig.EaterAtProgress &&
                FindDarkSpot(hp, 28f, 40f, out Vector3 e))
            {
                eaterSpawned = true;
                Enemy.Spawn(EnemyKind.Eater, e);
                GameManager.Instance.Notify("Что-то огромное просыпается впереди…");
            }
            if (FinalStand)
            {
                finalEaterTimer -= dt;
                if (finalEaterTimer <= 0f)
                {
                    finalEaterTimer = GameConfig.FinalEaterInterval;
                    // During the final stand, at most two eaters exist at once. The first check
                    // comes 5 units after StartFinal.
                    if (Enemy.CountOf(EnemyKind.Eater) < 2 && FindDarkSpot(hp, 24f, 38f, out Vector3 e2))
                        Enemy.Spawn(EnemyKind.Eater, e2);
                }
            }
        }

        void TrySpawnSnuffer(Vector3 hp)
        {
            // The cap is 3 snuffers during a tide and 2 otherwise. The target is the first lamp in
            // Lamp.All that is live, not a decoy or hearth, within 50 units (2500 = 50²), and
            // either below 0.45 charge or, during a tide, chosen by a 30% roll per candidate.
            int cap = TideActive ? 3 : 2;
            if (Enemy.CountOf(EnemyKind.Snuffer) >= cap) return;
            Lamp best = null;
            for (int i = 0; i < Lamp.All.Count; i++)
            {
                Lamp l = Lamp.All[i];
                if (l.Dead || l.IsDecoy || l.IsHearth) continue;
                float dx = l.BasePos.x - hp.x, dz = l.BasePos.z - hp.z;
                if (dx * dx + dz * dz > 2500f) continue;
                if (l.Charge < 0.45f || (TideActive && Random.value < 0.30f)) { best = l; break; }
            }
            if (best == null) return;
            // The snuffer appears 14–26 units from the chosen lamp, not from the player.
            if (FindDarkSpot(best.BasePos, 14f, 26f, out Vector3 s))
                Enemy.Spawn(EnemyKind.Snuffer, s);
        }

        /// <summary>
        /// Samples up to 28 random points in a ring around the centre. A candidate must be
        /// standable and have light no brighter than 0.06 at 1.2 units up. Only the first five
        /// candidates get a path test, and a sixth dark candidate ends the search. On failure, pos
        /// is set to the centre.
        /// </summary>
        static bool FindDarkSpot(Vector3 around, float minD, float maxD, out Vector3 pos)
        {
            int checks = 0;
            for (int tries = 0; tries < 28; tries++)
            {
                float a = Random.Range(0f, 6.283f);
                float dist = Random.Range(minD, maxD);
                Vector3 p = around + new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
                if (!CityMap.CanStand(p.x, p.z, 1.6f, true)) continue;
                if (LightField.Sample(p + Vector3.up * 1.2f) > 0.06f) continue;
                if (checks >= 5) break;
                checks++;
                if (CityMap.HasPath(around.x, around.z, p.x, p.z))
                {
                    p.y = 0f;
                    pos = p;
                    return true;
                }
            }
            pos = around;
            return false;
        }

        public void Respawn()
        {
            var gm = GameManager.Instance;
            var pl = PlayerController.Instance;
            if (gm == null || pl == null) return;

            Enemy.ClearAll();
            LightOrb.ClearAll();

            // With no checkpoint, cp is 0, so every object with progress above 0.01 is reset.
            float cp = Checkpoint != null ? Checkpoint.Progress : 0f;
            for (int i = 0; i < Lamp.All.Count; i++)
                if (Lamp.All[i].Progress > cp + 0.01f) Lamp.All[i].ResetToInitial();
            for (int i = 0; i < Growth.All.Count; i++)
                if (Growth.All[i].Progress > cp + 0.01f) Growth.All[i].ResetToInitial();
            for (int i = 0; i < Generator.All.Count; i++)
                if (Generator.All[i].Progress > cp + 0.01f) Generator.All[i].ResetToInitial();

            int slot = 0;
            for (int i = 0; i < Survivor.All.Count; i++)
            {
                Survivor s = Survivor.All[i];
                // Followers are placed in slots stepping 1.7 radians around a 1.6-unit circle:
                // slot 0 goes to (0, 0, 1.6), slot 1 near (1.59, 0, -0.21). Off-road slots fall
                // back to CheckpointPos itself.
                if (checkpointFollowers.Contains(s))
                {
                    Vector3 off = new Vector3(Mathf.Sin(slot * 1.7f) * 1.6f, 0f, Mathf.Cos(slot * 1.7f) * 1.6f);
                    Vector3 spot = CheckpointPos + off;
                    if (!CityMap.IsRoad(spot.x, spot.z, false)) spot = CheckpointPos;
                    s.ReviveAt(spot);
                    slot++;
                }
                else if (s.Progress > cp + 0.01f)
                    s.ResetToInitial();
            }

            if (Bus.Instance != null) Bus.Instance.ResetToInitial();
            // Only tides past the checkpoint are rearmed. With cp 0.55, the 0.55 tide stays done
            // and the 0.80 tide can fire again.
            for (int i = 0; i < TideAt.Length; i++) if (TideAt[i] > cp) tideDone[i] = false;
            TideActive = false; TideLeft = 0f; gm.TideFactor = 1f;
            FinalStand = false;
            // The eater can reappear only if the checkpoint lies before its trigger progress.
            if (cp < GameConfig.EaterAtProgress) eaterSpawned = false;
            spawnTimer = 8f; snufferTimer = 14f;

            // The hero is reset and teleported after the world reset, so it lands among
            // already-restored objects.
            pl.Hero.ResetFor(GameConfig.RespawnLight, respawn: true);
            pl.TeleportTo(CheckpointPos, 0f);
            GuideWisp.CancelActive();
        }
    }
}
