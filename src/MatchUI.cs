using System;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Host for the UI Toolkit document during a match.
///
/// Each time the document is loaded or reloaded, this rebuilds the screen and
/// popup routers from the <see cref="UITKScreen"/> and <see cref="UITKPopup"/>
/// components under this object. It also drives the match through its stages:
/// waiting for the player, the intro, play, and the outcome. Solo play is
/// frozen while the pause dialog, the leave dialog or the settings screen is
/// open.
/// </summary>
[RequireComponent(typeof(PanelRenderer))]
public class MatchUI : MonoBehaviour, IUITKHost
{
    public static MatchUI Instance { get; private set; }

    /// <summary>Matches <c>.match--hidden</c> in MatchScreens.uss (display: none).</summary>
    private const string HiddenClass = "match--hidden";

    private PanelRenderer _ui;
    private PanelRenderer.VersionedUIReloadCallback _onUIReload;
    [Tooltip("This map's objectives. Empty hides the objectives panel and pays no objective bonus.")]
    [SerializeField] private MatchObjectiveSet objectives;
    [SerializeField] private string hudScreen      = "Hud";
    [SerializeField] private string messagePopup   = "Message";

    // Element names in the document for what can open over the running match.
    [Tooltip("The dialog the HUD's pause button opens.")]
    [SerializeField] private string pausePopup     = "Pause";
    [Tooltip("The menu's Settings screen, opened from the pause dialog. Its BACK goes back to the dialog.")]
    [SerializeField] private string settingsScreen = "Setting";
    [Tooltip("The dialog that asks before leaving.")]
    [SerializeField] private string leavePopup     = "LeaveMatch";

    // What the match becomes when it ends.
    [Tooltip("The result when this client's side reached the summit.")]
    [SerializeField] private string victoryScreen   = "Victory";
    [Tooltip("The result when another side reached it first.")]
    [SerializeField] private string defeatScreen    = "SummitLost";
    [Tooltip("The scoreboard, after the outcome. Online only: solo has nobody else to rank.")]
    [SerializeField] private string resultsScreen   = "MatchResults";
    [Tooltip("Real seconds the outcome stays up online before the scoreboard replaces it. A tap moves on sooner.")]
    [SerializeField] private float outcomeSeconds   = 6f;
    [Tooltip("Real seconds after the result before an online player is sent back to the lobby. Keep it under MatchLifecycle.resultHoldSeconds: when that runs out the server reloads the map and takes anyone still connected with it.")]
    [SerializeField] private float returnSeconds    = 15f;

    // Delays the start of play until the intro cutscene has finished.
    [Tooltip("Game-time seconds, once the runner exists, to wait for the intro to start before deciding it is not going to. The intro itself waits only a fraction of that.")]
    [SerializeField] private float introStartGrace = 2f;

    [SerializeField] private float fadeDuration = 0.35f;
    [SerializeField] private float clickDebounce = 0.3f;

    public UITKScreenRouter Router { get; private set; }

    /// <summary>The dialogs over the match, one at a time and on top of any screen.</summary>
    public UITKPopupRouter Popups { get; private set; }

    /// <summary>Real seconds left before an online player is sent back; -1 before the end or offline.</summary>
    public float ReturnSecondsLeft
    {
        get
        {
            // Offline and before the end there is no timed exit, so callers get -1 rather than a
            // count.
            if (_stage != Stage.Ended || !GlobalScript.CurrentGameMode.IsOnline()) return -1f;
            // Real time, so a frozen time scale cannot stall it: with 15 seconds and 4 elapsed
            // since the outcome, 11 remain; it floors at 0 rather than going negative.
            return Mathf.Max(0f, returnSeconds - (Time.unscaledTime - _endedAt));
        }
    }

    /// <summary>
    /// Mirrors what Freeze last wrote to Time.timeScale, so the scale is only written when the
    /// wanted state changes.
    /// </summary>
    private bool _frozen;

    private VisualElement _root;
    private VisualElement _screensLayer;
    /// <summary>
    /// -1 matches no document version, so the first reload after enabling always builds.
    /// </summary>
    private int _builtVersion = -1;

    // Collected each time a document version is built.
    private UITKScreen[] _screens = Array.Empty<UITKScreen>();
    private UITKPopup[]  _popups = Array.Empty<UITKPopup>();

