/*
 * Runs the home screen. Start reads the OnlineConfig from the MatchmakingService on the
 * NetworkManager singleton and either shows the login panel or shows the home UI and checks the
 * stored Laravel session against "/me" in the background. A later successful sign-in, raised
 * through LoginScreen.OnAuthCompleted, brings the home UI on. The button handlers write
 * GlobalScript.CurrentGameMode before opening a matchmaking panel or loading the solo scene, so
 * the scenes loaded next can read the chosen mode. The avatar scene and the leaderboard go through
 * the loading overlay and a self-loading panel.
 */
using System.Threading.Tasks;
using Mirror;
using PrimeTween;
using UnityEngine;

public class HomeManager : MonoBehaviour
{
    public string gameSceneName;

    /// <summary>
    /// Scene that SoloPracticeButton loads after setting the mode to Solo.
    /// </summary>
    public string soloSceneName;

    [Tooltip("Scene holding the avatar customizer, referenced by name. NOTE: the value serialized in Home.unity overrides this default, so renaming the scene means changing it in the Inspector too - editing this line alone is not enough.")]
    public string avatarSceneName = "AvatarCustomization";

    [Tooltip("The main Home UI. Hidden while the login screen is up, shown once there is a session - including on a cold start that is already signed in.")]
    [SerializeField] private GameObject homePanel;

    [Header("Matchmaking panels")]
    [Tooltip("Simple two-slot 1v1 lobby panel. Same online matchmaking as the Matchmaking1v1 panel, just a plainer layout.")]
    [SerializeField] private GameObject lobbyPanel;
    [Tooltip("Panel with the MatchmakingScreen set to 1v1.")]
    [SerializeField] private GameObject matchmaking1v1Panel;
    [Tooltip("Panel with the MatchmakingScreen set to 2v2.")]
    [SerializeField] private GameObject matchmaking2v2Panel;
    [Tooltip("Panel with the MatchmakingScreen set to 5v5.")]
    [SerializeField] private GameObject matchmaking5v5Panel;
    [Tooltip("Panel with the MatchmakingScreen set to Free For All. Its screen must have 'Team less' ticked - FFA seats four individuals, not two teams.")]
    [SerializeField] private GameObject matchmakingFfaPanel;
    [Tooltip("Mode Selection Panel.")]
    [SerializeField] private GameObject modeSelectionPanel;
    [Tooltip("Panel with a LeaderboardPanel on it. Like the matchmaking panels, it loads itself when enabled - showing it is all the button does.")]
    [SerializeField] private GameObject leaderboardPanel;

    [Header("Login")]
    [Tooltip("Four-button login screen (Guest/Google Play/Apple/Facebook). Shown before the UI animates in when there is no Laravel session.")]
    [SerializeField] private GameObject loginPanel;

    /// <summary>
    /// AnimateUI fades buttonsAlpha and logo to alpha 1 and moves topBar's anchored Y to 0, each
    /// over duration seconds after startDelay seconds.
    /// </summary>
    [Header("Intro animation")]
    [SerializeField] private CanvasGroup buttonsAlpha;
    [SerializeField] private CanvasGroup logo;
    [SerializeField] private float startDelay;
    [SerializeField] private float duration;
    [SerializeField] private RectTransform topBar;

    /// <summary>
    /// Decides between the login screen and the home UI; the home path also starts the session
    /// check.
    /// </summary>
    void Start()
    {
        // The config is null when there is no NetworkManager singleton or it carries no
        // MatchmakingService.
        OnlineConfig config = Matchmaker != null ? Matchmaker.Config : null;
        if (config == null)
        {
            Debug.LogWarning("HomeManager: no OnlineConfig reachable via the NetworkManager, so login " +
                             "state cannot be decided. Showing the login screen.", this);
        }

        // Without a config, or with website login on and no session, the user must sign in first.
        if ((config == null || (config.enableLaravel && !LaravelSession.IsLoggedIn))
            && loginPanel != null)
        {
            // The home panel is hidden so only the login screen shows; LoginScreen.OnAuthCompleted
            // later calls ShowHome. When loginPanel is unassigned, this branch is skipped and the
            // home UI shows even without a session.
            if (homePanel != null) homePanel.SetActive(false);
            loginPanel.SetActive(true);
        }
        else
        {
            // Reached with login off, or with a stored session that the check below may still
            // reject.
            CloseAuthPanels();
            ShowHome();
            // The task is discarded so Start does not wait on the network; ValidateSessionAsync
            // catches its own exceptions and may later swap back to the login screen.
            if (config != null && config.enableLaravel) _ = ValidateSessionAsync(config);
        }
    }

