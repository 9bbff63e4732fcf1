using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// Email sign-in panel. Sign in, register, choose a username, verify the OTP, reset the password.
///
/// Every flow runs through the LoginScreen, which supplies the busy guard, the status text and
/// the completion of a sign-in.
public class EmailLoginForm : MonoBehaviour
{
    /// <summary>
    /// Must be assigned; Run refuses every flow without it.
    /// </summary>
    [Header("Screen")]
    [Tooltip("Required: supplies the busy guard, status text and completion path.")]
    [SerializeField] LoginScreen loginScreen;

    [Header("Inputs")]
    [SerializeField] TMP_InputField emailInput;
    /// <summary>
    /// Awake overwrites these content types and the six-character code limit regardless of the
    /// inspector settings.
    /// </summary>
    [Tooltip("Set its Content Type to Password in the inspector - this also enforces it.")]
    [SerializeField] TMP_InputField passwordInput;
    [Tooltip("Optional: only needed if you offer a username at sign-up.")]
    [SerializeField] TMP_InputField usernameInput;
    [Tooltip("Optional: the six-digit code, for verify and reset.")]
    [SerializeField] TMP_InputField codeInput;

    [Header("Buttons")]
    [SerializeField] Button signInButton;
    [SerializeField] Button registerButton;
    [SerializeField] Button forgotButton;
    [SerializeField] Button verifyButton;
    [SerializeField] Button resendButton;
    [SerializeField] Button resetButton;

    [Header("Feedback")]
    [Tooltip("Optional: falls back to the LoginScreen's status text.")]
    [SerializeField] TMP_Text statusText;
    [Tooltip("Optional: shown after register or forgot succeeds - normally the OTP panel. This panel hides itself when it opens.")]
    [SerializeField] GameObject codeStepPanel;
    [Tooltip("Optional: shown when this form's work is finished and there is no session to close the screen - e.g. OTP verified, go back to sign-in.")]
    [SerializeField] GameObject nextPanelOnSuccess;
    [Tooltip("Optional: hide this GameObject when moving to another panel. Leave empty to use this GameObject.")]
    [SerializeField] GameObject panelRoot;

    void Awake()
    {
        // Enforce the input types the flows need, so a mis-set inspector cannot break them.
        if (passwordInput != null) passwordInput.contentType = TMP_InputField.ContentType.Password;
        if (codeInput != null)
        {
            codeInput.contentType = TMP_InputField.ContentType.IntegerNumber;
            codeInput.characterLimit = 6;
        }
        if (emailInput != null) emailInput.contentType = TMP_InputField.ContentType.EmailAddress;
    }

    void OnEnable()
    {
        if (loginScreen != null)
        {
            // Status and busy state come from the screen, so disabling this panel stops it
            // reacting to other flows run on the same screen.
            loginScreen.StatusChanged += HandleStatusChanged;
            loginScreen.BusyChanged += HandleBusyChanged;
        }
        // Busy changes are not heard while disabled, so start unlocked; the screen's own guard
        // still refuses a flow while another is running.
        HandleBusyChanged(false);
        Bind(signInButton, SignIn);
        Bind(registerButton, Register);
        Bind(forgotButton, Forgot);
        Bind(verifyButton, Verify);
        Bind(resendButton, Resend);
        Bind(resetButton, Reset);
    }

    void OnDisable()
    {
        if (loginScreen != null)
        {
            loginScreen.StatusChanged -= HandleStatusChanged;
            loginScreen.BusyChanged -= HandleBusyChanged;
        }
        Unbind(signInButton, SignIn);
        Unbind(registerButton, Register);
        Unbind(forgotButton, Forgot);
        Unbind(verifyButton, Verify);
        Unbind(resendButton, Resend);
        Unbind(resetButton, Reset);
    }

    // -- The six user flows -------------------------------------------------------------

    public void SignIn() => Run(SignInAsync);
    public void Register() => Run(RegisterAsync);
    public void Forgot() => Run(ForgotAsync);
    public void Verify() => Run(VerifyAsync);
    public void Resend() => Run(ResendAsync);
    public void Reset() => Run(ResetAsync);

    void HandleStatusChanged(string message)
    {
        // Empty messages are ignored so a clear on the screen does not blank this panel's last
        // message.
        if (!string.IsNullOrEmpty(message)) SetStatus(message);
    }

    void HandleBusyChanged(bool busy)
    {
        // Every button and input is locked together while the screen is busy, so no two flows can
        // be started at once from this panel.
        foreach (var b in new[] { signInButton, registerButton, forgotButton, verifyButton, resendButton, resetButton })
            if (b != null) b.interactable = !busy;
        foreach (var i in new[] { emailInput, passwordInput, usernameInput, codeInput })
            if (i != null) i.interactable = !busy;
    }

    // -- Flows --------------------------------------------------------------------------

    async Task SignInAsync()
    {
        if (!Require(Email, "Enter your email.") || !Require(Password, "Enter your password.")) return;

        // Tell the player the TYPE of wait, not that something broke.
        SetStatus("Signing you in, please wait...");
        // The API is configured before every call, immediately before it, so each flow uses
        // whatever settings the screen holds at that moment.
        loginScreen.ConfigureApi();
        var result = await EmailAuthService.LoginAsync(Email, Password);

        // Say what actually happened.
        if (!result.Ok) { SetStatus(result.Message); return; }

        await loginScreen.CompleteSignInAsync(result.Data);
    }

