/*
 * Shows or hides one quick-menu button to match whether the local player holds its configured
 * power-up, optionally inverted. It reads the current state when enabled and then follows
 * PlayerController's static change event.
 */
using UnityEngine;

/// <summary>
/// Hides a quick-menu power-up button while the local player isn't holding
/// that power-up. Driven by PlayerController's OnPowerUpChanged event.
///
/// Hiding flips the CanvasGroup's alpha, interactability and raycast blocking.
///
/// Add one per quick-menu power-up button (Dash, Sticky, Invisibility,
/// Stamina Juice, Double Jump).
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class PowerUpButtonUI : MonoBehaviour
{
    [Tooltip("Which power-up this button belongs to.")]
    [SerializeField] private PowerUp powerUp;

    [Tooltip("Hide the button while the power-up is not granted (uncheck to invert).")]
    [SerializeField] private bool visibleWhenGranted = true;

    private CanvasGroup _group;

    private void Awake()
    {
        _group = GetComponent<CanvasGroup>();
        // Starts in the not-granted look so the button is correct before any local player exists.
        Apply(false);
    }

    private void OnEnable()
    {
        PlayerController.OnPowerUpChanged += HandlePowerUpChanged;
        // Local can be null before the player spawns; the button then keeps its Awake state until
        // the event fires.
        var localPlayer = PlayerController.Local;
        if (localPlayer != null)
            Apply(localPlayer.HasPowerUp(powerUp));
    }

    private void OnDisable()
    {
        PlayerController.OnPowerUpChanged -= HandlePowerUpChanged;
    }

    private void HandlePowerUpChanged(PowerUp changed, bool granted)
    {
        // The event fires for every power-up, so changes to other ones are ignored.
        if (changed != powerUp) return;
        Apply(granted);
    }

    private void Apply(bool granted)
    {
        // Example: with visibleWhenGranted off and granted true, show is false.
        bool show = visibleWhenGranted ? granted : !granted;
        // Alpha 0 alone would still accept clicks, so interactability and raycast blocking are
        // switched off too.
        _group.alpha = show ? 1f : 0f;
        _group.interactable = show;
        _group.blocksRaycasts = show;
    }
}
