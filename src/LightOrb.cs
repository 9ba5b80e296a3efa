/*
 * Light orbs hover where they were spawned and act as small light sources until the hero comes
 * near. They then fly to the hero and add their Value as light. Setup registers each orb in All
 * and LightField. Timeout, pickup and OnDestroy each unregister it, and ClearAll destroys all orbs
 * at once.
 */
namespace SelvoVio
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Шарик Света: сам летит к герою, а где лежит — тоже осветитель.</summary>
    public class LightOrb : MonoBehaviour, ILightSource
    {
        public float Value = 6f;
        private bool collecting;
        private float age;
        /// <summary>
        /// Starts at 4 units per second and grows by 14 each second of flight, so after 0.5 s of
        /// flight the orb moves at 11.
        /// </summary>
        private float collectSpeed = 4f;
        private Vector3 basePos;
        private Material mat, haloMat;
        private float size;

        /// <summary>Уже летит к герою: светить перестаёт.</summary>
        public bool Collected => collecting;
        public static readonly List<LightOrb> All = new List<LightOrb>();

        public static LightOrb Spawn(Vector3 pos, float value)
        {
            var go = new GameObject("LightOrb");
            // Lifted 0.6 above pos; Setup stores this point as the centre of the bob.
            go.transform.position = pos + Vector3.up * 0.6f;
            var orb = go.AddComponent<LightOrb>();
            orb.Setup(value);
            return orb;
        }

        public static void ClearAll()
        {
            // Destroy only takes effect at frame end, so OnDestroy has not yet shrunk the list
            // here. Clear empties it at once.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                if (All[i]) Destroy(All[i].gameObject);
            }
            All.Clear();
        }

        void Setup(float v)
        {
            Value = v;
            basePos = transform.position;
            // Size grows with value up to 25. v = 6 gives 0.18 + 0.24 * 0.24 ≈ 0.24, any value of
            // 25 or more gives 0.42, and the halo is seven times that size.
            size = Mathf.Lerp(0.18f, 0.42f, Mathf.Clamp01(v / 25f));
            mat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(1f, 0.9f, 0.55f, 1f), null, false, false, 0.3f));
            Gfx.Prim(PrimitiveType.Sphere, transform, Vector3.zero, new Vector3(size, size, size), mat, false);
            haloMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(1f, 0.85f, 0.5f, 0.6f), Gfx.TexHalo, true, false, 0.2f));
            Gfx.Sprite(transform, Vector3.zero, new Vector2(size * 7f, size * 7f), haloMat, false);
            All.Add(this);
            LightField.Register(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
            LightField.Unregister(this);
        }

        /// <summary>Начать лететь к герою.</summary>
        public void Collect() { collecting = true; }

        void Update()
        {
            float dt = Time.deltaTime;
            var gm = GameManager.Instance;
            // Without a GameManager the orb keeps running. With one, it freezes outside play or
            // while paused, and so does its age.
            if (gm && (gm.State != GameState.Playing || gm.Paused)) return;
            age += dt;
            if (!collecting)
            {
                transform.position = basePos + new Vector3(0f, Mathf.Sin(age * 2.2f) * 0.12f, 0f);
                var pl = PlayerController.Instance;
                // The magnet waits 0.4 s after spawn. It ignores a hero in last breath or one
                // within 0.5 of full light, so orbs stay put while the hero is full.
                if (pl && age > 0.4f && !pl.Hero.InLastBreath && pl.Hero.Life < GameConfig.MaxLight - 0.5f)
                {
                    var target = pl.transform.position + Vector3.up * 1.3f;
                    if ((transform.position - target).magnitude < GameConfig.OrbMagnetRadius) collecting = true;
                }
                if (!collecting)
                {
                    // Uncollected orbs expire after 40 s of play. They leave the lists now,
                    // because Destroy only acts at frame end.
                    if (age > 40f) { Destroy(gameObject); All.Remove(this); LightField.Unregister(this); }
                    return;
                }
            }
            var p = PlayerController.Instance;
            if (!p) return;
            var target2 = p.transform.position + Vector3.up * 1.3f;
            collectSpeed += dt * 14f;
            transform.position = Vector3.MoveTowards(transform.position, target2, collectSpeed * dt);
            // Within 0.5 of the point 1.3 above the player the orb counts as caught. Light is
            // added, scaled by GameDifficulty.OrbScale, and the orb leaves the lists before its
            // deferred destroy.
            if ((transform.position - target2).magnitude < 0.5f)
            {
                p.Hero.Gain(Value * GameDifficulty.OrbScale, LightReason.Orb);
                ProcAudio.OneShot(p.Sfx, "orb", 0.8f, Random.Range(0.95f, 1.1f));
                All.Remove(this);
                LightField.Unregister(this);
                Destroy(gameObject);
            }
        }

        // Летит — уже ничей фонарик, поэтому LightRadius 0.
        public Vector3 LightPosition => transform.position;
        public float LightRadius => collecting ? 0f : 3.5f;
        public float LightIntensity => 0.5f;
        public Color LightColor => new Color(1f, 0.85f, 0.5f, 1f);
    }
}
