using System;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Puts a UI Toolkit kit's screens to work: shows one, and <b>fades to the next by opacity</b>.
///
/// The fade runs on unscaled time, so it keeps playing on top of a paused scene.
/// </summary>
public class UITKScreenRouter
{
    private readonly List<UITKScreen> _screens;
    private readonly VisualElement _blocker;
    private readonly UITKPopupRouter _popups;
    private readonly float _fadeDuration;
    private readonly float _clickDebounce;
    private readonly Func<UITKScreen, VisualElement> _materialise;
    private readonly List<UITKScreen> _back = new List<UITKScreen>();
    private float _lastClickAt = float.NegativeInfinity;
    private Sequence _seq;

    /// <summary>
    /// materialise builds a screen's Root when it has none; left null, screens without a Root are
    /// skipped by Build rather than built.
    /// </summary>
    public UITKScreenRouter(IReadOnlyList<UITKScreen> screens, VisualElement blocker,
        UITKPopupRouter popups, float fadeDuration, float clickDebounce,
        Func<UITKScreen, VisualElement> materialise = null)
    {
        _screens = new List<UITKScreen>(screens);
        _blocker = blocker;
        _popups = popups;
        _fadeDuration = fadeDuration;
        _clickDebounce = clickDebounce;
        _materialise = materialise;

        foreach (var s in _screens)
            if (s != null) s.Router = this;

        // The blocker starts hidden, so clicks reach the first screen until a fade raises it.
        ShowBlocker(false);
    }

    public IReadOnlyList<UITKScreen> Screens => _screens;

    /// <summary>The screen on screen.</summary>
    public UITKScreen Current { get; private set; }

    /// <summary>
    /// A default Sequence is not alive, so this is false before the first fade and after one ends
    /// or is stopped.
    /// </summary>
    public bool IsSwitching => _seq.isAlive;

    public bool CanGoBack => _back.Count > 0;

    public event Action<UITKScreen> CurrentChanged;

    /// <summary>
    /// True only once per debounce window, so a nav press is refused while another one has
    /// just been taken.
    /// </summary>
    public bool CanClick
    {
        get
        {
            // Reading CanClick consumes the window: a true result stamps the time, so two reads in
            // one press refuse the second. With a debounce of 0.5, a press at 10.0 is taken and
            // one at 10.3 refused.
            if (Time.unscaledTime - _lastClickAt < _clickDebounce) return false;
            _lastClickAt = Time.unscaledTime;
            return true;
        }
    }

    /// <summary>A screen by its element name - how nav buttons bind to screens.</summary>
    public UITKScreen ScreenByName(string screenName)
    {
        if (string.IsNullOrEmpty(screenName)) return null;
        foreach (var s in _screens)
            if (s != null && s.ScreenName == screenName) return s;
        return null;
    }

    /// <summary>Carries out a clicked nav button.</summary>
    public void Follow(NavButton nav)
    {
        if (nav == null) return;

        switch (nav.kind)
        {
            case NavKind.ClosePopup:
                // The popup router keeps its own debounce, separate from this router's window.
                if (_popups != null && _popups.CanClick) _popups.HideCurrent();
                break;

            case NavKind.Popup:
            {
                var p = _popups != null ? _popups.PopupByName(nav.target) : null;
                if (p == null) Missing(nav, "popup");
                else if (_popups.CanClick) _popups.Show(p);
                break;
            }

            case NavKind.Back:
                if (CanClick) Back();
                break;

            case NavKind.Scene:
                if (string.IsNullOrEmpty(nav.target)) Missing(nav, "scene");
                else if (CanClick) LoadingOverlay.Instance?.LoadScene(nav.target);
                break;

            default:
            {
                var s = ScreenByName(nav.target);
                if (s == null) { Missing(nav, "screen"); break; }
                if (!CanClick) break;

                // Tab clears history; any other screen kind goes through ChangeScreen and is
                // remembered.
                if (nav.kind == NavKind.Tab) ShowTab(s);
                else ChangeScreen(s);
                break;
            }
        }
    }

    /// <summary>Shows a screen at once, cutting off any fade in progress.</summary>
    public void ShowImmediate(UITKScreen screen)
    {
        if (!Build(screen)) return;

        // Stopping the sequence drops the fade's Finish callback, so the loop below settles every
        // screen's class, opacity and shown flag itself.
        _seq.Stop();
        ShowBlocker(false);

        foreach (var s in _screens)
        {
            if (s == null || s.Root == null) continue;
            bool on = s == screen;
            s.Root.EnableInClassList("screen--current", on);
            // Opacity is reset on every screen because a stopped fade can leave the old screen
            // part-dimmed.
            s.Root.style.opacity = 1f;
            if (!on && s.IsShown)
            {
                s.IsShown = false;
                s.OnHidden();
            }
        }

        Current = screen;
        if (!screen.IsShown)
        {
            screen.IsShown = true;
            screen.OnShown();
        }
        CurrentChanged?.Invoke(screen);
    }

