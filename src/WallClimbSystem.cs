using UnityEngine;

/// <summary>
/// Grants wall climbing to a ball racer for a limited time (see WallClimbPickup).
///
/// While active, the controller's climbableLayer is widened with
/// <see cref="climbableWhileActive"/>; the original mask is restored when the time
/// runs out or the component is disabled.
/// </summary>
[RequireComponent(typeof(PlayerTraversalController))]
public class WallClimbSystem : MonoBehaviour
{
    public static WallClimbSystem Instance;

    private PlayerTraversalController _ptc;
    private float _remaining;
    private bool _widened;
    private LayerMask _originalMask;

    [Tooltip("Layers that become climbable while the power-up is active. " +
             "Everything (the default) lets the player climb any surface. " +
             "This is OR-ed with the controller's normal climbable layers.")]
    public LayerMask climbableWhileActive = ~0;

    public bool IsActive => _remaining > 0f;
    public float Remaining => Mathf.Max(0f, _remaining);

    private void Awake()
    {
        _ptc = GetComponent<PlayerTraversalController>();
        // The last object to wake takes over Instance; OnEnable only fills it when empty.
        Instance = this;
    }

    private void OnEnable()
    {
        if (Instance == null) Instance = this;
    }

    // Explicitly makes this component the shared instance.
    public void BindLocalInstance() { Instance = this; }

    /// <summary>
    /// Start (or extend) a wall-climb window of <paramref name="duration"/> seconds.
    /// </summary>
    public void Activate(float duration)
    {
        // Takes the longer of the remaining and new time, so pickups do not stack: 3 s left plus a
        // 10 s pickup gives 10 s, not 13 s.
        _remaining = Mathf.Max(_remaining, duration);
        // The original mask is captured only on the first widening; capturing again while widened
        // would save the widened mask and never restore the real one.
        if (!_widened && _ptc != null)
        {
            _originalMask = _ptc.climbableLayer;
            _ptc.climbableLayer = _originalMask | climbableWhileActive;
            _widened = true;
        }
    }

    private void Update()
    {
        if (_remaining <= 0f) return;

        _remaining -= Time.deltaTime;
        if (_remaining <= 0f && _widened && _ptc != null)
        {
            _ptc.climbableLayer = _originalMask;
            _widened = false;
        }
    }

    private void OnDisable()
    {
        // Disabling ends the window completely; re-enabling does not resume it.
        if (_widened && _ptc != null)
            _ptc.climbableLayer = _originalMask;   // don't leak the widened mask if the player respawns
        _widened = false;
        _remaining = 0f;
    }
}
