/*
 * Keeps the hero's light in Life and changes it through SetLife, which clamps the value and
 * records the real change, with its reason, in the game manager's economy. Each playing frame,
 * Update burns smolder plus an aura cost that grows with the square of the radius, or refills
 * light at the hearth instead. Damage or drain that empties Life starts the last breath: Life is
 * held at zero, nearby awake survivors may hand light back, and otherwise the game manager is told
 * the hero died. The same state feeds the light-source position, radius, intensity and colour read
 * through ILightSource. Init must run first to set Instance, the head, the sound and the
 * LightField registration.
 */
using UnityEngine;

namespace SelvoVio
{
    /// <summary>Свет на спине героя: когда он гаснет — Последний вздох.</summary>
    public class HeroLight : MonoBehaviour, ILightSource
    {
        public static HeroLight Instance;
        public float Life = GameConfig.StartLight;              // свет светильника: 0 до MaxLight
        public bool Covered = false;
        public bool InLastBreath = false;
        public float LastBreathLeft = 0f;
        public float DamageFlash = 0f;

        /// <summary>
        /// Radius the aura eases toward; auraCurrent trails it, and Update prices the drain on this
        /// target radius, not the smoothed one.
        /// </summary>
        public float AuraTarget = GameConfig.AuraStart;
        bool hearthMsgShown = false;
        public float GlowScale = 1f; // сильный костер: герой рядом ярче
        float auraCurrent = GameConfig.AuraStart;
        public float FlashPulse = 0f;
        /// <summary>
        /// Normalised light, clamped to 0..1, which drives the aura floor, intensity and colour.
        /// </summary>
        public float Life01 { get { return Mathf.Clamp01(Life / GameConfig.MaxLight); } }
        float seed;
        float lastBreathElapsed = 0f;
        float hitSoundCd = 0f;
        Transform head;
        AudioSource sfx;

        /// <summary>
        /// Sets the static Instance, the head that positions the light, a noise seed and the hit
        /// sound source, then registers with LightField.
        /// </summary>
        public void Init(Transform headTransform)
        {
            Instance = this;
            head = headTransform;
            seed = Random.value * 100f;
            sfx = ProcAudio.Source(gameObject, "hit", false, 1f);
            Register();
        }

        public void Register()
        {
            LightField.Register(this);
        }

