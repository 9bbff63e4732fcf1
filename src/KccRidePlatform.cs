using UnityEngine;

/// <summary>
/// Lets a KinematicCharacterController character stand on and ride a deck that
/// follows a moving rig.
///
/// The deck's offset from the rig is captured at start in the rig's yaw frame.
/// This component registers itself as the PhysicsMover's IMoverController, and
/// every mover update it returns the pose that keeps that offset, so the motor
/// sees a genuine platform delta and carries the character along.
///
/// With levelOnly on, only the rig's yaw is applied so the deck stays level;
/// otherwise the rig's full rotation is copied.
/// </summary>
[RequireComponent(typeof(KinematicCharacterController.PhysicsMover))]
[RequireComponent(typeof(Rigidbody))]
public class KccRidePlatform : MonoBehaviour, KinematicCharacterController.IMoverController
{
    [Tooltip("The moving rig this deck belongs to. The deck mirrors this transform's position and yaw.")]
    public Transform followRig;

    [Tooltip("Apply only the rig's yaw so the deck stays perfectly level. Off = copy the rig's full rotation.")]
    public bool levelOnly = true;

    KinematicCharacterController.PhysicsMover _mover;
    Vector3 _localPos;
    Quaternion _localRot;
    bool _captured;

    void Start()
    {
        _mover = GetComponent<KinematicCharacterController.PhysicsMover>();
        if (_mover != null) _mover.MoverController = this;
        Capture();
    }

    // Remember the deck's offset from the rig in the rig's own yaw frame.
    void Capture()
    {
        if (followRig == null)
        {
            _localPos = Vector3.zero;
            // With no rig, the stored rotation is world rotation, but UpdateMovement then never
            // uses it.
            _localRot = transform.rotation;
            _captured = true;
            return;
        }

        Quaternion rigYaw = Quaternion.Euler(0f, followRig.eulerAngles.y, 0f);
        // Stored in the yaw-only frame so rig pitch or roll never moves the deck's position.
        _localPos = Quaternion.Inverse(rigYaw) * (transform.position - followRig.position);
        // The rotation is kept in the frame it is applied in: yaw only when levelOnly, else the full rotation.
        _localRot = Quaternion.Inverse(levelOnly ? rigYaw : followRig.rotation) * transform.rotation;
        _captured = true;
    }

    // Called by the mover each update; returns the pose that keeps the captured
    // offset from the rig.
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        if (followRig == null || !_captured)
        {
            goalPosition = _mover != null ? _mover.TransientPosition : transform.position;
            goalRotation = _mover != null ? _mover.TransientRotation : transform.rotation;
            return;
        }

        Quaternion rigYaw = Quaternion.Euler(0f, followRig.eulerAngles.y, 0f);
        // Position always follows only the rig's yaw, even when levelOnly is off.
        goalPosition = followRig.position + rigYaw * _localPos;
        goalRotation = levelOnly ? rigYaw * _localRot : followRig.rotation * _localRot;
    }
}
