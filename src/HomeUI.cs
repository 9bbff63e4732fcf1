using System;
using System.Linq;
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.UIElements;
using Mirror;

/// <summary>
/// The front door, and the whole of what the player sees before a match.
/// 
/// Builds the menu from the document each time the panel reloads: attaches the screens and popups,
/// creates the routers, wires the navigation and the top bar, and binds the 3D stage when it is
/// active. On the first build it decides whether to show the sign-in screen or the home screen,
/// and checks a cached session against the server.
/// </summary>
[RequireComponent(typeof(PanelRenderer))]
public class HomeUI : MonoBehaviour, IUITKHost
{
    public static HomeUI Instance { get; private set; }

    [Tooltip("Screen shown when there is a session.")]
    [SerializeField] string homeScreen = "StartGame";

    [Tooltip("Screen shown when there is not one.")]
    [SerializeField] string signInScreen = "SignIn";

    [Tooltip("The looping menu video, rendered by VidPlayer. Shown as the document's backdrop; leave empty to fall back to whatever the style sheet paints.")]
    [SerializeField] RenderTexture menuVideo;

    [Tooltip("Where REQUEUE on a match result lands: the queue for the mode just played.")]
    [SerializeField] string queueScreen = "Searching";

    [Tooltip("The 3D stage behind the menu. While it is active the film is hidden and the stage's cameras follow the screens; leave empty, or switch it off, to bring the film back.")]
    [SerializeField] HomeStage stage;

    [SerializeField] float fadeDuration = 0.5f;
    [SerializeField] float clickDebounce = 0.5f;

    public UITKScreenRouter Router { get; private set; }
    public UITKPopupRouter  Popups { get; private set; }

    public HomeTopBar TopBar { get; private set; }

    public const string StageClass = "home--stage";

    PanelRenderer _ui;
    int _builtVersion = -1;
    PanelRenderer.VersionedUIReloadCallback _onUIReload;

    UITKScreen[] _screens = Array.Empty<UITKScreen>();
    UITKPopup[]  _popups  = Array.Empty<UITKPopup>();

    bool _started;

    VisualElement _root, _screensLayer;

    void Awake()
    {
        _ui = GetComponent<PanelRenderer>();

        // A game server runs no menu: the panel and this component are switched off and Instance
        // is never set.
        if (GameServerBootstrap.IsGameServer)
        {
            _ui.enabled = false;
            enabled     = false;
            return;
        }

        Instance = this;
        LoadingOverlay.EnsureExists();
    }

    void Start()
    {
        _started = true;
        DecideEntryIfNeeded();
    }

    void OnEnable()
    {
        // One delegate is kept so the same instance can be unregistered in OnDisable.
        _onUIReload ??= OnUIReload;
        _ui.RegisterUIReloadCallback(_onUIReload);

        MatchmakingService.OnError += HandleMatchmakingError;
        AuthFlow.Completed         += HandleAuthCompleted;
    }