    // Order of play, driven from Update.
    private enum Stage { WaitingForPlayer, Intro, Playing, Ended }
    private Stage _stage = Stage.WaitingForPlayer;
    private float _introWaitStartedAt;
    private bool _introSeen;
    private MatchIntroCutscene _intro;

    // Real time the outcome was shown: it decides when an online player moves
    // on to the scoreboard and then out of the match.
    private float _endedAt;

    // The outcome screen this match shows: victory, or being outraced.
    private UITKScreen _outcome;
    /// <summary>
    /// The screen seen by the previous CurrentChanged, compared against the new one to spot a
    /// departure from settings.
    /// </summary>
    private UITKScreen _lastScreen;

    private void Awake()
    {
        _ui = GetComponent<PanelRenderer>();

        // The server never shows this UI.
        if (GameServerBootstrap.IsGameServer)
        {
            _ui.enabled = false;
            enabled = false;
            return;
        }

        Instance = this;

        LoadingOverlay.EnsureExists();

        // Starts the session before any Update reads MatchSession; OnDestroy ends it on clients
        // only, matching this.
        MatchSession.Begin(objectives);

        _intro = FindAnyObjectByType<MatchIntroCutscene>();
    }

    private void OnEnable()
    {
        // One delegate is kept so that unregistering in OnDisable removes the same instance that
        // was registered.
        if (_onUIReload == null) _onUIReload = OnUIReload;
        _ui.RegisterUIReloadCallback(_onUIReload);
        GameManager.OnMatchWon += HandleMatchWon;
    }

    private void OnDisable()
    {
        GameManager.OnMatchWon -= HandleMatchWon;

        // Never leave a destroyed screen freezing the scene.
        Freeze(false);

        if (_ui != null && _onUIReload != null) _ui.UnregisterUIReloadCallback(_onUIReload);
        // Forces a full rebuild when the component is enabled again, even if the document version
        // is unchanged.
        _builtVersion = -1;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (!GameServerBootstrap.IsGameServer) MatchSession.End();
    }

    private void OnApplicationPause(bool paused)
    {
        // Only on the way into the background: objectives and coins are saved before the app may
        // be killed.
        if (!paused || !enabled) return;
        MatchObjectives.Refresh();
        MatchCoinsService.BankAsync();
    }

    private void Update()
    {
        MatchObjectives.Refresh();

        // Solo play stays frozen while pause, leave, or the settings screen
        // opened from pause is showing.
        bool wantFrozen = GlobalScript.CurrentGameMode == GameMode.Solo
                          && _stage == Stage.Playing
                          && (Popups?.Current is PausePopup || Popups?.Current is LeaveMatchPopup
                              || IsSettings(Router?.Current));
        // Runs every frame, so the freeze lifts as soon as the dialog or settings screen closes or
        // the stage leaves Playing.
        Freeze(wantFrozen);

        switch (_stage)
        {
            case Stage.WaitingForPlayer:
                // Stays waiting while the player is missing or inactive; the document stays hidden
                // meanwhile.
                if (MatchSession.Player == null || !MatchSession.Player.isActiveAndEnabled) return;

                _stage = Stage.Intro;
                // Game time, so the intro grace does not count while the time scale is 0.
                _introWaitStartedAt = Time.time;
                ApplyStage();
                break;

            case Stage.Intro:
                if (!IntroFinished()) return;

                _stage = Stage.Playing;
                // The clock starts only once the intro is over, so the intro does not count toward
                // elapsed time.
                MatchSession.StartClock();
                ApplyStage();
                break;

            case Stage.Ended:
                // Only the outcome or the scoreboard may show once the match is over.
                var current = Router?.Current;
                // Anything else the router reaches after the end, such as through back navigation,
                // is replaced with the outcome again.
                if (_outcome != null && current != _outcome
                    && (current == null || current.ScreenName != resultsScreen))
                    Router.ChangeScreen(_outcome, false);

                // Solo has no timed exit; the player leaves from the result.
                if (!GlobalScript.CurrentGameMode.IsOnline()) return;
                // Leaving is checked first, so once the return time has passed the scoreboard is
                // never shown again.
                if (ReturnSecondsLeft <= 0f) MatchExit.Leave("Home");
                else if (Time.unscaledTime - _endedAt >= outcomeSeconds) ShowResults();
                break;
        }
    }