        /// <summary>
        /// Clears Instance only when it still points here, so a newer hero's reference survives.
        /// </summary>
        void OnDestroy()
        {
            LightField.Unregister(this);
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Only a respawn goes through SetLife and gets recorded; otherwise Life is set directly
        /// and bypasses the economy. The aura's current value is reset along with its target, so no
        /// easing runs after the reset.
        /// </summary>
        public void ResetFor(float life, bool respawn = false)
        {
            if (respawn)
            {
                SetLife(life, LightReason.Respawn);
            }
            else
            {
                Life = life;
            }
            InLastBreath = false;
            LastBreathLeft = 0f;
            Covered = false;
            DamageFlash = 0f;
            FlashPulse = 0f;
            GlowScale = 1f;
            hearthMsgShown = false;
            AuraTarget = GameConfig.AuraStart;
            auraCurrent = GameConfig.AuraStart;
        }

        /// <summary>Внешний свет (костёр/счастье/спасение): зажигает и от нуля.</summary>
        public void Gain(float v, LightReason reason = LightReason.Other)
        {
            // Ignored during the last breath, so only the rescue path in UpdateLastBreath can end
            // it; the result is capped at MaxLight.
            if (v <= 0f || InLastBreath)
            {
                return;
            }
            SetLife(Mathf.Min(GameConfig.MaxLight, Life + v), reason);
        }

        public void Spend(float v, LightReason reason = LightReason.Other)
        {
            if (v <= 0f)
            {
                return;
            }
            // The result is never below 0.5, so Spend cannot start the last breath by itself.
            SetLife(Mathf.Max(0.5f, Life - v), reason);
        }

        public void SetLife(float value, LightReason reason)
        {
            // The recorded change is measured after clamping, so a gain cut off by the cap records
            // only the part applied.
            var before = Life;
            Life = Mathf.Clamp(value, 0f, GameConfig.MaxLight);
            var gm = GameManager.Instance;
            if (gm != null)
            {
                gm.Economy.Record(reason, Life - before, gm.PlayTime);
            }
        }

        /// <summary>Урон пламени/огня: забирает свет.</summary>
        void Burn(float amount, LightReason reason)
        {
            // SetLife clamps at zero, so burning can empty Life and lead to the last breath.
            if (amount > 0f)
            {
                SetLife(Life - amount, reason);
            }
        }

        public void Damage(float v, LightReason reason = LightReason.Enemy)
        {
            if (v <= 0f)
            {
                return;
            }
            var gm = GameManager.Instance;
            // Damage counts only while the game is in the Playing state.
            if (gm == null || gm.State != GameState.Playing)
            {
                return;
            }
            Burn(v, reason);
            // Each unit of damage adds 0.08 to the flash, so 5 damage adds 0.4, capped at 1;
            // Update fades it at 2 per second.
            DamageFlash = Mathf.Clamp01(DamageFlash + v * 0.08f);
            // The 0.35 s cooldown stops rapid hits from stacking sounds.
            if (hitSoundCd <= 0f)
            {
                hitSoundCd = 0.35f;
                ProcAudio.OneShot(sfx, "hit", 0.8f, Random.Range(0.9f, 1.1f));
            }

            if (Life <= 0f)
            {
                Life = 0f;
                EnterLastBreath();
            }
        }

        void Update()
        {
            // Flash fades and aura easing run even when paused or not playing; only the light
            // drain is behind the state check below.
            var dt = Time.deltaTime;
            DamageFlash = Mathf.MoveTowards(DamageFlash, 0f, dt * 2f);
            FlashPulse = Mathf.MoveTowards(FlashPulse, 0f, dt * 3.5f);
            hitSoundCd -= dt;

            // Аура всегда плавно догоняет цель (дыхание, смерть, возвращение огня)
            var target = Covered ? GameConfig.CoverRadius : AuraTarget;
            // аура нельзя зажечь из тлеющих углей
            target *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(Life01 * 3f));
            // From the line above: below a third of full light the target shrinks, e.g. Life01 0.1
            // gives a factor of Lerp(0.55, 1, 0.3) = 0.685. Here the last breath overrides
            // everything with a fixed 1.5.
            if (InLastBreath)
            {
                target = 1.5f;
            }
            // Smoothing that holds across frame rates: at 60 fps each frame closes about 14% of
            // the gap.
            auraCurrent = Mathf.Lerp(auraCurrent, target, 1f - Mathf.Exp(-9f * dt));

            var gm = GameManager.Instance;
            if (gm == null || gm.State != GameState.Playing || gm.Paused)
            {
                return;
            }

            if (InLastBreath)
            {
                UpdateLastBreath(dt);
                return;
            }

            // drain only decides whether to burn; the burns use SmolderPerSec and auraCost
            // separately, and the hearth zeroes drain to skip both.
            var drain = GameConfig.SmolderPerSec;
            var r = Covered ? GameConfig.CoverRadius : AuraTarget;
            // The cost is quadratic, so doubling the radius quadruples it; covering uses
            // CoverRadius and a further multiplier.
            var auraCost = GameConfig.AuraCostK * r * r;
            if (Covered)
            {
                auraCost *= GameConfig.CoverCostMul;
            }
            drain += auraCost;
            if (gm.Dir != null && gm.Dir.InHearth)
            {
                drain = 0f;
                if (Life < GameConfig.MaxLight)
                {
                    // более балансный отдых: не мгновенное воскрешение за бой
                    Gain(GameConfig.HearthRegenPerSec * dt, LightReason.Hearth);
                    // Shown once per reset, after 14 s of play, and only if light is at least 1
                    // below the maximum.
                    if (!hearthMsgShown && Life < GameConfig.MaxLight - 1f && gm.PlayTime > 14f)
                    {
                        hearthMsgShown = true;   // раз за забег — больше не появится
                        gm.Think("hearth", "У очага свет возвращается. Понемногу — но возвращается.");
                    }
                }
            }

            if (drain > 0f)
            {
                // тлеющие угли и аура питаются единым светом, одна кривая трудности
                Burn(GameConfig.SmolderPerSec * GameDifficulty.DrainScale * dt, LightReason.Smolder);
                Burn(auraCost * GameDifficulty.DrainScale * dt, LightReason.Aura);
            }

            if (Life <= 0f)
            {
                Life = 0f;
                EnterLastBreath();
            }
        }

