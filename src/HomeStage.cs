using Mirror;
using UnityEngine;

using VelvoDor.Customization;

/// <summary>
/// Turns the router's current screen into a camera shot on the 3D menu stage, and hands the runner
/// to the customizer while its screen is open. Bound to the router by HomeUI when the stage is
/// active.
/// 
/// Each shot is a state of the camera animator; the state for the screen just arrived at is played,
/// and every screen not listed falls back to the default state.
/// </summary>
public class HomeStage : MonoBehaviour
{
    [System.Serializable]
    public class Shot
    {
        [Tooltip("Screen name, as the router knows it.")]
        public string screen = "";

        [Tooltip("State in the camera animator whose camera frames this screen.")]
        public string state = "";
    }

    [Header("Camera")]
    [Tooltip("Drives the State-Driven Camera. Its states are shots, not animations.")]
    [SerializeField] Animator cameraStates;

    [Header("Runner")]
    [Tooltip("Turns the runner while the customizer is open and restores it after.")]
    [SerializeField] AvatarCustomizerMode customizer;

    [Tooltip("The shot for every screen not listed below.")]
    [SerializeField] string defaultState = "Home";

    [SerializeField] Shot[] shots = new Shot[]
    {
        new Shot { screen = "Customize",    state = "Customize" },
        new Shot { screen = "Leaderboard",  state = "Leaderboard" },
    };

    [Tooltip("The screen that hands the runner to the customizer.")]
    [SerializeField] string customizeScreen = "Customize";

    UITKScreenRouter _router;
    string _state;

    void Awake()
    {
        // The menu stage has no use on a dedicated server, so it switches itself off there.
        if (GameServerBootstrap.IsGameServer) gameObject.SetActive(false);
    }

    /// <summary>
    /// Unhooks from the router so a destroyed stage is not called on later screen changes.
    /// </summary>
    void OnDestroy() { Bind(null); }

    /// <summary>
    /// Follows the router's current screen. Pass null to let go.
    /// </summary>
    public void Bind(UITKScreenRouter router)
    {
        // Detach from the old router before switching, so a rebind never leaves two subscriptions.
        if (_router != null) _router.CurrentChanged -= Show;
        _router = router;
        if (_router == null) return;

        _router.CurrentChanged += Show;
        // Apply the current screen at once, since binding may happen after the router has already
        // shown one.
        Show(_router.Current);
    }

    void Show(UITKScreen screen)
    {
        string name = screen != null ? screen.ScreenName : null;

        string state = defaultState;
        // The first matching entry wins; a null screen matches no entry unless one lists a null
        // screen, so it gets the default shot.
        foreach (Shot shot in shots)
            if (shot.screen == name) { state = shot.state; break; }

        // Only when the shot changes, so showing the same shot again does not restart its state.
        if (cameraStates != null && state != _state)
        {
            _state = state;
            cameraStates.Play(state);
        }

        if (customizer != null)
        {
            bool editing = name == customizeScreen;
            // Set only on a change, so screens that keep the same editing state do not toggle the
            // customizer.
            if (editing != customizer.IsActive) customizer.SetActive(editing);
        }
    }
}
