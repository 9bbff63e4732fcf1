/*
 * A lift driven by a PhysicsMover. Each frame, Update rebuilds the cabin footprint from renderer
 * bounds and tests the tagged player's collider against it. It then slides the door panels by one
 * shared open fraction, and sets _goingUp once the player has stayed inside for ascendDelay
 * seconds. The mover calls UpdateMovement, which steps _goalPos toward either the raised point or
 * the start point. IsPlayerAboard compares that same _goalPos against the same target, so the two
 * must stay in step.
 */
using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// A platform that slides one or more door panels OPEN along a set direction when
/// the player is near, then, once the player is inside the cabin, rises by a set
/// amount. It lowers back to its start when nobody is inside.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class SlidingDoorLift : MonoBehaviour, IMoverController, IRideablePlatform
{
    [Header("Doors")]
    [Tooltip("Door panels that slide open. For a single panel, just one entry.")]
    public Transform[] doorPanels;
    [Tooltip("Local-space direction each panel slides to open.")]
    public Vector3 doorSlideLocalDir = Vector3.right;
    [Tooltip("How far (world units) each panel slides to fully open. ~ the door's width.")]
    public float doorSlideDistance = 2.4f;
    [Tooltip("Seconds for the doors to fully open/close.")]
    public float doorOpenTime = 1f;
    [Tooltip("Player within this distance of the cabin centre opens the doors.")]
    public float openRadius = 6f;

    [Header("Ascend / descend")]
    [Tooltip("Reference used for the cabin footprint (inside test). Leave empty to use all renderers.")]
    public Transform cabin;
    [Tooltip("How high the lift rises when the player is inside, in world units.")]
    public float ascendHeight = 200f;
    [Tooltip("Ascend speed (units/second).")]
    public float ascendSpeed = 25f;
    [Tooltip("Descend speed (units/second).")]
    public float descendSpeed = 25f;
    [Tooltip("Seconds the player must be inside before it starts rising.")]
    public float ascendDelay = 0.5f;

    [Header("Inside detection")]
    [Tooltip("Shrinks the cabin footprint for the inside test (0 = full, 0.3 = 30% smaller).")]
    [Range(0f, 0.9f)]
    public float insideInset = 0.2f;
    [Tooltip("Vertical slack below the cabin floor still counted as inside.")]
    public float insideHeightMargin = 1.0f;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Carry the player up/down with the lift (recommended).")]
    public bool carryPlayer = true;

    Vector3 _startPos;
    Vector3[] _doorClosedLocal;
    float _doorAmount;
    bool _goingUp;
    bool _playerInside;
    float _insideTimer;
    Transform _player;
    Collider _playerCol;
    PhysicsMover _mover;
    Vector3 _goalPos;

    void Awake()
    {
        _startPos = transform.position;
        // Starting the goal at the current position makes the first UpdateMovement step from where
        // the lift stands.
        _goalPos = _startPos;

        _mover = GetComponent<PhysicsMover>();
        // Registering as MoverController makes PhysicsMover ask UpdateMovement for the lift's
        // pose, so this script never moves the transform directly.
        _mover.MoverController = this;

        if (doorPanels != null)
        {
            // Closed positions are captured once, and door offsets are always added to them, so
            // indices must match doorPanels. Null panels keep a zero entry.
            _doorClosedLocal = new Vector3[doorPanels.Length];
            for (int i = 0; i < doorPanels.Length; i++)
                if (doorPanels[i] != null) _doorClosedLocal[i] = doorPanels[i].localPosition;
        }
    }

    void Update()
    {
        float dt = Time.deltaTime;

        if (_player == null)
        {
            // The lookup repeats each frame until a tagged object exists. Without a Collider,
            // _playerCol stays null and the inside tests never run.
            var pObj = GameObject.FindGameObjectWithTag(playerTag);
            if (pObj != null) { _player = pObj.transform; _playerCol = pObj.GetComponent<Collider>(); }
        }

        // ---- cabin footprint ----
        Bounds cabinB = default;
        bool hasCabin = false;
        if (cabin != null)
        {
            // Renderer bounds are in world space, so the footprint rises with the lift.
            foreach (var r in cabin.GetComponentsInChildren<Renderer>())
                if (r != null) { if (!hasCabin) { cabinB = r.bounds; hasCabin = true; } else cabinB.Encapsulate(r.bounds); }
        }
        if (!hasCabin)
        {
            // In the fallback, door panels and their children are skipped so that open doors don't
            // widen the footprint.
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                if (r == null) continue;
                bool isDoor = false;
                if (doorPanels != null)
                    foreach (var d in doorPanels)
                        if (d != null && (r.transform == d || r.transform.IsChildOf(d))) { isDoor = true; break; }
                if (isDoor) continue;
                if (!hasCabin) { cabinB = r.bounds; hasCabin = true; }
                else cabinB.Encapsulate(r.bounds);
            }
        }

        // ---- inside detection ----
        bool nearCabin = false;
        bool insideCabin = false;
        if (_player != null && _playerCol != null && hasCabin)
        {
            Vector3 pc = _playerCol.bounds.center;
            // This is a full 3D distance, so the player's height offset counts toward openRadius.
            nearCabin = (pc - cabinB.center).magnitude <= openRadius;

            // Half the inset comes off each side. For example, a 4-unit-wide cabin with
            // insideInset 0.2 loses 0.4 per side, leaving 3.2 units.
            float insetX = cabinB.size.x * insideInset * 0.5f;
            float insetZ = cabinB.size.z * insideInset * 0.5f;
            // The collider's lowest point may sit up to insideHeightMargin below the cabin bottom,
            // but must not be above its top.
            float floorY = _playerCol.bounds.min.y;
            insideCabin =
                pc.x >= cabinB.min.x + insetX && pc.x <= cabinB.max.x - insetX &&
                pc.z >= cabinB.min.z + insetZ && pc.z <= cabinB.max.z - insetZ &&
                floorY >= cabinB.min.y - insideHeightMargin &&
                floorY <= cabinB.max.y;
        }

        // ---- doors: slide open along doorSlideLocalDir when near ----
        float target = nearCabin ? 1f : 0f;
        // A step of dt/doorOpenTime makes a full swing take doorOpenTime seconds. For example, 1
        // second at 60 fps gives about 0.0167 per frame. The 0.01 floor keeps the divisor from
        // reaching zero.
        _doorAmount = Mathf.MoveTowards(_doorAmount, target, dt / Mathf.Max(0.01f, doorOpenTime));
        if (doorPanels != null && _doorClosedLocal != null)
        {
            // Normalizing means only the direction of doorSlideLocalDir matters. The offset is
            // added to localPosition, so it acts in each panel's parent space.
            Vector3 slideOffset = doorSlideLocalDir.normalized * doorSlideDistance * _doorAmount;
            for (int i = 0; i < doorPanels.Length; i++)
                if (doorPanels[i] != null) doorPanels[i].localPosition = _doorClosedLocal[i] + slideOffset;
        }

        // ---- ascend / descend ----
        _playerInside = insideCabin;
        if (insideCabin)
        {
            _insideTimer += dt;
            // Once set, _goingUp stays true while the player remains inside, even if the timer
            // keeps growing.
            if (_insideTimer >= ascendDelay) _goingUp = true;
        }
        else
        {
            // Stepping out for even one frame restarts the full delay.
            _insideTimer = 0f;
            _goingUp = false;   // lift falls back to the floor when nobody is inside
        }
    }

    // --------- IRideablePlatform ---------
    // "Riding" = a rider is inside AND the lift is still moving toward its
    // target, not merely standing in a cabin that has arrived. Same target as
    // UpdateMovement: the raised point is only used while _goingUp.
    public bool IsPlayerAboard
    {
        get
        {
            // An empty cabin reports not aboard, even while it is still moving.
            if (!_playerInside) return false;   // nobody inside -> nothing to carry
            Vector3 target = _goingUp ? _startPos + Vector3.up * ascendHeight : _startPos;
            // The threshold 0.0004 is 0.02 units squared, so a lift within 2 cm of its target
            // counts as arrived.
            return (_goalPos - target).sqrMagnitude > 0.0004f;
        }
    }

    // --------- IMoverController ---------
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // Rise only when "allowed" (player is in the cabin), else descend.
        Vector3 target = _goingUp
            ? _startPos + Vector3.up * ascendHeight
            : _startPos;
        // Negative speeds clamp to zero, which would hold the lift in place.
        float spd = _goingUp
            ? Mathf.Max(0f, ascendSpeed)
            : Mathf.Max(0f, descendSpeed);

        // MoveTowards never overshoots, so the lift stops exactly on the target.
        _goalPos = Vector3.MoveTowards(_goalPos, target, spd * deltaTime);
        goalPosition = _goalPos;
        // The rotation is passed through unchanged, so the lift never turns.
        goalRotation = _mover.TransientRotation;
    }

    void OnDrawGizmosSelected()
    {
        Bounds cabinB = default;
        bool hasCabin = false;
        // Unlike Update, this path includes the door panels whenever cabin is empty.
        foreach (var r in (cabin != null ? cabin : transform).GetComponentsInChildren<Renderer>())
            if (r != null) { if (!hasCabin) { cabinB = r.bounds; hasCabin = true; } else cabinB.Encapsulate(r.bounds); }

        if (hasCabin)
        {
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.9f);
            // This box shows the full inner width after the inset, matching the per-side inset
            // used in Update.
            Vector3 innerSize = new Vector3(
                cabinB.size.x * (1f - insideInset),
                cabinB.size.y,
                cabinB.size.z * (1f - insideInset));
            Gizmos.DrawWireCube(cabinB.center, innerSize);
            Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
            Gizmos.DrawWireSphere(cabinB.center, openRadius);
        }

        // In play mode the rise line starts from the recorded start position, so it stays put
        // while the lift moves.
        Vector3 from = Application.isPlaying ? _startPos : transform.position;
        Gizmos.color = Color.green;
        Gizmos.DrawLine(from, from + Vector3.up * ascendHeight);
    }
}
