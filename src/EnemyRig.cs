/*
 * Builds each enemy's figure at runtime from empty pivot objects and mesh parts, then moves it
 * every frame from an EnemyPose. Create picks the subclass by kind and falls back to the eater.
 * Each constructor assembles its hierarchy under root. Animate is then called each frame with that
 * frame's dt, because the rigs accumulate phases and smoothed values between calls. Glow and halo
 * materials made per rig are tracked in owned so Dispose can destroy them, while the four smoke
 * materials are static and shared by all rigs. Age-driven motion is offset by seed so that rigs of
 * one kind do not move in lockstep.
 */
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Процедурная фигура врага: дерево узлов и частей с материалами, которое
    /// каждый кадр анимируется по текущей позе врага.
    /// </summary>
    public abstract class EnemyRig
    {
        /// <summary>
        /// Materials made by Glow and Halo; Dispose destroys whichever of them are still alive and
        /// then empties the list.
        /// </summary>
        protected readonly System.Collections.Generic.List<Object> owned =
            new System.Collections.Generic.List<Object>();

        protected readonly Transform root;
        /// <summary>
        /// Added to the pose age in every Animate, which shifts the age-driven sine cycles so that
        /// two rigs spawned together drift apart.
        /// </summary>
        protected readonly float seed;

        protected static readonly Color32 White32 = new Color32(255, 255, 255, 255);

        private static Texture2D smokeAtlas;
        /// <summary>
        /// Four materials, one per quadrant of the shared smoke atlas, created once on first use.
        /// </summary>
        private static Material[] smokeMats;

        protected EnemyRig(Transform parent, string name, float seed)
        {
            var go = new GameObject(name);
            root = go.transform;
            root.SetParent(parent, false);
            this.seed = seed;
        }

        public static EnemyRig Create(EnemyKind kind, Transform parent, float seed)
        {
            switch (kind)
            {
                case EnemyKind.Shade: return new ShadeRig(parent, seed);
                case EnemyKind.Snuffer: return new SnufferRig(parent, seed);
                default: return new EaterRig(parent, seed);
            }
        }

        public abstract void Animate(EnemyPose s, float dt);

        /// <summary>Сдувание: тело сплющивается в пепельную лепёшку.</summary>
        public void Collapse(float u)
        {
            // The height follows 1 − u². At u = 0 the scale stays full, u = 0.5 gives height 0.75
            // and width 1.15, and at u = 1 the height bottoms out at the 0.02 floor while the
            // width reaches 1.3.
            float a = 1f - u * u;
            root.localScale = new Vector3(1f + 0.3f * u, Mathf.Max(0.02f, a), 1f + 0.3f * u);
        }

        /// <summary>Число видимых частей.</summary>
        public int RendererCount
        {
            get
            {
                // The true argument makes the count include inactive children.
                return root.GetComponentsInChildren<Renderer>(true).Length;
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < owned.Count; i++)
            {
                if (owned[i] != null) Object.Destroy(owned[i]);
            }
            owned.Clear();
        }

        protected Transform Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 localPos)
        {
            var go = Gfx.MeshObject(parent, mesh, mat, name);
            go.transform.localPosition = localPos;
            return go.transform;
        }

        /// <summary>
        /// Empty transform used as a joint: rotating it turns every part parented beneath it around
        /// localPos.
        /// </summary>
        protected Transform Pivot(Transform parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go.transform;
        }

        protected Material Glow(Color c, float fog)
        {
            var m = Gfx.Unlit(c, null, false, false, fog);
            owned.Add(m);
            return m;
        }

        protected Material Halo(Color c, float fog)
        {
            var m = Gfx.Unlit(c, Gfx.TexHalo, true, false, fog);
            owned.Add(m);
            return m;
        }

        protected static Material SmokeMat(int tile)
        {
            if (smokeAtlas == null) smokeAtlas = SmokeField.MakeAtlas();
            // Unity's equality treats a destroyed material as null, so the whole set is rebuilt if
            // its first entry has been destroyed.
            if (smokeMats == null || smokeMats[0] == null)
            {
                smokeMats = new Material[4];
                for (int k = 0; k < 4; k++)
                {
                    var m = Gfx.Unlit(new Color(0.10f, 0.06f, 0.17f, 0.55f), smokeAtlas, false, true, 0.6f);
                    // A scale of 0.5 shows one quadrant. The offsets put k = 0 at (0, 0), 1 at
                    // (0.5, 0), 2 at (0, 0.5) and 3 at (0.5, 0.5).
                    m.mainTextureScale = new Vector2(0.5f, 0.5f);
                    m.mainTextureOffset = new Vector2((k & 1) * 0.5f, ((k >> 1) & 1) * 0.5f);
                    smokeMats[k] = m;
                }
            }
            // The mask wraps any tile index into 0..3, so tile 5 uses quadrant 1.
            return smokeMats[tile & 3];
        }

        /// <summary>0..1 за время прорастания до полного роста.</summary>
        protected static float Spawn(float age)
        {
            // Smoothstep over age 0..0.9: age 0.45 gives u = 0.5 and returns 0.5, age 0.225
            // returns about 0.156, and any age past 0.9 returns 1.
            float u = Mathf.Clamp01(age / 0.9f);
            return u * u * (3f - 2f * u);
        }

        protected static float Smooth(float current, float target, float rate, float dt)
        {
            // Frame-rate independent exponential approach. With rate 7 and dt 0.1 the blend factor
            // is 1 − e^−0.7 ≈ 0.50, so the value covers about half the remaining gap. A dt of 0
            // leaves the value unchanged.
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
        }
    }

    /// <summary>
    /// «Тень»: плащ с капюшоном и светящимися глазами, руки качаются в такт
    /// шагу и тянутся вперёд при атаке, сзади три хвоста, вокруг поднимаются
    /// клочья дыма.
    /// </summary>
    internal sealed class ShadeRig : EnemyRig
    {
        private readonly Transform body;
        private readonly Transform head;
        private readonly Material eyeMat;
        private readonly Material haloMat;
        private readonly Transform halo;
        /// <summary>
        /// Walk-cycle angle, accumulated rather than derived from age, so a change in speed changes
        /// the stride rate without making the arms jump.
        /// </summary>
        private float phase;
        /// <summary>
        /// Smoothed 0..1 attack amount that blends arms, body lean and head tilt toward the attack
        /// pose.
        /// </summary>
        private float reach;

        private readonly Transform[] upper = new Transform[2];
        private readonly Transform[] fore = new Transform[2];
        private readonly Transform[] tails = new Transform[3];
        private readonly Transform[] wisps = new Transform[5];

        public ShadeRig(Transform parent, float seed) : base(parent, "ShadeBody", seed)
        {
            var cloth = Gfx.Lit(Color.white);

            body = Pivot(root, "Body", Vector3.zero);
            Part(body, "Cloak", EnemyModels.ShadeCloak(), cloth, Vector3.zero);

            // The head pivot sits at the neck, and the hood and eyes are shifted back by the same
            // offset. They keep their model position in body space but turn about the neck.
            head = Pivot(body, "Head", new Vector3(0f, 2.1f, 0.26f));
            Part(head, "Hood", EnemyModels.ShadeHood(), cloth, new Vector3(0f, -2.1f, -0.26f));

            eyeMat = Glow(new Color(0.8f, 0.96f, 1f, 1f), 0.5f);
            Part(head, "Eyes", EnemyModels.ShadeEyes(), eyeMat, new Vector3(0f, -2.1f, -0.26f));

            haloMat = Halo(new Color(0.45f, 0.75f, 1f, 0.55f), 0.5f);
            halo = Gfx.Sprite(head, new Vector3(0f, 0.3f, 0.45f), new Vector2(0.9f, 0.55f), haloMat, false).transform;

            for (int i = 0; i < 2; i++)
            {
                int side = i == 0 ? -1 : 1;
                upper[i] = Pivot(body, "Upper" + i, new Vector3(side * 0.52f, 1.95f, 0.18f));
                Part(upper[i], "UpperMesh", EnemyModels.ShadeUpperArm(side), cloth, Vector3.zero);
                // Elbow pivot 0.68 below the shoulder; as a child of upper, the forearm inherits
                // the upper arm's rotation.
                fore[i] = Pivot(upper[i], "Fore" + i, new Vector3(0f, -0.68f, 0f));
                Part(fore[i], "ForeMesh", EnemyModels.ShadeForeArm(side), cloth, Vector3.zero);
            }

            var tailBase = new Vector3[] {
                new Vector3(-0.32f, 0.42f, -0.4f),
                new Vector3(0.32f, 0.42f, -0.4f),
                new Vector3(0f, 0.5f, -0.52f)};
            for (int i = 0; i < 3; i++)
            {
                tails[i] = Pivot(body, "Tail" + i, tailBase[i]);
                Part(tails[i], "TailMesh", EnemyModels.ShadeTail(i), cloth, Vector3.zero);
            }

            for (int i = 0; i < 5; i++)
            {
                wisps[i] = Gfx.Sprite(body, Vector3.up, new Vector2(0.6f, 0.6f), SmokeMat(i), false).transform;
            }
        }

        public override void Animate(EnemyPose s, float dt)
        {
            float t = s.Age + seed;
            float spawn = Spawn(s.Age);
            // Stun cuts the bob and sway amplitudes and the stride rate to a quarter.
            float slow = s.Stun > 0f ? 0.25f : 1f;
            // A speed of 3.4 or more counts as full walking motion; speed 1.7 gives move = 0.5.
            float move = Mathf.Clamp01(s.Speed / 3.4f);

            // Вырастает из земли при появлении.
            root.localScale = new Vector3(
                Mathf.Lerp(0.6f, 1f, spawn),
                Mathf.Lerp(0.25f, 1f, spawn),
                Mathf.Lerp(0.6f, 1f, spawn)) * (1f + 0.18f * s.Hit);
            root.localPosition = new Vector3(0f, 0.1f + 0.07f * Mathf.Sin(t * 2f) * slow, 0f);

            phase += dt * (2.2f + 3.4f * move) * slow;
            reach = Smooth(reach, s.Attacking ? 1f : 0f, 7f, dt);

            body.localRotation = Quaternion.Euler(
                5f + 9f * move + 8f * reach,
                3f * Mathf.Sin(t * 0.9f) * slow,
                3f * Mathf.Sin(t * 1.3f) * slow);
            head.localRotation = Quaternion.Euler(
                4f * Mathf.Sin(t * 1.1f) - 6f * reach,
                8f * Mathf.Sin(t * 0.7f + 1f) * slow, 0f);

            // Руки — та же ходьба, разнесённая на полшага; размах растёт вместе
            // со скоростью шага. Атака: руки поднимаются вперёд и дрожат.
            for (int i = 0; i < 2; i++)
            {
                float stride = Mathf.Sin(phase + (i == 0 ? 0f : Mathf.PI));
                float flutter = Mathf.Sin(t * 1.1f + i * 2.1f);
                // At reach 0 the arms swing up to ±16° with the stride, scaled by move. At reach 1
                // they hold at −78° whatever the walking speed.
                float raiseX = Mathf.Lerp(-8f + 16f * stride * move + 5f * flutter, -78f, reach);
                float bend = Mathf.Lerp(
                    -22f + 10f * Mathf.Sin(phase + 1f + i) * move + 6f * flutter,
                    -34f + 8f * Mathf.Sin(t * 14f + i), reach);
                // The sign mirrors the outward splay between the two sides, and the splay narrows
                // from 12° to 5° during an attack.
                float splay = (i == 0 ? 1f : -1f) * Mathf.Lerp(12f, 5f, reach);
                upper[i].localRotation = Quaternion.Euler(raiseX, 0f, splay);
                fore[i].localRotation = Quaternion.Euler(bend, 0f, (i == 0 ? -1f : 1f) * 4f);
            }

            for (int k = 0; k < 3; k++)
            {
                float rot = 8f + 30f * move + 7f * Mathf.Sin(t * 2.3f + k * 1.7f);
                // The (k − 1)·6 term fans the three tails to −6°, 0° and +6°, and walking lifts
                // them by up to 30°.
                tails[k].localRotation = Quaternion.Euler(
                    rot, 0f, 7f * Mathf.Sin(t * 1.7f + k * 2.1f) + (k - 1) * 6f);
            }

            // Клочья дыма поднимаются по спирали и гаснут.
            for (int k = 0; k < 5; k++)
            {
                // Each wisp repeats a 0..1 life about every 3 s (1/0.33), staggered by 0.2 so the
                // five are spread across the cycle.
                float life = Mathf.Repeat(t * 0.33f + k * 0.2f, 1f);
                float ang = k * 1.3f + t * 0.4f;
                // The radius shrinks from 0.5 to 0.22 as the wisp rises from 0.5 to 2.3.
                float r = Mathf.Lerp(0.5f, 0.22f, life);
                wisps[k].localPosition = new Vector3(Mathf.Cos(ang) * r, Mathf.Lerp(0.5f, 2.3f, life), Mathf.Sin(ang) * r * 0.8f);
                // The sine of life·π is zero at the start and end of each cycle, so a wisp
                // reappears at the bottom at zero size instead of popping in.
                float fade = 0.75f * Mathf.Sin(life * Mathf.PI);
                wisps[k].localScale = new Vector3(fade, fade, 1f);
            }

            // Eye brightness swings between 0.56 and 1.0, and a hit adds up to 0.6 more. The halo
            // alpha is multiplied by spawn, so the halo is invisible at age 0.
            float glow = 0.78f + 0.22f * Mathf.Sin(t * 9f) + 0.6f * s.Hit;
            eyeMat.SetColor("_Color", new Color(0.8f * glow, 0.96f * glow, 1f * glow, 1f));
            haloMat.SetColor("_Color", new Color(0.45f, 0.75f, 1f, 0.35f * glow * spawn));
        }
    }

    /// <summary>
    /// «Тушитель»: шипастый корпус вращается вокруг пульсирующего ядра,
    /// искры кружат вокруг, сзади тянется дым. При броске вращение и
    /// свечение нарастают.
    /// </summary>
    internal sealed class SnufferRig : EnemyRig
    {
        /// <summary>
        /// A separate pivot lets the spikes tumble while the core, parented to root, stays
        /// unrotated.
        /// </summary>
        private readonly Transform spin;
        private readonly Transform core;
        private readonly Transform halo;
        private readonly Material coreMat;
        private readonly Material haloMat;
        private readonly Material sparkMat;
        /// <summary>
        /// Accumulated spin input, so a change in fury speeds the spin up without a jump in
        /// orientation.
        /// </summary>
        private float spinT;
        private float fury;

        private readonly Transform[] sparks = new Transform[7];
        private readonly Transform[] smoke = new Transform[3];

        public SnufferRig(Transform parent, float seed) : base(parent, "SnufferBody", seed)
        {
            var shell = Gfx.Lit(Color.white);

            // Шипастый корпус вращается вокруг неподвижного центра.
            spin = Pivot(root, "Spin", Vector3.zero);
            Part(spin, "Spikes", EnemyModels.SnufferSpikes(), shell, Vector3.zero);

            coreMat = Glow(new Color(1f, 0.55f, 0.45f, 1f), 0.4f);
            core = Part(root, "Core", EnemyModels.SnufferCore(), coreMat, Vector3.zero);

            haloMat = Halo(new Color(1f, 0.22f, 0.16f, 0.6f), 0.4f);
            halo = Gfx.Sprite(root, Vector3.zero, new Vector2(1.7f, 1.7f), haloMat, false).transform;

            sparkMat = Glow(new Color(1f, 0.62f, 0.3f, 1f), 0.4f);
            for (int i = 0; i < sparks.Length; i++)
            {
                sparks[i] = Part(root, "Spark" + i, EnemyModels.Spark(), sparkMat, Vector3.zero);
            }

            for (int k = 0; k < smoke.Length; k++)
            {
                smoke[k] = Gfx.Sprite(root, new Vector3(0f, 0f, -0.4f), new Vector2(0.5f, 0.5f), SmokeMat(k + 1), false).transform;
            }
        }

        public override void Animate(EnemyPose s, float dt)
        {
            float t = s.Age + seed;
            float spawn = Spawn(s.Age);
            // Stun cuts only the spin rate, to a fifth; the bob and the other oscillations keep
            // running.
            float slow = s.Stun > 0f ? 0.2f : 1f;
            fury = Smooth(fury, s.Attacking ? 1f : 0f, 6f, dt);

            root.localScale = Vector3.one * Mathf.Lerp(0.3f, 1f, spawn) * (1f + 0.3f * s.Hit);
            root.localPosition = new Vector3(0f, 1.6f + 0.25f * Mathf.Sin(t * 5f), 0f);

            // At full fury the rate is 3.4 times the idle rate. Each unit of spinT turns the
            // spikes 80°, 150° and 38° about x, y and z.
            spinT += dt * (1f + 2.4f * fury) * slow;
            spin.localRotation = Quaternion.Euler(spinT * 80f, spinT * 150f, spinT * 38f);
            float pulse = 1f + 0.10f * Mathf.Sin(t * 9f) + 0.25f * fury;
            spin.localScale = new Vector3(pulse, pulse, pulse);

            float beat = 0.5f + 0.5f * Mathf.Sin(t * 11f);
            float burn = 1f + 0.22f * beat + 0.45f * fury + 0.4f * s.Hit;
            core.localScale = new Vector3(burn, burn, burn);
            // The clamp is needed because beat 1 with fury 1 would give 1.25. At 1 the core is
            // fully the pale colour; at 0.35 it is mostly red.
            float whiten = Mathf.Clamp01(0.35f + 0.4f * beat + 0.5f * fury);
            coreMat.SetColor("_Color", Color.Lerp(new Color(1f, 0.32f, 0.26f, 1f), new Color(1f, 0.95f, 0.88f, 1f), whiten));

            float haloScale = 1.45f + 0.5f * beat + 0.7f * fury;
            halo.localScale = new Vector3(haloScale, haloScale, 1f);
            haloMat.SetColor("_Color", new Color(1f, 0.22f, 0.16f, (0.45f + 0.25f * beat + 0.2f * fury) * spawn));

            for (int i = 0; i < sparks.Length; i++)
            {
                // Each spark orbits at its own rate, from 1.6 for the first to 4.9 for the
                // seventh, and fury doubles every rate.
                float speed = 1.6f + 0.55f * i;
                float ang = t * speed * (1f + fury) + i * 2.1f;
                float r = 0.46f + 0.16f * Mathf.Sin(t * 1.7f + i * 3.1f);
                sparks[i].localPosition = new Vector3(
                    Mathf.Cos(ang) * r,
                    Mathf.Sin(ang * 0.7f + i) * 0.3f,
                    Mathf.Sin(ang) * r);
                sparks[i].localRotation = Quaternion.Euler(ang * 90f, ang * 50f, 0f);
                float twinkle = 0.5f + 0.5f * Mathf.Sin(t * 14f + i * 5f);
                sparks[i].localScale = Vector3.one * Mathf.Lerp(0.4f, 1.3f, twinkle);
            }

            // Дымок тянется назад и тает.
            for (int k = 0; k < smoke.Length; k++)
            {
                // Three puffs a third of a cycle apart, each cycle lasting about 1.1 s (1/0.9).
                // Each puff moves from z −0.3 to −1.2 behind the core.
                float life = Mathf.Repeat(t * 0.9f + k / 3f, 1f);
                smoke[k].localPosition = new Vector3(
                    0.06f * Mathf.Sin(t * 3f + k),
                    0.04f * Mathf.Sin(t * 2f + k * 2f),
                    -0.30f - 0.9f * life);
                // The 0.05 floor keeps a puff from shrinking to zero at the ends of its cycle.
                float fade = 0.55f * Mathf.Sin(life * Mathf.PI) + 0.05f;
                smoke[k].localScale = new Vector3(fade, fade, 1f);
            }
        }
    }

    /// <summary>
    /// «Пожиратель»: мешок с пастью, два крупных глаза с зрачками, восемь
    /// глаз поменьше и шесть щупалец, каждое — цепь из четырёх звеньев.
    /// Волна бежит по щупальцам, пасть приоткрывается в покое и широко
    /// раскрывается при атаке.
    /// </summary>
    internal sealed class EaterRig : EnemyRig
    {
        private const int Tentacles = 6;
        private const int Links = 4;

        private readonly Transform body;
        private readonly Transform jaw;
        private readonly Material eyeMat;
        private readonly Material pupilMat;
        private readonly Material throatMat;
        private float open;
        private float phase;

        /// <summary>
        /// Indexed [tentacle, link]. Each link is a child of the previous one, so link rotations
        /// add up along the tentacle toward the tip.
        /// </summary>
        private readonly Transform[,] chain = new Transform[Tentacles, Links];
        private readonly Transform[] bigEyes = new Transform[2];

        public EaterRig(Transform parent, float seed) : base(parent, "EaterBody", seed)
        {
            var flesh = Gfx.Lit(Color.white);

            body = Pivot(root, "Body", Vector3.zero);
            Part(body, "Flesh", EnemyModels.EaterBody(), flesh, Vector3.zero);

            throatMat = Glow(new Color(0.42f, 0.05f, 0.09f, 1f), 0.5f);
            Part(body, "Throat", EnemyModels.EaterThroat(), throatMat, Vector3.zero);

            jaw = Pivot(body, "Jaw", new Vector3(0f, 1.62f, 1.06f));
            Part(jaw, "JawMesh", EnemyModels.EaterJaw(), flesh, Vector3.zero);

            eyeMat = Glow(new Color(0.95f, 0.93f, 0.62f, 1f), 0.45f);
            pupilMat = Glow(new Color(0.07f, 0.03f, 0.02f, 1f), 0.45f);

            var bigPos = new Vector3[] { new Vector3(-0.8f, 3.2f, 1.6f), new Vector3(0.8f, 3.2f, 1.6f) };
            for (int i = 0; i < 2; i++)
            {
                bigEyes[i] = Part(body, "Eye" + i, EnemyModels.EaterEye(false), eyeMat, bigPos[i]);
                Part(bigEyes[i], "Pupil", EnemyModels.EaterEye(true), pupilMat, Vector3.zero);
            }

            // Восемь глаз поменьше по сторонам и на макушке.
            var smallPos = new Vector3[] {
                new Vector3(-1.50f, 2.8f, 1.15f), new Vector3(1.50f, 2.8f, 1.15f),
                new Vector3(-0.35f, 3.85f, 1.12f), new Vector3(0.42f, 3.78f, 1.14f),
                new Vector3(-1.85f, 2.2f, 0.65f), new Vector3(1.88f, 2.35f, 0.6f),
                new Vector3(-1.05f, 3.62f, 1f), new Vector3(1.12f, 3.5f, 1.05f)
            };
            var smallYaw = new float[] { -35f, 35f, -8f, 8f, -62f, 62f, -22f, 20f };
            for (int i = 0; i < smallPos.Length; i++)
            {
                var ball = Part(body, "SmallEye" + i, EnemyModels.EaterEye(false), eyeMat, smallPos[i]);
                // The i % 3 term cycles the small eyes through sizes 0.36, 0.45 and 0.54.
                ball.localScale = Vector3.one * (0.36f + 0.09f * (i % 3));
                ball.localRotation = Quaternion.Euler(0f, smallYaw[i], 0f);
            }

            // Шесть щупалец по кругу, каждое — цепь звеньев убывающей длины.
            var angles = new float[] { -66f, -26f, 26f, 66f, 148f, -148f };
            for (int t = 0; t < Tentacles; t++)
            {
                float rad = angles[t] * Mathf.Deg2Rad;
                // The bases lie on an ellipse with half-widths 1.55 across and 1.35 front to back.
                // Four tentacles face forward and the ±148° pair sits behind.
                var basePos = new Vector3(Mathf.Sin(rad) * 1.55f, 0.9f, Mathf.Cos(rad) * 1.35f);
                var tentacleRoot = Pivot(body, "Tentacle" + t, basePos);
                // Yawing the root by the same angle points each tentacle's local z outward, which
                // is the axis the links are spaced along.
                tentacleRoot.localRotation = Quaternion.Euler(0f, angles[t], 0f);
                Transform prev = tentacleRoot;
                for (int k = 0; k < Links; k++)
                {
                    // Link k sits at the end of link k − 1. With lengths 0.95, 0.85 and 0.75, the
                    // fourth link starts 2.55 along the tentacle.
                    chain[t, k] = Pivot(prev, "L" + k,
                        k == 0 ? Vector3.zero : new Vector3(0f, 0f, LinkLen(k - 1)));
                    Part(chain[t, k], "LinkMesh", EnemyModels.EaterTentacle(k), flesh, Vector3.zero);
                    prev = chain[t, k];
                }
            }
        }

        private static float LinkLen(int k)
        {
            switch (k)
            {
                case 1: return 0.85f;
                case 2: return 0.75f;
                case 0: return 0.95f;
                default: return 0.65f;
            }
        }

        public override void Animate(EnemyPose s, float dt)
        {
            float t = s.Age + seed;
            float spawn = Spawn(s.Age);
            float slow = s.Stun > 0f ? 0.3f : 1f;
            float move = Mathf.Clamp01(s.Speed / 1.7f);

            // Accumulated like the shade's phase, so the gait and the tentacle wave change rate
            // smoothly with speed and stun.
            phase += dt * (1.3f + 1.4f * move) * slow;
            float breathe = Mathf.Sin(t * 1.4f);

            // Прорастает из земли: сперва невысокий, потом полный мешок.
            root.localScale = new Vector3(
                Mathf.Lerp(0.7f, 1f, spawn),
                Mathf.Lerp(0.3f, 1f, spawn),
                Mathf.Lerp(0.7f, 1f, spawn)) * (1f + 0.07f * s.Hit);
            // The bob amplitude is 0.012 when standing still and 0.052 at full move.
            root.localPosition = new Vector3(0f, 0.04f * Mathf.Sin(phase * 2f) * (0.3f + move), 0f);

            // Дыхание.
            body.localScale = new Vector3(1f + 0.025f * breathe, 1f - 0.03f * breathe, 1f + 0.025f * breathe);
            body.localRotation = Quaternion.Euler(
                2f + 3f * move * Mathf.Sin(phase * 2f),
                2f * Mathf.Sin(phase),
                2.5f * Mathf.Sin(phase));

            // When attacking, the target opening swings between 0.1 and 1.0; when idle it stays
            // between 0.04 and 0.32.
            float target = s.Attacking
                ? 0.55f + 0.45f * Mathf.Sin(t * 5.5f)
                : 0.18f + 0.14f * Mathf.Sin(t * 0.9f);
            open = Smooth(open, target, 10f, dt);
            // Bite scales the gape down, so Bite 1 shuts the jaw to its 8° rest. Open 0.5 with
            // Bite 0 gives 8 + 17 = 25°.
            float gape = Mathf.Max(0f, open) * (1f - s.Bite);
            jaw.localRotation = Quaternion.Euler(8f + gape * 34f, 0f, 0f);

            for (int t2 = 0; t2 < Tentacles; t2++)
            {
                // Each tentacle lags the previous one by 1.1 rad and each link lags by 0.9 rad, so
                // the waves travel outward and around the body.
                float lag = t2 * 1.1f;
                for (int k = 0; k < Links; k++)
                {
                    float wave = phase * 1.7f + lag + k * 0.9f;
                    // Swing grows through 4°, 9°, 14° and 19° from base to tip. The tilts 2°, 12°,
                    // 16° and 12° add a standing bend about x that compounds down the chain.
                    float swing = 4f + 5f * k;
                    float tilt = k == 0 ? 2f : (k == 1 ? 12f : (k == 2 ? 16f : 12f));
                    chain[t2, k].localRotation = Quaternion.Euler(
                        tilt + swing * Mathf.Sin(wave) * slow,
                        swing * 0.9f * Mathf.Sin(wave * 0.8f + 1.3f) * slow, 0f);
                }
            }

            float glow = 0.82f + 0.18f * Mathf.Sin(t * 3f) + 0.5f * s.Hit;
            eyeMat.SetColor("_Color", new Color(0.95f * glow, 0.93f * glow, 0.62f * glow, 1f));
            // The throat brightens with the gape, by up to 0.5 extra at a full opening.
            float throat = 0.7f + 0.3f * Mathf.Sin(t * 2.4f) + 0.5f * gape;
            throatMat.SetColor("_Color", new Color(0.42f * throat, 0.05f * throat, 0.09f * throat, 1f));

            for (int i = 0; i < 2; i++)
            {
                // The two big eyes pulse by 4%, one radian out of phase with each other.
                bigEyes[i].localScale = Vector3.one * (1f + 0.04f * Mathf.Sin(t * 2.2f + i));
            }
        }
    }
}
