using UnityEngine;

/// <summary>
/// Grants an extra mid-air jump for a fixed time window, started through
/// <see cref="Activate"/>. While active (and the player has at least one
/// air-jump left), <see cref="ConsumeAirJump"/> allows a second jump even when
/// airborne. Air-jump charges are refilled every time the player touches the
/// ground, so a double jump can be chained with per-landing resets - one fresh
/// air jump on each new airtime.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class DoubleJumpSystem : MonoBehaviour
{
    [Tooltip("Extra mid-air jumps available each time the player leaves the ground.")]
    public int airJumpsPerLeap = 1;

    public static DoubleJumpSystem Instance;

    private CharacterController _cc;
    private float _remaining = 0f;
    private int _airCharges = 0;

    public bool IsActive { get { return _remaining > 0f; } }
    public float Remaining { get { return Mathf.Max(0f, _remaining); } }

    private void Awake()
    {
        _cc = GetComponent<CharacterController>();
        // Each Awake overwrites Instance; the last spawned player holds it until
        // BindLocalInstance.
        Instance = this;
    }

    private void OnEnable()
    {
        // Only fills an empty slot, never taking it from another instance.
        if (Instance == null) Instance = this;
    }

    /// <summary>
    /// Rebind the singleton to this instance. Necessary for multiplayer: the player
    /// prefab is instantiated once per connected player and each instance runs
    /// Awake(), leaving Instance pointing at whichever spawned last. The local
    /// player's client calls this once the local player has spawned it.
    /// </summary>
    public void BindLocalInstance() { Instance = this; }

    public void Activate(float duration)
    {
        // Keeps the longer time: a 10 s grant with 4 s left leaves 10 s.
        _remaining = Mathf.Max(_remaining, duration);
        // Refills charges at once, so a pickup grabbed mid-air grants an immediate air jump.
        _airCharges = airJumpsPerLeap;
    }

    private void Update()
    {
        if (_remaining > 0f)
            _remaining -= Time.deltaTime;

        // Charges refill every grounded frame, and also while inactive, so they are full on
        // activation.
        if (_cc != null && _cc.isGrounded)
            _airCharges = airJumpsPerLeap;
    }

    /// <summary>
    /// Attempt to consume one air-jump charge. Returns true if the second
    /// jump is allowed (and a charge was spent).
    /// </summary>
    public bool ConsumeAirJump()
    {
        // The caller must track grounded jumps; this only governs extra mid-air ones.
        if (_remaining <= 0f) return false;
        if (_airCharges <= 0) return false;
        _airCharges--;
        return true;
    }
}
