namespace SelvoVio
{
    using UnityEngine;

    /// <summary>Небесная сфера ездит за камерой, чтобы горизонт никогда не обрезался краем.</summary>
    public class SkyFollow : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update, so the sky uses the camera's final position for the
        /// frame.
        /// </summary>
        void LateUpdate()
        {
            var cam = Gfx.CamTransform;
            if (cam) transform.position = cam.position;
        }
    }
}
