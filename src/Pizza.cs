/*
 * A boxed pizza the hero can take for light. Setup builds the box and three slice groups under a
 * shared Slices transform and adds the pizza to All. Until Take is called, Update pulses a halo
 * and shows a label. After that, Update runs a fixed timeline: the slices fly to a point in front
 * of the camera in 0.42 s, and one group vanishes at each bite time (0.62, 1.04 and 1.46 s), each
 * Bite granting a third of GameConfig.PizzaLight. Finish at 1.86 s hides the slices. All timing
 * stops outside play or while paused.
 */
namespace SelvoVio
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Целая пицца в коробке. Взятая, летит ко рту и съедается в три укуса;
    /// каждый укус даёт треть GameConfig.PizzaLight через GameHero.Gain.
    /// </summary>
    public class Pizza : MonoBehaviour
    {
        public bool Taken => taken;
        public bool Finished => finished;
        public int BitesDone => bitesDone;
        /// <summary>
        /// Also sizes the groups array and the slice-building loop, so each bite hides exactly one
        /// group.
        /// </summary>
        public const int Bites = 3;

        public Vector3 FocusPoint => transform.position + Vector3.up * 0.12f;

        public static readonly List<Pizza> All = new List<Pizza>();
        private bool taken, finished;
        /// <summary>
        /// t counts seconds since Take and drives the eating timeline; age counts play time for the
        /// idle halo wobble.
        /// </summary>
        private float t, age, phase;
        private int bitesDone;
        private Transform slices;
        private GameObject halo;
        private Material haloMat;
        private Vector3 startPos;
        private Quaternion startRot;
        private readonly GameObject[] groups = new GameObject[Bites];

        private const float FlyTime = 0.42f;
        private const float BiteFirst = 0.62f;
        private const float BiteStep = 0.42f;
        private const float EndTime = 1.86f;
        private const float HaloAlpha = 0.4f;

        public static Pizza Create(Transform parent, Vector3 pos, float yaw)
        {
            var go = new GameObject("Pizza");
            if (parent) go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var p = go.AddComponent<Pizza>();
            p.Setup();
            return p;
        }

        void Setup()
        {
            var mat = Gfx.Lit(Color.white);
            var b = new MeshBatch();
            Models.PizzaBox(b);
            var mesh = b.Build("PizzaBox");
            LevelBuilder.TrackMesh(mesh);
            Gfx.MeshObject(transform, mesh, mat, "Box");
            slices = new GameObject("Slices").transform;
            slices.SetParent(transform, false);
            for (int i = 0; i < Bites; i++)
            {
                var b2 = new MeshBatch();
                Models.PizzaSlices(b2, i);
                var m = b2.Build("PizzaSlices" + i);
                LevelBuilder.TrackMesh(m);
                groups[i] = Gfx.MeshObject(slices, m, mat, "Slices" + i);
            }
            haloMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(1f, 0.72f, 0.38f, 0f), Gfx.TexHalo, true, false, 0.2f));
            halo = Gfx.Sprite(transform, new Vector3(0f, 0.3f, 0f), new Vector2(2.6f, 2.6f), haloMat, false);
            // A random phase in 0..2π keeps several pizzas' halos from pulsing together.
            phase = Random.value * 6.28f;
            All.Add(this);
        }

        void OnDestroy()
        {
            All.Remove(this);
        }

        public void Take()
        {
            // A second call does nothing. The first call resets t and records the slices' world
            // pose as the start of the flight.
            if (taken) return;
            taken = true;
            t = 0f;
            startPos = slices.position;
            startRot = slices.rotation;
            if (halo) halo.SetActive(false);
            // Once taken, every slice group switches to a grey material.
            var dull = Gfx.Lit(new Color(0.45f, 0.45f, 0.45f, 1f));
            for (int i = 0; i < Bites; i++)
            {
                if (groups[i]) groups[i].GetComponent<MeshRenderer>().sharedMaterial = dull;
            }
            var pl = PlayerController.Instance;
            if (pl) ProcAudio.OneShot(pl.Sfx, "rustle", 0.55f, 1.7f);
        }

        void Update()
        {
            var gm = GameManager.Instance;
            // Pausing or leaving play freezes both the halo and the eating timeline.
            if (!gm || gm.State != GameState.Playing || gm.Paused) return;
            float dt = Time.deltaTime;
            age += dt;
            if (finished) return;
            var pl = PlayerController.Instance;
            if (!pl) return;
            if (!taken)
            {
                // Halo alpha swings between 0.3 and 0.5 around HaloAlpha.
                haloMat.SetColor("_Color", new Color(1f, 0.72f, 0.38f, HaloAlpha + 0.1f * Mathf.Sin(age * 1.9f + phase)));
                GameUI.Label(transform.position + Vector3.up * 0.75f, "ПИЦЦА", new Color(1f, 0.84f, 0.5f), 4.4f, transform.position + Vector3.up * 0.2f, 0.86f);
                return;
            }
            // Кусок летит ко рту — чуть впереди и ниже камеры.
            t += dt;
            var cam = pl.Cam.transform;
            var fwd = cam.forward;
            // The mouth point is 0.72 ahead of the camera and 0.24 below it. It is recomputed
            // every frame, so the slices follow the view.
            var mouth = cam.position + fwd * 0.72f - cam.up * 0.24f;
            var sliceUp = (-fwd * 0.72f + cam.up * 0.69f).normalized;
            // The slice faces back toward the camera and tilts up. Its forward is cam.up flattened
            // onto the plane across sliceUp.
            var attitude = Quaternion.LookRotation(Vector3.ProjectOnPlane(cam.up, sliceUp).normalized, sliceUp);
            float a = Mathf.Clamp01(t / FlyTime);
            // Smoothstep of a: 0 at t = 0, 0.5 at t = 0.21 and 1 from t = 0.42 on. It drives
            // position, rotation and scale together.
            float e = a * a * (3f - 2f * a);
            // The sine adds an arc up to 0.2 high midway through the flight and returns to 0 once
            // a reaches 1.
            var pos = Vector3.Lerp(startPos, mouth, e) + Vector3.up * (Mathf.Sin(a * Mathf.PI) * 0.2f);
            // Укус — кусок коротко дёргается к камере.
            float snap = 0f;
            for (int i = 0; i < Bites; i++)
            {
                // Each bite time gives a triangular peak of 1 that falls to 0 at 0.13 s on either
                // side. At t = 0.685, half that width after the first bite, d is 0.5.
                float d = 1f - Mathf.Abs(t - (BiteFirst + i * BiteStep)) / 0.13f;
                if (d > snap) snap = d;
            }
            // The offset runs against the camera's forward, so the slice jerks up to 0.11 toward
            // the viewer. By then e is 1, so the full distance applies.
            pos += fwd * (-0.11f * snap * e);
            slices.position = pos;
            slices.rotation = Quaternion.Slerp(startRot, attitude, e);
            // Shrinks to 55% of its size by the time it reaches the mouth.
            slices.localScale = Vector3.one * Mathf.Lerp(1f, 0.55f, e);
            while (bitesDone < Bites && t >= BiteFirst + bitesDone * BiteStep) Bite(pl);
            if (t >= EndTime) Finish(gm);
        }

        private void Bite(PlayerController pl)
        {
            // bitesDone is read before the increment, so groups are hidden in index order 0, 1, 2.
            if (groups[bitesDone]) groups[bitesDone].SetActive(false);
            bitesDone++;
            bool last = bitesDone >= Bites;
            pl.Hero.Gain(GameConfig.PizzaLight / Bites, LightReason.Pizza);
            // Max keeps any stronger flash already running. The last bite raises it to 0.5, the
            // others to 0.25.
            pl.Hero.FlashPulse = Mathf.Max(pl.Hero.FlashPulse, last ? 0.5f : 0.25f);
            ProcAudio.OneShot(pl.Sfx, "munch", 0.9f, Random.Range(0.92f, 1.08f));
        }

        private void Finish(GameManager gm)
        {
            // Once finished is set, Update returns before touching the slices again.
            finished = true;
            slices.gameObject.SetActive(false);
            var pl = PlayerController.Instance;
            if (pl) ProcAudio.OneShot(pl.Sfx, "orb", 0.5f, 0.8f);
            gm.Think("pizza", "Пицца. Остыла давно, а в груди потеплело. Выходит, огонь можно кормить и этим.");
        }
    }
}
