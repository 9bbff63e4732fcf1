using UnityEngine;
using TELVOVIO.Audio;

/// <summary>
/// Launches anything carrying PlayerController to a multiple of a NORMAL jump
/// height. A "normal" jump here is baseJumpSpeed (default 8, matching the
/// player's default jump speed). Each launch is `jumpHeightMultiplier` times
/// that height, or `speedMultiplier` times that speed when scaling speed.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class JumpPad : MonoBehaviour
{
    [Header("Bounce Strength")]
    [Tooltip("How many times higher than a NORMAL jump. 3 = three times the normal jump height.")]
    [Min(0f)] public float jumpHeightMultiplier = 3f;
    [Min(0f)] public float speedMultiplier = 3f;
    [Tooltip("If ON, the multiplier below scales raw launch SPEED instead of height (speed x3 is roughly height x9). Leave OFF to think in terms of height.")]
    public bool scaleSpeedInsteadOfHeight = false;
    [Tooltip("The player's normal jump speed, used as the baseline (player jumpSpeed is 8 by default). Match it so 'x3 height' is relative to a real jump.")]
    [Min(0f)] public float baseJumpSpeed = 8f;

    [Header("Triggering")]
    [Tooltip("Require the object to be tagged with the Player Tag below. Off = anything carrying a PlayerController bounces.")]
    public bool requirePlayerTag = false;
    public string playerTag = "Player";
    [Tooltip("Only bounce when the player is not already rising (i.e. actually landing on the pad).")]
    public bool onlyWhenLanding = false;
    [Tooltip("Seconds before the same pad can bounce again. Prevents double-firing while the player is still inside the trigger.")]
    [Min(0f)] public float retriggerCooldown = 0.25f;

    float _nextAllowedTime;
    bool _isMushroom;

    void Reset()
    {
        Collider c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    void Awake()
    {
        // Pads that also carry a MushroomJumperBounce skip the jump pad sound.
        _isMushroom = GetComponent<MushroomJumperBounce>() != null;

        // A non-trigger collider on a JumpPad can never fire OnTriggerEnter, so the player
        // would land on it with no bounce at all. Warn loudly at runtime so the level's
        // jump pad never silently does nothing.
        Collider c = GetComponent<Collider>();
        if (c != null && !c.isTrigger)
        {
            Debug.LogWarning("[JumpPad] The Collider on '" + name + "' is not set to Is Trigger. The pad needs a trigger collider to detect the player landing on it.", this);
        }
    }

    void OnTriggerEnter(Collider other) { TryBounce(other); }

    // CharacterController movement doesn't always produce a clean Enter event when standing
    // still on the pad, so also catch Stay (bounded by the cooldown).
    void OnTriggerStay(Collider other) { TryBounce(other); }

    void TryBounce(Collider other)
    {
        // The shared cooldown also limits the repeated Stay calls to one bounce per window.
        if (Time.time < _nextAllowedTime) return;
        if (requirePlayerTag && !other.CompareTag(playerTag)) return;

        Vector3 currentVel;
        if (!PlayerImpulse.TryGetVelocity(other, out currentVel)) return;

        // Ignore upward-moving entries; bounce only when landing.
        if (onlyWhenLanding && currentVel.y > 0.1f) return;

        float launchSpeed = scaleSpeedInsteadOfHeight
            ? baseJumpSpeed * Mathf.Max(0f, speedMultiplier)
            : baseJumpSpeed * Mathf.Sqrt(Mathf.Max(0f, jumpHeightMultiplier));

        _nextAllowedTime = Time.time + retriggerCooldown;

        // Adds only the difference so the final upward speed equals launchSpeed whatever the fall
        // speed; a player falling at -10 gets +23.86.
        float deltaUpwards = launchSpeed - currentVel.y;
        PlayerImpulse.AddImpulse(other, Vector3.up * deltaUpwards, true);

        if (!_isMushroom)
        {
            PlayerController _pc;
            PlayerImpulse.TryGet(other, out _pc);
            TELVOVIO.Audio.GameplayAudio.PlayFor(_pc, "jump_pad", transform.position, 1f, 1f);
        }
    }
}
