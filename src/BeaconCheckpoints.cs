using System;
using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Fall protection: if the player drops well below the last ground they
/// stood on, put them back on solid ground at their last beacon checkpoint,
/// facing the next beacon.
///
/// "Last checkpoint" means the furthest beacon the player has ACTUALLY
/// REACHED so far - not merely the current target, and never a step
/// backwards. Before any beacon has been reached at all, a fall returns you
/// to the first beacon instead (if enabled). Both branches use the same
/// respawn placement; only the checkpoint's position differs.
///
/// Respawn placement: the checkpoint sits exactly on its beacon, so the player
/// is placed just past it (respawnOffset along the path toward the next
/// beacon), raycast down onto whatever surface is there, and turned toward
/// the next beacon. Falling below a minimum world height always respawns.
/// </summary>
[RequireComponent(typeof(BeaconNavigator))]
public class BeaconCheckpoints : MonoBehaviour
{
    // Index of the furthest beacon the player has actually reached (set by
    // the navigator's BeaconReached event), or -1 if none yet.
    public int CheckpointIndex { get; private set; } = -1;

    [Header("Fall detection")]
    [Tooltip("Metres below the last ground you stood on before it counts as a fall rather than a step down.")]
    [SerializeField] private float fallLimit = 40f;
    [Tooltip("Metres below the CHECKPOINT's altitude before a fall is considered lost progress. Keeps mid-climb slips that land back at the checkpoint's own level from teleporting you.")]
    [SerializeField] private float minDropBelowCheckpoint = 25f;
    [Tooltip("Below this world Y you are returned no matter what (a fall into open air that never lands). Uses GameManager.minimumHeight when that is non-zero.")]
    [SerializeField] private float fallbackMinimumHeight = -50f;
    [Tooltip("With no checkpoint collected yet, a fall returns you to the FIRST beacon in the chain\ninstead of leaving you to keep falling.")]
    [SerializeField] private bool spawnAtFirstBeaconIfNone = true;

    [Header("Respawn placement")]
    [Tooltip("Metres to stand away from the beacon, pushed toward the NEXT beacon. Zero would drop you inside the beacon mesh.")]
    [SerializeField] private float respawnOffset = 3f;
    [Tooltip("Metres above the found ground to place the character.")]
    [SerializeField] private float respawnUpOffset = 1f;
    [Tooltip("Layers the ground-snap raycast may land on.")]
    [SerializeField] private LayerMask groundMask = ~0;

    [Tooltip("Seconds after a respawn before the rule may fire again.")]
    [SerializeField] private float respawnLock = 1.5f;
    [SerializeField] private bool faceNextBeacon = true;

    private BeaconNavigator _nav;
    private Transform _player;
    private PlayerController _pc;
    private float _lastGroundedY;   // altitude of the most recent solid footing
    private bool _haveGroundedY;
    private float _lockUntil;

    /// <summary>
    /// The index respawns would fall back to. Before any beacon is actually
    /// reached, that is the FIRST beacon (or nothing, if the option is
    /// off). Once one is reached it is the furthest beacon reached.
    /// </summary>
    public int EffectiveCheckpointIndex
    {
        get
        {
            if (CheckpointIndex < 0)
                return spawnAtFirstBeaconIfNone ? 0 : -1;
            return CheckpointIndex;
        }
    }

    /// <summary>The checkpoint's beacon, or null if there is none / not wired up.</summary>
    public NavBeacon CheckpointBeacon
    {
        get
        {
            if (_nav == null || _nav.chain == null) return null;
            int i = EffectiveCheckpointIndex;
            if (i < 0 || i >= _nav.chain.Length) return null;
            return _nav.chain[i];
        }
    }

    /// <summary>Fired with the checkpoint index after a fall-respawn completes.</summary>
    public event Action<int> Respawned;

    void Awake() { _nav = GetComponent<BeaconNavigator>(); }

    void OnEnable()  { if (_nav != null) _nav.BeaconReached += HandleBeaconReached; }
    void OnDisable() { if (_nav != null) _nav.BeaconReached -= HandleBeaconReached; }

    // Advance the checkpoint ONLY as the furthest beacon reached so far -
    // never lower it when navigation retargets backwards after a fall.
    private void HandleBeaconReached(int index)
    {
        // Reports for lower indices, such as after a retarget to an earlier beacon, leave the
        // checkpoint unchanged.
        if (index > CheckpointIndex) CheckpointIndex = index;
    }

