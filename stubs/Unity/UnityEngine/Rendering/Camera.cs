// Stand-in for UnityEngine.Camera: keeps its lens settings, draws nothing; Camera.main and a simple perspective/orthographic projection from its transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Camera : Behaviour
    {
        /// <summary>Enabled cameras on active objects, in the order they were enabled.</summary>
        private static readonly List<Camera> Live = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        private float _aspect = -1f;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterCameras() => Engine.AddReset(() => Live.Clear());

        internal override void OnEngineEnable() { if (!Live.Contains(this)) Live.Add(this); }
        internal override void OnEngineDisable() => Live.Remove(this);
        internal override void OnEngineDestroyed() => Live.Remove(this);

        /// <summary>The first enabled camera tagged "MainCamera", as Unity finds it.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Live)
                    if (c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Mathf.Max(1, Mathf.RoundToInt(Screen.width * rect.width));
        public int pixelHeight => targetTexture != null ? targetTexture.height : Mathf.Max(1, Mathf.RoundToInt(Screen.height * rect.height));
        private Rect PixelRect => targetTexture != null ? new Rect(0, 0, pixelWidth, pixelHeight) : new Rect(Screen.width * rect.x, Screen.height * rect.y, pixelWidth, pixelHeight);

        /// <summary>Width over height of the view (from the screen or the target texture) unless set.</summary>
        public float aspect
        {
            get => _aspect > 0f ? _aspect : (float)pixelWidth / pixelHeight;
            set => _aspect = value;
        }

        // ── Projection ──

        private float HalfHeightAt(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Viewport point (0..1 across the view, z = distance along the view direction).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = local.z;
            float hh = HalfHeightAt(orthographic ? 1f : z);
            if (Mathf.Abs(hh) < 1e-9f) hh = 1e-9f * (hh < 0 ? -1f : 1f);
            float hw = hh * aspect;
            return new Vector3(0.5f + local.x / hw * 0.5f, 0.5f + local.y / hh * 0.5f, z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        private Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var pr = PixelRect;
            return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z);
        }
    }
}