    private bool IntroFinished()
    {
        // Without an active cutscene in the scene, play starts at once.
        if (_intro == null || !_intro.isActiveAndEnabled) return true;

        // The cutscene may start a little after the player appears, so wait
        // for it for up to the grace period.
        if (MatchIntroCutscene.IsPlaying)
        {
            _introSeen = true;
            return false;
        }

        // After the intro has played once, finishing is final; if it never starts, play begins
        // after the grace. With 2 s, that is the third second after the player appeared.
        return _introSeen || Time.time - _introWaitStartedAt > introStartGrace;
    }

    private void OnUIReload(PanelRenderer ui, VisualElement root, int version)
    {
        // A reload that repeats the version already built is ignored, so the routers are not
        // rebuilt twice.
        if (root == null || version == _builtVersion) return;

        _builtVersion = version;
        Build(root);
    }

    /// <summary>
    /// Rebuilds over a freshly loaded document: every screen and popup
    /// re-attaches, the routers are fresh, and the screen that was showing
    /// reappears without its fade.
    /// </summary>
    private void Build(VisualElement root)
    {
        _root = root;
        _screensLayer = root.Q<VisualElement>("Screens");

        // The root and its ancestors let clicks through; only the screens'
        // own elements catch them.
        for (VisualElement e = root; e != null; e = e.parent)
            e.pickingMode = PickingMode.Ignore;

        UITKQuality.Apply(root);
        UITKButtonFeedback.Attach(root);
        _screens = GetComponentsInChildren<UITKScreen>(true);
        _popups = GetComponentsInChildren<UITKPopup>(true);
        // Read before the old router is replaced, so the same screen can be shown again on the new
        // one.
        string currentName = Router?.Current?.ScreenName;

        // Every component is detached from the old document before any attaches to the new one.
        foreach (var screen in _screens) screen.Detach();
        foreach (var popup in _popups) popup.Detach();

        // Screens without a template attach to their element in the document;
        // the others are materialised by the router.
        foreach (var screen in _screens)
        {
            if (screen.Template != null) continue;

            var element = root.Q<VisualElement>(screen.ScreenName);
            if (element == null)
            {
                Debug.LogWarning($"MatchUI: no element called '{screen.ScreenName}' in the document.", screen);
                continue;
            }
            screen.Attach(element);
        }

        var popupsLayer = root.Q<VisualElement>("Popups");
        foreach (var popup in _popups)
        {
            var container = popup.Template != null
                ? UITKTemplates.Instantiate(popup.Template, popupsLayer, popup.PopupName)
                : root.Q<VisualElement>(popup.PopupName);
            // A missing element leaves that popup unattached rather than failing the whole build.
            if (container == null)
            {
                Debug.LogWarning($"MatchUI: no element called '{popup.PopupName}' in the document.", popup);
                continue;
            }
            popup.Attach(container);
        }

        Popups = new UITKPopupRouter(_popups, 1f);

        Router = new UITKScreenRouter(_screens,
                                      root.Q<VisualElement>("Blocker"),
                                      Popups,
                                      fadeDuration, clickDebounce,
                                      Materialise);
        Popups.Bind(Router);
        Router.CurrentChanged += HandleScreenChanged;
        // A fresh router has no history, so no stale previous screen can trigger the return to
        // pause.
        _lastScreen = null;

        // One focusability switch for the whole document, so nothing in it
        // draws keyboard or gamepad focus.
        MakeUnfocusable(root);

        UITKScreen active = currentName != null ? Router.ScreenByName(currentName) : null;
        // If the old screen no longer exists, nothing is shown here and ApplyStage falls back to
        // the HUD.
        if (active != null) Router.ShowImmediate(active);

        // Reapplies the hidden class and the HUD to the new root, which loads without either.
        ApplyStage();
    }

    private VisualElement Materialise(UITKScreen screen)
    {
        var element = UITKTemplates.Materialise(screen, _screensLayer);
        // Templates are created after Build, so each clone needs the same no-focus pass the
        // document got.
        MakeUnfocusable(element);
        return element;
    }

    /// <summary>Off for the whole panel, clones included.</summary>
    private static void MakeUnfocusable(VisualElement root)
    {
        if (root != null) root.Query(null, null).ForEach(e => e.focusable = false);
    }

    private void ApplyStage()
    {
        // Safe to call before the first build; Build calls it again once the document exists.
        if (_root == null || Router == null) return;

        // The document stays hidden until the intro is over.
        _root.EnableInClassList(HiddenClass, _stage == Stage.WaitingForPlayer || _stage == Stage.Intro);

        // The HUD is shown only when nothing else is showing, so an outcome or settings screen is
        // never replaced.
        if (_stage is Stage.Playing or Stage.Ended && Router.Current == null)
        {
            var hud = Router.ScreenByName(hudScreen);
            if (hud != null) Router.ShowImmediate(hud);
        }
    }

