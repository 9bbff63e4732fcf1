using UnityEngine;
using UnityEngine.UI;
using UniRx;

/// <summary>
/// Puts a kit's screens to work. Put one on every button that should move between screens or
/// pop a popup, and choose what it does.
/// </summary>
[RequireComponent(typeof(Button))]
public class UINavLink : MonoBehaviour
{
    public enum Kind
    {
        /// <summary>Go to another UIScreen.</summary>
        Screen,
        /// <summary>Go to another UIScreen, flagged for the loading route.</summary>
        ScreenViaLoading,
        /// <summary>Show a UIPopup.</summary>
        Popup,
        /// <summary>Go to whatever screen was shown before this one.</summary>
        Back,
        /// <summary>Hide the popup that's on screen.</summary>
        ClosePopup
    }

    [SerializeField] private Kind kind;
    [Tooltip("Screen or popup GameObject name. Unused by Back and ClosePopup.")]
    [SerializeField] private string target;

    private UIScreenRouter _router;
    private UIPopupRouter _popups;

    public Kind Action => kind;
    public string Target => target;

    private void Start()
    {
        // GetComponentInParent rather than FindAnyObjectByType - scenes with several kit canvases
        // must not grab the other canvas's router.
        _router = GetComponentInParent<UIScreenRouter>(true);
        _popups = GetComponentInParent<UIPopupRouter>(true);
        if (_router == null && _popups == null)
        {
            Debug.LogWarning($"UINavLink on '{name}': no router above it, so this button does nothing.", this);
            return;
        }

        // AddTo ties the subscription to this object's lifetime.
        GetComponent<Button>().OnClickAsObservable().Subscribe(_ => Follow()).AddTo(this);
    }

    private void Follow()
    {
        switch (kind)
        {
            case Kind.ClosePopup:
                if (_popups != null && _popups.CanClick) _popups.HideCurrent();
                break;

            case Kind.Popup:
                var popup = _popups != null ? _popups.PopupByName(target) : null;
                if (popup == null) Missing("popup");
                else if (_popups.CanClick) _popups.Show(popup);
                break;

            case Kind.Back:
                // The router's CanClick is read only when a router exists, so no debounce window
                // is spent otherwise.
                if (_router != null && _router.CanClick) _router.Back();
                break;

            default:
                var screen = _router != null ? _router.ScreenByName(target) : null;
                if (screen == null) { Missing("screen"); break; }
                // The second argument is viaLoading: only ScreenViaLoading goes through the loading
                // interstitial; plain Screen fades straight across.
                if (_router.CanClick) _router.ChangeScreen(screen, kind == Kind.ScreenViaLoading);
                break;
        }
    }

    private void Missing(string what) =>
        Debug.LogWarning($"UINavLink on '{name}': no {what} called '{target}'.", this);
}
