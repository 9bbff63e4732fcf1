using System.Collections;
using Mirror;
using PrimeTween;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

/// <summary>
/// The opaque plate the player sees whenever they are leaving one place
/// and waiting for the next: map to battle, battle to results, back to the
/// menu, and the handover into a loaded match.
///
/// Only ever one of these, and it lives outside the scenes it hides behind
/// (see LoadingOverlay.prefab). If it were a scene object it would go down
/// with the scene it was covering and vanish mid-transition. Instantiating
/// the prefab lazily also means no scene has to reference it, and a headless
/// game server never creates one.
///
/// The bar only ever moves forwards. While nothing real can be measured it
/// runs a fake creep: an exponential approach towards a ceiling that it
/// cannot reach, so it never stalls and never hits a fake wall. When real
/// progress arrives it only raises the target, and the bar glides up to it.
/// </summary>
[RequireComponent(typeof(PanelRenderer))]
public class LoadingOverlay : MonoBehaviour
{
    /// <summary>Why the overlay is up - decides the opening caption.</summary>
    public enum Reason
    {
        /// <summary>
        /// Solo and Avatar have no caption of their own and fall through to "LOADING" in
        /// CaptionFor.
        /// </summary>
        Solo,
        Avatar,
        Match,
        ReturnHome,
    }

    /// <summary>
    /// Where the overlay is in its life.
    ///
    /// Hidden   nothing is happening; scenes swap, menus do their thing.
    /// FadingIn the plate is going up. The creep has not started, because
    ///          whatever is loading has not started describing itself yet
    ///          and a bar at 25% over a blank screen is a lie.
    /// Waiting  up and pinning while Mirror establishes the match. Nothing
    ///          on our side is measurable here, so the creep runs.
    /// Loading  a scene is loading and its AsyncOperation is real, so the
    ///          bar follows that number.
    /// Complete Reached 100%; holding briefly before the fade.
    /// FadingOut The scene behind is already what the player asked for.
    /// </summary>
    public enum Phase
    {
        Hidden,
        FadingIn,
        Waiting,
        Loading,
        Complete,
        FadingOut,
    }

    private const string PrefabPath = "LoadingOverlay";

    /// <summary>How many frames to wait for Mirror to start its scene load.</summary>
    private const int MirrorPollFrames = 10;

    /// <summary>Scrim alpha at which the plate starts to appear while fading in.</summary>
    private const float OpaqueAtAlpha = 0.34f;

    /// <summary>
    /// Set only in Awake and cleared only in OnDestroy, so Exists and Instance see exactly the live
    /// overlay.
    /// </summary>
    private static LoadingOverlay _instance;

    // --- State ----------------------------------------------------------

    private PanelRenderer _ui;

    // Kept for the component's whole lifetime rather than written inline so
    // OnDisable can hand the *same* delegate back and actually unsubscribe.
    private PanelRenderer.VersionedUIReloadCallback _onUIReload;
    private VisualElement _root;
    private VisualElement _scrim;
    private VisualElement _plate;
    private VisualElement _content;
    private VisualElement _fill;
    private Label _percent;
    private Label _status;

    private Sequence _seq;

    private Reason _reason;

    /// <summary>Whole-overlay opacity: the fade transition's own variable.</summary>
    private float _alpha;

    /// <summary>Where the bar is heading. Only ever rises while shown.</summary>
    private float _target;

    /// <summary>Where the bar is; it glides towards the target.</summary>
    private float _shown;

    /// <summary>
    /// SmoothDamp's running velocity. Show zeroes it along with the bar so a new showing does not
    /// inherit speed from the last one.
    /// </summary>
    private float _velocity;
    private float _waitingStarted;
    private float _shownAt;

    private bool _dismissRequested;
    /// <summary>
    /// Null whenever nothing real is being measured. Complete and FadeOut drop it so Update stops
    /// reading a finished or abandoned operation.
    /// </summary>
    private AsyncOperation _tracked;
    private bool _trackedAutoCompletes;

