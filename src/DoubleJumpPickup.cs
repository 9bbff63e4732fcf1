using UnityEngine;

/// <summary>
/// A scene object the player collects to gain the Double Jump ability. Drop
/// this on any GameObject that has a Collider; touching it with the player
/// calls <see cref="DoubleJumpSystem.Activate"/> for a fixed number of seconds,
/// adds the player's DoubleJumpSystem if they don't already have one, and
/// removes the pickup.
///
/// The collider MUST be set to Is Trigger (or set on this object directly); the
/// player's CharacterController does not receive triggers, so a collider that
/// is not a trigger will never fire this.
/// </summary>
[RequireComponent(typeof(Collider))]
public class DoubleJumpPickup : MonoBehaviour
{
    [Tooltip("Seconds of double-jump the player receives on pickup.")]
    public float duration = 10f;

    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("If greater than 0, the orb reappears this many seconds after pickup. 0 = stays gone.")]
    public float respawnSeconds = 0f;

    [Tooltip("Idle spin speed in degrees/second so it reads as a pickup. 0 = no spin.")]
    public float spinSpeed = 60f;

    private bool _taken;
    private Collider _col;
    private Renderer[] _renderers;

    private void Reset()
    {
        // Runs only in the editor when the component is added or reset.
        Collider col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void Awake()
    {
        _col = GetComponent<Collider>();
        // Inactive child renderers are collected so they toggle with the pickup.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    private void Update()
    {
        if (!_taken && spinSpeed != 0f)
            transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
    }

    private void OnTriggerEnter(Collider other)
    {
        // Blocks repeat trigger events before the collider is switched off.
        if (_taken) return;
        if (!other.CompareTag(playerTag)) return;

        DoubleJumpSystem system = other.GetComponentInParent<DoubleJumpSystem>();
        if (system == null)
        {
            CharacterController cc = other.GetComponentInParent<CharacterController>();
            // Placed on the CharacterController's object because DoubleJumpSystem requires one
            // there.
            if (cc != null) system = cc.gameObject.AddComponent<DoubleJumpSystem>();
        }

        if (system != null) system.Activate(duration);

        // The KCC player has no CharacterController: its own DoubleJump power-up takes the pickup.
        PlayerController pc = other.GetComponentInParent<PlayerController>();
        if (system == null && pc != null) { GearCharges.Add(PowerUp.DoubleJump, 1); pc.ActivatePowerUp(PowerUp.DoubleJump); }

        // Marked taken even when no system was granted, so the pickup is still used up.
        _taken = true;
        SetVisible(false);

        if (respawnSeconds > 0f)
            Invoke(nameof(Respawn), respawnSeconds);
    }

    private void Respawn()
    {
        _taken = false;
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        if (_renderers != null)
        {
            foreach (Renderer r in _renderers)
                if (r != null) r.enabled = visible;
        }
        if (_col != null) _col.enabled = visible;
    }
}
