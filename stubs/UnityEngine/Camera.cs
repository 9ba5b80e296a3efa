// Part of the stand-in for Unity's engine: Camera. Nothing is rendered: a camera keeps the settings the game
// gives it and projects world points onto its pixels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public RenderTexture targetTexture;

        internal override void OnAttached()
        {
            cameras.Add(this);
        }

        // The enabled cameras on active objects.
        public static Camera[] allCameras
        {
            get
            {
                cameras.RemoveAll(c => c == null);
                return cameras.FindAll(c => c.enabled && c.gameObject.activeInHierarchy).ToArray();
            }
        }

        // The target texture's size, or the screen's.
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        // Perspective projection: x right and y up in pixels from the bottom left, z the distance along the
        // camera's forward. The view ignores the transform's scale, as Unity's does.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = transform.InverseTransformDirection(position - transform.position);
            float halfH = v.z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float halfW = halfH * pixelWidth / pixelHeight;
            return new Vector3((v.x / halfW + 1f) * 0.5f * pixelWidth, (v.y / halfH + 1f) * 0.5f * pixelHeight, v.z);
        }

        public void Render()
        {
        }
    }
}
