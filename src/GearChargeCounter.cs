using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a gear button's remaining charges and dims it at zero.
///
/// SETUP: attach to the button object itself. When the label is left empty, it is resolved on Awake from
/// the TMP_Text under the button's own "numberBar" child. The dimming targets an Image on the same object.
/// </summary>
public class GearChargeCounter : MonoBehaviour
{
    [Tooltip("Which gear this button activates.")]
    [SerializeField] private PowerUp powerUp;
    [Tooltip("The 'xN' label. Auto-found under a child called numberBar when left empty.")]
    [SerializeField] private TMP_Text countLabel;
    [Tooltip("Tint applied to the button art while no charges remain.")]
    [SerializeField] private Color emptyTint = new Color(1f, 1f, 1f, 0.35f);

    private Image _art;
    private Color _fullTint;

    /// <summary>
    /// The tint at Awake is kept as the full-charge colour, so any later change to the Image colour
    /// is overwritten by Refresh.
    /// </summary>
    private void Awake()
    {
        _art = GetComponent<Image>();
        if (_art != null) _fullTint = _art.color;

        if (countLabel == null)
        {
            Transform numberBar = transform.Find("numberBar");
            // Searches inactive children too, so a hidden label is still found.
            if (numberBar != null) countLabel = numberBar.GetComponentInChildren<TMP_Text>(true);
        }
    }

    /// <summary>
    /// Subscribes on enable and refreshes at once, so a count changed while the button was hidden
    /// shows correctly.
    /// </summary>
    private void OnEnable()
    {
        GearCharges.Changed += HandleChanged;
        Refresh();
    }

    private void OnDisable()
    {
        GearCharges.Changed -= HandleChanged;
    }

    /// <summary>
    /// Changed fires for every gear; only this button's gear triggers a refresh.
    /// </summary>
    private void HandleChanged(PowerUp changed, int _)
    {
        if (changed == powerUp) Refresh();
    }

    /// <summary>Re-reads the count and updates the label and tint.</summary>
    public void Refresh()
    {
        int count = GearCharges.Get(powerUp);
        if (countLabel != null) countLabel.text = "x" + count;
        // Any count above zero restores the original tint; zero applies emptyTint.
        if (_art != null) _art.color = count > 0 ? _fullTint : emptyTint;
    }
}
