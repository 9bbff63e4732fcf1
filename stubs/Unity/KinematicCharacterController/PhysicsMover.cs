// Stand-in for KCC's PhysicsMover: a kinematic body that asks its IMoverController where to be each simulation step and goes there,
// carrying the characters that stand on it.
using System;
using UnityEngine;

namespace KinematicCharacterController
{
    [RequireComponent(typeof(Rigidbody))]
    public class PhysicsMover : MonoBehaviour
    {
        public Rigidbody Rigidbody;
        [NonSerialized] public IMoverController MoverController;

        [NonSerialized] private Vector3 _transientPosition, _initialSimulationPosition, _velocity, _angularVelocity;
        [NonSerialized] private Quaternion _transientRotation = Quaternion.identity, _initialSimulationRotation = Quaternion.identity;

        /// <summary>Where the mover will be at the end of the current step (its goal once the step has asked for it).</summary>
        public Vector3 TransientPosition => _transientPosition;
        public Quaternion TransientRotation => _transientRotation;
        /// <summary>Where the mover was at the start of the current step.</summary>
        public Vector3 InitialSimulationPosition => _initialSimulationPosition;

        private void Awake()
        {
            Rigidbody = GetComponent<Rigidbody>();
            if (Rigidbody != null)
            {
                Rigidbody.isKinematic = true;
                Rigidbody.interpolation = RigidbodyInterpolation.None;
            }
            _transientPosition = _initialSimulationPosition = transform.position;
            _transientRotation = _initialSimulationRotation = transform.rotation;
        }

        private void OnEnable() => KinematicCharacterSystem.Register(this);
        private void OnDisable() => KinematicCharacterSystem.Unregister(this);

        /// <summary>The rotation from the step's start to its goal.</summary>
        internal Quaternion StepRotation => _transientRotation * Quaternion.Inverse(_initialSimulationRotation);

        /// <summary>Asks the controller for this step's goal and derives the velocities from it (the transform moves later in the step).</summary>
        internal void VelocityUpdate(float deltaTime)
        {
            _initialSimulationPosition = _transientPosition;
            _initialSimulationRotation = _transientRotation;
            if (MoverController != null)
            {
                MoverController.UpdateMovement(out var goalPosition, out var goalRotation, deltaTime);
                _transientPosition = goalPosition;
                _transientRotation = goalRotation.normalized;
            }
            if (deltaTime <= 0f) return;
            _velocity = (_transientPosition - _initialSimulationPosition) / deltaTime;
            StepRotation.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            _angularVelocity = Mathf.Abs(angle) < 1e-5f ? Vector3.zero : axis * (angle * Mathf.Deg2Rad / deltaTime);
        }

        internal void ApplyTransient() => transform.SetPositionAndRotation(_transientPosition, _transientRotation);

        /// <summary>KCC's interpolation: between steps the transform shows the last step's start-to-goal path at <paramref name="t"/> (0..1).</summary>
        internal void Interpolate(float t) => transform.SetPositionAndRotation(
            Vector3.Lerp(_initialSimulationPosition, _transientPosition, t), Quaternion.Slerp(_initialSimulationRotation, _transientRotation, t));
    }
}
