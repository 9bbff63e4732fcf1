using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Routes UITK popups: one open at a time, and opening a second closes the first.
///
/// Popups stay mounted in the document on top of whatever screen is current.
/// </summary>
public class UITKPopupRouter
{
    private readonly List<UITKPopup> _popups;

    private readonly float _clickDebounce;
    private UITKScreenRouter _screens;
    /// <summary>
    /// Negative infinity lets the first click always pass.
    /// </summary>
    private float _lastClickAt = float.NegativeInfinity;

    /// <summary>
    /// Popups discovered on the document, in a fixed order so scripts can refer to one by
    /// index without depending on sibling order in the document.
    /// </summary>
    public IReadOnlyList<UITKPopup> Popups => _popups;

    /// <summary>The popup currently open, or null if none is.</summary>
    public UITKPopup Current { get; private set; }

    public bool IsActive => Current != null;

    /// <summary>
    /// <c>false</c> while inside the post-click window; otherwise starts a new window and
    /// returns <c>true</c>. A popup button calls this before it acts.
    /// </summary>
    public bool CanClick
    {
        get
        {
            // With the default 1 s window, a click at 10.2 s blocks clicks until 11.2 s. Every
            // true read restarts the window, so read it once per action.
            if (Time.unscaledTime - _lastClickAt < _clickDebounce) return false;
            _lastClickAt = Time.unscaledTime;
            return true;
        }
    }

    public UITKPopupRouter(IReadOnlyList<UITKPopup> popups, float clickDebounce = 1f)
    {
        // The list is copied, so later changes to the caller's list have no effect here.
        _popups = new List<UITKPopup>(popups);
        _clickDebounce = clickDebounce;

        foreach (var p in _popups)
        {
            if (p != null) p.Router = this;
        }
    }

    internal void Bind(UITKScreenRouter screens) => _screens = screens;

    public UITKPopup PopupByName(string popupName)
    {
        if (string.IsNullOrEmpty(popupName)) return null;

        foreach (var p in _popups)
        {
            if (p != null && p.PopupName == popupName) return p;
        }
        return null;
    }

    public void Show(UITKPopup popup, UITKPopupData data = null)
    {
        // Showing the popup already open does nothing and does not replace its data; nor does
        // showing one not bound to a document, which could not open.
        if (popup == null || Current == popup || popup.Root == null) return;

        // A new open replaces the current one rather than stacking.
        if (Current != null)
        {
            var previous = Current;
            // Current is cleared before Hide, so NotifyHidden from the old popup cannot clear the
            // new one set below.
            Current = null;
            previous.Hide();
        }

        Current = popup;
        popup.Show(data ?? new UITKPopupData());
    }

    public void Show(string popupName, UITKPopupData data = null)
    {
        var popup = PopupByName(popupName);
        if (popup == null)
        {
            Debug.LogWarning("UITKPopupRouter: no popup called '" + popupName + "'.");
            return;
        }

        Show(popup, data);
    }

    /// <summary>
    /// Hides the current popup. The callback runs once it is hidden, or at once if none
    /// is open.
    /// </summary>
    public void HideCurrent(System.Action onHidden = null)
    {
        if (Current == null)
        {
            onHidden?.Invoke();
            return;
        }

        var previous = Current;
        Current = null;
        previous.Hide(onHidden);
    }

    internal void Follow(NavButton nav) => _screens?.Follow(nav);

    internal void NotifyHidden(UITKPopup popup)
    {
        // Only the current popup clears it, so a late hide of a replaced popup leaves the newer
        // one in place.
        if (Current == popup) Current = null;
    }

    /// <summary>
    /// The document has left, taking whatever was open with it; forget the current popup.
    /// </summary>
    internal void Rebind() => Current = null;
}
