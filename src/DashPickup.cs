using UnityEngine;

/// <summary>
/// A scene object the player collects to gain the Dash ability. Drop this on any
/// GameObject that has a Collider; touching it with the player calls
/// <see cref="DashSystem.Activate"/> for a fixed number of seconds, adds the
/// player's DashSystem if they don't already have one, and removes the pickup.
///
/// The collider MUST be set to Is Trigger (or set on this object directly); the
/// player's CharacterController does not receive triggers, so a collider that is
/// not a trigger will never fire this.
/// </summary>
[RequireComponent(typeof(Collider))]
public class DashPickup : MonoBehaviour
{
    [Tooltip("Seconds of dash ability the player receives on pickup.")]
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
        // Make this collider a non-blocking trigger by default.
        Collider col = GetComponent<Collider>();
        // Runs only when the component is added or reset in the editor, not at runtime.
        if (col != null) col.isTrigger = true;
    }

    private void Awake()
    {
        _col = GetComponent<Collider>();
        // Inactive children included so they are hidden and shown with the pickup too.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    private void Update()
    {
        if (!_taken && spinSpeed != 0f)
            transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
    }

    private void OnTriggerEnter(Collider other)
    {
        // Guards against a second trigger event in the same frame before the collider is disabled.
        if (_taken) return;
        if (!other.CompareTag(playerTag)) return;

        DashSystem ds = other.GetComponentInParent<DashSystem>();
        if (ds == null)
        {
            // Player does not have a DashSystem yet: grant one on the player's
            // root object so off/on, instances and disabling all behave normally.
            CharacterController cc = other.GetComponentInParent<CharacterController>();
            // Added on the CharacterController's object because DashSystem requires a
            // CharacterController there.
            if (cc != null) ds = cc.gameObject.AddComponent<DashSystem>();
        }

        if (ds != null) ds.Activate(duration);  // start/extend the timer

        // The KCC player has no CharacterController: its own Dash power-up takes the pickup.
        PlayerController pc = other.GetComponentInParent<PlayerController>();
        if (ds == null && pc != null) { GearCharges.Add(PowerUp.Dash, 1); pc.ActivatePowerUp(PowerUp.Dash); }

        // The pickup is consumed even if no DashSystem could be found or added.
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
        // Also disable the collider while collected, so a repeat touch does nothing.
        if (_col != null) _col.enabled = visible;
    }
}
