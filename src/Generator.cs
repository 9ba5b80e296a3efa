/*
 * A chargeable generator that, once fed 28 units, stays running and relights dead lamps within 50
 * m. Create builds the object and calls Setup, which makes the mesh, collider, indicator, halo and
 * hum source and registers the generator in All and with LightField; OnDestroy undoes both
 * registrations. Feed adds charge until it triggers StartGenerator. Update drives the indicator
 * colour, halo alpha, hum volume and the percentage label from Charge and Running.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    // Генератор: копит заряд, при заполнении запускается сам и зажигает
    // погасшие лампы в радиусе Reach.
    public class Generator : MonoBehaviour, ILightSource
    {
        public const float Need = 28f;
        public const float Reach = 50f;

        public static readonly List<Generator> All = new List<Generator>();
        public float Charge;
        public bool Running;
        public float Progress;

        Vector3 pos;
        Material lampMat, haloMat;
        AudioSource hum;

        public Vector3 FocusPoint { get { return pos + Vector3.up * 1f; } }
        public Vector3 BasePos { get { return pos; } }

        public static Generator Create(Transform parent, Vector3 pos)
        {
            var go = new GameObject("Generator");
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var g = go.AddComponent<Generator>();
            g.Setup(pos);
            return g;
        }

        void Setup(Vector3 p)
        {
            pos = p;
            // Captured once at setup from the map's distance-to-bus field.
            Progress = CityMap.Progress(p.x, p.z);
            Transform t = transform;

            var mb = new MeshBatch();
            Models.GeneratorBody(mb);
            Mesh m = mb.Build("PG_Generator");
            LevelBuilder.TrackMesh(m);
            GameObject body = Gfx.MeshObject(t, m, Gfx.Lit(Color.white), "GeneratorBody");
            body.transform.localPosition = Vector3.zero;

            // The box is placed at a world position, so it is reparented keeping that world
            // position.
            Gfx.StaticBox(t, p + new Vector3(0, 0.7f, 0), new Vector3(1.9f, 1.1f, 1.2f), "GeneratorCollider").transform.SetParent(t, true);

            // Индикаторный огонёк; цвета индикаторов задаёт Update
            lampMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(0.25f, 0.06f, 0.04f, 1f), null, false, false, 0.2f));
            Gfx.Prim(PrimitiveType.Sphere, t, new Vector3(-0.5f, 1.2f, -0.52f), new Vector3(0.22f, 0.22f, 0.22f), lampMat, false);

            haloMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(1f, 0.6f, 0.3f, 0f), Gfx.TexHalo, true, false, 0.12f));
            Gfx.Sprite(t, new Vector3(0, 1.5f, 0), new Vector2(3.4f, 3.4f), haloMat, false);

            hum = ProcAudio.Source(gameObject, "engine", true, 0f, true, AudioBus.Auto);

            All.Add(this);
            LightField.Register(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
            LightField.Unregister(this);
        }

        public void Feed(float amount)
        {
            // Charge is ignored while running, and any overshoot beyond Need is kept.
            if (Running) return;
            Charge += amount;
            if (Charge >= Need) StartGenerator();
        }

        void StartGenerator()
        {
            Running = true;
            int lit = 0;
            // Skips hearth and decoy lamps, lamps outside the 50 m horizontal radius (a squared
            // compare against 2500) and lamps that are not dead. Each remaining lamp is fed 1 and
            // counted for the notice.
            for (int i = 0; i < Lamp.All.Count; i++)
            {
                Lamp lp = Lamp.All[i];
                if (lp.IsHearth || lp.IsDecoy) continue;
                float dx = lp.BasePos.x - pos.x, dz = lp.BasePos.z - pos.z;
                if (dx * dx + dz * dz > Reach * Reach) continue;
                if (!lp.Dead) continue;
                lp.Feed(1f);
                lit++;
            }
            GameManager gm = GameManager.Instance;
            if (gm != null)
                gm.Notify(lit > 0 ? "Генератор запущен: вокруг зажглись огни (" + lit + ")" : "Генератор запущен");
            TimedFx.Spawn(pos + Vector3.up * 1.4f, 1.0f, 8f,
                new Color(1f, 0.7f, 0.4f, 0.8f), 0.6f);
        }

        public void ResetToInitial()
        {
            // Clears only the generator's own state, after which Update shows it as uncharged
            // again.
            Charge = 0f;
            Running = false;
        }

        void Update()
        {
            // Example: Charge 14 gives v = 0.5, an indicator brightness factor of 0.7 and a label
            // of 50%.
            float v = Running ? 1f : Mathf.Clamp01(Charge / Need);
            // Запущен — пульсирует, иначе — яркость по заряду
            float pulse = Running ? 0.8f + 0.2f * Mathf.Sin(Time.time * 9f) : 0.4f + 0.6f * v;
            lampMat.SetColor("_Color", Running
                ? new Color(0.4f * pulse + 0.3f, 1f * pulse, 0.4f * pulse, 1f)
                : new Color(0.25f + 0.7f * v, 0.06f + 0.4f * v, 0.04f, 1f));
            haloMat.SetColor("_Color", new Color(1f, 0.65f, 0.3f, (Running ? 0.5f : 0.35f * v) * pulse));
            AudioMix.SetVolume(hum, Running ? 0.35f : 0.12f * v);

            if (!Running)
            {
                // Below 1% charge the percentage is left off the label.
                string txt = v > 0.01f ? "ГЕНЕРАТОР " + Mathf.RoundToInt(v * 100f) + "%" : "ГЕНЕРАТОР";
                GameUI.Label(pos + Vector3.up * 2.2f, txt, new Color(1f, 0.75f, 0.4f, 1f),
                    4.2f, pos + Vector3.up * 0.9f, 0.92f);
            }
        }

        public Vector3 LightPosition { get { return pos + Vector3.up * 1.4f; } }
        /// <summary>
        /// The light grows from radius 2 and intensity 0.15 while charging to radius 6 and
        /// intensity 0.5 once running.
        /// </summary>
        public float LightRadius { get { return Running ? 6f : 2f; } }
        public float LightIntensity { get { return Running ? 0.5f : 0.15f; } }
        public Color LightColor { get { return new Color(1f, 0.7f, 0.4f, 1f); } }
    }
}
