using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A popup: a dialog shown over whatever screen is current. The document behind it
/// stays mounted, so dismissing one returns to that same document.
///
/// Open it with <see cref="UITKPopupRouter.Show(UITKPopup, UITKPopupData)"/>.
///
/// Concrete subclasses are MonoBehaviours on the same GameObject as their
/// <see cref="UIDocument"/>.
/// </summary>
public abstract class UITKPopup : MonoBehaviour
{
    /// <summary>USS class present on the popup's root while it is open.</summary>
    public const string OpenClass = "popup--open";

    [Tooltip("Element name in the document. Empty uses the GameObject's name.")]
    [SerializeField] private string popupName;

    [Tooltip("Set for a lazily-instantiated popup; leave empty for one instanced in Home.uxml.")]
    [SerializeField] private VisualTreeAsset template;

    [SerializeField] private Animation animation;

    [SerializeField] private bool closeOnScrimTap = true;

    [SerializeField] private float duration = 0.3f;

    [Tooltip("The dialog waits this long before it arrives, so the scrim reads as its own beat rather than the whole thing appearing at once.")]
    [SerializeField] private float dialogDelay = 0.15f;

    // --- runtime state ---------------------------------------------------------------

    private VisualElement _scrim;
    private VisualElement _dialog;
    private UITKPopupData _data;
    private Sequence _seq;
    private float _scrimAlpha = 1f;

    /// <summary>How the dialog arrives and leaves.</summary>
    public enum Animation
    {
        Scale = 0,
        SlideVertical = 1,
        SlideHorizontal = 2,
    }

    /// <summary>Element name in the popup document; falls back to the GameObject's name.</summary>
    public string PopupName => string.IsNullOrEmpty(popupName) ? name : popupName;

    /// <summary>Set only for a lazily-instantiated popup; <c>null</c> for one instanced in Home.uxml.</summary>
    public VisualTreeAsset Template => template;

    /// <summary>The popup's root element once bound, else <c>null</c>.</summary>
    public VisualElement Root { get; private set; }

    /// <summary>The router that bound this popup, else <c>null</c>.</summary>
    public UITKPopupRouter Router { get; internal set; }

    /// <summary>True from <see cref="Show"/> until the popup is hidden.</summary>
    public bool IsShown { get; private set; }
    protected UITKPopupData CurrentData => _data;

    /// <summary>Called once the popup's document is bound. Override to look up its elements.</summary>
    protected abstract void OnBind(VisualElement root);

    internal void Attach(VisualElement root)
    {
        if (root == null) return;

        // The popup may already be bound to an earlier document; drop that binding first.
        Detach();

        Root = root;
        // Either element may be missing; every tween and restore below checks for null, so a popup
        // with no scrim or dialog still opens and closes.
        _scrim = root.Q<VisualElement>("Scrim");
        _dialog = root.Q<VisualElement>("Dialog");

        // Close on a tap of the scrim.
        if (closeOnScrimTap && _scrim != null) _scrim.RegisterCallback<PointerUpEvent>(_ => Hide());

        // Buttons in the popup follow their NavButton through the router.
        UITKNav.Wire(root, nav => Router?.Follow(nav));

        // Drag-to-paginate carousels (see UITKDragScroll).
        UITKDragScroll.AttachAll(root);

        // Closed until shown; see OpenClass.
        root.RemoveFromClassList(OpenClass);

        // OnBind runs before safe-area tracking starts, so elements a subclass adds or renames
        // there are seen by the first safe-area pass.
        OnBind(root);
        UITKSafeArea.Track(root);
    }

    /// <summary>
    /// Stops whatever this popup was doing when its document leaves, so it does not keep
    /// tweening detached elements.
    /// </summary>
    internal void Detach()
    {
        // Stopping the sequence first keeps a finishing hide from calling Finish on a popup that
        // has just been unbound.
        _seq.Stop();
        _data = null;
        Root = null;
        _scrim = null;
        _dialog = null;

        // The hidden notification and OnHidden fire only when the popup was open, so unbinding a
        // closed popup raises no callbacks.
        if (!IsShown) return;

        IsShown = false;
        Router?.NotifyHidden(this);
        OnHidden();
    }

