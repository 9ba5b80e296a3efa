/*
 * Shows a short-lived halo sprite that grows from a start size to an end size while its alpha
 * fades linearly, then destroys itself. Spawn creates a dedicated material for each effect and
 * hands it to the component, which destroys it together with the object.
 */
using UnityEngine;

namespace SelvoVio
{
    public class TimedFx : MonoBehaviour
    {
        public static TimedFx Spawn(Vector3 pos, float startSize, float endSize, Color tint, float life)
        {
            Material mat = Gfx.Unlit(tint, Gfx.TexHalo, true, false, 0.3f);
            GameObject o = Gfx.Sprite(null, pos, new Vector2(1f, 1f), mat, false);
            o.name = "Fx";
            TimedFx fx = o.AddComponent<TimedFx>();
            fx.Life = life;
            fx.StartScale = startSize;
            fx.EndScale = endSize;
            fx.Tint = tint;
            fx.Mat = mat;
            o.transform.localScale = new Vector3(startSize, startSize, 1f);
            return fx;
        }

        public Material Mat;
        public float Life = 0.3f;
        public float StartScale = 1f;
        public float EndScale = 2f;
        public Color Tint = Color.white;
        private float t;

        void OnDestroy()
        {
            // The material belongs to this effect alone, so it is released together with the
            // object.
            if (Mat != null) Object.Destroy(Mat);
        }

        void Update()
        {
            t += Time.deltaTime;
            // k runs from 0 to 1 over Life seconds. For example, Life 0.3 at t 0.15 gives k 0.5:
            // halfway between the two scales, at half the tint's alpha.
            float k = t / Life;
            if (k >= 1f)
            {
                Object.Destroy(gameObject);
                return;
            }
            float s = Mathf.Lerp(StartScale, EndScale, k);
            transform.localScale = new Vector3(s, s, 1f);
            if (Mat != null)
                Mat.SetColor("_Color", new Color(Tint.r, Tint.g, Tint.b, Tint.a * (1f - k)));
        }
    }
}