    void OnDisable()
    {
        MatchmakingService.OnError -= HandleMatchmakingError;
        AuthFlow.Completed         -= HandleAuthCompleted;

        if (_ui != null && _onUIReload != null) _ui.UnregisterUIReloadCallback(_onUIReload);

        // Forces a full rebuild on re-enable, since the reload callback skips a version already
        // built.
        _builtVersion = -1;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void OnUIReload(PanelRenderer ui, VisualElement root, int version)
    {
        // The panel may report the same version again; building once per version keeps screens
        // from being reattached twice.
        if (root == null || version == _builtVersion) return;
        _builtVersion = version;

        Build(root);
    }

    void Build(VisualElement root)
    {
        _root        = root;
        _screensLayer = root.Q<VisualElement>("Screens");

        UITKQuality.Apply(root);
        UITKButtonFeedback.Attach(root);

        // The film sits behind the page as its backdrop.
        var video = root.Q<VisualElement>("Video");
        if (video != null && menuVideo != null)
            video.style.backgroundImage = Background.FromRenderTexture(menuVideo);

        bool stageOn = stage != null && stage.gameObject.activeInHierarchy;
        root.Q<VisualElement>("Home")?.EnableInClassList(StageClass, stageOn);

        _screens = GetComponentsInChildren<UITKScreen>(true);
        _popups  = GetComponentsInChildren<UITKPopup >(true);

        // Remember what was on screen before tearing it down, so an opaque rebuild replays the same screen instead of dropping back to home.
        var replay = Router?.Current?.ScreenName;

        // Every screen and popup is detached first so none keeps elements from the previous
        // document.
        foreach (var screen in _screens) screen.Detach();
        foreach (var popup in _popups) popup.Detach();

        foreach (var screen in _screens)
        {
            // A templated screen is materialised by the router when it is first shown.
            if (screen.Template != null) continue;

            var content = root.Q<VisualElement>(screen.ScreenName);
            if (content == null)
            {
                Debug.LogWarning($"HomeUI: no element called '{screen.ScreenName}' in the document, so that screen can never be shown.", screen);
                continue;
            }
            screen.Attach(content);
        }

        var popupLayer = root.Q<VisualElement>("Popups");
        foreach (var popup in _popups)
        {
            var content = popup.Template != null
                ? UITKTemplates.Instantiate(popup.Template, popupLayer, popup.PopupName)
                : root.Q<VisualElement>(popup.PopupName);
            if (content == null)
            {
                Debug.LogWarning($"HomeUI: no element called '{popup.PopupName}' in the document.", popup);
                continue;
            }
            popup.Attach(content);
        }

        Popups = new UITKPopupRouter(_popups, 1f);

        Router = new UITKScreenRouter(
            _screens, root.Q<VisualElement>("Blocker"), Popups,
            fadeDuration, clickDebounce,
            screen => UITKTemplates.Materialise(screen, _screensLayer));
        Popups.Bind(Router);

        UITKNav.Wire(root.Q<VisualElement>("Chrome"), nav => Router?.Follow(nav));

        TopBar = new HomeTopBar(Router);
        TopBar.Bind(root.Q<VisualElement>("TopBar"));

        // The coin and jewel stores only announce a chosen pack; buying it is done here.
        foreach (var store in _screens.OfType<CurrencyStoreScreen>())
        {
            store.PackChosen -= BuyPack;
            store.PackChosen += BuyPack;
        }

        if (stageOn) stage.Bind(Router);

        // No animation the second time round, so the screen does not flash past.
        var replayed = replay != null ? Router.ScreenByName(replay) : null;
        // When the previous screen no longer exists, the entry decision runs as on a first start.
        if (replayed != null) Router.ShowImmediate(replayed);
        else DecideEntryIfNeeded();
    }

    // Reached from Start for the first build, and from Build when the document is rebuilt after Start.
    void DecideEntryIfNeeded()
    {
        // Entry is decided only once Start has run and a router exists, and never over a screen
        // already showing.
        if (!_started || Router == null || Router.Current != null) return;
        DecideEntry();
    }

    void DecideEntry()
    {
        var config = Matchmaker != null ? Matchmaker.Config : null;
        if (config == null) Debug.LogWarning("HomeUI: no OnlineConfig reachable via the NetworkManager, so login state cannot be decided. Showing the sign-in screen.", this);

        // Without a config the player counts as signed out; with the online backend switched off,
        // everyone counts as signed in.
        bool signedOut = config == null || (config.enableLaravel && !LaravelSession.IsLoggedIn);

        var screen = Router.ScreenByName(signedOut ? signInScreen : homeScreen)
                     ?? Router.ScreenByName(homeScreen);

        // A pending requeue is taken even when signed out, so it is dropped then and not replayed
        // after sign-in.
        if (MatchExit.TakePendingRequeue(out var pending) && !signedOut)
        {
            GlobalScript.CurrentGameMode = pending;
            screen = Router.ScreenByName(queueScreen) ?? screen;
        }

        if (screen == null)
        {
            Debug.LogError("HomeUI: neither the sign-in screen nor the home screen exists, so there is nothing to show.", this);
            return;
        }

        Router.ShowTab(screen);

        // Runs unawaited: the home screen shows at once and is replaced only if the token turns
        // out to be rejected.
        if (!signedOut && config.enableLaravel) ValidateSessionAsync(config);
    }

    async Task ValidateSessionAsync(OnlineConfig config)
    {
        LaravelApi.Configure(config);

        // /me both confirms the token and refreshes the balances, which is the same round trip.
        try
        {
            var me = await LaravelApi.GetAsync<MeResponse>("/me");
            LaravelSession.UpdateUser(me.User);
            WalletService.Apply(me.Wallet);
            ProfileService.Publish(me.User);
        }
        catch (LaravelApiException e) when (e.StatusCode == 401)
        {
            // The server no longer knows the token. A guest is logged back in on its own, so
            // dumping a no-email player at the sign-in screen over a server restart would read
            // as having lost the account.
            if (LaravelSession.IsGuest)
            {
                try
                {
                    var deviceId = NakamaConnection.Instance.GetOrCreateDeviceId();
                    // A fresh guest session is saved over the rejected one, and the player stays
                    // on the current screen.
                    LaravelSession.Save(await LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = deviceId }));
                    await WalletService.RefreshAsync();
                    await ProfileService.RefreshAsync();   // the screens showing level and rank get the profile too
                    return;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"HomeUI: guest re-login failed ({ex.Message}).");
                }
            }

            // Reached when the player is not a guest or the guest login failed; the session is
            // cleared before the sign-in screen is shown.
            LaravelSession.Clear();

            // The component may have been destroyed during the awaits above.
            if (this == null) return;
            var signIn = Router?.ScreenByName(signInScreen);
            if (signIn != null) Router.ShowTab(signIn);
        }
        catch (Exception e)
        {
            // Errors other than 401, such as a network failure, keep the cached session so an
            // offline start still reaches home.
            Debug.LogWarning($"HomeUI: /me validation failed ({e.Message}); keeping cached session.");
        }
    }

    void HandleAuthCompleted()
    {
        // Signing in may come from a popup, so it is closed before going home.
        Popups?.HideCurrent(null);

        var target = Router?.ScreenByName(homeScreen);
        if (target != null) Router.ShowTab(target);

        // The signed-in player's profile (level, rank) for the screens that show it.
        ProfileService.RefreshAsync();
    }

    // The pack's SKU is its store's currency and its style (coins_gold, diamonds_titan); the server
    // charges and grants, and its answer, or why not, is shown in the message popup.
    async void BuyPack(CurrencyStoreScreen.Pack pack)
    {
        var sku = (Router?.Current is JewelStoreScreen ? "diamonds_" : "coins_") + pack.style;
        var result = await CurrencyPackService.PurchaseAsync(sku);
        Popups?.Show("Message", new MessagePopupData
        {
            Title   = result.Ok ? "PURCHASED" : "Something went wrong",
            Body    = result.Ok ? pack.amount + " added to your wallet." : result.Message,
            Primary = "OK",
            Style   = result.Ok ? "update" : "error",
        });
    }

    void HandleMatchmakingError(string message)
    {
        Popups?.Show("Message", new MessagePopupData
        {
            Title   = "Something went wrong",
            Body    = message,
            Primary = "OK",
            Style   = "error",
        });
    }

    static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null ? NetworkManager.singleton.GetComponent<MatchmakingService>() : null;
}
