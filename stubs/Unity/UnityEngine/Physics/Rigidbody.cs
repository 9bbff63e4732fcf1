// Stand-in for UnityEngine.Rigidbody and its enums: kept values; position moves apply to the transform; velocities are kept (no integration).
using System;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate }

    /// <summary>
    /// The stand-in runs no rigid-body dynamics: velocity is what code sets, and it does not move the body;
    /// position places the transform at once.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public RigidbodyInterpolation interpolation;

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
}