        // ---------- Последний вздох ----------
        void EnterLastBreath()
        {
            // Damage and Update can both reach here in one frame; the guard keeps the timer from
            // restarting.
            if (InLastBreath)
            {
                return;
            }
            InLastBreath = true;
            LastBreathLeft = GameConfig.LastBreathTime;
            lastBreathElapsed = 0f;
            Life = 0f;
            var gm = GameManager.Instance;
            if (gm != null)
            {
                gm.Notify("Свет гаснет… последний вздох");
            }
        }

        void UpdateLastBreath(float dt)
        {
            LastBreathLeft -= dt;
            lastBreathElapsed += dt;

            // во время последнего вздоха свет держится на нуле
            Life = 0f;

            // After LastBreathDelay this scan repeats every frame until a rescue succeeds or the
            // timer runs out.
            if (lastBreathElapsed >= GameConfig.LastBreathDelay)
            {
                // герой возвращает отданное: ближайшие пробуждённые отдают
                // обратно часть того, что он им отдал
                float saved = 0f;
                var heroP = transform.position;
                for (var i = 0; i < Survivor.All.Count; i++)
                {
                    var s = Survivor.All[i];
                    if (!s.IsAwake || s.Health < 20f || (s.transform.position - heroP).magnitude > 6.5f)
                    {
                        continue;
                    }
                    // A survivor with Health 30 and Invested 5 gives min(15, 14) = 14, and the
                    // hero keeps 80% of that, 11.2.
                    var take = Mathf.Min(s.Health * 0.5f, 10f + s.Invested * 0.8f);
                    s.GiveLight(take);
                    saved += take * 0.8f;
                }
                // Rescue needs more than 1 light in total; Life is set to the sum, not added, and
                // the return skips the death check below.
                if (saved > 1f)
                {
                    SetLife(saved, LightReason.Rescue);
                    InLastBreath = false;
                    FlashPulse = 1f;
                    DamageFlash = 0f;
                    var gm = GameManager.Instance;
                    if (gm != null)
                    {
                        gm.Notify("Они вернули долг света");
                    }
                    ProcAudio.OneShot(sfx, "wake", 0.9f, 1f);
                    TimedFx.Spawn(LightPosition, 2f, 14f, new Color(1f, 0.85f, 0.5f, 0.8f), 0.6f);
                    return;
                }
            }

            // The timer ran out without a rescue, so the game manager handles the hero's death.
            if (LastBreathLeft <= 0f)
            {
                InLastBreath = false;
                Life = 0f;
                var gm = GameManager.Instance;
                if (gm != null)
                {
                    gm.OnHeroDied();
                }
            }
        }

        // ---------- как источник света ----------
        public Vector3 LightPosition { get { return head != null ? head.position + head.forward * 0.3f : transform.position + Vector3.up * 1.6f; } }
        /// <summary>
        /// A full flash pulse adds 6 units of radius before GlowScale multiplies the whole.
        /// </summary>
        public float LightRadius { get { return (auraCurrent + FlashPulse * 6f) * GlowScale; } }
        public float LightIntensity
        {
            get
            {
                // Reaches full 1.05 at Life01 0.4; at 0.2 it is Lerp(0.55, 1.05, 0.5) = 0.8.
                var baseL = Mathf.Lerp(0.55f, 1.05f, Mathf.Clamp01(Life01 * 2.5f));
                if (InLastBreath)
                {
                    baseL = 0.25f;
                }
                else if (Covered)
                {
                    baseL = 0.45f;
                }
                // Two noise layers: a steady flicker of up to 10%, and a faster one of up to 12%
                // that grows as light runs out.
                var flicker = 1f - 0.10f * Mathf.PerlinNoise(Time.time * 9f, seed)
                              - (1f - Life01) * 0.12f * Mathf.PerlinNoise(Time.time * 17f, seed + 5f);
                return (baseL * flicker + FlashPulse * 0.8f) * GlowScale;
            }
        }
        public Color LightColor
        {
            get
            {
                // Shifts from deep orange to pale gold, reaching pale gold at Life01 of about
                // 0.56; a flash pulls it up to 60% toward near white.
                var warm = Color.Lerp(new Color(1f, 0.35f, 0.12f), new Color(1f, 0.82f, 0.50f), Mathf.Clamp01(Life01 * 1.8f));
                return Color.Lerp(warm, new Color(1f, 0.97f, 0.90f), FlashPulse * 0.6f);
            }
        }
    }
}
