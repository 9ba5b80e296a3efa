/*
 * Keeps 56 small halo sprites drifting within a sphere around the camera and fades each one by the
 * light sampled at its position. Init creates the sprites and their random velocities. LateUpdate
 * moves them, respawns any that leave the 9 m radius and updates their alpha, and does nothing
 * until Init has run.
 */
using UnityEngine;

namespace SelvoVio
{
    // Пылинки: рой из 56 частиц вокруг камеры, видимость по LightField.
    public class DustMotes : MonoBehaviour
    {
        const int Count = 56;
        const float Radius = 9f;

        Transform[] motes;
        Renderer[] renderers;
        Vector3[] vel;
        float[] phase;
        MaterialPropertyBlock mpb;

        public void Init()
        {
            motes = new Transform[Count];
            renderers = new Renderer[Count];
            vel = new Vector3[Count];
            phase = new float[Count];
            mpb = new MaterialPropertyBlock();

            var mat = OwnedResources.Keep(gameObject, Gfx.Unlit(new Color(1f, 0.95f, 0.8f, 0.5f),
                Gfx.TexHalo, true, false, 0.2f));
            for (int i = 0; i < Count; i++)
            {
                float s = Random.Range(0.035f, 0.08f);
                var go = Gfx.Sprite(transform, Vector3.zero, new Vector2(s, s), mat, false);
                go.name = "Mote";
                motes[i] = go.transform;
                renderers[i] = go.GetComponent<Renderer>();
                vel[i] = new Vector3(Random.Range(-0.05f, 0.05f),
                    Random.Range(-0.04f, 0.06f), Random.Range(-0.05f, 0.05f));
                phase[i] = Random.value * 6.28f;
                // Starting positions are around the world origin; the first LateUpdate respawns
                // any mote outside the camera's sphere.
                motes[i].position = RandomAround(Vector3.zero);
            }
        }

        static Vector3 RandomAround(Vector3 c)
        {
            return c + Random.insideUnitSphere * Radius;
        }

        void LateUpdate()
        {
            Transform cam = Gfx.CamTransform;
            if (cam == null || motes == null) return;
            GameManager gm = GameManager.Instance;
            // While paused, motion stops but alpha is still refreshed.
            float dt = (gm != null && gm.Paused) ? 0f : Time.deltaTime;

            Vector3 c = cam.position;
            for (int i = 0; i < Count; i++)
            {
                Vector3 p = motes[i].position;
                p += vel[i] * dt;
                // Sideways sway adds at most 0.2 m per second in x, with a separate phase for each
                // mote.
                p.x += Mathf.Sin(Time.time * 0.6f + phase[i]) * 0.02f * dt * 10f;
                if ((p - c).sqrMagnitude > Radius * Radius) p = RandomAround(c);
                motes[i].position = p;
                // Alpha tops out at 0.55, and a light sample of about 0.91 or more already reaches
                // that cap.
                float lit = Mathf.Clamp01(LightField.Sample(p) * 1.1f) * 0.55f;
                // One property block is reused for all motes, and its colour is set before each
                // SetPropertyBlock call.
                mpb.SetColor("_Color", new Color(1f, 0.95f, 0.8f, lit));
                renderers[i].SetPropertyBlock(mpb);
            }
        }
    }
}