    void Update()
    {
        if (_nav == null || _nav.chain == null || _nav.chain.Length == 0) return;
        if (_player == null)
        {
            GameObject go = GameObject.FindGameObjectWithTag(_nav.playerTag);
            if (go == null) return;
            _player = go.transform;
            _pc = go.GetComponent<PlayerController>();
        }
        if (_pc == null) return;

        // Track the last firm footing on every grounded frame, except while
        // the post-respawn lock is running.
        if (_pc.IsGrounded && Time.time >= _lockUntil)
        {
            _lastGroundedY = _player.position.y;
            _haveGroundedY = true;
        }

        // A GameManager minimum of exactly zero is read as unset, so a real floor at Y = 0 can't
        // be used from there.
        float floor = GameManager.Instance != null && !Mathf.Approximately(GameManager.Instance.minimumHeight, 0f)
            ? GameManager.Instance.minimumHeight
            : fallbackMinimumHeight;
        // The forced path skips both drop checks, so it respawns even if the player has never been
        // grounded.
        if (_player.position.y < floor) { TryRespawn(true); return; }

        TryRespawn(false);
    }

    private void TryRespawn(bool force)
    {
        if (Time.time < _lockUntil) return;
        // Only -1 when nothing was reached and the first-beacon option is off.
        if (EffectiveCheckpointIndex < 0) return;
        NavBeacon checkpoint = CheckpointBeacon;
        if (checkpoint == null) return;

        if (!force)
        {
            if (!_haveGroundedY) return;
            // A short drop (a ledge or hole the movement setup kept room for)
            // is NOT a fall to handle.
            if (_lastGroundedY - _player.position.y < fallLimit) return;
            // A drop that only lands back near the CHECKPOINT's own altitude
            // (halfway up a climb, or any small local slip) is NOT lost
            // progress - leave it to the player rather than teleporting them
            // back and undoing a climb they were mid-way through.
            if (checkpoint.transform.position.y - _player.position.y < minDropBelowCheckpoint) return;
        }

        Respawn(checkpoint);
    }

    private void Respawn(NavBeacon beacon)
    {
        Vector3 center = beacon.transform.position;

        // Direction of travel = checkpoint beacon -> next beacon, so the
        // character reappears ON the path beyond the checkpoint, looking
        // the way they were headed.
        Vector3 toward = Vector3.zero;
        // Uses the effective index, so before any beacon is reached this faces beacon 1 from
        // beacon 0.
        int next = EffectiveCheckpointIndex + 1;
        if (next < _nav.chain.Length && _nav.chain[next] != null)
        {
            toward = _nav.chain[next].transform.position - center;
            toward.y = 0f;
        }
        // The last beacon, a missing next one, or one stacked straight above leaves no horizontal
        // direction; world forward stops Normalize and LookRotation getting a zero vector.
        if (toward.sqrMagnitude < 0.001f) toward = Vector3.forward;
        toward.Normalize();

        Vector3 spawn = center + toward * respawnOffset;

        // Snap to the actual ground - tunnel floors, ledges and stepped
        // platforms rarely sit level with the beacon itself.
        if (Physics.Raycast(spawn + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 60f, groundMask, QueryTriggerInteraction.Ignore))
            spawn = hit.point + Vector3.up * respawnUpOffset;
        else
            spawn = center + Vector3.up * Mathf.Max(1f, respawnUpOffset);

        Vector3 before = _player.position;
        Quaternion rot = faceNextBeacon
            ? Quaternion.LookRotation(toward, Vector3.up)
            : _player.rotation;

        _pc.Motor.SetPositionAndRotation(spawn, rot, true);
        _pc.Motor.BaseVelocity = Vector3.zero;
        // The delta is taken from the pre-teleport position, so it must be read before
        // SetPositionAndRotation.
        WarpCameras(spawn - before);

        // Resetting this keeps the old high footing from making the next frame look like a 40 m
        // fall.
        _lastGroundedY = spawn.y;
        _haveGroundedY = true;
        _lockUntil = Time.time + respawnLock;
        // Passes the reached index, which is -1 when the respawn used the first-beacon fallback.
        Respawned?.Invoke(CheckpointIndex);
    }

    /// <summary>
    /// Without an explicit warp Cinemachine tries to glide the camera across
    /// the jump, smoothing its way through walls and geometry. Every vcam,
    /// active or not, is told the target was warped so it jumps with it.
    /// </summary>
    private void WarpCameras(Vector3 delta)
    {
        var cams = FindObjectsByType<CinemachineCamera>(FindObjectsInactive.Include);
        foreach (var cam in cams)
            cam.OnTargetObjectWarped(_player, delta);
    }
}
