/*
 * Blinks Mat red with a clamped sine: fully dark, then fully lit, each for about a third of every
 * 1.85 s cycle.
 */
namespace SelvoVio
{
    using UnityEngine;

    /// <summary>Красный мигающий маячок.</summary>
    public class RoofBlink : MonoBehaviour
    {
        public Material Mat;

        void Update()
        {
            if (Mat == null) return;
            float k = Mathf.Clamp01(0.5f + 0.9f * Mathf.Sin(Time.time * 3.4f));
            Mat.SetColor("_Color", new Color(1f * k, 0.12f * k, 0.08f * k, 1f));
        }
    }
}
