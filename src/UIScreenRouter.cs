using System;
using PrimeTween;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Single-screen-at-a-time router, faded. Owns the click debounce, the raycast blocker, and
/// the optional loading interstitial.
///
/// A menu can hold several screens, but the player is only ever looking at one: <see cref="ChangeScreen"/>
/// fades the current screen out and the next one in over the same spot, so the scene is never
/// empty mid-switch. While one is in flight the blocker eats every click - a player can't
/// start a second transition by mashing a button.
/// </summary>
public class UIScreenRouter : MonoBehaviour
{
    [Tooltip("Every screen this router may show. Wired by the kit's Setup Preview Router.")]
    [SerializeField]
    private UIScreen[] screens = Array.Empty<UIScreen>();

    [Tooltip("Optional. Any open popup is hidden before a screen change.")]
    [SerializeField]
    private UIPopupRouter popups;

    [Header("Timing")]
    [SerializeField]
    private float fadeDuration = 0.5f;

    [SerializeField]
    private float loadingDuration = 1.5f;

    [SerializeField]
    private float clickDebounce = 0.5f;

    [Tooltip("Full-screen raycast catcher, active only while a switch is in flight.")]
    [SerializeField]
    private GameObject blocker;

    [Header("Loading interstitial (optional)")]
    [SerializeField]
    private UIScreen loadingScreen;

    [SerializeField]
    private Image loadingFill;

    private Sequence _seq;
    private bool _clicked;

    /// <summary>Every screen this router may show.</summary>
    public System.Collections.Generic.IReadOnlyList<UIScreen> Screens => screens;

    public UIScreen Current { get; private set; }
    public UIScreen Previous { get; private set; }

    /// <summary>True while a screen change is in flight. Nothing interactive should start until it ends.</summary>
    public bool IsSwitching => _seq.isAlive;

    /// <summary>Fires after a switch fully lands (old screen hidden, new screen shown).</summary>
    public event Action<UIScreen> CurrentChanged;

    /// <summary>True once per click; false again until the debounce has elapsed.</summary>
    public bool CanClick
    {
        get
        {
            // Returns false without starting a new timer, so a held or mashed click cannot extend
            // the cooldown; only the first read in each window arms it.
            if (_clicked) return false;
            _clicked = true;
            // Unscaled main-thread timer, so the cooldown still ends while Time.timeScale is 0.
            // AddTo ties it to this object, so destroying the router drops the pending reset.
            Observable.Timer(TimeSpan.FromSeconds(clickDebounce), Scheduler.MainThreadIgnoreTimeScale)
                .Subscribe(_ => _clicked = false)
                .AddTo(this);
            return true;
        }
    }

    private void Awake()
    {
        // Every screen gets a back-reference here, before any Start runs, so screens can reach the
        // router from their own lifecycle.
        foreach (var screen in screens)
            if (screen != null)
                screen.Router = this;
        if (loadingScreen != null) loadingScreen.Router = this;
        // Starts inactive so nothing is blocked until the first animated switch.
        if (blocker != null) blocker.SetActive(false);
    }

    /// <summary>Snap to a screen with no transition. For startup, where there is nothing to fade from.</summary>
    public void ShowImmediate(UIScreen screen)
    {
        if (screen == null) return;
        // Kills any switch in flight; its remaining callbacks never run, so Finish for that switch
        // is skipped and the blocker and the loading interstitial are cleared by hand.
        _seq.Stop();
        if (blocker != null) blocker.SetActive(false);
        if (loadingScreen != null && loadingScreen != screen) loadingScreen.gameObject.SetActive(false);
        foreach (var s in screens)
            if (s != null) s.gameObject.SetActive(s == screen);
        // Resets alpha and interactivity in case the screen was left half-faded by a stopped
        // switch.
        Restore(screen);
        screen.gameObject.SetActive(true);
        Previous = Current;
        Current = screen;
        screen.OnShown();
        CurrentChanged?.Invoke(screen);
    }

