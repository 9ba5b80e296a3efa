/*
 * Holds the game's tunable numbers as static fields, plus a difficulty model that turns the chosen
 * mode and city number into multipliers. GameConfig's fields are plain static fields, not
 * readonly, so any code can change them while the game runs. ResetDefaults assigns every one of
 * them back to its initial value. GameDifficulty keeps its own static state, Mode and City, and
 * computes each scale from them on every read, so nothing is cached.
 */
using System;
using UnityEngine;

namespace SelvoVio
{
    public static class GameConfig
    {
        /// <summary>
        /// Version is a compile-time const and is the only member of GameConfig that ResetDefaults
        /// does not assign.
        /// </summary>
        public const string Version = "0.10.0";

        /// <summary>
        /// Each value here must stay equal to its assignment in ResetDefaults, or a reset would
        /// give different numbers than a fresh start.
        /// </summary>
        public static float MaxLight = 100f;
        public static float StartLight = 75f;
        public static float RespawnLight = 55f;
        public static float SmolderPerSec = 0.24f;
        public static float HearthRegenPerSec = 0.30f;

        /// <summary>
        /// AuraStart of 5 lies inside the AuraMin..AuraMax range of 2 to 10.
        /// </summary>
        public static float AuraMin = 2f, AuraMax = 10f, AuraStart = 5f;
        public static float AuraCostK = 0.04f;
        public static float CoverRadius = 1.2f;
        public static float CoverCostMul = 0.2f;
        public static float LastBreathTime = 8.0f;
        public static float LastBreathDelay = 1.2f;

        public static float ShotCost = 5f, ShotDamage = 30f, HoldDps = 40f, BeamDrainPerSec = 8f;
        public static float MergeTime = 0.3f, MergedWidthMul = 1.6f;
        public static float CombatRange = 30f;

        public static float NovaCost = 20f, NovaRadius = 8f, NovaDamage = 14f, NovaStun = 2.5f, NovaDamageGrowth = 10f;

        public static float GuideCost = 8f, GuideCooldown = 14f, GuideTime = 40f;
        public static float GuideSpeed = 7f, GuideWaitDist = 15f;

        public static float InhaleReach = 3.4f, InhaleRate = 14f, InhaleEffMin = 0.35f;
        public static float LampCapacity = 45f, LowLifeBonus = 1.3f;
        public static float ExhaleRate = 12f, ExhaleLampEff = 0.9f;
        public static float LampMaxCharge = 2f;

        public static float WakeCost = 12f, WakeTime = 1.2f;
        public static float HealRate = 8f, HealPerLight = 2f;
        public static float OrbReach = 3.6f, OrbMagnetRadius = 1.8f;
        public static float DecoyDrain = 18f, DecoyBurstTime = 1.4f, ResonancePerSec = 0.34f;
        public static float SurvivorMaxHealth = 160f, SurvivorWakeHealth = 100f, SurvivorSpeed = 3.9f;
        public static float DarknessDps = 2.5f, SurvivorRegenPerSec = 0.8f, DarkThreshold = 0.07f;
        public static float HearthHealPerSec = 12f, HearthRadius = 7.5f;

        public static float ShadeLightFear = 0.30f, ShadeBurnPerLight = 30f;
        public static float ShadeDpsHero = 4f, ShadeDpsSurvivor = 7f;
        public static float SnufferDpsLamp = 0.55f, SnufferDpsSurvivor = 6f;
        public static float EaterHeroDamage = 24f, EaterBiteSurvivor = 70f;

        public static float OrbValueShade = 11f, OrbValueSnuffer = 8f, OrbValueEater = 46f, FlashOrbShare = 0.4f;
        public static float PizzaLight = 24f, PizzaReach = 2.4f;
        public static float BusNeed = 60f, BusFeedFromSurvivor = 3.5f;
        public static float FinalTime = 60f;
        public static float DistrictPressure = 0.30f, TidePressure = 1.2f, FinalPressure = 1.50f;
        public static float HearthPressure = 0.40f;
        public static float SpawnIntervalMin = 3.5f, SpawnIntervalMax = 6f;
        public static float SnufferIntervalMin = 9f, SnufferIntervalMax = 14f;
        public static float EaterAtProgress = 0.62f, FinalEaterInterval = 14f;
        /// <summary>
        /// These four counts are ints, unlike every other tunable, so only whole numbers fit here.
        /// </summary>
        public static int ShadesBase = 2, ShadesPerDistrict = 2, ShadesTide = 3, ShadesFinal = 4;

