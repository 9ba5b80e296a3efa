/*
 * Each late update, rotates the object to look along the camera-to-object direction, flattened to
 * the horizontal when YawOnly is set.
 */
using UnityEngine;

namespace SelvoVio
{
    public class Billboard : MonoBehaviour
    {
        public bool YawOnly = true;
        void LateUpdate()
        {
            Transform cam = Gfx.CamTransform; if (cam == null) return;
            Vector3 d = transform.position - cam.position; if (YawOnly) d.y = 0;
            if (d.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }
    }
}
