using UnityEngine;

/// <summary>
/// Timed dash ability. While active, pressing the dash key moves the player a
/// short distance forward along the ground plane, with a cooldown between
/// dashes.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class DashSystem : MonoBehaviour
{
    [Tooltip("How far forward each dash moves the player, in metres.")]
    public float dashDistance = 1f;

    [Tooltip("Key that performs a dash while the power-up is active.")]
    public KeyCode dashKey = KeyCode.F;

    [Tooltip("Minimum seconds between dashes.")]
    public float dashCooldown = 0.4f;

    public static DashSystem Instance;

    private CharacterController _cc;
    private float _remaining = 0f;
    private float _cooldownTimer = 0f;

    public bool IsActive { get { return _remaining > 0f; } }
    public float Remaining { get { return Mathf.Max(0f, _remaining); } }

    private void Awake()
    {
        _cc = GetComponent<CharacterController>();
        // Every Awake overwrites Instance, so the latest spawned player wins until
        // BindLocalInstance is called.
        Instance = this;
    }

    private void OnEnable()
    {
        // Only fills an empty slot, so re-enabling never steals it from another instance.
        if (Instance == null) Instance = this;
    }

    /// <summary>
    /// Rebind the singleton to this instance. Necessary for multiplayer: the player
    /// prefab is instantiated once per connected player and each instance runs
    /// Awake(), leaving Instance pointing at whichever spawned last. The local
    /// player's client calls this once the local player has spawned it.
    /// </summary>
    public void BindLocalInstance() { Instance = this; }

    /// <summary>Grant the dash for 'duration' seconds. Keeps the longer of the
    /// remaining time and the new duration, so a second grant never shortens it.</summary>
    public void Activate(float duration)
    {
        // A 10 s grant with 4 s left leaves 10 s, not 14 s.
        _remaining = Mathf.Max(_remaining, duration);
    }

    private void Update()
    {
        if (_cooldownTimer > 0f)
            _cooldownTimer -= Time.deltaTime;

        if (_remaining <= 0f) return;
        _remaining -= Time.deltaTime;

        // Key press is read only while active; TryDash is public so other input can call it too.
        if (!Input.GetKeyDown(dashKey)) return;

        TryDash();
    }

    /// <summary>
    /// Dash one step forward. Returns false (no dash happened) if the ability
    /// is off, on cooldown, or there is no enabled CharacterController.
    /// CharacterController.Move() handles collisions along the way.
    /// </summary>
    public bool TryDash()
    {
        if (_remaining <= 0f) return false;
        if (_cooldownTimer > 0f) return false;
        if (_cc == null || !_cc.enabled) return false;

        Vector3 dir = transform.forward;
        // Flattened so a tilted player still dashes along the ground.
        dir.y = 0f;
        // Facing straight up or down leaves no horizontal part, so the unflattened forward is
        // used.
        if (dir.sqrMagnitude < 0.0001f) dir = transform.forward;
        dir.Normalize();
        // One Move call, so the whole distance happens in a single frame.
        _cc.Move(dir * dashDistance);

        _cooldownTimer = dashCooldown;
        return true;
    }
}