    /// <summary>Hides the login screen and any auth panel it has open.</summary>
    private void CloseAuthPanels()
    {
        if (loginPanel == null) return;
        loginPanel.SetActive(false);
        // The LoginScreen closes its own sub-panels as well, so none of them stays open behind the
        // home UI.
        LoginScreen screen = loginPanel.GetComponent<LoginScreen>();
        if (screen != null) screen.CloseAuthPanels();
    }

    /// <summary>Brings the main UI on: shows the home panel, selects the top bar's default entry and
    /// plays the intro animation.</summary>
    private void ShowHome()
    {
        // The activeSelf check skips the SetActive call when the panel is already on.
        if (homePanel != null && !homePanel.activeSelf) homePanel.SetActive(true);
        if (topBar != null)
        {
            TopBarNavigation topBarNavigation = topBar.GetComponent<TopBarNavigation>();
            if (topBarNavigation != null) topBarNavigation.SelectDefault();
        }

        // Runs every time ShowHome runs, both on Start and after each completed sign-in.
        AnimateUI();
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable keeps the static event from calling this
        // manager while it is disabled or destroyed.
        LoginScreen.OnAuthCompleted += HandleAuthCompleted;
    }

    private void OnDisable()
    {
        LoginScreen.OnAuthCompleted -= HandleAuthCompleted;
    }

    private void HandleAuthCompleted()
    {
        ShowHome();
    }

    /// <summary>
    /// Null when no NetworkManager singleton exists; GetComponent also gives null when the
    /// component is missing.
    /// </summary>
    private static MatchmakingService Matchmaker
    {
        get
        {
            return NetworkManager.singleton != null
                ? NetworkManager.singleton.GetComponent<MatchmakingService>()
                : null;
        }
    }

    /// <summary>
    /// Three outcomes: success refreshes the user, wallet and profile; a 401 tries a guest
    /// re-login, or else clears the session and shows the login screen; any other error keeps the
    /// cached session.
    /// </summary>
    private async Task ValidateSessionAsync(OnlineConfig config)
    {
        // The API is configured before the first request so the "/me" call uses this config.
        LaravelApi.Configure(config);
        try
        {
            MeResponse me = await LaravelApi.GetAsync<MeResponse>("/me");
            LaravelSession.UpdateUser(me.User);
            WalletService.Apply(me.Wallet);
            // Publishing the user after the wallet update means every panel listening for the
            // profile opens on the saved values.
            ProfileService.Publish(me.User);   // the profile's panels (country picker) open on the saved values
        }
        catch (LaravelApiException ex) when (ex.StatusCode == 401)
        {
            // A guest whose session was rejected logs in again with this device's id.
            if (LaravelSession.IsGuest)
            {
                try
                {
                    // The guest signs in again with this device's id, so no user input is needed.
                    string deviceId = NakamaConnection.Instance.GetOrCreateDeviceId();
                    var auth = await LaravelApi.PostAsync<object, AuthResponse>(
                        "/auth/guest", new { device_id = deviceId });
                    // The new session is saved before the wallet refresh, and the return skips the
                    // clear below.
                    LaravelSession.Save(auth);
                    await WalletService.RefreshAsync();
                    return;
                }
                catch (System.Exception refreshEx)
                {
                    // A failed re-login falls through to the same clear and login screen as a
                    // non-guest.
                    Debug.LogWarning($"HomeManager: guest re-login failed ({refreshEx.Message}).");
                }
            }

            // Reached for a non-guest 401 or a failed guest re-login.
            LaravelSession.Clear();
            if (homePanel != null) homePanel.SetActive(false);
            if (loginPanel != null) loginPanel.SetActive(true);
        }
        catch (System.Exception ex)
        {
            // Offline: keep playing with the cached session.
            Debug.LogWarning($"HomeManager: /me validation failed ({ex.Message}); keeping cached session.");
        }
    }

