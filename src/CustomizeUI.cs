using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The one UI document of the game.
///
/// Every screen and popup is one element inside this document, so the whole interface
/// is built from a single place. This component:
///
///   1. finds each <see cref="UITKScreen"/> / <see cref="UITKPopup"/> under this object and
///      attaches it to the element of the same name;
///   2. rebuilds them whenever the panel renderer reports a new version of the document;
///   3. creates the <see cref="UITKScreenRouter"/> and <see cref="UITKPopupRouter"/> and
///      shows the entry screen, or the screen that was open before the rebuild.
/// </summary>
[RequireComponent(typeof(PanelRenderer))]
public class CustomizeUI : MonoBehaviour, IUITKHost
{
    public static CustomizeUI Instance { get; private set; }

    [SerializeField] private string entryScreen = "Customize";
    [SerializeField] private float fadeDuration = 0.35f;
    [SerializeField] private float clickDebounce = 0.30f;

    public UITKScreenRouter Router { get; private set; }
    public UITKPopupRouter Popups { get; private set; }

    private PanelRenderer _ui;
    private PanelRenderer.VersionedUIReloadCallback _onUIReload;
    /// <summary>
    /// -1 never equals a reported version, so the first reload after enabling always builds.
    /// </summary>
    private int _builtVersion = -1;
    private VisualElement _screensLayer;
    private UITKScreen[] _screens = System.Array.Empty<UITKScreen>();
    private UITKPopup[] _popups = System.Array.Empty<UITKPopup>();

    private void Awake()
    {
        _ui = GetComponent<PanelRenderer>();
        Instance = this;
        LoadingOverlay.EnsureExists();
    }

    private void OnEnable()
    {
        // One delegate instance is kept so that unregistering removes the same callback that was
        // registered.
        if (_onUIReload == null)
            _onUIReload = OnUIReload;
        _ui.RegisterUIReloadCallback(_onUIReload);
    }

    private void OnDisable()
    {
        if (_ui != null && _onUIReload != null)
            _ui.UnregisterUIReloadCallback(_onUIReload);

        // so the next reload builds again instead of being skipped as already built
        _builtVersion = -1;

        // Screens and popups let go of their elements so a later build can attach them to fresh
        // ones.
        foreach (var s in _screens)
            if (s != null) s.Detach();
        foreach (var p in _popups)
            if (p != null) p.Detach();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void OnUIReload(PanelRenderer ui, VisualElement root, int version)
    {
        // build only when there is a root and this version has not been built yet
        if (root == null || version == _builtVersion)
            return;
        _builtVersion = version;
        Build(root);
    }

    private void Build(VisualElement root)
    {
        _screensLayer = root.Q<VisualElement>("Screens");

        UITKQuality.Apply(root);

        // press feedback for every Button in the document
        UITKButtonFeedback.Attach(root);

        // Inactive objects are included so a screen or popup whose object is switched off still
        // gets attached.
        _screens = GetComponentsInChildren<UITKScreen>(includeInactive: true);
        _popups = GetComponentsInChildren<UITKPopup>(includeInactive: true);

        // to return to whatever was open before the rebuild
        var remembered = Router?.Current?.ScreenName;

        // Detaching every one first means none keeps an element from the previous version of the
        // document.
        foreach (var s in _screens) s.Detach();
        foreach (var p in _popups) p.Detach();

        // screens without a Template use an element already in the document; the ones with
        // one are created by the router when they are first shown
        foreach (var screen in _screens)
        {
            if (screen.Template != null) continue;

            var element = root.Q<VisualElement>(screen.ScreenName);
            if (element == null)
                Debug.LogWarning($"{nameof(CustomizeUI)}: no element called '{screen.ScreenName}' in the document.", screen);
            else
                screen.Attach(element);
        }

        var popupLayer = root.Q<VisualElement>("Popups");
        foreach (var popup in _popups)
        {
            // A popup with a Template gets a fresh copy under the Popups layer, named after the
            // popup so it can be found by name.
            var element = popup.Template != null
                ? UITKTemplates.Instantiate(popup.Template, popupLayer, popup.PopupName)
                : root.Q<VisualElement>(popup.PopupName);

            if (element == null)
                Debug.LogWarning($"{nameof(CustomizeUI)}: no element called '{popup.PopupName}' in the document.", popup);
            else
                popup.Attach(element);
        }

        // The popup router is built first because the screen router takes it as an argument.
        Popups = new UITKPopupRouter(_popups, 1f);

        // a screen with a Template is materialised into the screens layer when it is shown
        Router = new UITKScreenRouter(_screens, root.Q<VisualElement>("Blocker"),
            Popups, fadeDuration, clickDebounce,
            screen => UITKTemplates.Materialise(screen, _screensLayer));

        // Binding back to the screen router closes the loop between the two routers.
        Popups.Bind(Router);

        // A remembered screen that no longer exists falls back to the entry screen.
        var resume = remembered != null ? Router.ScreenByName(remembered) : null;
        var first  = resume ?? Router.ScreenByName(entryScreen);
        if (first == null)
        {
            Debug.LogError($"{nameof(CustomizeUI)}: no screen called '{entryScreen}' under this object, so there is nothing to show.", this);
            return;
        }

        // Shown without the fade, so a rebuild does not play a transition.
        Router.ShowImmediate(first);
    }
}
