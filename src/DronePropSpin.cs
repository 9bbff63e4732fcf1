using UnityEngine;

/// <summary>
/// Spins the drone's four rotors while it is being used, and lets them wind
/// down once it is put away and back on the crane.
///
/// Drives the prop_1..4 joints directly.
/// </summary>
public class DronePropSpin : MonoBehaviour
{
    [Header("Rotors")]
    [Tooltip("The four prop joints. Auto-found (prop_1_jnt .. prop_4_jnt) if left empty.")]
    public Transform[] propJoints;

    [Tooltip("Rotor axis in each joint's local space. Y for this rig.")]
    public Vector3 localSpinAxis = Vector3.up;

    [Tooltip("Full-speed rotation, in degrees per second.")]
    public float spinSpeed = 720f;

    [Tooltip("Diagonal pairs spin opposite ways, like a real quadcopter.")]
    public bool counterRotatePairs = true;

    [Tooltip("Spin constantly, ignoring whether the drone is in use.")]
    public bool alwaysSpin;

    [Header("Spin up / down")]
    [Tooltip("Seconds for the rotors to reach full speed.")]
    public float spinUpTime = 1.2f;

    [Tooltip("Seconds for the rotors to wind down once the drone is home and empty.")]
    public float spinDownTime = 1.8f;

    [Tooltip("Drone this belongs to. Auto-found on this object if left empty.")]
    public DroneRider rider;

    private float _speed01;
    private float[] _dir;

    void Awake()
    {
        if (rider == null) rider = GetComponent<DroneRider>();

        // Auto-lookup always makes four slots; names not found stay null and are skipped in
        // Update.
        if (propJoints == null || propJoints.Length == 0)
        {
            // prop_N_jnt matched by prefix, skipping the auto-added
            // prop_N_jnt_end leaf bones, which have no renderer.
            propJoints = new Transform[4];
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < 4; i++)
            {
                string wanted = "prop_" + (i + 1) + "_jnt";
                foreach (Transform t in all)
                    if (t.name.StartsWith(wanted) && !t.name.EndsWith("_end"))
                    { propJoints[i] = t; break; }
            }
        }

        // Alternate signs so adjacent rotors push opposite ways: torque cancels.
        _dir = new float[propJoints.Length];
        // Signs follow array order, so manual assignment must list joints in a diagonal order for
        // pairs to counter-rotate.
        for (int i = 0; i < propJoints.Length; i++)
            _dir[i] = (counterRotatePairs && (i % 2 == 1)) ? -1f : 1f;
    }

    void Update()
    {
        float dt = Time.deltaTime;

        float target = (alwaysSpin || (rider != null && rider.IsEngaged)) ? 1f : 0f;
        // Separate times for spinning up and winding down; each is a full 0-to-1 sweep.
        float rate = target > _speed01 ? spinUpTime : spinDownTime;
        // Rate clamped at 0.01 s to avoid dividing by zero.
        _speed01 = Mathf.MoveTowards(_speed01, target, dt / Mathf.Max(0.01f, rate));

        // Fully stopped rotors skip the rotation loop.
        if (_speed01 <= 0f) return;

        // At half speed with spinSpeed 720 and a 60 fps frame, each rotor turns 6 degrees.
        float step = spinSpeed * _speed01 * dt;
        for (int i = 0; i < propJoints.Length; i++)
            if (propJoints[i] != null)
                propJoints[i].Rotate(localSpinAxis, step * _dir[i], Space.Self);
    }
}
