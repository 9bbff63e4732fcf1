/*
 * Lets a guest player link an email and password to their account through EmailAuthService.
 * SaveWithEmail validates the input, locks the controls and starts UpgradeAsync, which awaits
 * LinkAsync, unlocks the controls and reports the result. Refresh reads LaravelSession to decide
 * visibility. It runs on enable, after a successful link and on each Upgraded event, which is
 * subscribed only while this component is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A non-blocking guest prompt. Shows only while the player is a guest; a
/// successful link hides it.
///
/// Email and password is the upgrade path. The Google and Apple buttons are
/// enabled only while a login provider is registered; otherwise they stay
/// disabled and an explanation is shown instead.
/// </summary>
public class AccountUpgradePrompt : MonoBehaviour
{
    [Header("Visibility")]
    [Tooltip("Shown only while the account is a guest. Leave empty to use this GameObject.")]
    [SerializeField] private GameObject root;

    [Header("Inputs")]
    [SerializeField] private TMP_InputField emailInput;

    [Tooltip("Content Type is forced to Password in Awake.")]
    [SerializeField] private TMP_InputField passwordInput;

    [Header("Buttons")]
    [SerializeField] private Button saveWithEmailButton;

    [Tooltip("Optional. Disabled with an explanation until the native SDK ships - see the note in the class summary.")]
    [SerializeField] private Button googleButton;

    [Tooltip("Optional. Same as Google: wired, not yet functional.")]
    [SerializeField] private Button appleButton;

    [Header("Feedback")]
    [SerializeField] private TMP_Text statusText;

    [Tooltip("Optional: explains why the social buttons are unavailable.")]
    [SerializeField] private TMP_Text socialUnavailableText;

    [SerializeField] private string socialUnavailableMessage =
        "Google and Apple sign-in are coming soon. Use email for now.";

    /// <summary>
    /// True from a valid submit until LinkAsync returns, so a second link request cannot start
    /// meanwhile.
    /// </summary>
    private bool _busy;

    void Reset()
    {
        root = gameObject;
    }

    void Awake()
    {
        if (passwordInput != null)
            passwordInput.contentType = TMP_InputField.ContentType.Password;

        if (emailInput != null)
            emailInput.contentType = TMP_InputField.ContentType.EmailAddress;
    }

    void OnEnable()
    {
        if (saveWithEmailButton != null)
            saveWithEmailButton.onClick.AddListener(SaveWithEmail);

        // The event is static, so the matching unsubscribe in OnDisable stops it from calling into
        // a disabled or destroyed prompt.
        EmailAuthService.Upgraded += HandleUpgraded;
        ApplySocialAvailability();
        Refresh();
    }

    void OnDisable()
    {
        if (saveWithEmailButton != null)
            saveWithEmailButton.onClick.RemoveListener(SaveWithEmail);

        EmailAuthService.Upgraded -= HandleUpgraded;
    }

    /// <summary>
    /// Show or hide from current state. Call after a login, too.
    /// </summary>
    public void Refresh()
    {
        var target = root != null ? root : gameObject;
        // This is always false outside Play mode, and it needs both a logged-in session and a
        // guest account.
        var show = Application.isPlaying
                   && LaravelSession.IsLoggedIn
                   && LaravelSession.IsGuest;

        // A separate root is toggled directly, but this object itself is never deactivated here,
        // so without a separate root the prompt only changes its status text.
        if (target != gameObject)
        {
            target.SetActive(show);
            return;
        }

        // The prompt is the whole object, so hiding it would also hide the status text.
        if (!show)
            SetStatus("Your progress is saved to your account.");
    }

    public void SaveWithEmail()
    {
        if (_busy) return;

        // The email is trimmed but the password is kept as typed, so surrounding spaces stay part
        // of it; a missing input field gives null and fails the checks below.
        var email = emailInput != null ? emailInput.text.Trim() : null;
        var password = passwordInput != null ? passwordInput.text : null;

        if (string.IsNullOrWhiteSpace(email))
        {
            SetStatus("Enter your email.");
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            SetStatus("Choose a password.");
            return;
        }

        _busy = true;
        SetInteractable(false);
        SetStatus("Saving your account...");

        // Started without awaiting, so SaveWithEmail returns while the link request is still
        // running.
        UpgradeAsync(email, password);
    }

    private async System.Threading.Tasks.Task UpgradeAsync(string email, string password)
    {
        var result = await EmailAuthService.LinkAsync(email, password);

        // Unity's overloaded equality reports a destroyed component as null, so nothing is touched
        // if the prompt was destroyed during the await.
        if (this == null) return;

        // The controls are unlocked before the active check, so a prompt that was disabled
        // mid-request comes back usable and does not stay busy.
        _busy = false;
        SetInteractable(true);

        if (!isActiveAndEnabled) return;

        if (!result.Ok)
        {
            SetStatus(result.Message ?? "Couldn't save your account.");
            return;
        }

        // Refresh runs first so that this message wins: without a separate root, Refresh writes
        // its own saved message, which the next line replaces.
        Refresh();
        SetStatus("Saved. Check your email to verify the address.");
    }

    private void HandleUpgraded(UserDto user)
    {
        Refresh();
    }

    /// <summary>
    /// Enables the social buttons only when at least one login provider is registered.
    /// </summary>
    private void ApplySocialAvailability()
    {
        var available = LoginProviders.All != null && LoginProviders.All.Count > 0;

        if (googleButton != null) googleButton.interactable = available;
        if (appleButton != null) appleButton.interactable = available;

        if (socialUnavailableText != null)
        {
            socialUnavailableText.text = available ? string.Empty : socialUnavailableMessage;
            socialUnavailableText.gameObject.SetActive(!available);
        }
    }

    private void SetInteractable(bool value)
    {
        if (saveWithEmailButton != null) saveWithEmailButton.interactable = value;
        if (emailInput != null) emailInput.interactable = value;
        if (passwordInput != null) passwordInput.interactable = value;
    }

    private void SetStatus(string message)
    {
        if (statusText != null) statusText.text = message ?? string.Empty;
    }
}
