using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hides the Dash UI button until this client's <see cref="DashSystem"/> has an
/// active dash, then shows it. Place this on the button's Canvas (the object
/// holding the CanvasGroup) and optionally point it at the local player's
/// DashSystem; with no explicit reference it uses <see cref="DashSystem.Instance"/>,
/// which every player's own client binds to the local player.
///
/// The Dash button must be a CHILD of the object this is on. When a dash is not
/// active the group's alpha, interactability and raycast blocking are all turned
/// off, so the button is invisible AND cannot be tapped.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class DashButtonVisibility : MonoBehaviour
{
    [Tooltip("Optional explicit DashSystem. If left empty, DashSystem.Instance (the local player's instance) is used.")]
    public DashSystem dashSystem;

    private CanvasGroup _group;

    private void Awake()
    {
        _group = GetComponent<CanvasGroup>();
        // Hidden from the start so the button never flashes visible before the first Update.
        Apply(false);
    }

    private void Update()
    {
        // An explicit reference wins; otherwise the static instance is re-read each frame, so
        // rebinding takes effect immediately.
        DashSystem ds = dashSystem != null ? dashSystem : DashSystem.Instance;
        Apply(ds != null && ds.IsActive);
    }

    private void Apply(bool visible)
    {
        if (_group == null) return;
        // All three must change together: alpha alone would leave an invisible but tappable
        // button.
        _group.alpha = visible ? 1f : 0f;
        _group.interactable = visible;
        _group.blocksRaycasts = visible;
    }
}
