using UnityEngine;

// Smoothly moves a platform up and down along the world Y axis using a sine
// curve. Set different Height and Speed values on each instance in the
// Inspector to get different rhythms from the same script.
public class PlatformUpDown : MonoBehaviour
{
    [Header("Movement")]
    [Tooltip("How far the platform travels upward from its starting position (in world units).")]
    [SerializeField] private float height = 3f;

    [Tooltip("Base speed of the up/down motion. Higher = faster.")]
    [SerializeField] private float speed = 2f;

    [Header("Randomness")]
    [Tooltip("Each platform offsets its cycle by a random amount of time within this range (in seconds), so they don't move in unison. Keep min at 1 or higher for at least a 1 second difference.")]
    [SerializeField] private float minTimeOffset = 1f;
    [SerializeField] private float maxTimeOffset = 4f;

    [Tooltip("Random +/- variation applied to speed on start, so platforms keep drifting apart instead of ever syncing back up. Set to 0 to disable.")]
    [SerializeField] private float speedVariation = 0.5f;

    private Vector3 startPosition;
    private float timeOffset;
    private float actualSpeed;

    void Start()
    {
        // The motion is in world space, so moving the parent after Start does not carry the
        // platform with it.
        startPosition = transform.position;

        // Random time offset the platform starts its cycle at, so multiple
        // platforms with the same settings don't move in unison.
        timeOffset = Random.Range(minTimeOffset, maxTimeOffset);

        // Speed variation makes platforms slowly drift out of sync with each
        // other over time instead of re-syncing every cycle. Clamped so the
        // speed always stays above zero.
        actualSpeed = Mathf.Max(0.01f, speed + Random.Range(-speedVariation, speedVariation));
    }

    void Update()
    {
        // sin oscillates between -1 and 1. Adding 1 then multiplying by 0.5
        // maps that to 0..1, so the platform only moves upward from its start
        // position - it never dips below it - and the peak is exactly 'height'.
        float yOffset = (Mathf.Sin((Time.time + timeOffset) * actualSpeed) + 1f) * 0.5f * height;

        transform.position = startPosition + (Vector3.up * yOffset);
    }

    // Public accessors so other scripts can push new values into this
    // platform at runtime. Height applies immediately; Speed only takes
    // effect if set before Start picks the actual speed.
    public float Height { get => height; set => height = value; }
    /// <summary>
    /// Writing Speed after Start changes nothing, because Update reads actualSpeed.
    /// </summary>
    public float Speed { get => speed; set => speed = value; }
}