    private void HandleMatchWon(int winningTeam)
    {
        // The first win report decides the match; later ones are ignored.
        if (_stage == Stage.Ended) return;

        _stage = Stage.Ended;
        MatchSession.Finish(winningTeam);
        MatchResult.Capture();
        // Set before ApplyStage and the outcome, so ReturnSecondsLeft and the scoreboard timer
        // both count from here.
        _endedAt = Time.unscaledTime;
        ApplyStage();

        // The outcome screen replaces whatever is showing, without a fade.
        _outcome = Router?.ScreenByName(MatchSession.Won ? victoryScreen : defeatScreen);
        if (_outcome != null)
        {
            // Any open dialog closes first.
            Popups?.HideCurrent();
            // Without a fade, and without pushing onto the stack, so back cannot return to play.
            Router.ChangeScreen(_outcome, false);
            return;
        }

        // Without an outcome screen, a message reports the result.
        bool won = MatchSession.Won;
        int objectiveBonus = MatchObjectives.BonusEarned;
        ShowMessage(new MessagePopupData
        {
            Title   = won ? "YOU MADE IT!" : "SUMMIT LOST",
            Body    = $"Coins collected: {MatchSession.CoinsCollected}" +
                      (objectiveBonus > 0 ? $"\nObjective bonus: +{objectiveBonus}" : string.Empty),
            Primary = "LOBBY",
            Style   = won ? "acquired" : "danger",
            OnPrimary = () => MatchExit.Leave("Home"),
        });
    }

    /// <summary>
    /// Moves from the outcome to the scoreboard. Online only, and only from an
    /// outcome screen: a tap over the scoreboard itself does nothing. Both the
    /// timeout and a tap land here.
    /// </summary>
    public void ShowResults()
    {
        if (_stage != Stage.Ended || Router == null
            || !GlobalScript.CurrentGameMode.IsOnline()) return;

        var current = Router.Current != null ? Router.Current.ScreenName : null;
        // Only from an outcome screen, so a tap or the timer on the scoreboard itself does
        // nothing.
        if (current != victoryScreen && current != defeatScreen) return;

        var results = Router.ScreenByName(resultsScreen);
        if (results != null) Router.ChangeScreen(results, false);
    }

    /// <summary>Opens the pause dialog while playing.</summary>
    public void ShowPause()
    {
        if (_stage != Stage.Playing || Popups == null) return;
        Popups.Show(pausePopup);
    }

    /// <summary>
    /// Puts the match's own <c>Setting</c> screen on the router stack while
    /// playing. Leaving it re-shows the pause dialog.
    /// </summary>
    public void ShowSettings()
    {
        if (_stage != Stage.Playing || Router == null) return;

        var settings = Router.ScreenByName(settingsScreen);
        if (settings == null)
        {
            Debug.LogWarning($"MatchUI: no screen called '{settingsScreen}' under {name}.", this);
            return;
        }
        // Pushed onto the stack so that its back button pops to the screen below it.
        Router.ChangeScreen(settings, true);
    }
    private bool IsSettings(UITKScreen screen) => screen != null && screen.ScreenName == settingsScreen;

    private void HandleScreenChanged(UITKScreen current)
    {
        var previous = _lastScreen;
        _lastScreen = current;

        // Leaving settings while the match is still playing returns to the pause dialog.
        if (IsSettings(previous) && !IsSettings(current) && _stage == Stage.Playing)
            Popups?.Show(pausePopup);
    }

    /// <summary>Asks before leaving; not offered once the match has ended.</summary>
    public void ConfirmLeave(bool fromPause = false)
    {
        if (_stage == Stage.Ended || Popups == null) return;
        Popups.Show(leavePopup, new LeaveMatchPopupData { FromPause = fromPause });
    }

    private void Freeze(bool frozen)
    {
        if (frozen == _frozen) return;

        _frozen = frozen;
        // Only 0 or 1; any other scale set elsewhere is overwritten by the next change.
        Time.timeScale = frozen ? 0f : 1f;
    }

    private void ShowMessage(MessagePopupData data)
    {
        if (Popups == null) return;

        // Whatever dialog is open closes first, then the message shows.
        Popups.HideCurrent(() => Popups?.Show(messagePopup, data));
    }
}
