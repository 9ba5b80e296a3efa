/*
 * A street lamp that is both a light source registered with LightField and a light target. Create
 * and Setup build it: the post or brazier goes into a shared prop batch, or into its own batch
 * when none covers the spot, along with the bulb, cone and halo materials and the hum audio. Setup
 * then registers the lamp in All and LightField, and OnDestroy undoes both. Charge is the central
 * state: Take and Snuff drain it, Feed refills it, and Update kills or revives the lamp around
 * small thresholds. A decoy lamp gives nothing to Take. It either bursts into three Shades after
 * enough DecoyTick time or is dispelled by RevealTick or any light hit. While IntroMask is set,
 * its value replaces charge for visuals, radius and intensity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>Фонарь: статичный источник света, из которого пьёт игрок; бывает очагом или блуждающим огнём-обманкой.</summary>
    public class Lamp : MonoBehaviour, ILightSource, ILightTarget
    {
        /// <summary>
        /// Registry of live lamps, filled in Setup and emptied in OnDestroy.
        /// </summary>
        public static readonly List<Lamp> All = new List<Lamp>();
        /// <summary>
        /// Decoys glow in this colour instead of their tint, both in visuals and in LightColor.
        /// </summary>
        static readonly Color Cold = new Color(0.62f, 0.82f, 1f, 1f);

        /// <summary>Маска интро: f(позиция) ∈ [0,1] задаёт яркость фонаря; без маски — обычный режим (−1).</summary>
        public static Func<Vector3, float> IntroMask;

        /// <summary>
        /// A fraction of GameConfig.LampCapacity. Feed can push it above 1, up to LampMaxCharge,
        /// and radius and intensity keep growing past 1.
        /// </summary>
        public float Charge = 1f;
        public float InitialCharge = 1f;
        public bool IsHearth;
        public bool IsDecoy;
        public bool Unstable;
        public float Progress;

        Vector3 basePos;

        public Vector3 BasePos => basePos;
        public Vector3 ArmDir => armDir;
        public bool Dead => dead;

        /// <summary>Точка фокуса ИИ: над основанием фонаря.</summary>
        public Vector3 FocusPoint => basePos + Vector3.up * 1.4f;
        Vector3 lightPos;
        Vector3 lightLocal;
        bool dead;
        /// <summary>
        /// A random offset per lamp, so lamps sharing the same Perlin noise do not flicker in sync.
        /// </summary>
        float seed;
        /// <summary>
        /// Grows in DecoyTick. It decays at 0.7 per second only after decoyActive has run out, so
        /// brief gaps in contact keep the progress.
        /// </summary>
        float decoyTimer;
        float decoyActive;   // > 0, пока в радиусе есть игрок (для подсветки шута)
        float revealT;       // разоблачение шута защитным светом: копится, пока светят вплотную
        Vector3 armDir = Vector3.forward;
        float flicker = 1f;
        Color tint = new Color(1f, 0.78f, 0.42f, 1f);
        bool fxOn = true;       // дешёвый FX по дистанции до камеры (гистерезис 140/125)

        // Cached FX (assigned in Setup, reused every frame — no per-frame alloc/Find).
        Material bulbMat;
        Material haloMat;
        Material coneMat;
        AudioSource hum;
        bool humOn;
        Transform fxRoot;

        /// <summary>Любой ожог светом разоблачает шута.</summary>
        public void OnLightHit(float damage) { Reveal(); }

        /// <summary>Маска интро по позиции фонаря (−1, если маски нет).</summary>
        float IntroK() { return IntroMask == null ? -1f : IntroMask(basePos); }

        public static Lamp Create(Transform parent, Vector3 basePos, Vector3 armDir, float charge, bool unstable, bool decoy, bool hearth, Color tint)
        {
            string name = hearth ? "Hearth" : (decoy ? "Lamp(wisp)" : "Lamp");
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = basePos;
            var l = go.AddComponent<Lamp>();
            l.Setup(basePos, armDir, charge, unstable, decoy, hearth, tint);
            return l;
        }

        void Setup(Vector3 pos, Vector3 armDirection, float charge, bool unstable, bool decoy, bool hearth, Color lampTint)
        {
            basePos = pos;
            armDir = armDirection;
            Charge = charge;
            InitialCharge = charge;
            Unstable = unstable;
            IsDecoy = decoy;
            IsHearth = hearth;
            tint = lampTint;
            Progress = CityMap.Progress(pos.x, pos.z);
            // A lamp created with no charge starts dark and revives only once its charge exceeds
            // 0.02.
            dead = charge <= 0.001f;
            seed = UnityEngine.Random.value * 100f;
            // The arm is flattened to the ground plane, and a near-zero result falls back to
            // forward. For example, an input of straight up flattens to zero and becomes (0,0,1).
            armDir.y = 0f;
            if (armDir.sqrMagnitude < 0.01f) armDir = Vector3.forward;
            armDir.Normalize();

            Color glow = decoy ? Cold : tint;
            var root = transform;

            // Колба: собственный unlit-материал, Update меняет его _Color.
            float haloSize;
            // Models draws into the batch covering this position. If there is none, the lamp
            // builds its own batch and its own mesh further down.
            MeshBatch models = LevelBuilder.PropBatchAt(pos);
            bool ownMesh = models == null;
            if (ownMesh) models = new MeshBatch();
            fxRoot = new GameObject("Fx").transform;
            fxRoot.SetParent(root, false);
            GameObject bulb;
            if (hearth)
            {
                // Очаг: жаровня + пламя.
                Models.Brazier(models, pos);
                bulbMat = OwnedResources.Keep(gameObject, Gfx.Unlit(glow, null, false, false, 0.3f));
                bulb = Gfx.Prim(PrimitiveType.Sphere, fxRoot, new Vector3(0f, 1.18f, 0f), new Vector3(0.6f, 0.5f, 0.6f), bulbMat, false);
                lightLocal = new Vector3(0f, 1.5f, 0f);
                haloSize = 7f;
            }
            else
            {
                // LampPost returns the bulb's local position, which is reused for the light point,
                // the cone and the halo.
                Vector3 bulbLocal = Models.LampPost(models, pos, armDir);
                bulbMat = OwnedResources.Keep(gameObject, Gfx.Unlit(glow, null, false, false, 0.3f));
                bulb = Gfx.Prim(PrimitiveType.Sphere, fxRoot, bulbLocal, new Vector3(0.26f, 0.22f, 0.26f), bulbMat, false);
                lightLocal = bulbLocal;
                haloSize = 4.4f;
                // Конус света под лампой.
                coneMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(glow.r, glow.g, glow.b, 0.5f), null, true, false, 0.12f));
                coneMat.SetFloat("_EdgeFade", 1f);
                var cone = Gfx.MeshObject(fxRoot, Gfx.ConeMesh(), coneMat, "Cone");
                cone.transform.localPosition = lightLocal;
                // The cone's height spans from the bulb down to 0.05 above the ground.
                cone.transform.localScale = new Vector3(3.6f, lightLocal.y - 0.05f, 3.6f);
            }

            if (ownMesh)
            {
                var combined = models.Build("PG_LampMetal");
                LevelBuilder.TrackMesh(combined);
                // The batch is filled using the world position pos, so the combined mesh is placed
                // at the world origin and not at the lamp's offset.
                Gfx.MeshObject(root, combined, Gfx.Lit(Color.white), "Metal").transform.position = Vector3.zero;
            }

            // Ореол вокруг источника света.
            haloMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(glow.r, glow.g, glow.b, 0.5f), Gfx.TexHalo, true, false, 0.12f));
            Gfx.Sprite(fxRoot, lightLocal, new Vector2(haloSize, haloSize), haloMat, false);

            if (hearth)
                hum = ProcAudio.Source(bulb, "crackle", true, 0.35f, true, AudioBus.Auto);
            else if (!decoy)
            {
                hum = ProcAudio.Source(bulb, "hum", true, 0.3f, true, AudioBus.Auto);
                hum.pitch = UnityEngine.Random.Range(0.92f, 1.1f);
            }
            // Starts true whenever audio exists, so the first Update stops it if the player is
            // already out of range.
            humOn = hum != null;
            // Cached once and reused by LightPosition and the reveal and burst effects.
            lightPos = pos + lightLocal;
            All.Add(this);
            LightField.Register(this);
        }

        void OnDestroy() { All.Remove(this); LightField.Unregister(this); }

        /// <summary>Имя первого твёрдого коллайдера, которого касается фонарь (с запасом margin), или null.
        /// Очаг не проверяется.</summary>
        public string SolidContact(float margin)
        {
            if (IsHearth) return null; // очаг стоит на земле
            Vector3 up = Vector3.up;
            var rot = Quaternion.LookRotation(armDir, up);
            // These are probe centres along the arm at a height of about 4.4–4.5. The checks run
            // base plate, post capsule, arm head, then tip, and the first hit found is reported.
            Vector3 tip = basePos + armDir * 1.2f + up * 4.42f;
            Vector3 head = basePos + armDir * 0.62f + up * 4.5f;
            string hit = null;
            hit = FirstSolid(Physics.OverlapBox(basePos + up * 0.06f,
                new Vector3(0.28f + margin, 0.06f + margin, 0.28f + margin), Quaternion.identity, -1, QueryTriggerInteraction.Ignore));
            if (hit == null) hit = FirstSolid(Physics.OverlapCapsule(
                basePos + up * 0.25f, basePos + up * 4.25f, 0.12f + margin, -1, QueryTriggerInteraction.Ignore));
            if (hit == null) hit = FirstSolid(Physics.OverlapBox(head,
                new Vector3(0.05f + margin, 0.15f + margin, 0.66f), rot, -1, QueryTriggerInteraction.Ignore));
            if (hit == null) hit = FirstSolid(Physics.OverlapBox(tip, new Vector3(0.18f + margin, 0.1f + margin, 0.37f + margin), rot, -1, QueryTriggerInteraction.Ignore));
            return hit;
        }

        /// <summary>
        /// Returns the name of the first acceptable collider in array order, or null when every hit
        /// is filtered out.
        /// </summary>
        static string FirstSolid(Collider[] hits)
        {
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                // пропускаем триггеры, пол, выживших и игрока
                if (h.isTrigger || h.gameObject.name == "Floor" || h.GetComponentInParent<Survivor>() != null
                    || h.GetComponentInParent<PlayerController>() != null) continue;
                return h.gameObject.name;
            }
            return null;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // DecoyTick refills this to 0.25 each call, so the timer starts decaying a quarter
            // second after the last contact.
            decoyActive = Mathf.MoveTowards(decoyActive, 0f, dt);
            if (decoyActive <= 0f) decoyTimer = Mathf.MoveTowards(decoyTimer, 0f, dt * 0.7f);
            // RevealTick adds 2·dt and this subtracts dt, a net gain of dt per frame, so
            // continuous contact reaches the 0.7 threshold after about 0.7 seconds.
            revealT = Mathf.MoveTowards(revealT, 0f, dt); // утечь, если отошёл

            // разряжен — гаснет; подкормили — оживает
            if (!dead && Charge <= 0.001f) Die();
            else if (dead && Charge > 0.02f) dead = false;

            // Unstable lamps sample the noise almost three times faster.
            float grade = Mathf.PerlinNoise(Time.time * (Unstable ? 11f : 4f) + seed, seed); // 0..1
            if (IsDecoy)
                flicker = 1f;
            else
                flicker = 1f - (Unstable ? 0.55f : 0.08f) * grade;
            if (Unstable && grade > 0.82f) flicker *= 0.15f;

            var cam = Gfx.CamTransform;
            if (cam != null)
            {
                var dc = cam.position - basePos;
                dc.y = 0f;
                float d2 = dc.sqrMagnitude;
                // Squared distances: fx hides beyond 140 (19600) and reappears within 125 (15625).
                // Materials are only updated while fx is shown.
                bool near = fxOn ? d2 < 19600f : d2 < 15625f; // гистерезис 140/125
                if (near != fxOn) { fxOn = near; fxRoot.gameObject.SetActive(near); }
            }
            float tide = GameManager.TideFactorSafe;
            float k = IntroK();
            // маска интро, если задана, решает вместо заряда
            bool dark = k >= 0f ? k <= 0.01f : dead;
            // Energy comes from the mask or from Charge, clamped to 0..1.5. Flicker applies only
            // without a mask.
            float e = Mathf.Clamp(k >= 0f ? k : Charge, 0f, 1.5f) * (k >= 0f ? 1f : flicker);
            var glow = IsDecoy ? Cold : tint;
            if (fxOn)
            {
                if (dark)
                {
                    bulbMat.SetColor("_Color", new Color(0.06f, 0.06f, 0.07f, 1f));
                    haloMat.SetColor("_Color", new Color(glow.r, glow.g, glow.b, 0f));
                    if (coneMat != null) coneMat.SetColor("_Color", new Color(glow.r, glow.g, glow.b, 0f));
                }
                else
                {
                    // The +0.1 keeps a weak but live bulb visibly lit, and the cap of 1 stops
                    // overdriving the colour.
                    float bright = Mathf.Min(1f, e + 0.1f);
                    bulbMat.SetColor("_Color", new Color(glow.r * bright, glow.g * bright, glow.b * bright, 1f));
                    // Halo alpha is 0.55 × e × tide. For example, e = 1 with a tide of 1 gives
                    // 0.55.
                    haloMat.SetColor("_Color", new Color(glow.r, glow.g, glow.b, Mathf.Clamp01(0.55f * e * tide)));
                    if (coneMat != null) coneMat.SetColor("_Color", new Color(glow.r, glow.g, glow.b, Mathf.Clamp01(0.5f * e * tide)));
                }
            }
            if (hum != null)
            {
                var p = PlayerController.Instance;
                bool near = true;
                if (p != null)
                {
                    float px = p.transform.position.x - basePos.x;
                    float pz = p.transform.position.z - basePos.z;
                    // 1024 is 32 squared, so the hum plays only within 32 units of the player
                    // horizontally.
                    near = px * px + pz * pz < 1024f;
                }
                if (near != humOn) { humOn = near; if (near) hum.Play(); else hum.Stop(); }
                AudioMix.SetVolume(hum, dead ? 0f : Mathf.Clamp01(Charge) * (IsHearth ? 0.35f : 0.3f)); // очаг чуть громче
            }

            // вывеска над горящим очагом
            if (IsHearth && !dead)
                GameUI.Label(basePos + Vector3.up * 2.2f, "ОЧАГ", new Color(1f, 0.85f, 0.5f, 1f), 5.2f, basePos + Vector3.up * 1f, 0.93f);
        }

        /// <summary>Игрок пьёт фонарь: отдача растёт с зарядом, при низком здоровье — бонус.
        /// Возвращает полученный свет.</summary>
        public float Take(float amount, bool lowLifeBonus)
        {
            // Dead lamps, hearths and decoys all yield nothing.
            if (dead || IsHearth || IsDecoy) return 0f;
            float frac = Mathf.Clamp01(Charge);
            // Efficiency runs from InhaleEffMin at empty to 1 at full charge, so Charge 0.5 gives
            // the midpoint, before any low-life multiplier.
            float eff = Mathf.Lerp(GameConfig.InhaleEffMin, 1f, frac);
            if (lowLifeBonus) eff *= GameConfig.LowLifeBonus;
            // The draw never exceeds the light left, Charge × LampCapacity, so a lamp at 0.3
            // charge gives at most 0.3 × capacity and then dies at the check below.
            float draw = Mathf.Min(amount, Charge * GameConfig.LampCapacity);
            Charge -= draw / GameConfig.LampCapacity;
            if (Charge <= 0.001f) { Charge = 0f; Die(); }
            return draw * eff;
        }

        /// <summary>Подпитка фонаря до LampMaxCharge; погасший оживает.</summary>
        public void Feed(float amount)
        {
            if (IsDecoy) return;
            // Hearths can be fed; only decoys refuse. The revive threshold matches the one in
            // Update.
            Charge = Mathf.Min(GameConfig.LampMaxCharge, Charge + amount);
            if (dead && Charge > 0.02f) dead = false;
        }

        /// <summary>Гасит заряд фонаря.</summary>
        public void Snuff(float amount)
        {
            if (dead || IsDecoy) return;
            Charge -= amount;
            if (Charge <= 0.001f) { Charge = 0f; Die(); }
        }

        /// <summary>Блуждающий огонь: пока светят вплотную, копит таймер; дорос — вспыхивает и зовёт Теней.</summary>
        public void DecoyTick(float dt)
        {
            if (dead) return;
            // Keeps decoyActive above zero so Update holds the timer while contact continues.
            decoyActive = 0.25f;
            decoyTimer += dt;
            // Once the accumulated time passes DecoyBurstTime, the wisp bursts.
            if (decoyTimer > GameConfig.DecoyBurstTime) Burst();
        }

        /// <summary>Разоблачение шута защитным светом: копится, пока светят вплотную; утихает, если отвести луч.</summary>
        public void RevealTick(float dt)
        {
            if (dead) return;
            revealT += dt * 2f;
            if (revealT > 0.7f) Reveal();
        }

        public void Reveal()
        {
            // Only live decoys are revealed. Setting dead directly, instead of calling Die, skips
            // OnLampDied and the dying sound; Feed refuses decoys, so the lamp stays dark until
            // ResetToInitial.
            if (dead || !IsDecoy) return;
            dead = true;
            Charge = 0f;
            var gm = GameManager.Instance;
            if (gm != null) gm.Notify("Блуждающий огонь рассеялся");
            TimedFx.Spawn(lightPos, 1f, 6f, new Color(0.6f, 0.8f, 1f, 0.8f), 0.4f);
        }

        void Burst()
        {
            dead = true;
            Charge = 0f;
            decoyTimer = 0f;
            var gm = GameManager.Instance;
            if (gm != null) gm.Notify("Это был Блуждающий огонь!");
            TimedFx.Spawn(lightPos, 1f, 9f, new Color(0.6f, 0.8f, 1f, 0.9f), 0.5f);
            for (int i = 0; i < 3; i++)
            {
                // 2.094 is close to 2π/3, so the three Shades stand about 120° apart on a circle
                // of radius 3 around the base.
                float ang = i * 2.094f + 0.5f;
                var p = basePos + new Vector3(Mathf.Cos(ang) * 3f, 0f, Mathf.Sin(ang) * 3f);
                Enemy.Spawn(EnemyKind.Shade, p);
            }
        }

        void Die()
        {
            // The guard makes Die run its notification and sound once per death.
            if (dead) return;
            dead = true;
            Charge = 0f;
            var gm = GameManager.Instance;
            if (gm != null) gm.OnLampDied(this);
            if (hum != null) ProcAudio.OneShot(hum, "lampdie", 0.8f, 1f);
        }

        /// <summary>
        /// Dead is recomputed from InitialCharge, so a burst or revealed wisp with positive initial
        /// charge comes back alive.
        /// </summary>
        public void ResetToInitial()
        {
            Charge = InitialCharge;
            dead = Charge <= 0.001f;
            decoyTimer = 0f;
            decoyActive = 0f;
            revealT = 0f;
        }

        // --- ILightSource ---
        public Vector3 LightPosition => lightPos;

        public float LightRadius
        {
            get
            {
                float k = IntroK();
                // Radius grows from 2.5 to 13 as e goes from 0 to 1, then by 7 per unit above 1,
                // all times 0.8 + 0.2·tide. For example, Charge 1.5 with a tide of 1 gives 13 +
                // 3.5 = 16.5.
                if (k >= 0f ? k <= 0.01f : dead) return 0f;
                float e = k >= 0f ? k : Charge;
                float c = Mathf.Clamp01(e);
                return (Mathf.Lerp(2.5f, 13f, c) + Mathf.Max(0f, e - 1f) * 7f) * (0.8f + 0.2f * GameManager.TideFactorSafe);
            }
        }

        public float LightIntensity
        {
            get
            {
                float k = IntroK();
                if (k >= 0f ? k <= 0.01f : dead) return 0f;
                // In mask mode, intensity ignores flicker and the caps match: 1.6 here and in the
                // charge branch.
                if (k >= 0f) return Mathf.Clamp(k, 0f, 1.6f) * GameManager.TideFactorSafe * 1.1f; // интро: без мерцания
                return Mathf.Clamp(Charge, 0f, 1.6f) * flicker * GameManager.TideFactorSafe * 1.1f;
            }
        }

        /// <summary>
        /// Decoys report the cold colour to light consumers as well, matching their visuals.
        /// </summary>
        public Color LightColor => IsDecoy ? Cold : tint;
    }
}
