using UnityEngine;
using UnityEngine.UI;
using UniRx;

/// <summary>
/// Base class for a kit screen and the common hook for anything on the way in/out.
/// A screen is one alternative that the router shows at a time - the kit switches them
/// instead of juggling Unity scenes.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class UIScreen : MonoBehaviour
{
    [Tooltip("Optional. Tapping it goes back to the previous screen.")]
    [SerializeField] private Button closeButton;

    public CanvasGroup Group { get; private set; }
    public UIScreenRouter Router { get; internal set; }

    protected virtual void Awake()
    {
        // The CanvasGroup is guaranteed by RequireComponent, so Group is never null after Awake.
        Group = GetComponent<CanvasGroup>();
    }

    protected virtual void Start()
    {
        if (closeButton != null)
            closeButton.OnClickAsObservable()
                .Subscribe(_ =>
                {
                    // Same re-entry guard the popup close uses: a press right after another
                    // navigation is refused rather than calling Router.Back() on top of it.
                    if (Router != null && Router.CanClick) Router.Back();
                })
                .AddTo(this);
    }

    /// <summary>Called when the screen is shown.</summary>
    public virtual void OnShown() { }

    /// <summary>Called when the screen is hidden.</summary>
    public virtual void OnHidden() { }
}