    /// <summary>Fades to <paramref name="next"/>.</summary>
    public void ChangeScreen(UITKScreen next, bool remember = true)
    {
        // A request arriving mid-fade is dropped, not queued; the caller's CanClick window is
        // already spent.
        if (IsSwitching || Current == next) return;
        if (!Build(next)) return;
        // With nothing on screen to fade from, the switch is instant.
        if (Current == null || Current.Root == null) { ShowImmediate(next); return; }

        // An open popup belongs to the screen being left.
        _popups?.HideCurrent();
        ShowBlocker(true);

        var old = Current;
        // Back passes remember false so stepping back doesn't push the screen being left and loop.
        if (remember) Push(old);

        // The new screen goes UNDER: the one it replaces is brought to the front, so that screen
        // still covers the page while it dims.
        next.Root.style.opacity = 1f;
        next.Root.AddToClassList("screen--current");
        old.Root.BringToFront();
        // The fading screen ignores input so clicks during the fade can't land on it.
        old.Root.pickingMode = PickingMode.Ignore;

        // The route is live at once - anything reading it follows the fade.
        Current = next;
        next.IsShown = true;
        next.OnShown();
        CurrentChanged?.Invoke(next);

        // Stops a leftover sequence; IsSwitching already returned above if one was alive.
        _seq.Stop();
        _seq = Sequence.Create(useUnscaledTime: true)
            .Chain(Tween.Custom(this, 1f, 0f, _fadeDuration, (r, v) =>
            {
                if (old.Root != null) old.Root.style.opacity = v;
            }, Ease.OutQuad, useUnscaledTime: true))
            .ChainCallback(this, r => r.Finish(old));
    }

    /// <summary>
    /// Goes to a tab. Clears history - tabs don't step back.
    /// </summary>
    public void ShowTab(UITKScreen tab)
    {
        // Cleared before switching, so the screen being left is never pushed either.
        _back.Clear();
        if (Current == null) ShowImmediate(tab);
        else ChangeScreen(tab, remember: false);
    }

    /// <summary>
    /// Gives the screen its element if it has none yet, and reports whether it's ready.
    /// A screen with no Root is skipped, never crashed on.
    /// </summary>
    private bool Build(UITKScreen screen)
    {
        if (screen == null) return false;
        if (screen.Root == null) _materialise?.Invoke(screen);
        return screen.Root != null;
    }

    public bool Back()
    {
        // ChangeScreen drops a request while a fade runs, so the entry is kept for a later Back.
        if (IsSwitching) return false;

        // Entries whose Root is gone are discarded until a usable one is found; returns false when
        // history runs out.
        while (_back.Count > 0)
        {
            var prev = _back[_back.Count - 1];
            _back.RemoveAt(_back.Count - 1);
            if (prev == null || prev.Root == null) continue;
            ChangeScreen(prev, remember: false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Re-applies the current screen at once, for when elements were rebuilt under it.
    /// </summary>
    internal void Rebind()
    {
        _seq.Stop();
        ShowBlocker(false);
        if (Current != null) ShowImmediate(Current);
    }

    private void Finish(UITKScreen old)
    {
        // Restores the old screen to full opacity and input, with only the current class removed,
        // so it is ready to be shown again.
        if (old != null && old.Root != null)
        {
            old.Root.RemoveFromClassList("screen--current");
            old.Root.style.opacity = 1f;
            old.Root.pickingMode = PickingMode.Position;
        }
        if (old != null && old.IsShown)
        {
            old.IsShown = false;
            old.OnHidden();
        }
        ShowBlocker(false);
    }

    private void Push(UITKScreen screen)
    {
        if (screen == null) return;
        // Removing first keeps each screen in history at most once, moved to the top.
        _back.Remove(screen);
        _back.Add(screen);
        // History is capped at 8; the oldest entry drops off first.
        if (_back.Count > 8) _back.RemoveAt(0);
    }

    private void ShowBlocker(bool on)
    {
        if (_blocker == null) return;
        // The blocker rides above the page, so it's only shown while a fade holds it up.
        _blocker.EnableInClassList("is-hidden", !on);
        // BringToFront keeps the blocker above both screens, including the old one brought forward
        // during the fade.
        if (on) _blocker.BringToFront();
    }

    private static void Missing(NavButton nav, string what)
    {
        Debug.LogWarning($"NavButton '{nav.name}': no {what} called '{nav.target}'.");
    }
}
