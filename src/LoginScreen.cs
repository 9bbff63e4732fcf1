using System;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mirror;

/// <summary>
/// The account sign-in screen: guest, social providers and email.
/// </summary>
public class LoginScreen : MonoBehaviour
{
    [SerializeField] private Button googlePlayButton;
    [SerializeField] private Button appleButton;
    [SerializeField] private Button facebookButton;
    [SerializeField] private GameObject socialSeparator;
    [SerializeField] private Button guestButton;
    [SerializeField] private TMP_Text statusText;

    [Header("Unavailable providers")]
    [Tooltip("Social buttons stay VISIBLE even when their SDK is not integrated, so the sign-in options a " +
             "player will eventually have are not hidden. Pressing one explains why it does nothing instead " +
             "of failing silently. {0} is replaced with the provider name.")]
    [SerializeField] private string unavailableProviderMessage = "{0} Account Setup required.";

    [Header("Email")]
    [Tooltip("Opens the email sign-in panel. Not a social provider - email is a direct API call, so it never " +
             "goes through LoginProviders.")]
    [SerializeField] private Button emailButton;
    [Tooltip("The EmailLogin panel, shown when the Email button is pressed.")]
    [SerializeField] private GameObject emailPanel;
    [Tooltip("Every auth panel to close once a session lands - EmailLogin, EmailSignUp, OTPScreen. " +
             "This screen closes itself regardless; these are the sibling panels a player might have " +
             "signed in from.")]
    [SerializeField] private GameObject[] panelsToCloseOnSuccess;

    private bool _busy;

    private static OnlineConfig Config => NetworkManager.singleton != null
        ? NetworkManager.singleton.GetComponent<MatchmakingService>()?.Config
        : null;

    /// <summary>Raised once a session is established and the game has connected.</summary>
    public static event Action OnAuthCompleted;

    /// <summary>Raised when the screen's status line changes, so other panels (email login, sign-up, OTP) can show the same loading/wait feedback.</summary>
    public event Action<string> StatusChanged;

    /// <summary>Raised when a sign-in flow starts (true) or finishes (false).</summary>
    public event Action<bool> BusyChanged;

    private void Awake()
    {
        if (guestButton != null)
            guestButton.onClick.AddListener(() => { _ = RunAsync(HandleGuestAsync); });

        WireProvider(googlePlayButton, "google_play");
        WireProvider(appleButton, "apple");
        WireProvider(facebookButton, "facebook");

        if (emailButton != null)
            emailButton.onClick.AddListener(OpenEmailPanel);
    }

    private void OnEnable()
    {
        // Clears any message left from an earlier attempt each time the screen reopens.
        SetStatus(string.Empty);

        // Google and Apple are native sign-in sheets that need the platform
        // SDK - keep their slots out of the way rather than showing a dead
        // button.
        if (googlePlayButton != null)
            googlePlayButton.gameObject.SetActive(false);
        if (appleButton != null)
            appleButton.gameObject.SetActive(false);

        ApplyRegistration(googlePlayButton, "google_play");
        ApplyRegistration(appleButton, "apple");
        ApplyRegistration(facebookButton, "facebook");

        // The divider is only meaningful when at least one social button is
        // showing above the guest option - hide it rather than leave a stray
        // horizontal rule when every provider is hidden.
        if (socialSeparator != null)
        {
            // Checks activeSelf after the hiding above, so the separator follows the final
            // visibility.
            var anySocialVisible = new[] { googlePlayButton, appleButton, facebookButton }
                .Any(b => b != null && b.gameObject.activeSelf);
            socialSeparator.SetActive(anySocialVisible);
        }
    }

