using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// Low resolution renderer. The scene is drawn into a small render texture, which is
    /// then shown full screen on a quad through the post material.
    /// </summary>
    public class LowRes : MonoBehaviour
    {
        public static LowRes Instance;

        public bool Enabled = true;
        /// <summary>Render target height in pixels; width follows the screen's aspect ratio.</summary>
        public int TargetHeight = 360;
        /// <summary>Glitch strength passed to the post material.</summary>
        public float Glitch;
        /// <summary>Extra glitch added to Glitch; the sum is clamped to 0..1.</summary>
        public float ExtraGlitch;
        /// <summary>Corner vignette strength passed to the post material.</summary>
        public float Vignette = DefaultVignette;
        public const float DefaultVignette = 2f;

        Camera cam;
        Camera postCam;
        RenderTexture rt;
        Material postMat;
        Transform quad;

        // The post quad lives on its own layer; the world camera culls it and the feather layer.
        const int PostLayer = 31, FeatherLayer = 30;

        /// <summary>Sets up the post camera and quad for the given world camera.</summary>
        public void Init(Camera c)
        {
            Instance = this;
            cam = c;
            postMat = Gfx.PostMaterial();
            // Without the material the effect stays off, and LateUpdate keeps the camera drawing
            // at full resolution.
            if (postMat == null) { Enabled = false; return; }

            var go = new GameObject("PostCamera");
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(0, -5000f, 0);  // away from the scene
            postCam = go.AddComponent<Camera>();
            postCam.orthographic = true;
            postCam.orthographicSize = 1f;
            postCam.nearClipPlane = 0.1f;
            postCam.farClipPlane = 10f;
            postCam.clearFlags = CameraClearFlags.SolidColor;
            postCam.backgroundColor = Color.black;
            // Must stay equal to 1 << PostLayer if the layer number changes.
            postCam.cullingMask = int.MinValue;  // 1<<31 -- only the post layer
            postCam.depth = 100f;

            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var col = q.GetComponent<Collider>();
            // The quad only shows the image, so the collider that comes with the primitive is
            // removed.
            if (col != null) Object.Destroy(col);
            q.name = "PostQuad";
            q.layer = PostLayer;
            q.transform.SetParent(go.transform, false);
            q.transform.localPosition = new Vector3(0, 0, 2f);  // between the clip planes 0.1 and 10
            q.GetComponent<Renderer>().sharedMaterial = postMat;
            quad = q.transform;

            cam.cullingMask = ~((1 << PostLayer) | (1 << FeatherLayer));
        }

        void OnDestroy()
        {
            Release();
            // Clears the shared reference only when it still points here, so a newer instance
            // keeps its own.
            if (Instance == this) Instance = null;
        }

        void Release()
        {
            if (cam != null) cam.targetTexture = null;
            if (rt != null)
            {
                rt.Release();
                Object.Destroy(rt);
                rt = null;
            }
        }

        void LateUpdate()
        {
            if (cam == null) return;  // not initialized yet
            if (!Enabled || postMat == null || postCam == null)
            {
                // Fell back to drawing at full resolution -- give the camera back its screen.
                if (cam.targetTexture != null) cam.targetTexture = null;
                if (postCam != null) postCam.enabled = false;
                return;
            }
            int w = Screen.width, h = Screen.height;
            // A zero size would divide by zero below, so the frame is skipped and the previous
            // setup kept.
            if (w <= 0 || h <= 0) return;

            // Height is capped at the target height; width keeps the screen's aspect ratio.
            int height = Mathf.Min(TargetHeight, h);
            // With TargetHeight 360 on a 1920x1080 screen, height is 360 and width 640. The
            // 16-pixel floor keeps a very narrow window from giving a zero-width texture.
            int width = Mathf.Max(16, Mathf.RoundToInt(height * (float)w / h));
            if (rt == null || rt.width != width || rt.height != height)
            {
                if (rt != null)
                {
                    // Detach the camera first so it never renders into a texture that is being
                    // destroyed.
                    cam.targetTexture = null;
                    rt.Release();
                    Object.Destroy(rt);
                }
                rt = new RenderTexture(width, height, 24);  // depth kept so the camera still clears properly
                rt.name = "SelvoVioLowRes";
                rt.filterMode = FilterMode.Bilinear;
                rt.wrapMode = TextureWrapMode.Clamp;
            }
            if (cam.targetTexture != rt) cam.targetTexture = rt;

            postCam.enabled = true;
            float aspect = w / (float)h;  // stretch the quad over the whole view
            // orthographicSize 1 makes the post view 2 units tall, so a quad 2 high and 2 times
            // aspect wide fills it exactly; at 16:9 that is about 3.56 by 2.
            quad.localScale = new Vector3(2f * aspect, 2f, 1f);
            postMat.mainTexture = rt;
            postMat.SetFloat("_Brightness", Gfx.Brightness);
            postMat.SetFloat("_Glitch", Mathf.Clamp01(Glitch + ExtraGlitch));
            postMat.SetFloat("_Vignette", Vignette);
        }
    }
}
