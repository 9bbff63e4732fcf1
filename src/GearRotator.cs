/*
 * Spins a platform at a constant rate about a chosen local axis, using a PhysicsMover so riders
 * are carried. Each simulation step adds to an accumulated angle and returns a rotation-only goal
 * pose.
 */
using UnityEngine;
using KinematicCharacterController;

[DisallowMultipleComponent]
[RequireComponent(typeof(PhysicsMover))]
public class GearRotator : MonoBehaviour, IMoverController
{
    public enum SpinDirection { Clockwise, Anticlockwise }

    [Tooltip("Rotation speed in degrees per second. 360 = one full turn every second.")]
    public float speed = 30f;
    [Header("Spin")]
    [Tooltip("Clockwise = as seen looking down at a flat gear from above.")]
    public SpinDirection direction = SpinDirection.Clockwise;
    [Tooltip("Local axis the gear spins around. Y (0,1,0) = flat gear you stand on top of. X or Z for gears mounted on their side.")]
    public Vector3 localAxis = Vector3.up;

    private PhysicsMover _mover;
    private float _angle;

    private void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        float sign = direction == SpinDirection.Clockwise ? 1f : -1f;
        // For example, speed 30 with a 0.02 step adds 0.6 degrees, and Anticlockwise subtracts it.
        _angle += sign * speed * deltaTime;

        goalPosition = _mover.TransientPosition;
        var spin = Quaternion.AngleAxis(_angle, localAxis.normalized);
        // The goal is built from the accumulated angle alone, so the gear's starting local
        // rotation is replaced on the first step.
        goalRotation = transform.parent != null
            ? transform.parent.rotation * spin
            : spin;
    }
}