    /// <summary>
    /// Closes every auth panel - the email login, sign-up and OTP panels.
    /// Called once a session lands, from whichever of those panels did the
    /// signing in.
    /// </summary>
    public void CloseAuthPanels()
    {
        if (panelsToCloseOnSuccess == null) return;

        foreach (var panel in panelsToCloseOnSuccess)
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    /// <summary>Opens the email login panel and hides this one.</summary>
    public void OpenEmailPanel()
    {
        if (emailPanel == null)
        {
            Debug.LogWarning(
                "LoginScreen: emailPanel is not assigned, so the Email button has nowhere to go.", this);
            SetStatus("Email sign-in is unavailable right now.");
            return;
        }

        emailPanel.SetActive(true);
        gameObject.SetActive(false);
    }

    private void WireProvider(Button button, string providerKey)
    {
        if (button == null) return;

        button.onClick.AddListener(() =>
        {
            if (!IsProviderAvailable(providerKey))
            {
                // An empty message setting falls back to a built-in format so the status line is
                // never blank.
                SetStatus(string.Format(
                    string.IsNullOrEmpty(unavailableProviderMessage)
                        ? "{0} is not set up yet."
                        : unavailableProviderMessage,
                    DisplayNameFor(providerKey)));
                return;
            }

            _ = RunAsync(() => HandleSocialAsync(providerKey));
        });
    }

    private void ApplyRegistration(Button button, string providerKey)
    {
        if (button == null || !button.gameObject.activeSelf) return;

        // Unavailable providers stay clickable on purpose - the button's
        // onClick does the explaining (see WireProvider) rather than the
        // button just going grey and looking broken.
        button.interactable = true;
    }

    private static bool IsProviderAvailable(string providerKey)
    {
        var provider = LoginProviders.All.FirstOrDefault(p => p.ProviderKey == providerKey);
        // True only for a registered provider reporting available; an unknown key counts as
        // unavailable.
        return provider is { IsAvailable: true };
    }

    /// <summary>Plain name shown in the unavailable-provider message.</summary>
    private static string DisplayNameFor(string providerKey)
    {
        return providerKey switch
        {
            "google_play" => "Google",
            "apple" => "Apple",
            "facebook" => "Facebook",
            _ => providerKey,
        };
    }

    /// <summary>Public entry point for sibling panels (email login, sign-up, OTP) that need the same busy/status handling this screen uses for its own buttons.</summary>
    public Task RunFlowAsync(Func<Task> flow) => RunAsync(flow);

    /// <summary>
    /// Completes a sign-in a sibling panel performed itself (email login) by handing its AuthResponse
    /// straight to this screen's session-finishing path - saving the session, connecting to the game
    /// server, refreshing the wallet, then firing OnAuthCompleted.
    /// </summary>
    public Task CompleteSignInAsync(AuthResponse auth) => CompleteAuthAsync(auth);

    private async Task RunAsync(Func<Task> flow)
    {
        // Ignores any sign-in started while another runs, including ones from sibling panels
        // through RunFlowAsync.
        if (_busy) return;
        _busy = true;
        BusyChanged?.Invoke(true);
        // Every flow starts with a blank status, so old errors don't linger during a new attempt.
        SetStatus(string.Empty);

        try
        {
            await flow();
        }
        catch (LaravelApiException ex)
        {
            // API errors carry a message meant for the player, so it is shown as-is.
            SetStatus(ex.Message);
        }
        catch (Exception ex)
        {
            SetStatus("Something went wrong. Please try again.");
            Debug.LogError($"LoginScreen: {ex}");
        }
        finally
        {
            // Runs on success, error or cancel alike, so the screen is never left locked busy.
            _busy = false;
            BusyChanged?.Invoke(false);
        }
    }

    private async Task HandleGuestAsync()
    {
        SetStatus("Signing you in...");

        // Configured on every attempt because Config can be null until the network rig exists.
        LaravelApi.Configure(Config);
        var deviceId = NakamaConnection.Instance.GetOrCreateDeviceId();
        var auth = await LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = deviceId });

        await CompleteAuthAsync(auth);
    }

    private async Task HandleSocialAsync(string providerKey)
    {
        var provider = LoginProviders.All.FirstOrDefault(p => p.ProviderKey == providerKey);
        if (provider == null) return;

        // SignInAsync may throw OperationCanceledException if the player backs
        // out - that propagates to RunAsync, which reports it as a
        // 'Something went wrong' status.
        var credential = await provider.SignInAsync();

        SetStatus("Signing you in...");

        LaravelApi.Configure(Config);
        var auth = await LaravelApi.PostAsync<object, AuthResponse>(
            "/auth/social",
            new { provider = credential.Provider, token = credential.Token });

        await CompleteAuthAsync(auth);
    }

    /// <summary>
    /// Registers this rig's configured API settings with LaravelApi ahead of a
    /// sign-in call. Exposed so sibling panels (email login, sign-up, OTP) can
    /// reuse this screen's Configure path for their own /auth/* calls instead
    /// of duplicating it.
    /// </summary>
    public void ConfigureApi()
    {
        LaravelApi.Configure(Config);
    }

    private async Task CompleteAuthAsync(AuthResponse auth)
    {
        // The session is saved before connecting, so it stays saved even if the game server step
        // then fails.
        LaravelSession.Save(auth);

        SetStatus("Connecting to the game server...");
        // Drops any earlier game-server session so the connection uses the account just signed in.
        NakamaConnection.Instance.ClearSession();
        if (!await NakamaConnection.Instance.ConnectAsync(Config))
            throw new Exception("Signed in, but could not reach the game server. Check your connection and try again.");

        SetStatus("Loading your profile...");
        await WalletService.RefreshAsync();

        // Panels close and the event fires only after connect and wallet refresh both succeeded;
        // any throw leaves the screen open with an error.
        CloseAuthPanels();
        gameObject.SetActive(false);
        OnAuthCompleted?.Invoke();
    }

    private void SetStatus(string message)
    {
        if (statusText != null) statusText.text = message;
        StatusChanged?.Invoke(message);
    }
}
