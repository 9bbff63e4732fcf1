/*
 * Makes a kinematic body bob up and down on a sine wave around its spawn point, driven through the
 * character controller's PhysicsMover. Awake records the start pose, registers this as the mover's
 * controller and makes the Rigidbody kinematic and interpolated. The mover then asks
 * UpdateMovement for a goal pose each simulation step.
 */
using UnityEngine;
using KinematicCharacterController;

[RequireComponent(typeof(PhysicsMover))]
[RequireComponent(typeof(Rigidbody))]
public class FloatingObjectMover : MonoBehaviour, IMoverController
{
    [SerializeField, Min(0f)] private float floatHeight = 0.25f;
    [SerializeField, Min(0f)] private float floatSpeed = 1f;
    [SerializeField] private bool randomizeStartOffset = true;

    private PhysicsMover _mover;
    private Vector3 _startWorldPosition;
    private Quaternion _startRotation;
    private float _timeOffset;

    private void Awake()
    {
        _startWorldPosition = transform.position;
        _startRotation = transform.rotation;
        // A random phase across one full sine period keeps neighbouring objects from bobbing in
        // step.
        _timeOffset = randomizeStartOffset ? Random.Range(0f, Mathf.PI * 2f) : 0f;

        _mover = GetComponent<PhysicsMover>();
        if (_mover != null)
        {
            _mover.MoverController = this;
        }

        var body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
        }
    }

    // Bobs on a sine wave around the start position; the rotation stays fixed.
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // This reads the absolute clock rather than accumulating deltaTime, so height 0.25 gives a
        // 0.5 unit total travel between −0.25 and +0.25.
        float offset = Mathf.Sin(Time.time * floatSpeed + _timeOffset) * floatHeight;
        goalPosition = _startWorldPosition + (Vector3.up * offset);
        goalRotation = _startRotation;
    }

    public void ResetFloatingOrigin()
    {
        // If called mid-bob, the displaced position becomes the new centre.
        _startWorldPosition = transform.position;
    }

    /// <summary>
    /// The phase offset is drawn only in Awake, so a new randomize flag has an effect only if it is
    /// set before Awake.
    /// </summary>
    public void CopyFrom(float height, float speed, bool randomize)
    {
        floatHeight = height;
        floatSpeed = speed;
        randomizeStartOffset = randomize;
    }
}
