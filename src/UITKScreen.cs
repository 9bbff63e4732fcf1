using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A screen: one full-screen document, swapped in one at a time and kept mounted while
/// current so reopening it is instant.
///
/// Concrete subclasses are <c>MonoBehaviour</c>s on the same GameObject as their
/// <see cref="UIDocument"/>.
/// </summary>
public abstract class UITKScreen : MonoBehaviour
{
    /// <summary>
    /// Router-set USS class on the current screen's root.
    /// </summary>
    public const string CurrentClass = "screen--current";

    // --- authoring -----------------------------------------------------------------

    [Tooltip("Element name in the document. Empty uses the GameObject's name, which is how every screen is authored - the two must match or the router cannot find it.")]
    [SerializeField] private string screenName;

    [Tooltip("Set for a lazily-instantiated screen; leave empty for one instanced in Home.uxml.")]
    [SerializeField] private VisualTreeAsset template;

    [Tooltip("Whether the top bar is up while this screen is current. Off for sign-in and for anything shown before there is a session to put in it.")]
    [SerializeField] private bool showsTopBar = true;

    // --- API -----------------------------------------------------------------------

    /// <summary>
    /// The name the router matches on: the <c>screenName</c> field, falling back to
    /// this GameObject's name.
    /// </summary>
    public string ScreenName => string.IsNullOrEmpty(screenName) ? name : screenName;

    /// <summary>
    /// Set only for a lazily-instantiated screen; <c>null</c> for one instanced in
    /// Home.uxml.
    /// </summary>
    public VisualTreeAsset Template => template;

    /// <summary>Whether the top bar stays visible while this screen is current.</summary>
    public bool ShowsTopBar => showsTopBar;

    /// <summary>The screen's root element once bound, else <c>null</c>.</summary>
    public VisualElement Root { get; private set; }

    /// <summary>The router that bound this screen, else <c>null</c>.</summary>
    public UITKScreenRouter Router { get; internal set; }

    /// <summary>True while this screen is the router's current screen.</summary>
    public bool IsShown { get; internal set; }

    /// <summary>
    /// Called once the document is bound. One-time setup goes here rather than in
    /// <see cref="OnShown"/>, which runs every time the screen comes back into view.
    /// </summary>
    protected abstract void OnBind(VisualElement root);

    internal void Attach(VisualElement root)
    {
        if (root == null) return;

        Root = root;
        // The screen starts with the class off; only the router marks it current.
        root.RemoveFromClassList(CurrentClass);

        // Buttons on the screen follow their NavButton through the router.
        UITKNav.Wire(root, nav => Router?.Follow(nav));

        // Drag-to-paginate carousels (see UITKDragScroll).
        UITKDragScroll.AttachAll(root);

        OnBind(root);
        UITKSafeArea.Track(root);
    }

    internal void Detach()
    {
        // OnHidden fires only if the screen was current, so work started in OnShown is stopped
        // before Root is cleared.
        if (IsShown)
        {
            IsShown = false;
            OnHidden();
        }

        Root = null;
    }

    /// <summary>Called after the screen becomes the current one. Override to start per-show work.</summary>
    public virtual void OnShown() { }

    /// <summary>Called after the screen is hidden. Override to stop per-show work.</summary>
    public virtual void OnHidden() { }
}
