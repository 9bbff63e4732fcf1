using UnityEngine;

/// <summary>
/// Orb the player collects to become invisible for a fixed time.
///
/// SETUP: put this on a GameObject that has a Collider (set it to Is Trigger).
/// When the player walks into it, it grants invisibility for `duration` seconds
/// and hides itself. If respawns are enabled it comes back after `respawnSeconds`.
///
/// Add any mesh child if you want it to look like something.
/// </summary>
[RequireComponent(typeof(Collider))]
public class InvisibilityPickup : MonoBehaviour
{
    [Tooltip("Seconds of invisibility the player receives on pickup.")]
    public float duration = 10f;

    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Idle spin speed in degrees/second so it reads as a pickup. 0 = no spin.")]
    public float spinSpeed = 60f;

    [Tooltip("If greater than 0, the orb reappears this many seconds after pickup. 0 = stays gone.")]
    public float respawnSeconds = 0f;

    bool _taken;
    Collider _col;
    Renderer[] _renderers;

    void Reset()
    {
        Collider c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    void Awake()
    {
        _col = GetComponent<Collider>();
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    void Update()
    {
        if (_taken || spinSpeed == 0f) return;
        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
    }

    void OnTriggerEnter(Collider other)
    {
        if (_taken) return;
        if (!other.CompareTag(playerTag)) return;

        // Searches parents because the trigger may hit a child collider of the player.
        InvisibilitySystem inv = other.GetComponentInParent<InvisibilitySystem>();
        if (inv == null)
        {
            // Be defensive: add the component at run-time if it wasn't baked onto the prefab.
            CharacterController cc = other.GetComponentInParent<CharacterController>();
            // Only added where a CharacterController is found.
            if (cc != null) inv = cc.gameObject.AddComponent<InvisibilitySystem>();
        }

        if (inv != null) inv.Activate(duration);

        // The KCC player has no CharacterController: its own Cloak power-up takes the pickup.
        PlayerController pc = other.GetComponentInParent<PlayerController>();
        if (inv == null && pc != null) { GearCharges.Add(PowerUp.Cloak, 1); pc.ActivatePowerUp(PowerUp.Cloak); }

        _taken = true;
        SetVisible(false);

        // Invoke keeps running only while this object stays active; a disabled orb will not
        // respawn on schedule.
        if (respawnSeconds > 0f) Invoke(nameof(Respawn), respawnSeconds);
    }

    void Respawn()
    {
        _taken = false;
        SetVisible(true);
    }

    void SetVisible(bool visible)
    {
        if (_renderers != null)
            foreach (var r in _renderers)
                if (r != null) r.enabled = visible;
        // Disabling the collider stops further trigger events while the orb is hidden.
        if (_col != null) _col.enabled = visible;
    }
}