    /// <summary>
    /// Called after the popup is shown with the data it was opened with. Override to fill
    /// it in.
    /// </summary>
    public virtual void OnShow(UITKPopupData data) { }

    /// <summary>Called once the popup has been hidden.</summary>
    public virtual void OnHidden() { }

    /// <summary>
    /// Opens this popup with the given data and plays its show animation.
    /// Does nothing until the popup is bound to a document.
    /// </summary>
    public void Show(UITKPopupData data)
    {
        // An unbound popup ignores the call, and IsShown stays false, so a later Hide only runs
        // its callback.
        if (Root == null) return;

        // A null argument is replaced with empty data, so Finish and subclasses never see null
        // while the popup is open.
        _data = data ?? new UITKPopupData();
        // Stopping a running hide here drops its Finish, so the popup is not closed right after
        // being reopened.
        var wasAnimating = _seq.isAlive;
        _seq.Stop();

        IsShown = true;
        Root.AddToClassList(OpenClass);
        // Brings the popup above its siblings, so the last popup opened draws on top.
        Root.BringToFront();

        // The scrim's styled opacity is read before it is zeroed below. A zero reading, or one taken
        // while a show or hide was still running, keeps the last stored alpha, so the scrim never
        // fades in to nothing or to a partial value.
        var scrimAlpha = _scrim != null ? _scrim.resolvedStyle.opacity : 0f;
        if (scrimAlpha > 0f && !wasAnimating) _scrimAlpha = scrimAlpha;

        // Unscaled time keeps the animation running while the game's time scale is zero.
        _seq = Sequence.Create(useUnscaledTime: true);

        if (_scrim != null)
        {
            // The scrim starts fully clear so its fade starts from nothing rather than jumping to
            // the styled value.
            _scrim.style.opacity = 0f;
            // The setter re-checks _scrim because Detach can clear it while the tween still runs.
            _seq.Group(Tween.Custom(this, 0f, _scrimAlpha, duration,
                (p, v) => { if (p._scrim != null) p._scrim.style.opacity = v; }, Ease.OutQuad,
                useUnscaledTime: true));
        }

        if (_dialog != null)
        {
            switch (animation)
            {
                case Animation.Scale:
                    // Clears any translate left by another animation mode, so scale grows from the
                    // dialog's resting place.
                    _dialog.style.translate = new Translate(0f, 0f);
                    _dialog.style.scale = new Scale(Vector2.zero);
                    _seq.Group(Tween.Custom(this, 0f, 1f, duration,
                        (p, v) => { if (p._dialog != null) p._dialog.style.scale = new Scale(new Vector2(v, v)); },
                        Ease.OutBack, startDelay: dialogDelay, useUnscaledTime: true));
                    break;

                case Animation.SlideVertical:
                    _dialog.style.scale = new Scale(Vector2.one);
                    // Goes from 1 to 0: at 1 the dialog sits 120% of its height below its resting
                    // place, which is fully off-screen when it starts out inside the view.
                    _seq.Group(Tween.Custom(this, 1f, 0f, duration,
                        (p, v) =>
                        {
                            if (p._dialog != null)
                                p._dialog.style.translate = new Translate(0f, Length.Percent(v * 120f));
                        },
                        Ease.OutCubic, startDelay: dialogDelay, useUnscaledTime: true));
                    break;

                case Animation.SlideHorizontal:
                    _dialog.style.scale = new Scale(Vector2.one);
                    // Negative percent starts the dialog 120% of its width to the left.
                    _seq.Group(Tween.Custom(this, 1f, 0f, duration,
                        (p, v) =>
                        {
                            if (p._dialog != null)
                                p._dialog.style.translate = new Translate(Length.Percent(v * -120f), 0f);
                        },
                        Ease.OutCubic, startDelay: dialogDelay, useUnscaledTime: true));
                    break;
            }
        }

        // OnShow runs right after the tweens start, not after they finish, so subclasses fill in
        // the content while it animates in.
        OnShow(_data);
    }

