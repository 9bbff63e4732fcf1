// Stand-in for Cinemachine 3's settings types: PrioritySettings, LensSettings, CameraTarget, CameraState, InputAxis, TrackerSettings,
// ScreenComposerSettings, blend definitions and blender settings, NoiseSettings.
using System;
using UnityEngine;

namespace Unity.Cinemachine
{
    /// <summary>A camera's priority: an int when enabled (implicitly converted both ways, as in Cinemachine 3).</summary>
    [Serializable]
    public struct PrioritySettings
    {
        public bool Enabled;
        [SerializeField] private int m_Value;

        public int Value
        {
            get => Enabled ? m_Value : 0;
            set { m_Value = value; Enabled = true; }
        }

        public static implicit operator PrioritySettings(int value) => new PrioritySettings { Value = value };
    }

    /// <summary>The lens a camera hands to the Unity camera when it is live.</summary>
    [Serializable]
    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public float Dutch;

        public static LensSettings Default => new LensSettings { FieldOfView = 40f, OrthographicSize = 10f, NearClipPlane = 0.1f, FarClipPlane = 5000f };

        public static LensSettings Lerp(LensSettings a, LensSettings b, float t) => new LensSettings
        {
            FieldOfView = Mathf.Lerp(a.FieldOfView, b.FieldOfView, t),
            OrthographicSize = Mathf.Lerp(a.OrthographicSize, b.OrthographicSize, t),
            NearClipPlane = Mathf.Lerp(a.NearClipPlane, b.NearClipPlane, t),
            FarClipPlane = Mathf.Lerp(a.FarClipPlane, b.FarClipPlane, t),
            Dutch = Mathf.Lerp(a.Dutch, b.Dutch, t),
        };
    }

    [Serializable]
    public struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    /// <summary>Where a camera is, where it looks and its lens; FinalOrientation includes the lens dutch.</summary>
    public struct CameraState
    {
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public LensSettings Lens;

        internal Quaternion FinalOrientation => RawOrientation * Quaternion.AngleAxis(Lens.Dutch, Vector3.forward);
    }

    /// <summary>A value with a range, optionally wrapping (orbit angles, distance scale).</summary>
    [Serializable]
    public struct InputAxis
    {
        public float Value;
        public float Center;
        public Vector2 Range;
        public bool Wrap;

        public float ClampValue(float v)
        {
            float r = Range.y - Range.x;
            if (!Wrap || r < 1e-4f) return Mathf.Clamp(v, Range.x, Range.y);
            float v1 = (v - Range.x) % r;
            if (v1 < 0) v1 += r;
            return v1 + Range.x;
        }

        /// <summary>0 at the bottom of the range, 1 at the top.</summary>
        internal float GetNormalizedValue()
        {
            float r = Range.y - Range.x;
            return r < 1e-4f ? 0.5f : (ClampValue(Value) - Range.x) / r;
        }
    }

    [Serializable]
    public struct ScreenComposerSettings
    {
        [Serializable]
        public struct DeadZoneSettings
        {
            public bool Enabled;
            public Vector2 Size;
        }

        /// <summary>Where the target sits on screen: 0 is the centre, ±0.5 the edges.</summary>
        public Vector2 ScreenPosition;
        public DeadZoneSettings DeadZone;

        public static ScreenComposerSettings Default => new ScreenComposerSettings
        {
            DeadZone = new DeadZoneSettings { Enabled = false, Size = new Vector2(0.2f, 0.2f) },
        };
    }

    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
        }

        internal float BlendTime => Style == Styles.Cut ? 0f : Time;

        /// <summary>The blend weight at t (0..1 of the blend time).</summary>
        internal float Weight(float t)
        {
            t = Mathf.Clamp01(t);
            switch (Style)
            {
                case Styles.EaseInOut: return t * t * (3f - 2f * t);
                case Styles.EaseIn: return t * t;
                case Styles.EaseOut: return 1f - (1f - t) * (1f - t);
                case Styles.HardIn: return t * t * t;
                case Styles.HardOut: { float u = 1f - t; return 1f - u * u * u; }
                case Styles.Cut: return 1f;
                default: return t;
            }
        }
    }

    /// <summary>Blends by camera name pair, with "**ANY CAMERA**" matching any camera.</summary>
    public sealed class CinemachineBlenderSettings : ScriptableObject
    {
        public const string kBlendFromAnyCameraLabel = "**ANY CAMERA**";

        [Serializable]
        public struct CustomBlend
        {
            public string From;
            public string To;
            public CinemachineBlendDefinition Blend;
        }

        public CustomBlend[] CustomBlends;

        internal CinemachineBlendDefinition GetBlendForVirtualCameras(string fromCameraName, string toCameraName, CinemachineBlendDefinition defaultBlend)
        {
            if (CustomBlends == null) return defaultBlend;
            foreach (var b in CustomBlends)
                if (b.From == fromCameraName && b.To == toCameraName) return b.Blend;
            foreach (var b in CustomBlends)
                if (b.From == kBlendFromAnyCameraLabel && b.To == toCameraName) return b.Blend;
            foreach (var b in CustomBlends)
                if (b.From == fromCameraName && b.To == kBlendFromAnyCameraLabel) return b.Blend;
            return defaultBlend;
        }
    }

    /// <summary>A noise profile asset (its channels are not read: the camera is not shaken here).</summary>
    public class NoiseSettings : ScriptableObject { }
}

namespace Unity.Cinemachine.TargetTracking
{
    /// <summary>The frame the camera offset is expressed in, relative to the tracked target.</summary>
    public enum BindingMode { LockToTargetOnAssign = 0, LockToTargetWithWorldUp = 1, LockToTargetNoRoll = 2, LockToTarget = 3, WorldSpace = 4, LazyFollow = 5 }

    [Serializable]
    public struct TrackerSettings
    {
        public BindingMode BindingMode;
        /// <summary>Seconds to close the gap to the target per axis (0 = rigid).</summary>
        public Vector3 PositionDamping;

        public static TrackerSettings Default => new TrackerSettings { BindingMode = BindingMode.WorldSpace, PositionDamping = Vector3.one };
    }
}
