/*
 * Models a burnable obstacle of darkness in two forms: a wall laid over a grid rectangle via
 * Create, and a small seal placed at a free point via CreateSeal. Both paths add a BoxCollider,
 * build a procedural body of spheres, eye sprites and a haze sprite under an Fx child, and
 * register in the static All list, which OnDestroy leaves. Light damage arrives through
 * OnLightHit, Burn or BurnBeam, where a seal refuses everything except a reflected beam; the rest
 * goes to Damage. Damage handles death: it disables the collider, frees the wall's grid cells,
 * runs OnDeath or the default reward, and deactivates the object. Update shrinks the body with
 * remaining health and draws the name and hint labels, unless the camera is far away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Разрастание тьмы: сплошная стена загораживает проход, её выжигают светом (ЛКМ).
    /// Печать тьмы (CreateSeal) — маленькая непроходимая точка в поле города:
    /// прямой свет её не берёт — жжёт только отражённый.
    /// </summary>
    public class Growth : MonoBehaviour, ILightTarget
    {
        /// <summary>
        /// Registry of live instances: Create and CreateSeal add to it, and OnDestroy removes from
        /// it.
        /// </summary>
        public static readonly List<Growth> All = new List<Growth>();

        public bool Dead;
        /// <summary>
        /// Sampled once from CityMap.Progress at the spawn position.
        /// </summary>
        public float Progress;
        /// <summary>Печать тьмы: не жжётся прямым светом.</summary>
        public bool Sealed;
        /// <summary>Вызывается при гибели вместо стандартной награды.</summary>
        public System.Action OnDeath;
        public float MaxHealth = 120f;
        public float Health = 120f;

        /// <summary>
        /// Only walls set this (in Setup); seals keep the default value, which SetBlocked never
        /// reads for them.
        /// </summary>
        CellRect rect;
        BoxCollider box;
        Transform fx;
        /// <summary>
        /// Set to 0.3 seconds on a refused hit and decayed at one unit per second in Update.
        /// </summary>
        float rejectFlash;          // вспышка отказа печати на прямой свет
        Transform[] blobs;
        Vector3[] blobScale;
        Transform[] eyes;
        Vector3[] eyeScale;
        Material hazeMat;
        float hitFlash;             // вспышка при ожоге — дёшево, без компонентов
        bool fxOn = true;
        /// <summary>
        /// Cleared only by CreateSeal, which keeps seals from touching CityMap.Blocked.
        /// </summary>
        bool blocksCells = true;

        /// <summary>Любой ожог светом передаётся в Burn.</summary>
        public void OnLightHit(float damage) { Burn(damage); }

        public Bounds WorldBounds => box.bounds;
        public Vector3 Center => transform.position;

        /// <summary>
        /// The position is set before AddComponent and Setup because Setup samples Progress from
        /// transform.position.
        /// </summary>
        public static Growth Create(Transform parent, CellRect rect, int index)
        {
            var go = new GameObject("DarknessWall" + index);
            go.transform.SetParent(parent, false);
            var c = rect.Center;
            go.transform.position = new Vector3(c.X, 0f, c.Z);
            var gr = go.AddComponent<Growth>();
            gr.Setup(rect, index);
            return gr;
        }

        /// <summary>Печать тьмы: маленькая, живая, непроходимая точка в поле города.
        /// Клетки сетки города не блокирует.</summary>
        public static Growth CreateSeal(Transform parent, Vector3 center, float yawDeg, Vector2 size, float hp, int index)
        {
            var go = new GameObject("DarknessSeal" + index);
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(center.x, 0f, center.z);
            go.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            var gr = go.AddComponent<Growth>();
            gr.Sealed = true;
            // A seal never marks grid cells, so it blocks movement only through its own collider.
            gr.blocksCells = false;
            gr.MaxHealth = hp;
            gr.Health = hp;
            gr.Progress = CityMap.Progress(center.x, center.z);
            gr.box = go.AddComponent<BoxCollider>();
            // The box is 3.2 high and its centre is raised by half that, so it rests on the
            // ground. The wall box in Setup follows the same rule with 8 and 4.
            gr.box.size = new Vector3(size.x, 3.2f, size.y);
            gr.box.center = new Vector3(0f, 1.6f, 0f);
            gr.BuildBody(size.x, size.y, index, true);
            All.Add(gr);
            return gr;
        }

        void Setup(CellRect r, int index)
        {
            rect = r;
            Progress = CityMap.Progress(transform.position.x, transform.position.z);
            float sx = r.SizeX, sz = r.SizeZ;
            box = gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(sx, 8f, sz);
            box.center = new Vector3(0f, 4f, 0f);
            BuildBody(sx, sz, index, false);
            All.Add(this);
        }

        /// <summary>Тело тьмы: чёрные комья + глаза-искры + ореол.
        /// sx/sz — размеры тела; small — малая печать.</summary>
        void BuildBody(float sx, float sz, int index, bool small)
        {
            fx = new GameObject("Fx").transform;
            fx.SetParent(transform, false);
            // Seeded from index so the same index rebuilds the same layout each run. For example,
            // index 2 gives seed 1154.
            var rnd = new System.Random(1000 + index * 77);
            Material black = Gfx.Lit(new Color(0.07f, 0.04f, 0.11f, 1f));
            int cnt = small ? 8 : 16;
            blobs = new Transform[cnt];
            blobScale = new Vector3[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // Blobs stay inside 80% of the width and 85% of the depth, centred on the object.
                float x = ((float)rnd.NextDouble() - 0.5f) * sx * 0.8f;
                float z = ((float)rnd.NextDouble() - 0.5f) * sz * 0.85f;
                float y = (small ? 0.4f : 0.8f) + (float)rnd.NextDouble() * (small ? 2.2f : 3.8f);
                float s = (small ? 1.0f : 3.2f) + (float)rnd.NextDouble() * (small ? 0.8f : 2.8f);
                // The base scale is stored so Update can multiply it each frame without
                // compounding.
                blobScale[i] = new Vector3(s, s * 0.9f, s);
                blobs[i] = Gfx.Prim(PrimitiveType.Sphere, fx, new Vector3(x, y, z), blobScale[i], black, false).transform;
            }
            var eyeMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(0.8f, 0.55f, 1f, 0.95f), Gfx.TexHalo, true, false, 0.1f));
            int eyeCount = small ? 10 : 26;
            eyes = new Transform[eyeCount];
            eyeScale = new Vector3[eyeCount];
            for (int i = 0; i < eyeCount; i++)
            {
                // Each eye lands on the body's perimeter, on an X face or a Z face at random, 0.2
                // beyond the half-size. With sx = 4, for example, an X-face eye sits at x = ±2.2.
                bool onEdge = rnd.NextDouble() < 0.5;
                float side = rnd.NextDouble() < 0.5 ? -1f : 1f;
                float x, z;
                if (onEdge) { x = side * (sx * 0.5f + 0.2f); z = ((float)rnd.NextDouble() - 0.5f) * sz * 0.8f; }
                else { x = ((float)rnd.NextDouble() - 0.5f) * sx * 0.8f; z = side * (sz * 0.5f + 0.2f); }
                float y = (small ? 0.5f : 0.8f) + (float)rnd.NextDouble() * (small ? 2.4f : 4.2f);
                float s = (small ? 0.25f : 0.3f) + (float)rnd.NextDouble() * (small ? 0.25f : 0.4f);
                eyeScale[i] = new Vector3(s, s, 1f);
                eyes[i] = Gfx.Sprite(fx, new Vector3(x, y, z), new Vector2(s, s), eyeMat, false).transform;
            }
            // Kept in a field because Update rewrites its alpha every frame.
            hazeMat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(0.55f, 0.25f, 0.9f, 0.22f), Gfx.TexHalo, true, false, 0f));
            // The haze width is the larger side times 1.6, or 2.4 for a seal. A 10 × 6 wall
            // therefore gets a 16-wide haze.
            Gfx.Sprite(fx, new Vector3(0f, small ? 1.6f : 3.5f, 0f), new Vector2(Mathf.Max(sx, sz) * (small ? 2.4f : 1.6f), small ? 4.5f : 11f), hazeMat, false);
        }

        void OnDestroy() { All.Remove(this); }

        void SetBlocked(bool v)
        {
            if (!blocksCells) return; // печать клетки сетки не трогает
            // Both bounds are inclusive, and cells outside the grid are skipped.
            for (int x = rect.X0; x <= rect.X1; x++)
                for (int z = rect.Z0; z <= rect.Z1; z++)
                    if (CityMap.InGrid(x, z)) CityMap.Blocked[x, z] = v;
        }

        /// <summary>Свет жжёт тьму. Печать тьмы защищена: прямой свет её не берёт.
        /// Стена горит как обычно.</summary>
        public void Burn(float dmg)
        {
            if (Dead) return;
            // Direct light on a seal only starts the refusal flash and the hint; it deals no
            // damage.
            if (Sealed) { rejectFlash = 0.3f; return; }
            Damage(dmg);
        }

        /// <summary>Ожог лучом: печать берёт только отражённый луч, стена горит от любого.</summary>
        public void BurnBeam(float dmg, bool reflected)
        {
            if (Dead) return;
            // Only a reflected beam gets past a seal's protection. A wall takes any beam.
            if (Sealed && !reflected) { rejectFlash = 0.3f; return; }
            Damage(dmg);
        }

        /// <summary>
        /// Both burn paths end here after their checks, and the 0.15-second hitFlash drives the
        /// swell in Update.
        /// </summary>
        void Damage(float dmg)
        {
            Health -= dmg;
            hitFlash = 0.15f;
            if (Health <= 0f)
            {
                // Dead is set before the callbacks, so the Dead guards in Burn and BurnBeam block
                // any second death.
                Health = 0f; Dead = true; box.enabled = false; SetBlocked(false);
                // A set OnDeath replaces the default reward completely, so no orb spawns and no
                // notice is shown.
                if (OnDeath != null) OnDeath();
                else
                {
                    LightOrb.Spawn(transform.position + new Vector3(0f, 1.2f, 0f), 16f);
                    var gm = GameManager.Instance;
                    if (gm != null) gm.Notify("Путь расчищен");
                }
                // A deactivated object stops getting Update calls; ResetToInitial is what turns it
                // back on.
                gameObject.SetActive(false);
            }
        }

        public void ResetToInitial()
        {
            // A seal keeps its state across resets, so a burnt seal stays gone.
            if (Sealed) return; // печать не сбрасывается
            Dead = false; Health = MaxHealth; gameObject.SetActive(true); box.enabled = true; SetBlocked(true);
        }

        void Update()
        {
            // вспышку отказа считаем и тогда, когда эффекты скрыты
            rejectFlash = Mathf.MoveTowards(rejectFlash, 0f, Time.deltaTime);
            var cam = Gfx.CamTransform;
            if (cam != null)
            {
                var dc = cam.position - transform.position; dc.y = 0f; float d2 = dc.sqrMagnitude;
                // The thresholds are squared distances: fx hides beyond 160 (25600) and reappears
                // within 145 (21025), so a camera hovering near one radius does not toggle it
                // every frame. While hidden, the labels below are skipped too.
                bool near = fxOn ? d2 < 25600f : d2 < 21025f; // гистерезис 160/145
                if (near != fxOn) { fxOn = near; fx.gameObject.SetActive(near); }
                if (!fxOn) return;
            }
            // Maps the health fraction onto 0.15..1. For example, 60 of 120 health gives 0.5, and
            // 0.5 gives 0.575, so a nearly dead body never vanishes completely.
            float bodyScale = Mathf.Lerp(0.15f, 1f, Mathf.Clamp01(Health / MaxHealth));
            hitFlash = Mathf.MoveTowards(hitFlash, 0f, Time.deltaTime);
            for (int i = 0; i < blobs.Length; i++)
            {
                // A ±5% sine wobble, plus a swell of up to 0.03 from hitFlash (0.15 × 0.2) and up
                // to 0.03 from rejectFlash (0.3 × 0.5 × 0.2).
                float wob = 1f + 0.05f * Mathf.Sin(Time.time * 1.5f + i * 1.7f) + (hitFlash + rejectFlash * 0.5f) * 0.2f;
                blobs[i].localScale = blobScale[i] * (bodyScale * wob);
            }
            for (int i = 0; i < eyes.Length; i++)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 0.9f + i * 2.3f);
                // Eyes pulse between 60% and 100% of their base size and also shrink with
                // bodyScale.
                float s = eyeScale[i].x * bodyScale * (0.6f + 0.4f * pulse);
                eyes[i].localScale = new Vector3(s, s, 1f);
            }
            hazeMat.SetColor("_Color", new Color(0.55f, 0.25f, 0.9f, 0.22f * bodyScale));
            // Label range: 12 for a seal; for a wall, 16 plus half its larger footprint side. A
            // 10-wide wall is visible from 21.
            float show = Sealed ? 12f : 16f + Mathf.Max(box.size.x, box.size.z) * 0.5f;
            var labelPos = transform.position + new Vector3(0f, Sealed ? 3.4f : 5.8f, 0f);
            var gazePos = transform.position + new Vector3(0f, Sealed ? 1.5f : 2.5f, 0f);
            GameUI.Label(labelPos, Sealed ? "ПЕЧАТЬ ТЬМЫ" : "СТЕНА ТЬМЫ", new Color(0.85f, 0.6f, 1f, 1f), show, gazePos, 0.84f);
            string hint;
            // The refusal message wins over progress. The percentage appears once more than one
            // point of health is lost and is rounded up, so 0.3% left shows as 1%.
            if (Sealed)
                hint = rejectFlash > 0f ? "прямой свет её не берёт!"
                     : Health < MaxHealth - 1f
                        ? "отражённый луч: осталось " + Mathf.CeilToInt(Health / MaxHealth * 100f) + "%"
                        : "жжёт только отражённый свет: зеркало";
            else
                hint = Health < MaxHealth - 1f
                     ? "держи ЛКМ — осталось " + Mathf.CeilToInt(Health / MaxHealth * 100f) + "%"
                     : "выжги светом: ЛКМ (держать)";
            GameUI.Label(labelPos + new Vector3(0f, -1.1f, 0f), hint, new Color(0.95f, 0.85f, 1f, 1f), show, gazePos, 0.84f);
        }
    }
}
