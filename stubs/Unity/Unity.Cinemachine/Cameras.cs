// Stand-in for Cinemachine 3's cameras and their pipeline: CinemachineVirtualCameraBase, CinemachineCamera, CinemachineComponentBase,
// CinemachineOrbitalFollow (places the camera around its Follow target from its axes), CinemachineRotationComposer (aims at the LookAt target)
// and CinemachineBasicMultiChannelPerlin (keeps its gains; the camera is not shaken). Updated once a frame, after LateUpdate, before the brain.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public enum StandbyUpdateMode { Never, Always, RoundRobin }

        /// <summary>Enabled cameras on active objects.</summary>
        internal static readonly List<CinemachineVirtualCameraBase> Active = new List<CinemachineVirtualCameraBase>();
        private static int _activationCounter;

        public PrioritySettings Priority;
        public StandbyUpdateMode StandbyUpdate = StandbyUpdateMode.RoundRobin;

        /// <summary>Raised when the camera was last enabled: of equal priorities the latest wins.</summary>
        [NonSerialized] internal int ActivationId;
        [NonSerialized] private bool _previousStateIsValid;

        public abstract Transform Follow { get; set; }
        public abstract Transform LookAt { get; set; }
        public abstract CameraState State { get; }

        internal string Name => name;

        /// <summary>False until the camera has updated once since it was enabled or forced to a position: damping then snaps.</summary>
        public bool PreviousStateIsValid
        {
            get => _previousStateIsValid;
            set => _previousStateIsValid = value;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterCameras()
        {
            Engine.AddHook(Engine.Phase.AfterLateUpdate, 0, CinemachineBrain.UpdateAll);
            Engine.AddReset(() => { Active.Clear(); _activationCounter = 0; CinemachineBrain.Brains.Clear(); });
        }

        protected virtual void OnEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
            ActivationId = ++_activationCounter;
            _previousStateIsValid = false;
        }

        protected virtual void OnDisable() => Active.Remove(this);
        protected virtual void OnDestroy() => Active.Remove(this);

        /// <summary>Moves the camera with a target that jumped, so it does not glide across the jump.</summary>
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }

        /// <summary>Puts the camera at this position and rotation now; its components re-derive their state from it.</summary>
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) { }

        internal abstract void UpdateCameraState(float deltaTime);
    }

    /// <summary>A step of a camera's pipeline: Body places it, Aim turns it, Noise shakes it.</summary>
    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        internal enum Stage { Body, Aim, Noise }

        internal abstract Stage PipelineStage { get; }

        internal CinemachineVirtualCameraBase VirtualCamera => GetComponent<CinemachineVirtualCameraBase>();
        internal Transform FollowTarget => VirtualCamera != null ? VirtualCamera.Follow : null;
        internal Transform LookAtTarget => VirtualCamera != null ? VirtualCamera.LookAt : null;
        internal virtual bool IsValid => isActiveAndEnabled;

        internal abstract void MutateCameraState(ref CameraState state, float deltaTime, bool previousValid);
        internal virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        internal virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) { }

        /// <summary>Cinemachine's damping: the fraction of a gap closed in deltaTime for a damping time (99% in that time).</summary>
        internal static float DampFraction(float dampTime, float deltaTime)
            => dampTime < 1e-4f || deltaTime < 0f ? 1f : 1f - Mathf.Exp(-4.60517f * deltaTime / dampTime);
    }

    [DisallowMultipleComponent]
    public sealed class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public CameraTarget Target;
        public LensSettings Lens = LensSettings.Default;

        [NonSerialized] private CameraState _state;

        public override CameraState State => _state;

        public override Transform LookAt
        {
            get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget;
            set { Target.CustomLookAtTarget = true; Target.LookAtTarget = value; }
        }

        public override Transform Follow
        {
            get => Target.TrackingTarget;
            set => Target.TrackingTarget = value;
        }

        /// <summary>
        /// Only one Body, Aim and Noise component runs in this stub, while Cinemachine also calls
        /// CinemachineExtension components after each stage.
        /// </summary>
        private IEnumerable<CinemachineComponentBase> Pipeline
            => GetComponents<CinemachineComponentBase>().GroupBy(c => c.PipelineStage).OrderBy(g => g.Key).Select(g => g.First());

        public override void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            if (target == Follow)
            {
                transform.position += positionDelta;
                _state.RawPosition += positionDelta;
            }
            foreach (var c in Pipeline) c.OnTargetObjectWarped(target, positionDelta);
        }

        public override void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            PreviousStateIsValid = false;
            transform.SetPositionAndRotation(pos, rot);
            _state.RawPosition = pos;
            _state.RawOrientation = rot;
            foreach (var c in Pipeline) c.ForceCameraPosition(pos, rot);
        }

        /// <summary>Runs the pipeline from the transform and pushes the result back to it (position when following, rotation when looking at something).</summary>
        internal override void UpdateCameraState(float deltaTime)
        {
            var t = transform;
            var state = new CameraState { RawPosition = t.position, RawOrientation = t.rotation, Lens = Lens };
            foreach (var c in Pipeline)
                if (c.IsValid) c.MutateCameraState(ref state, deltaTime, PreviousStateIsValid);
            _state = state;
            var pos = Follow != null ? state.RawPosition : t.position;
            var rot = LookAt != null ? state.RawOrientation : t.rotation;
            t.SetPositionAndRotation(pos, rot);
            PreviousStateIsValid = true;
        }
    }

    /// <summary>Body: places the camera on a sphere (or the three-ring surface) around the Follow target, from its horizontal, vertical and radial axes.</summary>
    public class CinemachineOrbitalFollow : CinemachineComponentBase
    {
        public enum OrbitStyles { Sphere, ThreeRing }

        public TrackerSettings TrackerSettings = TrackerSettings.Default;
        public OrbitStyles OrbitStyle = OrbitStyles.Sphere;
        public float Radius = 10f;
        public Cinemachine3OrbitRig.Settings Orbits = Cinemachine3OrbitRig.Settings.Default;
        public InputAxis HorizontalAxis = new InputAxis { Value = 0f, Range = new Vector2(-180f, 180f), Wrap = true, Center = 0f };
        public InputAxis VerticalAxis = new InputAxis { Value = 17.5f, Range = new Vector2(-10f, 45f), Wrap = false, Center = 17.5f };
        public InputAxis RadialAxis = new InputAxis { Value = 1f, Range = new Vector2(1f, 1f), Wrap = false, Center = 1f };

        /// <summary>The damped target position the camera tracks.</summary>
        [NonSerialized] private Vector3 _tracked;
        [NonSerialized] private bool _hasTracked;

        internal override Stage PipelineStage => Stage.Body;
        internal override bool IsValid => base.IsValid && FollowTarget != null;

        private Quaternion ReferenceOrientation(Transform target, Vector3 cameraPos)
        {
            switch (TrackerSettings.BindingMode)
            {
                case BindingMode.WorldSpace: return Quaternion.identity;
                case BindingMode.LockToTargetWithWorldUp: return Quaternion.Euler(0f, target.rotation.eulerAngles.y, 0f);
                case BindingMode.LazyFollow:
                    var flat = target.position - cameraPos; flat.y = 0f;
                    return flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat) : Quaternion.identity;
                case BindingMode.LockToTargetNoRoll:
                    return Quaternion.LookRotation(target.forward, Vector3.up);
                default: return target.rotation;
            }
        }

        /// <summary>The camera's offset from the target in the reference frame.</summary>
        private Vector3 CameraPoint()
        {
            if (OrbitStyle == OrbitStyles.ThreeRing)
            {
                float t = VerticalAxis.GetNormalizedValue();
                Cinemachine3OrbitRig.Orbit a = t <= 0.5f ? Orbits.Bottom : Orbits.Center, b = t <= 0.5f ? Orbits.Center : Orbits.Top;
                float k = t <= 0.5f ? t * 2f : (t - 0.5f) * 2f;
                var v = new Vector3(0f, Mathf.Lerp(a.Height, b.Height, k), -Mathf.Lerp(a.Radius, b.Radius, k)) * RadialAxis.Value;
                return Quaternion.AngleAxis(HorizontalAxis.Value, Vector3.up) * v;
            }
            var pos = Quaternion.Euler(VerticalAxis.Value, HorizontalAxis.Value, 0f) * new Vector3(0f, 0f, -Radius * RadialAxis.Value);
            if (TrackerSettings.BindingMode == BindingMode.LazyFollow) pos.z = -Mathf.Abs(pos.z);
            return pos;
        }

        internal override void MutateCameraState(ref CameraState state, float deltaTime, bool previousValid)
        {
            var target = FollowTarget;
            var actual = target.position;
            if (!previousValid || !_hasTracked || deltaTime < 0f) _tracked = actual;
            else
            {
                // Only position damping is applied in this stub, while Cinemachine's tracker also
                // damps the reference orientation by its rotation damping.
                var d = TrackerSettings.PositionDamping;
                var gap = actual - _tracked;
                _tracked += new Vector3(gap.x * DampFraction(d.x, deltaTime), gap.y * DampFraction(d.y, deltaTime), gap.z * DampFraction(d.z, deltaTime));
            }
            _hasTracked = true;
            if (TrackerSettings.BindingMode == BindingMode.LazyFollow) HorizontalAxis.Value = 0f;
            state.RawPosition = _tracked + ReferenceOrientation(target, state.RawPosition) * CameraPoint();
        }

        internal override void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            if (target == FollowTarget) _tracked += positionDelta;
        }

        /// <summary>Reads the axes back from a camera position, as Cinemachine does for a sphere orbit.</summary>
        internal override void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            _hasTracked = false;
            var target = FollowTarget;
            if (target == null) return;
            var dir = pos - target.position;
            float distance = dir.magnitude;
            if (distance < 0.001f) return;
            var local = Quaternion.Inverse(ReferenceOrientation(target, pos)) * (dir / distance);
            // Offset = Euler(v, h, 0) * back: back rotated up by v and round by h.
            float v = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
            float h = Mathf.Atan2(-local.x, -local.z) * Mathf.Rad2Deg;
            if (OrbitStyle == OrbitStyles.Sphere)
            {
                VerticalAxis.Value = VerticalAxis.ClampValue(TrackerSettings.BindingMode == BindingMode.LazyFollow ? 0f : v);
                RadialAxis.Value = RadialAxis.ClampValue(Radius > 0f ? distance / Radius : 1f);
            }
            HorizontalAxis.Value = HorizontalAxis.ClampValue(h);
        }

        internal IEnumerable<(string name, CinemachineInputAxisController.AxisHint hint, AxisGetter axis)> Axes()
        {
            yield return ("Look Orbit X", CinemachineInputAxisController.AxisHint.X, () => ref HorizontalAxis);
            yield return ("Look Orbit Y", CinemachineInputAxisController.AxisHint.Y, () => ref VerticalAxis);
            yield return ("Orbit Scale", CinemachineInputAxisController.AxisHint.Default, () => ref RadialAxis);
        }

        internal delegate ref InputAxis AxisGetter();
    }

    /// <summary>The three rings of an OrbitalFollow ThreeRing surface (the camera moves between them linearly here).</summary>
    public static class Cinemachine3OrbitRig
    {
        [Serializable]
        public struct Orbit
        {
            public float Radius;
            public float Height;
        }

        [Serializable]
        public struct Settings
        {
            public Orbit Top, Center, Bottom;
            public static Settings Default => new Settings
            {
                Top = new Orbit { Height = 5f, Radius = 2f },
                Center = new Orbit { Height = 2.25f, Radius = 4f },
                Bottom = new Orbit { Height = 0.1f, Radius = 2.5f },
            };
        }
    }

    /// <summary>Aim: turns the camera so the LookAt target sits at the composition's screen position, with damping and an optional dead zone.</summary>
    public class CinemachineRotationComposer : CinemachineComponentBase
    {
        public Vector2 Damping = new Vector2(0.5f, 0.5f);
        public ScreenComposerSettings Composition = ScreenComposerSettings.Default;

        [NonSerialized] private Quaternion _previous = Quaternion.identity;
        [NonSerialized] private bool _hasPrevious;

        internal override Stage PipelineStage => Stage.Aim;
        internal override bool IsValid => base.IsValid && LookAtTarget != null;

        internal override void MutateCameraState(ref CameraState state, float deltaTime, bool previousValid)
        {
            var target = LookAtTarget.position;
            var toTarget = target - state.RawPosition;
            if (toTarget.sqrMagnitude < 1e-8f) return;

            float tanV = Mathf.Tan(state.Lens.FieldOfView * 0.5f * Mathf.Deg2Rad);
            // The aspect comes from Camera.main or the screen in this stub, while Cinemachine
            // reads it from the lens in the camera state.
            float aspect = Camera.main != null ? Camera.main.aspect : (float)Screen.width / Mathf.Max(1, Screen.height);
            var onScreen = new Vector3(Composition.ScreenPosition.x * 2f * tanV * aspect, Composition.ScreenPosition.y * 2f * tanV, 1f);
            var desired = Quaternion.LookRotation(toTarget, Vector3.up) * Quaternion.Inverse(Quaternion.FromToRotation(Vector3.forward, onScreen));

            var rot = desired;
            if (previousValid && _hasPrevious && deltaTime >= 0f)
            {
                var prev = _previous;
                // Only the dead zone is honoured in this stub, while Cinemachine's hard limits,
                // lookahead and target offset also shape the aim.
                if (Composition.DeadZone.Enabled && InsideDeadZone(prev, toTarget, tanV, aspect)) rot = prev;
                else
                {
                    Vector3 pe = prev.eulerAngles, de = desired.eulerAngles;
                    float yaw = pe.y + Mathf.DeltaAngle(pe.y, de.y) * DampFraction(Damping.x, deltaTime);
                    float pitch = pe.x + Mathf.DeltaAngle(pe.x, de.x) * DampFraction(Damping.y, deltaTime);
                    rot = Quaternion.Euler(pitch, yaw, de.z);
                }
            }
            _previous = rot;
            _hasPrevious = true;
            state.RawOrientation = rot;
        }

        private bool InsideDeadZone(Quaternion camRot, Vector3 toTarget, float tanV, float aspect)
        {
            var local = Quaternion.Inverse(camRot) * toTarget;
            if (local.z <= 0f) return false;
            float sx = local.x / local.z / (2f * tanV * aspect), sy = local.y / local.z / (2f * tanV);
            var half = Composition.DeadZone.Size * 0.5f;
            return Mathf.Abs(sx - Composition.ScreenPosition.x) <= half.x && Mathf.Abs(sy - Composition.ScreenPosition.y) <= half.y;
        }

        internal override void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            _previous = rot;
            _hasPrevious = true;
        }
    }

    /// <summary>Noise: keeps its profile and gains; the camera is not shaken here.</summary>
    public class CinemachineBasicMultiChannelPerlin : CinemachineComponentBase
    {
        public NoiseSettings NoiseProfile;
        public float AmplitudeGain = 1f;
        public float FrequencyGain = 1f;

        internal override Stage PipelineStage => Stage.Noise;
        internal override void MutateCameraState(ref CameraState state, float deltaTime, bool previousValid) { }
    }
}
