using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// A fixed-offset camera that hangs off a vehicle while the player rides it, so
/// the camera travels WITH the vehicle: it trails behind and looks at it.
///
/// HOW IT WORKS
///  An "anchor" Transform is glued to the object every LateUpdate and turned
///  (yaw only, pitch pinned to zero) to face the object's horizontal direction of
///  travel, so the horizon never tilts as the object rises and falls.
///
///  The vehicle's own Cinemachine camera (found under the child named
///  "RideCamAnchor") sits at a fixed local offset from that anchor. Raising that
///  camera's Priority above the player's while someone is aboard is what makes it
///  take the view.
/// </summary>
[DisallowMultipleComponent]
public class RideCamera : MonoBehaviour
{
    [Header("Rig (auto-found)")]
    [Tooltip("Anchor the camera hangs off. Auto-found: child named 'RideCamAnchor'.")]
    public Transform anchor;
    [Tooltip("The vehicle's own Cinemachine camera. Auto-found in the anchor's children.")]
    public CinemachineCamera rideCam;

    [Header("Framing")]
    [Tooltip("How far behind the object the camera sits.")]
    public float distance = 12f;
    [Tooltip("How far above the object the camera sits.")]
    public float height = 5f;
    [Tooltip("Downward tilt of the camera, in degrees.")]
    public float pitch = 12f;
    [Tooltip("Field of view while riding.")]
    public float fieldOfView = 60f;

    [Header("Aim")]
    [Tooltip("Sit behind the direction of TRAVEL. Off = sit behind the object's own forward axis.")]
    public bool faceTravelDirection = true;
    [Tooltip("How quickly the camera swings round to stay behind. Higher = snappier. Low = gentle.")]
    public float headingSmooth = 2.5f;

    [Header("Priority")]
    [Tooltip("Priority while nobody is aboard. Must lose to the player camera.")]
    public int inactivePriority = 0;
    /// <summary>
    /// Each boarding and leaving toggles between these two values; nothing else changes the
    /// priority after Awake.
    /// </summary>
    [Tooltip("Priority while the player is aboard. Must beat the player camera (which is 100).")]
    public int activePriority = 200;

    IRideablePlatform _platform;
    Vector3 _prevPos;
    float _heading;
    bool _headingInit;
    bool _wasAboard;

    void Awake()
    {
        _platform = GetComponent<IRideablePlatform>();

        if (anchor == null)
        {
            var child = transform.Find("RideCamAnchor");
            if (child != null) anchor = child;
        }
        if (rideCam == null && anchor != null)
            rideCam = anchor.GetComponentInChildren<CinemachineCamera>(true);

        _prevPos = transform.position;
        _heading = transform.eulerAngles.y;
        // _headingInit is set true straight away, so the lazy initialisation in LateUpdate does
        // not run after Awake.
        _headingInit = true;

        // The camera is placed by its own local offset under the anchor, so it
        // gets no Follow/LookAt targets and starts out not taking the view.
        if (rideCam != null)
        {
            rideCam.Follow = null;
            rideCam.LookAt = null;
            rideCam.Priority = inactivePriority;
        }

        ApplyFraming();
    }

    void ApplyFraming()
    {
        if (rideCam == null) return;
        // The camera sits behind the anchor along its -Z axis, and the anchor's yaw is what
        // decides which way "behind" points.
        rideCam.transform.localPosition = new Vector3(0f, height, -distance);
        rideCam.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        var lens = rideCam.Lens;
        lens.FieldOfView = fieldOfView;
        rideCam.Lens = lens;
    }

    /// <summary>
    /// This lets edits in the inspector show up on the camera rig without entering play mode.
    /// </summary>
    void OnValidate()
    {
        if (anchor == null)
        {
            var child = transform.Find("RideCamAnchor");
            if (child != null) anchor = child;
        }
        if (rideCam == null && anchor != null)
            rideCam = anchor.GetComponentInChildren<CinemachineCamera>(true);
        ApplyFraming();
    }

    void LateUpdate()
    {
        if (anchor == null) return;

        float dt = Time.deltaTime;
        Vector3 pos = transform.position;

        // --- Anchor position: glued to the object ---
        anchor.position = pos;

        // --- Anchor heading: swing to face the direction of travel ---
        // Only horizontal movement counts; while the object isn't moving
        // sideways the heading stays where it was.
        float directHeading = _heading;
        if (faceTravelDirection)
        {
            Vector3 v = pos - _prevPos;
            v.y = 0f;
            // Tiny movements are ignored (about 0.3 mm per frame) so jitter cannot spin the
            // heading when the object is almost still.
            if (v.sqrMagnitude > 1e-7f)
                directHeading = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
        }
        else
        {
            directHeading = transform.eulerAngles.y;  // fixed: always behind the object's own forward
        }

        // Updated every frame, including while nobody is aboard, so the first frame aboard
        // measures real movement and not a jump since boarding.
        _prevPos = pos;

        if (!_headingInit) { _heading = directHeading; _headingInit = true; }

        bool aboard = _platform != null && _platform.IsPlayerAboard;

        // SNAP ON BOARD: the moment someone boards, snap the heading to the
        // current travel direction instead of swinging round to it.
        if (aboard && !_wasAboard)
            _heading = directHeading;
        else
            _heading = Mathf.LerpAngle(_heading, directHeading, 1f - Mathf.Exp(-headingSmooth * dt));

        anchor.rotation = Quaternion.Euler(0f, _heading, 0f);

        // --- Priority: take the view only while someone's aboard ---
        if (rideCam != null && aboard != _wasAboard)
        {
            // Refit the frame at the moment we take over, not just at Awake.
            ApplyFraming();
            // Priority only changes on the frame aboard flips, so it does not fight another script
            // setting it later.
            rideCam.Priority = aboard ? activePriority : inactivePriority;
        }
        _wasAboard = aboard;
    }

    void OnDrawGizmosSelected()
    {
        if (anchor == null) return;
        Vector3 camPos = anchor.TransformPoint(new Vector3(0, height, -distance));
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(camPos, 0.6f);
        Gizmos.DrawLine(camPos, transform.position);
    }
}