    async Task RegisterAsync()
    {
        if (!Require(Email, "Enter your email.") || !Require(Password, "Choose a password.")) return;

        SetStatus("Creating your account, please wait...");
        loginScreen.ConfigureApi();
        var result = await EmailAuthService.RegisterAsync(Email, Password, Username);
        if (!result.Ok) { SetStatus(result.Message); return; }

        // Register also signs the player in, so this normally enters the app.
        await loginScreen.CompleteSignInAsync(result.Data);

        // Then move on to the code step to confirm the email.
        ShowCodeStep(true);
        // Must run after ShowCodeStep, because it may need to reach the form on the now-visible
        // code panel.
        PrefillDevCode();
    }

    async Task VerifyAsync()
    {
        if (!Require(Email, "Enter your email.") || !Require(Code, "Enter the code.")) return;

        SetStatus("Checking your code...");
        loginScreen.ConfigureApi();
        var result = await EmailAuthService.VerifyAsync(Email, Code);
        if (!result.Ok) { SetStatus(result.Message); return; }

        SetStatus("Email verified.");
        ShowNextPanel();
    }

    async Task ResendAsync()
    {
        if (!Require(Email, "Enter your email.")) return;
        SetStatus("Sending a new code...");
        loginScreen.ConfigureApi();
        var result = await EmailAuthService.ResendAsync(Email);
        // The wording does not confirm that the address exists.
        SetStatus(result.Ok ? "If that address needs verifying, a new code is on its way." : result.Message);
    }

    async Task ForgotAsync()
    {
        if (!Require(Email, "Enter your email.")) return;
        SetStatus("Sending a reset code...");
        loginScreen.ConfigureApi();
        var result = await EmailAuthService.ForgotAsync(Email);
        if (!result.Ok) { SetStatus(result.Message); return; }

        SetStatus("If that address has an account, a reset code is on its way.");
        ShowCodeStep(true);
    }

    async Task ResetAsync()
    {
        if (!Require(Email, "Enter your email.") || !Require(Code, "Enter the code from your email.")
            || !Require(Password, "Choose a new password.")) return;

        SetStatus("Setting your new password...");
        loginScreen.ConfigureApi();
        var result = await EmailAuthService.ResetAsync(Email, Code, Password);
        if (!result.Ok) { SetStatus(result.Message); return; }

        // Reset signs the player in with the new password.
        await loginScreen.CompleteSignInAsync(result.Data);
    }

    // -- Fields -------------------------------------------------------------------------

    string Email => emailInput != null && !string.IsNullOrWhiteSpace(emailInput.text)
        ? emailInput.text.Trim() : EmailAuthService.PendingEmail;
    /// <summary>
    /// The password is not trimmed, so surrounding spaces count as part of it.
    /// </summary>
    string Password => passwordInput != null ? passwordInput.text : null;
    string Code => codeInput != null ? codeInput.text.Trim() : null;
    string Username => usernameInput != null && !string.IsNullOrWhiteSpace(usernameInput.text)
        ? usernameInput.text.Trim() : null;

    void Run(System.Func<Task> flow)
    {
        if (loginScreen == null)
        {
            // Without a screen nothing can run. Say so, rather than leave the panel looking dead.
            Debug.LogWarning("EmailLoginForm: loginScreen is not assigned, so nothing can be submitted.", this);
            SetStatus("Sign-in is unavailable right now.");
            return;
        }
        // The screen owns the busy guard and completion; a call while busy is handled there.
        loginScreen.RunFlowAsync(flow);
    }

    bool Require(string value, string message)
    {
        if (!string.IsNullOrWhiteSpace(value)) return true;
        SetStatus(message);
        return false;
    }

    void ShowCodeStep(bool visible)
    {
        if (codeStepPanel == null) return;
        codeStepPanel.SetActive(visible);
        if (visible) HideSelf();
    }

    void ShowNextPanel()
    {
        if (nextPanelOnSuccess == null) return;
        nextPanelOnSuccess.SetActive(true);
        HideSelf();
    }

    // Development convenience only: fills in the code the server echoed back, when it did.
    void PrefillDevCode()
    {
        var code = EmailAuthService.LastDevCode;
        if (string.IsNullOrEmpty(code)) return;
        if (FillCode(code)) return;

        // The code field lives on the code-step panel, so usually it is out of this panel's reach.
        if (codeStepPanel != null)
        {
            // The search includes inactive children, and the check skips this form so a nested
            // panel does not fill itself twice.
            var other = codeStepPanel.GetComponentInChildren<EmailLoginForm>(true);
            if (other != null && other != this) other.FillCode(code);
        }
    }

    /// Set the code from the outside, e.g. if another form sees it on register. Returns false
    /// when this panel has no code field, so the caller can try elsewhere.
    public bool FillCode(string code)
    {
        // Returns false both without a field and for an empty code, so the caller falls through to
        // the code panel.
        if (codeInput == null || string.IsNullOrEmpty(code)) return false;
        codeInput.text = code;
        SetStatus("Code filled in for you (local server, no mail sent).");
        return true;
    }

    void HideSelf()
    {
        (panelRoot != null ? panelRoot : gameObject).SetActive(false);
    }

    void SetStatus(string message)
    {
        if (statusText != null) statusText.text = message ?? string.Empty;
    }

    static void Bind(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button != null) button.onClick.AddListener(action);
    }

    static void Unbind(Button button, UnityEngine.Events.UnityAction action)
    {
        if (button != null) button.onClick.RemoveListener(action);
    }
}
