// Stand-in for UnityEngine.Rigidbody and its enums: kept values; position moves apply to the transform; forces change the kept velocity (no integration).
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    /// <summary>
    /// The stand-in runs no rigid-body dynamics: velocity is what code sets or adds, and it does not move the body;
    /// MovePosition/MoveRotation and position/rotation place the transform at once.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public RigidbodyInterpolation interpolation;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        [NonSerialized] private bool _sleeping;

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            _sleeping = false;
            linearVelocity += mode switch
            {
                ForceMode.Force => force / Mathf.Max(mass, 1e-7f) * Time.fixedDeltaTime,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / Mathf.Max(mass, 1e-7f),
                _ => force,
            };
        }

        public void WakeUp() => _sleeping = false;
        public void Sleep() => _sleeping = true;
        public bool IsSleeping() => _sleeping;
    }
}