        // Восстанавливает значения по умолчанию всех настроек.
        public static void ResetDefaults()
        {
            // Each assignment repeats its field's initializer. A field added above but left out
            // here keeps its last changed value after a reset.
            MaxLight = 100f; StartLight = 75f; RespawnLight = 55f; SmolderPerSec = 0.24f; HearthRegenPerSec = 0.30f;
            AuraMin = 2f; AuraMax = 10f; AuraStart = 5f; AuraCostK = 0.04f;
            CoverRadius = 1.2f; CoverCostMul = 0.2f; LastBreathTime = 8f; LastBreathDelay = 1.2f;
            ShotCost = 5f; ShotDamage = 30f; HoldDps = 40f; BeamDrainPerSec = 8f; MergeTime = 0.3f; MergedWidthMul = 1.6f; CombatRange = 30f;
            NovaCost = 20f; NovaRadius = 8f; NovaDamage = 14f; NovaStun = 2.5f; NovaDamageGrowth = 10f;
            GuideCost = 8f; GuideCooldown = 14f; GuideTime = 40f; GuideSpeed = 7f; GuideWaitDist = 15f;
            InhaleReach = 3.4f; InhaleRate = 14f; InhaleEffMin = 0.35f; LampCapacity = 45f; LowLifeBonus = 1.3f; ExhaleRate = 12f; ExhaleLampEff = 0.9f; LampMaxCharge = 2f;
            WakeCost = 12f; WakeTime = 1.2f; HealRate = 8f; HealPerLight = 2f; OrbReach = 3.6f; OrbMagnetRadius = 1.8f;
            DecoyDrain = 18f; DecoyBurstTime = 1.4f; ResonancePerSec = 0.34f;
            SurvivorMaxHealth = 160f; SurvivorWakeHealth = 100f; SurvivorSpeed = 3.9f; DarknessDps = 2.5f; SurvivorRegenPerSec = 0.8f; DarkThreshold = 0.07f;
            HearthHealPerSec = 12f; HearthRadius = 7.5f;
            ShadeLightFear = 0.30f; ShadeBurnPerLight = 30f; ShadeDpsHero = 4f; ShadeDpsSurvivor = 7f;
            SnufferDpsLamp = 0.55f; SnufferDpsSurvivor = 6f;
            EaterHeroDamage = 24f; EaterBiteSurvivor = 70f;
            OrbValueShade = 11f; OrbValueSnuffer = 8f; OrbValueEater = 46f; FlashOrbShare = 0.4f;
            PizzaLight = 24f; PizzaReach = 2.4f; BusNeed = 60f; BusFeedFromSurvivor = 3.5f;
            FinalTime = 60f;
            DistrictPressure = 0.30f; TidePressure = 1.2f; FinalPressure = 1.50f; HearthPressure = 0.4f;
            SpawnIntervalMin = 3.5f; SpawnIntervalMax = 6f; SnufferIntervalMin = 9f; SnufferIntervalMax = 14f;
            EaterAtProgress = 0.62f; FinalEaterInterval = 14f;
            ShadesBase = 2; ShadesPerDistrict = 2; ShadesTide = 3; ShadesFinal = 4;
        }
    }

    // Сложность и номер города.
    public static class GameDifficulty
    {
        /// <summary>
        /// Mode and City live outside GameConfig, so GameConfig.ResetDefaults leaves the chosen
        /// difficulty and city number unchanged.
        /// </summary>
        public static Challenge Mode = Challenge.Standard;
        public static int City = 1;

        /// <summary>
        /// Extra counts cities beyond the first. City 1, 0 or any negative value gives 0, and City
        /// 4 gives 3.
        /// </summary>
        private static int Extra { get { return City <= 1 ? 0 : City - 1; } }
        /// <summary>
        /// The mode factor is multiplied by 3% per extra city. For example, Harsh in City 3 gives
        /// 1.15 * (1 + 0.03*2) = 1.15 * 1.06 = 1.219.
        /// </summary>
        public static float DrainScale { get { return (Mode==Challenge.Gentle?0.8f:(Mode==Challenge.Harsh?1.15f:1f)) * (1f + 0.03f*Extra); } }
        /// <summary>
        /// OrbScale and ResonanceScale depend on mode alone, not on city. Gentle raises them and
        /// Harsh lowers them, the opposite of the drain and pressure scales.
        /// </summary>
        public static float OrbScale { get { return Mode==Challenge.Gentle?1.15f:(Mode==Challenge.Harsh?0.9f:1f); } }
        public static float ResonanceScale { get { return Mode==Challenge.Gentle?1.2f:(Mode==Challenge.Harsh?0.9f:1f); } }
        /// <summary>
        /// Grows by 15% per extra city with no upper bound. For example, Standard in City 5 gives 1
        /// * (1 + 0.15*4) = 1.6.
        /// </summary>
        public static float PressureScale { get { return (Mode==Challenge.Gentle?0.8f:(Mode==Challenge.Harsh?1.2f:1f)) * (1f + 0.15f*Extra); } }
        /// <summary>
        /// Integer division gives one extra shade per two extra cities: City 2 gives 0, City 3
        /// gives 1 and City 5 gives 2.
        /// </summary>
        public static int ExtraShades { get { return Extra / 2; } }
        /// <summary>
        /// Capped at 0.20: at 0.03 per extra city the value reaches 0.21 at City 8 (Extra 7) and is
        /// clamped. It is computed in double, unlike the float scales.
        /// </summary>
        public static double LampWearBonus { get { return Math.Min(0.20, 0.03*Extra); } }
        /// <summary>
        /// Any mode other than Harsh or Gentle, including Standard, falls through to the last
        /// return.
        /// </summary>
        public static string Name(Challenge mode)
        {
            if (mode==Challenge.Harsh) return "Суровая";
            if (mode==Challenge.Gentle) return "Мягкая";
            return "Обычная";
        }
    }
}