    /// <summary>
    /// Mirror starts its scene load a frame or two after it is asked to, so
    /// the overlay polls for it over a short window instead of expecting it
    /// straight away, and completes if no load ever appears.
    /// </summary>
    private bool _pollMirror;

    private int _mirrorPollFrames;

    private Coroutine _sceneLoad;
    private EventSystem _blockedEventSystem;

    public static bool Exists => _instance != null;

    /// <summary>
    /// The single overlay, instantiating the prefab on first use. Null on a
    /// headless game server: this is a client-side veil and a server has no
    /// UI to put one on, so nothing that shows a screen creates one there.
    /// </summary>
    public static LoadingOverlay Instance
    {
        get
        {
            if (_instance != null)
            {
                return _instance;
            }

            // Checked before Resources.Load so a server never even loads the prefab.
            if (GameServerBootstrap.IsGameServer)
            {
                return null;
            }

            GameObject prefab = Resources.Load<GameObject>(PrefabPath);
            if (prefab == null)
            {
                // No transition at all beats a crash, but it must be loud: a
                // missing prefab is a setup mistake, not something to ship
                // around silently.
                Debug.LogError(
                    $"LoadingOverlay: no prefab at Resources/{PrefabPath}, so scene changes will have no transition.");
                return null;
            }

            // Awake runs inside Instantiate, so _instance is already set by the time GetComponent
            // returns.
            GameObject go = Object.Instantiate(prefab);
            return go.GetComponent<LoadingOverlay>();
        }
    }

    /// <summary>
    /// Forces the singleton into existence (and its DontDestroyOnLoad) ahead
    /// of the first scene change that needs it.
    /// </summary>
    public static void EnsureExists() => _ = Instance;

    /// <summary>Where the overlay is in its life.</summary>
    public Phase Current { get; private set; }

    public bool IsUp => Current != Phase.Hidden;

    // --- Lifecycle -------------------------------------------------------

    private void Awake()
    {
        if (GameServerBootstrap.IsGameServer)
        {
            // A server draws nothing, so it keeps no overlay.
            Destroy(gameObject);
            return;
        }

        // One per process. Instance creates it on first use, but a prefab
        // also placed in a scene must not end up with two.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);

        _ui = GetComponent<PanelRenderer>();
    }

