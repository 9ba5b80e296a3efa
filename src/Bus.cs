using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    // Автобус с тремя фазами:
    //   Idle    — стоит на месте и копит заряд: от света игрока и от выживших у двери
    //   Running — заведён, но стоит: пока не истечёт время, всех выживших ведут к двери
    //   Leaving — время вышло, автобус разгоняется и уезжает, победа
    public class Bus : MonoBehaviour, ILightSource
    {
        public enum Mode { Idle, Running, Leaving }

        public static Bus Instance;

        public Mode State;

        // заряд запуска
        public float Charge;

        // сколько ещё стоять после запуска
        public float FinalLeft;

        // длина только что прошедшего отрезка ожидания; для таймлайна страдальцев, которых
        // к моменту победы уже нет в live-списке
        public float StandLength { get; private set; }

        /// <summary>
        /// FinalLeft drops below zero in the frame the wait ends, so the clamp keeps this within
        /// 0..StandLength. With StandLength 60 and FinalLeft -0.02 it gives 60, and it stays 0
        /// before any start because both fields are 0.
        /// </summary>
        public float StandElapsed => Mathf.Clamp(this.StandLength - this.FinalLeft, 0f, this.StandLength);

        public int BoardedCount;

        // катсцена в конце: автобус скрыт, обычная логика отключена
        public bool Scripted;
        private Vector3 startPos;
        private Material lampMat;
        private Material haloMat;
        private Material ringMat;
        private Material gaugeMat;
        private Transform ring;
        private AudioSource engine;
        private float leaveT;

        public Vector3 StartPos => this.startPos;

        // заряд копится только пока автобус стоит и не заведён
        public bool CanFeed => this.State == Mode.Idle;

        // дверь, откуда выживший входит в салон
        public Vector3 DoorPos => this.startPos + new Vector3(-2.6f, 0f, 1.5f);

        // куда смотрит камера во время посадки: на дверь, выше человечка, чтобы видеть
        // и его самого, и дверь рядом
        public Vector3 FocusPoint => this.DoorPos + Vector3.up * 1.3f;

        /// <summary>
        /// Feed and the survivors' contribution can push Charge past BusNeed, so the fraction is
        /// clamped to 1. Lamp colour, halo, gauge, engine volume and the percent label all scale
        /// from this value.
        /// </summary>
        public float ChargeFrac => Mathf.Clamp01(this.Charge / GameConfig.BusNeed);

        public static Bus Create(Transform parent, Vector3 pos)
        {
            var go = new GameObject("Bus");
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var bus = go.AddComponent<Bus>();
            bus.Setup(pos);
            return bus;
        }

        private void Setup(Vector3 pos)
        {
            // The most recently set-up bus becomes Instance. OnDestroy clears it only if it still
            // points at this bus.
            Instance = this;
            startPos = pos;
            var root = transform;
            var body = new MeshBatch();
            Models.BusBody(body);
            var bodyMesh = body.Build("PG_Bus");
            LevelBuilder.TrackMesh(bodyMesh);
            Gfx.MeshObject(root, bodyMesh, Gfx.Lit(Color.white), "BusBody").transform.localPosition = Vector3.zero;

            // коллайдер короба: вровень с нижней кромкой кузова и крыши, без выступа
            Gfx.StaticBox(root, pos + new Vector3(0f, 1.75f, 0f), new Vector3(2.7f, 2.9f, 11f), "BusCollider").transform.SetParent(root, true);

            // головной свет: два фонаря на лобовом стекле (чуть впереди кузова)
            this.lampMat = Gfx.Unlit(new Color(0.2f, 0.2f, 0.18f, 1f), null, false, false, 0.2f);
            OwnedResources.Keep(gameObject, this.lampMat);
            Gfx.Prim(PrimitiveType.Sphere, root, new Vector3(-0.9f, 1f, 5.52f), new Vector3(0.4f, 0.4f, 0.4f), this.lampMat, false);
            Gfx.Prim(PrimitiveType.Sphere, root, new Vector3(0.9f, 1f, 5.52f), new Vector3(0.4f, 0.4f, 0.4f), this.lampMat, false);

            // свечение-ореол перед стеклом — даёт конус по земле
            this.haloMat = Gfx.Unlit(new Color(0.9f, 0.95f, 1f, 0f), Gfx.TexHalo, additive: true);
            OwnedResources.Keep(gameObject, this.haloMat);
            Gfx.Sprite(root, new Vector3(0f, 1.1f, 6.2f), new Vector2(7f, 7f), this.haloMat);

            // топливный замер на левой стенке: полоска заряда
            this.gaugeMat = Gfx.Unlit(new Color(0.15f, 0.3f, 0.3f, 1f));
            OwnedResources.Keep(gameObject, this.gaugeMat);
            Gfx.Prim(PrimitiveType.Cube, root, new Vector3(-1.372f, 1.62f, 0f),
                new Vector3(0.03f, 0.13f, 9.9f), this.gaugeMat).name = "FuelGauge";

            // кольцо на земле у двери: показывает зону, где держать свет
            this.ringMat = Gfx.Unlit(new Color(1f, 0.9f, 0.55f, 0.75f), Gfx.TexRing, additive: true);
            OwnedResources.Keep(gameObject, this.ringMat);
            // The ring is built in world space at the door and then attached to the bus's parent,
            // not the bus. It therefore stays at the door while the bus drives off, and OnDestroy
            // must remove it separately.
            var r = Gfx.Prim(PrimitiveType.Quad, null, this.DoorPos + new Vector3(0f, 0.06f, 0f), new Vector3(4.2f, 4.2f, 1f), this.ringMat);
            r.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            r.transform.SetParent(root.parent, true);
            r.name = "BusRing";
            this.ring = r.transform;

            // двигатель: низкий рокот, когда автобус заведён
            this.engine = ProcAudio.Source(gameObject, "engine", true, 0f, true);
            // This registration is paired with Unregister in OnDestroy. Without that pairing the
            // light field would keep a destroyed source.
            LightField.Register(this);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            LightField.Unregister(this);
            if (this.ring != null) Destroy(this.ring.gameObject);
        }

        public float DistanceTo(Vector3 p)
        {
            var d = this.DoorPos - p;
            // Height is dropped, so this is ground distance measured to the door rather than to
            // the bus centre.
            d.y = 0f;
            return d.magnitude;
        }

        // ручное питание
        public void Feed(float amount)
        {
            // Feeding only counts while Idle. Once the engine runs, extra light does nothing and
            // cannot restart the countdown.
            if (this.State != Mode.Idle) return;
            this.Charge += amount;
            if (this.Charge >= GameConfig.BusNeed) this.StartEngine();
        }

        // выживший сел в салон
        public void OnBoarded(Survivor s)
        {
            this.BoardedCount++;
        }

        // автобус заводится, но не едет: двери открыты, всех сажают
        private void StartEngine()
        {
            // Feed and Update can both cross the threshold in one frame. This guard keeps a second
            // call from resetting FinalLeft.
            if (this.State != Mode.Idle) return;
            this.State = Mode.Running;
            // StandLength is set before FinalLeft so StandElapsed reads 0 at the start of the
            // wait.
            this.StandLength = GameConfig.FinalTime;
            this.FinalLeft = this.StandLength;
            var gm = GameManager.Instance;
            if (gm != null)
            {
                gm.Notify("Автобус заведён! Продержитесь минуту, пока люди садятся");
                if (gm.Dir != null) gm.Dir.StartFinal();
            }
            foreach (var s in Survivor.All)
                s.BeginBoarding(this.DoorPos);
        }

        // время стоянки вышло — уезжает
        private void Leave()
        {
            this.State = Mode.Leaving;
            this.leaveT = 0f;
            var gm = GameManager.Instance;
            if (gm == null) return;
            gm.Notify("Автобус отправляется");
            // In Endless mode Leave announces the departure but does not call Win.
            if (!gm.Endless) gm.Win();
        }

        // Кинематографическая версия для финального городского эпилога.
        // Это не PlayerController и не Bus-фаза: обычная логика построена вокруг ручного питания
        // и реального отставания выживших, а сцене нужен неизменный результат заранее.
        public void BeginCinematic()
        {
            this.Scripted = true;
            // Scripted together with Leaving makes Update return at once, so the bus stays hidden
            // at its start position. LightRadius and LightIntensity switch to their scripted
            // values, 10 and 0.35.
            this.State = Mode.Leaving;
            transform.position = this.startPos;
            if (this.engine != null) AudioMix.SetVolume(this.engine, 0f);
            if (this.ring != null) this.ring.gameObject.SetActive(false);
            this.haloMat.SetColor("_Color", new Color(0.9f, 0.95f, 1f, 0f));
            this.SetBodyVisible(false);
        }

        private void SetBodyVisible(bool visible)
        {
            // Passing true includes inactive children. The ring is not a child, so it is switched
            // off separately above.
            foreach (var rend in GetComponentsInChildren<Renderer>(true))
                rend.enabled = visible;
        }

        // новая партия начинается с нуля: автобус снова стоит на месте, не заведён и пуст
        public void ResetToInitial()
        {
            // The body is re-shown only if the cinematic hid it.
            if (this.Scripted) this.SetBodyVisible(true);
            this.Scripted = false;
            this.State = Mode.Idle;
            this.Charge = 0f;
            this.BoardedCount = 0;
            this.leaveT = 0f;
            this.FinalLeft = 0f;
            this.StandLength = 0f;
            transform.position = this.startPos;
            if (this.engine != null) AudioMix.SetVolume(this.engine, 0f);
            // The drive-off and the cinematic hide the door ring; a new game shows it again.
            if (this.ring != null) this.ring.gameObject.SetActive(true);
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Paused) return;
            float dt = Time.deltaTime;

            if (this.State == Mode.Leaving)
            {
                // Pausing freezes the drive-off too, because the pause check runs first.
                if (this.Scripted) return; // в катсцене автобус сам не двигается
                this.leaveT += dt;
                // разгоняется вперёд
                transform.position += Vector3.forward * (this.leaveT * this.leaveT * 2.4f) * dt;
                AudioMix.SetVolume(this.engine, 0.8f);
                this.ring.gameObject.SetActive(false);
                if (this.leaveT > 3.6f && gm.State == GameState.Playing) gm.Win();
                return;
            }

            // The Leaving branch above runs in any game state, but Idle and Running logic only
            // runs while Playing.
            if (gm.State != GameState.Playing) return;

            float c = this.ChargeFrac;
            var player = PlayerController.Instance;
            float dist = player != null ? this.DistanceTo(player.transform.position) : 1e9f;

            if (this.State == Mode.Idle)
            {
                // выжившие у двери тоже отдают свет, как только заряд пошёл
                if (this.Charge > 0.01f)
                {
                    // Survivors add charge only after the player has started it (above 0.01). Each
                    // awake survivor within 8 units of the door, measured in full 3D, adds
                    // BusFeedFromSurvivor per second.
                    foreach (var s in Survivor.All)
                    {
                        if (!s.IsAwake) continue;
                        if ((s.transform.position - this.DoorPos).magnitude < 8f)
                            this.Charge += GameConfig.BusFeedFromSurvivor * dt;
                    }
                    // The threshold is checked once after all survivors have added charge, so
                    // several of them can cross it together in one frame.
                    if (this.Charge >= GameConfig.BusNeed) this.StartEngine();
                }

                // свет: лампы и свечение разгораются вместе с зарядом
                this.lampMat.SetColor("_Color", new Color(0.2f + 0.7f * c, 0.2f + 0.7f * c, 0.18f + 0.65f * c, 1f));
                this.haloMat.SetColor("_Color", new Color(0.9f, 0.95f, 1f, 0.25f * c));
                this.gaugeMat.SetColor("_Color", new Color(0.15f + 0.85f * c, 0.3f + 0.6f * c, 0.3f + 0.1f * c, 1f));
                // Engine volume is 0 to 0.15 while charging, 0.6 while waiting and 0.8 while
                // leaving.
                AudioMix.SetVolume(this.engine, 0.15f * c);

                // пульс кольца
                float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 4f);
                // The pulse swings between 0.1 and 1 about every 1.57 s. That gives a ring alpha
                // of 0.40 to 0.85 and a scale of 4.25 to 4.7.
                this.ringMat.SetColor("_Color", new Color(1f, 0.9f, 0.55f, 0.35f + 0.5f * pulse));
                this.ring.localScale = new Vector3(4.2f + 0.5f * pulse, 4.2f + 0.5f * pulse, 1f);

                GameUI.Label(this.startPos + new Vector3(0f, 4.4f, 0f), "АВТОБУС",
                    new Color(1f, 0.9f, 0.6f, 1f), 14f, this.startPos + new Vector3(0f, 1.6f, 0f), 0.8f);
                string feed = c > 0.01f
                    ? "Двигатель " + Mathf.RoundToInt(c * 100f) + "%: держи F"
                    : "Встань в кольцо и держи F: отдай автобусу свет";
                GameUI.Label(this.startPos + new Vector3(-1.5f, 3.6f, 0f), feed,
                    new Color(1f, 0.95f, 0.8f, 1f), 8f, this.startPos + new Vector3(-1.4f, 1.6f, 1.5f), 0.86f);
            }
            else
            {
                // запуск: выживших ведут к двери; время истекло — едем
                this.FinalLeft -= dt;
                this.lampMat.SetColor("_Color", new Color(1f, 1f, 0.92f, 1f));
                this.haloMat.SetColor("_Color", new Color(0.9f, 0.95f, 1f, 0.55f));
                this.gaugeMat.SetColor("_Color", new Color(1f, 0.95f, 0.7f, 1f));
                AudioMix.SetVolume(this.engine, 0.6f);
                this.ringMat.SetColor("_Color", new Color(0.6f, 1f, 0.7f, 0.5f));
                // BeginBoarding is called again every frame of the wait, so survivors who appear
                // or wake after the start are sent too. It must tolerate repeated calls.
                foreach (var s in Survivor.All)
                    s.BeginBoarding(this.DoorPos);
                // Leave switches State to Leaving, so this branch runs its final time in that
                // frame.
                if (this.FinalLeft <= 0f) this.Leave();
            }
        }

        // автобус освещает округу. Пока не заведён, светит тёплым свечением,
        // которое разгорается вместе с зарядом.
        public Vector3 LightPosition => this.transform.position + new Vector3(0f, 1.4f, 6.3f);

        /// <summary>
        /// Idle: 0 until charging starts, then 3 to 8 by charge. Running or Leaving: 22, or 10 in
        /// the cinematic.
        /// </summary>
        public float LightRadius => this.State == Mode.Idle
            ? (this.Charge > 0.01f ? 3f + 5f * Mathf.Clamp01(this.Charge / GameConfig.BusNeed) : 0f)
            : (this.Scripted ? 10f : 22f);

        public float LightIntensity => this.State == Mode.Idle
            ? 0.3f * Mathf.Clamp01(this.Charge / GameConfig.BusNeed)
            : (this.Scripted ? 0.35f : 1.4f);

        public Color LightColor => new Color(0.92f, 0.96f, 1f, 1f);
    }

    // Отключает дальние рендереры: раз в 0.2 с сравнивает расстояние от камеры до границ
    // каждого зарегистрированного объекта с дистанцией отсечения.
    //
    // Катсцены вызывают Refresh, чтобы пересчитать видимость сразу после резкого
    // перемещения камеры.
    public class ChunkCuller : MonoBehaviour
    {
        /// <summary>
        /// Centre and radius are captured once in Add. A renderer that moves later is still judged
        /// by its old bounds.
        /// </summary>
        private struct Entry
        {
            public Renderer R;
            public Vector3 C;
            public float Rad;
            public bool On;
        }

        public float CullDistance = 175f;

        private readonly List<Entry> items = new List<Entry>();
        private float timer;

        public int Count => this.items.Count;

        public int VisibleCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < this.items.Count; i++)
                    if (this.items[i].On) n++;
                return n;
            }
        }

        public void Add(Renderer r)
        {
            if (r == null) return;
            // Rad is the half-diagonal of the bounds box, so extents (3, 4, 0) give 5. An entry
            // starts On, meaning the renderer is taken to be enabled when added.
            var b = r.bounds;
            this.items.Add(new Entry
            {
                R = r,
                C = b.center,
                Rad = b.extents.magnitude,
                On = true,
            });
        }

        public void Refresh()
        {
            // Zeroing the timer makes the next Update pass run the check immediately instead of
            // waiting up to 0.2 s.
            this.timer = 0f;
            this.Update();
        }

        private void Update()
        {
            // Unscaled time keeps culling running when timeScale is 0.
            this.timer -= Time.unscaledDeltaTime;
            if (this.timer > 0f) return;
            this.timer = 0.2f;
            var cam = Gfx.CamTransform;
            // With no camera, the timer is already reset, so the next attempt comes 0.2 s later.
            if (cam == null) return;
            var p = cam.position;
            for (int i = 0; i < this.items.Count; i++)
            {
                var e = this.items[i];
                // Destroyed renderers are skipped but stay in the list, so Count still includes
                // them.
                if (e.R == null) continue;
                // This is the distance to the bounding sphere's surface. A centre 180 away with
                // Rad 10 gives 170, which is under 175, so it stays on.
                bool on = Vector3.Distance(p, e.C) - e.Rad < this.CullDistance;
                if (on == e.On) continue;
                e.On = on;
                e.R.enabled = on;
                // Entry is a struct, so the modified copy must be written back or the new On state
                // is lost.
                this.items[i] = e;
            }
        }
    }
}
