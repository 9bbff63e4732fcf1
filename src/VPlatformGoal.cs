using UnityEngine;

/// <summary>
/// Goal trigger for VPlatformRace.
///
/// When the local player enters this trigger volume, GameManager is told that the
/// goal was reached. Put this on a padded trigger volume around the goal platform.
/// </summary>
[RequireComponent(typeof(Collider))]
public class VPlatformGoal : MonoBehaviour
{
    [Tooltip("Only fire once per match.")]
    [SerializeField] private bool oneShot = true;

    [Tooltip("Optional: require the player to be grounded, so brushing the volume " +
             "mid-jump does not count.")]
    [SerializeField] private bool requireGrounded = false;

    private bool _fired;
    private bool _awaitingLanding;

    private void Reset()
    {
        Collider col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        // With oneShot off the trigger fires on every entry; _fired is then set but never blocks.
        if (_fired && oneShot) return;

        PlayerController pc = other.GetComponentInParent<PlayerController>();
        if (pc == null) return;

        PlayerController local = GameManager.Instance != null ? GameManager.Instance.MyPlayer : null;
        // Remote players' copies also enter this volume on each client; only the local one may
        // report, so each client reports its own arrival once.
        if (local == null || pc != local) return;     // only the local player is authoritative here

        // A player who enters while airborne is counted on a later landing inside the volume,
        // which OnTriggerStay watches for.
        if (requireGrounded && !pc.IsGrounded) { _awaitingLanding = true; return; }

        _awaitingLanding = false;
        _fired = true;
        GameManager.ReportLocalPlayerReachedGoal();
    }

    private void OnTriggerStay(Collider other)
    {
        if (_awaitingLanding) OnTriggerEnter(other);
    }

    private void OnTriggerExit(Collider other)
    {
        PlayerController pc = other.GetComponentInParent<PlayerController>();
        PlayerController local = GameManager.Instance != null ? GameManager.Instance.MyPlayer : null;
        if (pc != null && pc == local) _awaitingLanding = false;
    }
}