    /// <summary>
    /// Closes the popup with its animation. Safe to call when it is not shown - the
    /// callback still runs, so a caller sequencing "close, then this" can use the same
    /// path either way.
    /// </summary>
    public void Hide(Action onHidden = null)
    {
        // Not shown: no animation plays, and the data's OnClose is not called, only the callback
        // passed in.
        if (!IsShown)
        {
            onHidden?.Invoke();
            return;
        }

        IsShown = false;
        _seq.Stop();
        _seq = Sequence.Create(useUnscaledTime: true);

        if (_scrim != null)
        {
            // Fades from the scrim's current opacity, so hiding during a show does not jump to
            // full first.
            _seq.Group(Tween.Custom(this, _scrim.resolvedStyle.opacity, 0f, duration,
                (p, v) => { if (p._scrim != null) p._scrim.style.opacity = v; }, Ease.InQuad,
                useUnscaledTime: true));
        }

        if (_dialog != null)
        {
            switch (animation)
            {
                case Animation.Scale:
                    // The hide ignores dialogDelay, so the dialog and scrim leave together.
                    _seq.Group(Tween.Custom(this, 1f, 0f, duration,
                        (p, v) => { if (p._dialog != null) p._dialog.style.scale = new Scale(new Vector2(v, v)); },
                        Ease.InBack, useUnscaledTime: true));
                    break;

                case Animation.SlideVertical:
                    _seq.Group(Tween.Custom(this, 0f, 1f, duration,
                        (p, v) =>
                        {
                            if (p._dialog != null)
                                p._dialog.style.translate = new Translate(0f, Length.Percent(v * 120f));
                        },
                        Ease.InCubic, useUnscaledTime: true));
                    break;

                case Animation.SlideHorizontal:
                    _seq.Group(Tween.Custom(this, 0f, 1f, duration,
                        (p, v) =>
                        {
                            if (p._dialog != null)
                                p._dialog.style.translate = new Translate(Length.Percent(v * -120f), 0f);
                        },
                        Ease.InCubic, useUnscaledTime: true));
                    break;
            }
        }

        // The callback runs after the grouped tweens, so Finish waits for the longest one.
        _seq.ChainCallback(this, p => p.Finish(onHidden));
    }

    private void Finish(Action onHidden)
    {
        // Clears the flag again for a call that did not come through Hide.
        IsShown = false;
        _seq.Stop();
        RestoreVisualState();
        Root?.RemoveFromClassList(OpenClass);
        Router?.NotifyHidden(this);

        // _data is cleared before the callbacks run, so a callback that reopens this popup keeps
        // its new data.
        var data = _data;
        _data = null;

        // Order: the subclass hook, then the data's OnClose, then the Hide caller's callback.
        OnHidden();
        data?.OnClose?.Invoke();
        onHidden?.Invoke();
    }

    /// <summary>
    /// Puts the scrim and dialog back in their resting state, so a tween stopped midway
    /// does not leave them where it stopped.
    /// </summary>
    private void RestoreVisualState()
    {
        // Checks for a panel so style is written only to elements still in a live document.
        if (_scrim != null && _scrim.panel != null) _scrim.style.opacity = _scrimAlpha;

        if (_dialog == null || _dialog.panel == null) return;

        _dialog.style.scale = new Scale(Vector2.one);
        _dialog.style.translate = new Translate(0f, 0f);
    }

    private void OnDisable()
    {
        // A disabled popup stops tweening and is put back at rest, but stays marked open.
        _seq.Stop();
        RestoreVisualState();
    }
}