    public void ChangeScreen(UIScreen screen, bool viaLoading = false)
    {
        // Ignores the request while a switch is running or when the target is already showing, so
        // repeated calls are harmless.
        if (screen == null || IsSwitching || Current == screen) return;
        // With nothing on screen there is nothing to fade out, so the first screen is snapped in.
        if (Current == null)
        {
            ShowImmediate(screen);
            return;
        }
        // Falls back to a plain fade when the interstitial is not fully wired, rather than
        // failing.
        if (viaLoading && (loadingScreen == null || loadingFill == null)) viaLoading = false;

        if (popups != null) popups.HideCurrent();
        if (blocker != null) blocker.SetActive(true);

        var old = Current;
        // On top for the whole fade - otherwise the new screen would draw over it mid-dissolve.
        old.transform.SetAsLastSibling();
        // The old screen stops taking input at once, even though it stays visible until its fade
        // ends.
        old.Group.blocksRaycasts = false;
        old.Group.interactable = false;

        if (!viaLoading)
        {
            // The next screen sits fully opaque underneath; only the old one fades, so the spot is
            // never empty.
            Restore(screen);
            screen.gameObject.SetActive(true);
            _seq = Sequence.Create()
                .Chain(Tween.Alpha(old.Group, 0f, fadeDuration))
                .ChainCallback(this, r => r.Finish(old, screen));
            return;
        }

        // The interstitial covers the swap: the old screen fades and is hidden, the bar fills,
        // the new screen is shown underneath, then the interstitial fades out.
        var load = loadingScreen;
        // Placed last among siblings so the bar draws above both the old and the new screen.
        Restore(load);
        load.transform.SetAsLastSibling();
        load.gameObject.SetActive(true);
        loadingFill.fillAmount = 0f;

        _seq = Sequence.Create()
            .Chain(Tween.Alpha(old.Group, 0f, fadeDuration))
            .ChainCallback(this, r =>
            {
                // Hidden here, not in Finish, so it is already gone before the bar starts filling;
                // Finish hides it again, which does nothing extra.
                old.gameObject.SetActive(false);
                Restore(old);
            })
            .Chain(Tween.UIFillAmount(loadingFill, 0f, 1f, loadingDuration, Ease.InOutSine))
            .ChainCallback(this, r =>
            {
                Restore(screen);
                screen.gameObject.SetActive(true);
                // Moved to the top again because activating the next screen does not reorder it,
                // keeping the bar above it while it fades.
                load.transform.SetAsLastSibling();
            })
            .Chain(Tween.Alpha(load.Group, 0f, fadeDuration))
            .ChainCallback(this, r =>
            {
                load.gameObject.SetActive(false);
                Restore(load);
                r.Finish(old, screen);
            });
    }

    /// <summary>Lookup by name, including the loading screen.</summary>
    public UIScreen ScreenByName(string screenName)
    {
        if (string.IsNullOrEmpty(screenName)) return null;
        foreach (var s in screens)
            if (s != null && s.name == screenName) return s;
        // The loading screen is checked last, so a regular screen with the same name wins.
        return loadingScreen != null && loadingScreen.name == screenName ? loadingScreen : null;
    }

    public void Back()
    {
        // Previous is updated by every switch, so repeated Back calls toggle between the last two
        // screens rather than walking a history.
        if (Previous != null) ChangeScreen(Previous);
    }

    private void Finish(UIScreen old, UIScreen next)
    {
        if (old != null)
        {
            old.gameObject.SetActive(false);
            Restore(old);
            // OnHidden runs after the object is inactive and its group reset, so the screen is
            // ready for its next show.
            old.OnHidden();
        }
        Previous = old;
        Current = next;
        // The switch has landed: the sequence is let go here, in its last callback, so listeners see IsSwitching false.
        _seq = default;
        if (blocker != null) blocker.SetActive(false);
        // Runs before CurrentChanged, so listeners see a screen that has already handled its own
        // show.
        next.OnShown();
        CurrentChanged?.Invoke(next);
    }

    private static void Restore(UIScreen s)
    {
        if (s == null || s.Group == null) return;
        s.Group.alpha = 1f;
        s.Group.blocksRaycasts = true;
        s.Group.interactable = true;
    }

    private void OnDisable()
    {
        // Stopping the sequence skips Finish, so Current stays on the old screen and the blocker
        // must be cleared here.
        _seq.Stop();
        if (blocker != null) blocker.SetActive(false);
    }
}
