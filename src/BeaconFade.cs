using UnityEngine;

namespace SelvoVio
{
    // Чем дальше камера от объекта, тем слабее его свечение — до `MinFactor`. Исходный
    // цвет берётся из материала один раз при старте, дальше меняется только его прозрачность.
    public class BeaconFade : MonoBehaviour
    {
        public float NearDist = 20f;
        public float FarDist = 65f;
        public float MinFactor = 0.07f;

        private Renderer rend;
        private Material mat;
        private Color baseColor;
        private MaterialPropertyBlock block;

        private void Start()
        {
            this.rend = GetComponent<Renderer>();
            if (this.rend == null) return;
            // The shared material is only read; each renderer gets its own alpha through the
            // property block, so beacons sharing a material fade apart.
            this.mat = this.rend.sharedMaterial;
            this.block = new MaterialPropertyBlock();
            // The colour is read once, and later outside changes to _Color are overwritten each
            // frame.
            if (this.mat != null) this.baseColor = this.mat.GetColor("_Color");
        }

        private void LateUpdate()
        {
            if (this.mat == null || Gfx.CamTransform == null) return;
            var flat = Gfx.CamTransform.position - transform.position;
            flat.y = 0f;
            // Distance is horizontal only. At 42.5 units, halfway between 20 and 65, t is 0.5 and
            // alpha is scaled by 0.535.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(this.NearDist, this.FarDist, flat.magnitude));
            var c = this.baseColor;
            c.a *= Mathf.Lerp(this.MinFactor, 1f, t);
            this.block.SetColor("_Color", c);
            this.rend.SetPropertyBlock(this.block);
        }
    }
}
