using UnityEngine;

[RequireComponent(typeof(Collider))]
public class MapCoin : MonoBehaviour
{
    [SerializeField] private int value = 1;
    [Tooltip("One-shot effect spawned where the coin was collected (Cartoon FX prefab).")]
    [SerializeField] private GameObject pickupVfx;
    [SerializeField] private float pickupVfxScale = 0.7f;
    [SerializeField] private float spinSpeed = 140f;
    [SerializeField] private float bobAmplitude = 0.12f;
    [SerializeField] private float bobFrequency = 2.2f;

    private static float _lastPickupTime = -10f;
    private static int _combo;
    private Vector3 _basePos;
    private float _phase;
    private bool _taken;

    private void Awake()
    {
        // The bob is applied around the local start position, so moving the parent carries the
        // coin with it.
        _basePos = transform.localPosition;
        _phase = Random.value * 6.28f;
        // The coin is forced to be a trigger so players pass through and OnTriggerEnter fires.
        GetComponent<Collider>().isTrigger = true;
    }

    private void Update()
    {
        if (_taken) return;
        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
        transform.localPosition = _basePos
            + Vector3.up * (Mathf.Sin(Time.time * bobFrequency + _phase) * bobAmplitude);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_taken) return;

        PlayerController pc = other.GetComponentInParent<PlayerController>();
        // Only the local owner's player collects, so each client tallies only its own pickups.
        if (pc == null || !pc.IsLocalOwner) return;

        // _taken is set before any side effect, so a second trigger entry in the same frame cannot
        // count the coin twice.
        _taken = true;
        CoinTracker.Add(value);

        // Combo chain: each coin within 1s of the last climbs a steady
        // staircase (x1.06 up to a cap), and the collect ding wears the same pitch - picking up
        // a run of coins plays as a rising arpeggio; a pause resets it.
        _combo = Time.time - _lastPickupTime < 1f ? Mathf.Min(_combo + 1, 8) : 0;
        _lastPickupTime = Time.time;
        TELVOVIO.Audio.AudioManager.Instance.PlaySfx("coin", null, 1f, 1f + _combo * 0.06f);

        var sparkle = GetComponent<CollectibleSparkle>();
        if (sparkle != null) sparkle.Burst(18);

        if (pickupVfx != null)
        {
            GameObject vfx = Instantiate(pickupVfx, transform.position, Quaternion.identity);
            vfx.transform.localScale = Vector3.one * pickupVfxScale;
            Destroy(vfx, 2.5f);
        }

        // Hide the visuals and disable the collider immediately, but keep the object around
        // for a moment so anything still referencing it this frame doesn't hit a destroyed object.
        foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
        GetComponent<Collider>().enabled = false;
        // The 1.5 s delay keeps the object alive while the sparkle burst plays.
        Destroy(gameObject, 1.5f);
    }
}
