using System;
using UnityEngine;
using UnityEngine.UI;
using UniRx;

/// <summary>
/// Holds a kit's popups and decides which one is on screen. Only one is ever shown at a
/// time; showing another closes the current one. A short timer swallows extra clicks.
/// </summary>
public class UIPopupRouter : MonoBehaviour
{
    [Tooltip("Every popup this router may show. Wired by the kit's Setup Preview Router.")]
    [SerializeField] private UIPopup[] popups = Array.Empty<UIPopup>();
    [SerializeField] private float clickDebounce = 1f;

    /// <summary>
    /// Set while a debounce timer runs; the timer, not a timestamp, clears it.
    /// </summary>
    private bool _clicked;

    /// <summary>The popup shown right now, or null.</summary>
    public UIPopup Current { get; private set; }

    public bool IsActive => Current != null;

    public bool CanClick
    {
        get
        {
            // Each true result starts a timer on unscaled time, so the window also runs while the
            // game is paused.
            if (_clicked) return false;
            _clicked = true;
            Observable.Timer(TimeSpan.FromSeconds(clickDebounce), Scheduler.MainThreadIgnoreTimeScale)
                .Subscribe(_ => _clicked = false)
                .AddTo(this);
            return true;
        }
    }

    private void Awake()
    {
        foreach (var p in popups)
            if (p != null) p.Router = this;
    }

    /// <summary>Looks one up by GameObject name - lets a button carry the target as data.</summary>
    public UIPopup PopupByName(string popupName)
    {
        if (string.IsNullOrEmpty(popupName)) return null;
        foreach (var p in popups)
            if (p != null && p.name == popupName) return p;
        return null;
    }

    /// <summary>Shows <paramref name="popup"/>, hiding whatever is up first.</summary>
    public void Show(UIPopup popup, UIPopupData data = null)
    {
        // Showing the popup already up is a no-op and leaves its data untouched.
        if (popup == null || Current == popup) return;

        if (Current != null)
        {
            var old = Current;
            // Current is cleared before Hide, so the old popup's NotifyHidden on finishing can't
            // clear the newly shown one.
            Current = null;
            old.Hide();
        }

        Current = popup;
        popup.Show(data ?? new UIPopupData());
    }

    /// <summary>Hides the popup on screen, if any.</summary>
    public void HideCurrent(Action onHidden = null)
    {
        if (Current == null) { onHidden?.Invoke(); return; }
        var old = Current;
        Current = null;
        old.Hide(onHidden);
    }

    /// <summary>Called by a popup when it finishes hiding on its own - its close button, the overlay…</summary>
    internal void NotifyHidden(UIPopup popup)
    {
        // Only clears when the finishing popup is still current, so a popup replaced earlier
        // leaves its replacement alone.
        if (Current == popup) Current = null;
    }
}
