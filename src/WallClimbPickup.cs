using UnityEngine;

/// <summary>
/// Pickup orb that grants wall climbing for a limited time.
///
/// When a collider with the player tag enters the trigger, the player's WallClimbSystem
/// (added if missing, next to its PlayerTraversalController) is activated for
/// <see cref="duration"/> seconds. The orb then hides and optionally respawns.
///
/// Setup: a Collider set to Is Trigger, and a PlayerTraversalController on the ball to
/// receive the ability.
/// </summary>
[RequireComponent(typeof(Collider))]
public class WallClimbPickup : MonoBehaviour
{
    [Tooltip("Seconds of wall-climb ability the player receives on pickup.")]
    public float duration = 10f;

    [Tooltip("Seconds before the orb reappears after being collected. 0 = stays gone.")]
    public float respawnSeconds = 15f;

    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Idle spin speed in degrees/second so it reads as a pickup. 0 = no spin.")]
    public float spinSpeed = 60f;

    private bool _taken;
    private Collider _col;
    private Renderer[] _renderers;

    private void Reset()
    {
        Collider c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    private void Awake()
    {
        _col = GetComponent<Collider>();
        // Includes inactive children so renderers that are switched off now are still hidden and
        // restored with the orb.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    private void Update()
    {
        if (!_taken && spinSpeed != 0f)
            transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_taken) return;
        if (!other.CompareTag(playerTag)) return;

        // Prefer an existing WallClimbSystem, else add one next to the player's
        // PlayerTraversalController.
        WallClimbSystem system = other.GetComponentInParent<WallClimbSystem>();
        if (system == null)
        {
            PlayerTraversalController ptc = other.GetComponentInParent<PlayerTraversalController>();
            // Only added when the player has a PlayerTraversalController, which the
            // RequireComponent on WallClimbSystem needs.
            if (ptc != null) system = ptc.gameObject.AddComponent<WallClimbSystem>();
        }

        if (system != null) system.Activate(duration);

        // The widened mask only takes with the player's Sticky power-up on: the pickup brings it too.
        PlayerController pc = other.GetComponentInParent<PlayerController>();
        if (pc != null) { GearCharges.Add(PowerUp.Sticky, 1); pc.ActivatePowerUp(PowerUp.Sticky); }

        // The orb is taken even if no system was found, so a tagged object without the controller
        // still consumes it.
        _taken = true;
        SetVisible(false);
        // With respawnSeconds 0 or less the orb stays hidden for the rest of this object's life.
        if (respawnSeconds > 0f) Invoke(nameof(Respawn), respawnSeconds);
    }

    private void Respawn()
    {
        _taken = false;
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        if (_renderers != null)
            foreach (Renderer r in _renderers)
                if (r != null) r.enabled = visible;
        // Disabling the collider stops further trigger entries while hidden; _taken also guards
        // the same frame.
        if (_col != null) _col.enabled = visible;
    }
}
