// Stand-in for Cinemachine 3's CinemachineBrain: each frame after LateUpdate it makes the highest-priority enabled camera live
// (the latest enabled wins a tie), blends to it over the default or custom blend when the live camera changes, and puts its
// own object (the main camera) at the result: position, rotation and lens.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Cinemachine
{
    [DisallowMultipleComponent]
    public class CinemachineBrain : MonoBehaviour
    {
        internal static readonly List<CinemachineBrain> Brains = new List<CinemachineBrain>();

        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
        public CinemachineBlenderSettings CustomBlends;

        [NonSerialized] private CinemachineVirtualCameraBase _live, _outgoing;
        [NonSerialized] private CameraState _from;
        [NonSerialized] private bool _blending;
        [NonSerialized] private float _blendElapsed;
        [NonSerialized] private CinemachineBlendDefinition _blend;
        [NonSerialized] private CameraState _output;
        [NonSerialized] private bool _hasOutput;

        private void OnEnable() { if (!Brains.Contains(this)) Brains.Add(this); }
        private void OnDisable() => Brains.Remove(this);

        internal static bool IsLiveInAnyBrain(CinemachineVirtualCameraBase cam)
        {
            foreach (var b in Brains)
                if (ReferenceEquals(b._live, cam) || b._blending && ReferenceEquals(b._outgoing, cam)) return true;
            return false;
        }

        /// <summary>The frame's camera pass: choose live cameras, update the cameras' pipelines, then place each brain's camera.</summary>
        internal static void UpdateAll()
        {
            var brains = Brains.Where(b => b && b.isActiveAndEnabled).ToList();
            foreach (var b in brains) b.ChooseLive();

            // This stub always uses the scaled frame delta, while Cinemachine's brain can also
            // ignore time scale or update in FixedUpdate.
            float dt = Time.deltaTime;
            foreach (var cam in CinemachineVirtualCameraBase.Active.ToArray())
            {
                if (!cam || !cam.isActiveAndEnabled) continue;
                // RoundRobin is treated like Always in this stub, so every enabled camera updates
                // each frame, while Cinemachine updates standby cameras in turn.
                if (cam.StandbyUpdate == CinemachineVirtualCameraBase.StandbyUpdateMode.Never && !IsLiveInAnyBrain(cam)) continue;
                var c = cam;
                Engine.Guard(() => c.UpdateCameraState(dt));
            }

            foreach (var b in brains) b.Apply(dt);
        }

        private static CinemachineVirtualCameraBase Best()
        {
            CinemachineVirtualCameraBase best = null;
            // Every enabled camera is a candidate for every brain in this stub, while Cinemachine
            // 3 also matches the brain's channel mask against each camera's output channel.
            foreach (var c in CinemachineVirtualCameraBase.Active)
            {
                if (!c || !c.isActiveAndEnabled) continue;
                if (best == null || c.Priority.Value > best.Priority.Value || c.Priority.Value == best.Priority.Value && c.ActivationId > best.ActivationId)
                    best = c;
            }
            return best;
        }

        private void ChooseLive()
        {
            var best = Best();
            if (ReferenceEquals(best, _live) && (best == null || best)) return;
            var previous = _live != null && _live ? _live : null;
            // No camera-activated event is raised in this stub, while Cinemachine reports live
            // camera changes through its core events.
            _live = best;
            if (best == null) { _blending = false; return; }
            if (previous == null || !_hasOutput) { _blending = false; return; }

            var def = CustomBlends != null ? CustomBlends.GetBlendForVirtualCameras(previous.Name, best.Name, DefaultBlend) : DefaultBlend;
            if (def.Style == CinemachineBlendDefinition.Styles.Cut || def.BlendTime <= 0f) { _blending = false; return; }

            // A change mid-blend blends on from what is shown now.
            _outgoing = _blending ? null : previous;
            _from = _output;
            _blend = def;
            _blendElapsed = 0f;
            _blending = true;
        }

        private void Apply(float dt)
        {
            if (_live == null || !_live) return;
            var target = _live.State;
            var state = target;
            if (_blending)
            {
                if (_outgoing != null && _outgoing) _from = _outgoing.State;
                _blendElapsed += dt;
                float t = _blendElapsed / Mathf.Max(1e-4f, _blend.BlendTime);
                if (t >= 1f) { _blending = false; _outgoing = null; }
                else
                {
                    float w = _blend.Weight(t);
                    state = new CameraState
                    {
                        RawPosition = Vector3.Lerp(_from.RawPosition, target.RawPosition, w),
                        RawOrientation = Quaternion.Slerp(_from.RawOrientation, target.RawOrientation, w),
                        Lens = LensSettings.Lerp(_from.Lens, target.Lens, w),
                    };
                }
            }
            _output = state;
            _hasOutput = true;
            transform.SetPositionAndRotation(state.RawPosition, state.FinalOrientation);
            // Only field of view, orthographic size and clip planes reach the Camera in this stub,
            // while Cinemachine also applies lens shift and physical camera settings.
            var cam = GetComponent<Camera>();
            if (cam != null)
            {
                cam.fieldOfView = state.Lens.FieldOfView;
                cam.orthographicSize = state.Lens.OrthographicSize;
                cam.nearClipPlane = state.Lens.NearClipPlane;
                cam.farClipPlane = state.Lens.FarClipPlane;
            }
        }
    }
}