    private void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }
    }

    private void OnEnable()
    {
        // Created once and reused, because Unregister needs the very delegate instance that was
        // registered.
        _onUIReload ??= OnUIReload;
        _ui.RegisterUIReloadCallback(_onUIReload);

        MatchmakingService.OnMatchLaunching += HandleMatchLaunching;
        MatchmakingService.OnError += HandleMatchmakingError;
        MatchmakingService.OnLobbyClosed += HandleLobbyClosed;

        SceneManager.sceneLoaded += HandleSceneLoaded;
    }

    private void OnDisable()
    {
        // Symmetric with OnEnable, so turning this off and on again cannot
        // end with two subscriptions to one event.
        MatchmakingService.OnMatchLaunching -= HandleMatchLaunching;
        MatchmakingService.OnError -= HandleMatchmakingError;
        MatchmakingService.OnLobbyClosed -= HandleLobbyClosed;

        SceneManager.sceneLoaded -= HandleSceneLoaded;

        if (_ui != null && _onUIReload != null)
        {
            _ui.UnregisterUIReloadCallback(_onUIReload);
        }

        // -1 makes the next OnUIReload rebuild from the live tree.
        _builtVersion = -1;
    }

    // --- UI Toolkit binding ---------------------------------------------

    private void OnUIReload(PanelRenderer ui, VisualElement root, int version)
    {
        // A repeat of an already-built version would only re-query the same elements.
        if (root == null || version == _builtVersion)
        {
            return;
        }

        _builtVersion = version;

        // Without an "Overlay" element the whole panel root takes the hidden/opaque classes and
        // picking mode.
        _root = root.Q<VisualElement>("Overlay") ?? root;
        _scrim = root.Q<VisualElement>("Scrim");
        _plate = root.Q<VisualElement>("Plate");
        _content = root.Q<VisualElement>("Content");
        _fill = root.Q<VisualElement>("Fill");
        _percent = root.Q<Label>("Percent");
        _status = root.Q<Label>("Status");
        Label version_label = root.Q<Label>("Version");
        if (version_label != null)
        {
            version_label.text = $"v{Application.version}";
        }

        ApplyPhaseVisuals();
        DrawProgress();
    }

    // --- API: driven by the overlay's own callers ------------------------

    /// <summary>
    /// Lifts the plate. Holding is the default: this is how the overlay
    /// stops the game drawing while one scene leaves and the next arrives,
    /// which is the whole reason the scenes never coexist.
    /// </summary>
    public void Show(Reason reason)
    {
        _reason = reason;
        SetStatus(CaptionFor(reason));

        // Re-showing while already up must not reset the bar to 0, since the bar only moves
        // forward. Complete and FadingOut are not in this list, so a Show during them restarts the
        // fade-in from the current alpha.
        if (Current == Phase.FadingIn || Current == Phase.Waiting || Current == Phase.Loading)
        {
            // Already up; a second caller takes the caption above and waits.
            return;
        }

        _dismissRequested = false;
        _target = 0f;
        _shown = 0f;
        _velocity = 0f;
        _shownAt = Time.realtimeSinceStartup;

        BlockInput(true);
        Transition(Phase.FadingIn);

        // Stopping the old sequence lets a Show interrupt a fade-out. The fade-in then runs only
        // for the remaining alpha: from 0.5 it takes 0.35 * 0.5 = 0.175s.
        _seq.Stop();
        _seq = Sequence.Create(useUnscaledTime: true)
            .Chain(Tween.Custom(this, _alpha, 1f,
                duration: Mathf.Max(0.01f, fadeInSeconds * (1f - _alpha)),
                (o, v) =>
                {
                    o._alpha = v;
                    o.PaintAlpha();
                }, Ease.OutSine, useUnscaledTime: true))
            .ChainCallback(this, o =>
            {
                // Ignore the chain if something already moved the phase on.
                if (o.Current == Phase.FadingIn)
                {
                    o.Transition(Phase.Waiting);
                }
            });
    }

    /// <summary>
    /// Changes what the player is being told is happening, for a second step
    /// inside the same wait where the plate stays up and only the words move on.
    /// </summary>
    public void SetCaption(string caption)
    {
        SetStatus(caption);
    }

    /// <summary>
    /// Follows a real loading operation: the bar becomes its progress, the
    /// creep stops, and (unless autoComplete is false) the overlay completes
    /// by itself when the operation finishes.
    ///
    /// LoadSceneAsync's progress tops out at 0.9 until the scene is allowed
    /// to activate, and the real progress starts where the creep's ceiling
    /// is, so the handover from one to the other never jumps backwards.
    ///
    /// Tracking another operation while one is tracked replaces it. Passing
    /// null is tolerated (and treated as a failed load) rather than crashing.
    /// </summary>
    public void TrackAsync(AsyncOperation operation, bool autoComplete = true)
    {
        if (operation == null)
        {
            Debug.LogWarning("LoadingOverlay: asked to track a load that does not exist.");
            Dismiss("nothing to track");
            return;
        }

        if (!IsUp)
        {
            // Reuses the last reason, so the caption is whatever the previous Show set.
            Show(_reason);
        }

        _tracked = operation;
        _trackedAutoCompletes = autoComplete;

        // Complete and FadingOut are never pulled back to Loading. The operation is recorded but
        // only read while in Loading.
        if (Current == Phase.FadingIn || Current == Phase.Waiting)
        {
            Transition(Phase.Loading);
        }
    }

    /// <summary>
    /// Ties the overlay to Mirror's scene load, which begins a frame or two
    /// after this call, so callers never have to hand over Mirror's
    /// operation themselves.
    /// </summary>
    public void TrackMirrorSceneLoad(bool autoComplete)
    {
        _pollMirror = true;
        _mirrorPollFrames = 0;
        _trackedAutoCompletes = autoComplete;
    }

    /// <summary>
    /// 100%, pause, fade. For callers that know the wait is over and have no
    /// AsyncOperation to hand over.
    /// </summary>
    public void Complete()
    {
        // Completing twice would restart the hold, and completing while hidden would flash the
        // overlay's state for nothing.
        if (Current is Phase.Hidden or Phase.Complete or Phase.FadingOut)
        {
            return;
        }

        _tracked = null;
        _pollMirror = false;

        _target = 1f;
        Transition(Phase.Complete);
    }

    /// <summary>
    /// Takes the plate down even though nothing completed, for the callers
    /// that know the transition is over or will never happen: a failed match,
    /// an error screen, the lobby closing unexpectedly.
    ///
    /// Reaching 100% first is how a normal finish gets there, so this is for
    /// the paths that would otherwise leave the player staring at an overlay
    /// that can no longer fill up.
    /// </summary>
    public void Dismiss(string why)
    {
        if (Current == Phase.Hidden)
        {
            return;
        }

        // The request is parked here. FinishComplete honours it by skipping the hold once the load
        // reaches 100%.
        if (Current == Phase.Loading && _tracked != null && !_tracked.isDone)
        {
            // Never pull the plate off a scene that is still only half
            // arrived: that is the exact half-drawn frame this class exists
            // to suppress.
            _dismissRequested = true;
            return;
        }

        if (logPhases)
        {
            Debug.Log($"LoadingOverlay: dismissed ({why}).");
        }

        FadeOut();
    }

    /// <summary>
    /// Raises the plate and loads a scene behind it, passing through a tiny
    /// interstitial scene first so the old scene is gone and its assets are
    /// flushed before the new one arrives.
    /// </summary>
    public void LoadScene(string sceneName)
    {
        LoadScene(sceneName, Reason.Solo);
    }

    public void LoadScene(string sceneName, Reason reason)
    {
        if (string.IsNullOrEmpty(sceneName))
        {
            Debug.LogError("LoadingOverlay: asked to load a scene with no name.");
            return;
        }

        if (!Application.CanStreamedLevelBeLoaded(sceneName))
        {
            Debug.LogError($"LoadingOverlay: '{sceneName}' is not in the build settings.");
            return;
        }

        if (_sceneLoad != null)
        {
            // One cross-scene load at a time; refusing the second beats
            // unloading the scene the first is about to load.
            return;
        }

        Show(reason);
        _sceneLoad = StartCoroutine(RunSceneLoad(sceneName));
    }

    // --- Progress --------------------------------------------------------

    private void Update()
    {
        if (Current == Phase.Hidden)
        {
            return;
        }

        if (_pollMirror)
        {
            PollMirrorSceneLoad();
        }

        switch (Current)
        {
            case Phase.Waiting:
            {
                // Fake creep: the closed form of "each frame cover a fixed
                // fraction of what is left". Asymptotic, so it cannot arrive.
                float elapsed = Time.realtimeSinceStartup - _waitingStarted;
                // With tau 4 and ceiling 0.30, at 4s the target is 0.30 * (1 - e^-1) ≈ 0.19, and
                // at 12s it is ≈ 0.285.
                Advance(waitingCeiling * (1f - Mathf.Exp(-elapsed / Mathf.Max(0.01f, waitingTau))));
                break;
            }
            case Phase.Loading:
            {
                if (_tracked != null)
                {
                    // Real progress owns everything above the creep's ceiling.
                    Advance(waitingCeiling + (1f - waitingCeiling) * Mathf.Clamp01(_tracked.progress / 0.9f));

                    if (_trackedAutoCompletes && _tracked.isDone)
                    {
                        Complete();
                    }
                }
                break;
            }
        }

        // Unscaled delta keeps the bar moving even when Time.timeScale is 0 during a transition.
        float smoothed = Mathf.SmoothDamp(_shown, _target, ref _velocity, barSmoothTime,
            maxSpeed: float.MaxValue, Time.unscaledDeltaTime);

        // The bar only ever goes up, so the drawn value is clamped rather
        // than trusted to the smoothing.
        _shown = Mathf.Max(_shown, smoothed);

        DrawProgress();

        // 0.995 rather than 1, because SmoothDamp only approaches its target. The isAlive test
        // stops the hold sequence from being recreated every frame once FinishComplete has started
        // it.
        if (Current == Phase.Complete && _shown >= 0.995f && !_seq.isAlive)
        {
            FinishComplete();
        }

        // Measured from Show, not from the last phase change, so no chain of phases can extend it.
        if (Current != Phase.FadingOut && Time.realtimeSinceStartup - _shownAt > watchdogSeconds)
        {
            // Last resort: something never completed, and an opaque overlay
            // the player cannot dismiss is worse than an early fade.
            Debug.LogWarning(
                $"LoadingOverlay: nothing completed within {watchdogSeconds}s; " +
                "taking the overlay down so the player is not stuck.");
            FadeOut();
        }
    }

    private void PollMirrorSceneLoad()
    {
        AsyncOperation op = NetworkManager.loadingSceneAsync;
        if (op != null)
        {
            _pollMirror = false;
            TrackAsync(op, _trackedAutoCompletes);
            return;
        }

        // The pre-increment and > mean 11 polled frames pass before giving up.
        if (++_mirrorPollFrames > MirrorPollFrames)
        {
            _pollMirror = false;
            if (logPhases)
            {
                Debug.Log("LoadingOverlay: Mirror started no scene load; completing.");
            }
            Complete();
        }
    }

    private IEnumerator RunSceneLoad(string sceneName)
    {
        // Let the fade finish before anything hitches, so no scene is ever
        // swapped underneath an overlay still fading in around it.
        while (Current == Phase.FadingIn)
        {
            yield return null;
        }

        // Tiny scene first: the destination is never loaded while the old
        // scene is still resident.
        SceneManager.LoadScene(interstitialSceneName);
        // One frame lets the interstitial become the active scene before the old scene's assets
        // are considered unused.
        yield return null;

        // Flush whatever the old scene left behind.
        yield return Resources.UnloadUnusedAssets();
        // Collects managed garbage left by the old scene before the big destination load starts.
        System.GC.Collect();

        AsyncOperation op = SceneManager.LoadSceneAsync(sceneName);
        // Holding activation keeps progress parked at 0.9 so the bar can be finished before the
        // scene appears. autoComplete is off because this coroutine decides when to complete.
        op.allowSceneActivation = false;
        TrackAsync(op, autoComplete: false);

        while (op.progress < 0.9f)
        {
            yield return null;
        }

        // The destination has finished loading (it parks at 0.9 until allowed
        // to activate). Let the bar actually travel to 100%, then open the gate.
        _target = 1f;
        // Same 0.995 threshold as Update, so activation waits until the bar visibly reads 100%, or
        // until the plate is gone and the bar no longer moves.
        while (_shown < 0.995f && IsUp)
        {
            yield return null;
        }

        op.allowSceneActivation = true;
        while (!op.isDone)
        {
            yield return null;
        }

        // Cleared before Complete so a LoadScene issued from a completion path is not refused.
        _sceneLoad = null;
        Complete();
    }

    // --- Externals -------------------------------------------------------

    /// <summary>
    /// Blocks input again for every scene that arrives while the overlay
    /// is still up, since a new scene may bring its own EventSystem.
    /// </summary>
    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (IsUp)
        {
            BlockInput(true);
        }
    }

    private void HandleMatchLaunching(MatchAssignment assignment)
    {
        // The match scene is loaded by Mirror later; raising the plate the
        // instant the assignment arrives keeps the wait on one caption
        // instead of going blank first.
        Show(Reason.Match);
    }

    private void HandleMatchmakingError(string message)
    {
        Dismiss($"matchmaking error: {message}");
    }

    private void HandleLobbyClosed()
    {
        // Only a plate still waiting for a load is taken down; a scene that
        // is already loading finishes on its own.
        if (Current == Phase.FadingIn || Current == Phase.Waiting)
        {
            Dismiss("lobby closed with no scene load");
        }
    }

    // --- Visuals ---------------------------------------------------------

    private void Transition(Phase next)
    {
        if (next == Current)
        {
            return;
        }

        if (logPhases)
        {
            Debug.Log(
                $"LoadingOverlay: {Current} -> {next} [{_reason}] shown={_shown:0.00} " +
                $"t+{Time.realtimeSinceStartup - _shownAt:0.00}s");
        }

        Current = next;

        if (next == Phase.Waiting)
        {
            _waitingStarted = Time.realtimeSinceStartup;
        }

        ApplyPhaseVisuals();
    }

    private void FinishComplete()
    {
        // A dismiss that arrived mid-load skips the hold. A hold of 0 or less also fades straight
        // away.
        if (_dismissRequested || holdSeconds <= 0f)
        {
            FadeOut();
            return;
        }

        _seq.Stop();
        _seq = Sequence.Create(useUnscaledTime: true)
            .ChainDelay(holdSeconds)
            .ChainCallback(this, o => o.FadeOut());
    }

    private void FadeOut()
    {
        if (Current == Phase.FadingOut)
        {
            return;
        }

        _tracked = null;
        _pollMirror = false;
        // A dismissal or the watchdog abandons a scene load coroutine that is still waiting for the
        // fade-in, so it cannot call Complete on a later showing. One that has left the old scene
        // goes on to its destination, so the player is not left in the interstitial scene.
        if (_sceneLoad != null && Current == Phase.FadingIn)
        {
            StopCoroutine(_sceneLoad);
            _sceneLoad = null;
        }

        Transition(Phase.FadingOut);

        _seq.Stop();
        _seq = Sequence.Create(useUnscaledTime: true)
            .Chain(Tween.Custom(this, _alpha, 0f,
                duration: Mathf.Max(0.01f, fadeOutSeconds * _alpha),
                (o, v) =>
                {
                    o._alpha = v;
                    o.PaintAlpha();
                }, Ease.InSine, useUnscaledTime: true))
            .ChainCallback(this, o =>
            {
                o.Transition(Phase.Hidden);
                // Input is released only once the plate is fully gone, never during the fade.
                o._dismissRequested = false;
                o.BlockInput(false);
            });
    }

    /// <summary>
    /// Hidden gets the hidden class; every phase but FadingIn and Hidden gets
    /// the opaque class. Outside the two fades the overlay's alpha is pinned.
    /// </summary>
    private void ApplyPhaseVisuals()
    {
        if (_root == null)
        {
            return;
        }

        bool hidden = Current == Phase.Hidden;
        _root.EnableInClassList("overlay--hidden", hidden);
        // FadingIn is left non-opaque so the two-step alpha in PaintAlpha can show through.
        _root.EnableInClassList("overlay--opaque", !hidden && Current != Phase.FadingIn);

        if (hidden)
        {
            _alpha = 0f;
        }
        else if (Current != Phase.FadingIn && Current != Phase.FadingOut)
        {
            _alpha = 1f;
        }

        PaintAlpha();
    }

    private void PaintAlpha()
    {
        SetOpacity(_scrim, _alpha);
        // While fading in, the plate and its copy only start to appear once
        // the scrim is partly up, so the fade resolves in two steps.
        float plate = Current == Phase.FadingIn
            ? Mathf.InverseLerp(OpaqueAtAlpha, 1f, _alpha)
            : _alpha;
        SetOpacity(_plate, plate);
        SetOpacity(_content, plate);
    }

    private void Advance(float value)
    {
        _target = Mathf.Max(_target, value);
    }

    private void DrawProgress()
    {
        if (_fill != null)
        {
            _fill.style.width = Length.Percent(_shown * 100f);
        }

        if (_percent != null)
        {
            // Rounded, so 0.995 already reads "100%".
            _percent.text = $"{Mathf.RoundToInt(_shown * 100f)}%";
        }
    }

    private void SetStatus(string caption)
    {
        // A null or empty caption leaves the previous text in place.
        if (_status != null && !string.IsNullOrEmpty(caption))
        {
            _status.text = caption;
        }
    }

    private static void SetOpacity(VisualElement element, float value)
    {
        if (element != null)
        {
            element.style.opacity = value;
        }
    }

    private void BlockInput(bool on)
    {
        if (_root != null)
        {
            _root.pickingMode = on ? PickingMode.Position : PickingMode.Ignore;
        }

        if (!alsoDisableEventSystem)
        {
            return;
        }

        if (on)
        {
            // Remembers which EventSystem was switched off, so exactly that one is re-enabled even
            // if the current one has changed by then. A second block keeps it (while it is off,
            // current is null); one destroyed with its scene gives way to the new scene's.
            if (_blockedEventSystem == null)
            {
                _blockedEventSystem = EventSystem.current;
            }
            if (_blockedEventSystem != null)
            {
                _blockedEventSystem.enabled = false;
            }
        }
        else if (_blockedEventSystem != null)
        {
            _blockedEventSystem.enabled = true;
            _blockedEventSystem = null;
        }
    }

    private static string CaptionFor(Reason reason)
    {
        return reason switch
        {
            Reason.Match => "JOINING MATCH",
            Reason.ReturnHome => "RETURNING",
            _ => "LOADING",
        };
    }

    [Header("Timing")]
    [SerializeField] private float fadeInSeconds = 0.35f;
    /// <summary>The opaque dwell after reaching 100%, before the fade.</summary>
    [SerializeField] private float holdSeconds = 0.4f;
    [SerializeField] private float fadeOutSeconds = 0.5f;

    [Tooltip("Where the fake creep tops out while there is nothing real to measure. The real progress starts here, so the handover only ever moves the bar forwards.")]
    [SerializeField] private float waitingCeiling = 0.30f;

    [Tooltip(
        "Creep time constant: the bar reaches 63% of the ceiling after this many seconds " +
        "and keeps approaching it, so it never stalls and never hits a fake wall.")]
    [SerializeField] private float waitingTau = 4f;

    [Tooltip("How fast the drawn value chases the target. Smooths the step when real progress takes over from the creep.")]
    [SerializeField] private float barSmoothTime = 0.25f;

    [Tooltip("Last resort. Comfortably longer than the connect timeout plus the server's fill timeout, so a player is never left behind an opaque plate.")]
    [SerializeField] private float watchdogSeconds = 90f;

    [Header("Scene loading")]
    [Tooltip(
        "Tiny scene loaded before the destination so the menu is freed and its assets flushed " +
        "first - the two big scenes never coexist, which is what keeps iOS from killing the app " +
        "on load. The player never sees it; the plate is opaque.")]
    [SerializeField] private string interstitialSceneName = "Loading";

    [Tooltip("Also switch off the EventSystem while the overlay is up. The panel already swallows pointers, but this covers any canvas that outranks it.")]
    [SerializeField] private bool alsoDisableEventSystem = true;

    // --- Diagnostics -----------------------------------------------------

    [SerializeField] private bool logPhases = true;

    /// <summary>
    /// -1 matches no real version, so the first OnUIReload always binds.
    /// </summary>
    private int _builtVersion = -1;
}