    /// <summary>
    /// Each play button pairs its mode with the panel whose MatchmakingScreen is set to that mode.
    /// </summary>
    public void Play1v1Button() => OpenMatchmaking(GameMode.OneVsOne, matchmaking1v1Panel);
    public void Play2v2Button() => OpenMatchmaking(GameMode.TwoVsTwo, matchmaking2v2Panel);
    public void Play5v5Button() => OpenMatchmaking(GameMode.FiveVsFive, matchmaking5v5Panel);
    public void PlayFfaButton() => OpenMatchmaking(GameMode.FreeForAll, matchmakingFfaPanel);

    /// <summary>
    /// Only opens the mode selection panel; the panels already open stay as they are.
    /// </summary>
    public void PlayButton()
    {
        GoToModeSelection();
    }

    private void GoToModeSelection()
    {
        modeSelectionPanel.SetActive(true);
    }

    /// <summary>
    /// Sets the mode and shows its matchmaking panel, after closing the other mode panels.
    /// </summary>
    private void OpenMatchmaking(GameMode mode, GameObject panel)
    {
        // The mode is written before the panel check, so it stays set even when the error below
        // returns early.
        GlobalScript.CurrentGameMode = mode;

        if (panel == null)
        {
            Debug.LogError($"HomeManager: no matchmaking panel assigned for {mode.DisplayName()}.", this);
            return;
        }

        // Closing every panel first, the mode selection panel included, leaves only the chosen
        // matchmaking panel on.
        CloseAllPanels();
        panel.SetActive(true);
    }

    /// <summary>
    /// Closes every mode panel.
    /// </summary>
    private void CloseAllPanels()
    {
        if (lobbyPanel != null) lobbyPanel.SetActive(false);
        if (matchmaking1v1Panel != null) matchmaking1v1Panel.SetActive(false);
        if (matchmaking2v2Panel != null) matchmaking2v2Panel.SetActive(false);
        if (matchmaking5v5Panel != null) matchmaking5v5Panel.SetActive(false);
        if (matchmakingFfaPanel != null) matchmakingFfaPanel.SetActive(false);
        if (modeSelectionPanel != null) modeSelectionPanel.SetActive(false);
    }

    public void SoloPracticeButton()
    {
        // Set before loading so GameManager in the solo scene activates its own local player
        // rather than the networked one.
        GlobalScript.CurrentGameMode = GameMode.Solo;
        LoadingOverlay.Instance?.LoadScene(soloSceneName, LoadingOverlay.Reason.Solo);
    }

    /// <summary>
    /// Avatar customizer entry: loads the avatar scene through the loading overlay.
    /// </summary>
    public void AvatarButton()
    {
        // Checked first because an empty name gives the overlay no scene to load.
        if (string.IsNullOrEmpty(avatarSceneName))
        {
            Debug.LogError("HomeManager: avatarSceneName is empty, so the Avatar button has nowhere to go.", this);
            return;
        }

        LoadingOverlay.Instance?.LoadScene(avatarSceneName, LoadingOverlay.Reason.Avatar);
    }

    /// <summary>
    /// Shows the leaderboard panel, which loads itself when enabled.
    /// </summary>
    public void LeaderboardButton()
    {
        // The panel loads its own data when enabled, so activating it is all that is needed here.
        if (leaderboardPanel == null)
        {
            Debug.LogError("HomeManager: leaderboardPanel is not assigned, so the Leaderboard button has " +
                           "nothing to show.", this);
            return;
        }
        leaderboardPanel.SetActive(true);
    }

    public void StoreButton()
    {
    }

    private void AnimateUI()
    {
        // The buttons become interactable only when their fade completes, so no tap can land while
        // they are still fading.
        Tween.Alpha(buttonsAlpha, endValue: 1f, duration: duration, startDelay: startDelay)
            .OnComplete(this, _ => buttonsAlpha.interactable = true);
        Tween.Alpha(logo, endValue: 1f, duration: duration, startDelay: startDelay);
        Tween.UIAnchoredPositionY(topBar, endValue: 0f, duration: duration, startDelay: startDelay);
    }
}
