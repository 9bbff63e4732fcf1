using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The email entry point: register, sign in, verify, or recover a password.
///
/// All four are steps of one popup; the dialog carries one class per step and exactly
/// one of them is set at a time.
///
/// Every successful sign-in is handed to <see cref="AuthFlow"/>, which finishes signing
/// the player in.
/// </summary>
public class EmailLoginPopup : UITKPopup
{
    /// <summary>
    /// The names of these values become the dialog classes, such as "email--signin", so renaming
    /// one changes the USS class it sets.
    /// </summary>
    private enum Step { SignIn, Register, Code, Reset }

    private TextField _email, _password, _username, _code;
    private Label _status, _title;
    private VisualElement _dialogRoot;
    private Step _step;

    protected override void OnBind(VisualElement root)
    {
        _dialogRoot = root.Q<VisualElement>("Dialog");
        _title      = root.Q<Label>("Title");
        _status     = root.Q<Label>("Status");

        _email    = root.Q<TextField>("Email");
        _password = root.Q<TextField>("Password");
        _username = root.Q<TextField>("Username");
        _code     = root.Q<TextField>("Code");

        if (_password != null) _password.isPasswordField = true;
        if (_code != null)     _code.maxLength = 6;

        Placeholder(_email,    "EMAIL ADDRESS");
        Placeholder(_username, "DISPLAY NAME");
        Placeholder(_password, "PASSWORD");
        Placeholder(_code,     "6-DIGIT CODE");

        Click(root, "SignIn",   () => Run(SignInAsync));
        Click(root, "Register", () => Run(RegisterAsync));
        Click(root, "Verify",   () => Run(VerifyAsync));
        Click(root, "Resend",   () => Run(ResendAsync));
        Click(root, "Forgot",   () => Run(ForgotAsync));
        Click(root, "Reset",    () => Run(ResetAsync));

        Click(root, "ToRegister", () => SetStep(Step.Register));
        Click(root, "ToSignIn",   () => SetStep(Step.SignIn));
    }

    public override void OnShow(UITKPopupData data)
    {
        // AuthFlow reports its status and busy state while this popup is open (once, also when it
        // is shown again before it finished hiding)
        AuthFlow.StatusChanged -= HandleStatusChanged;
        AuthFlow.StatusChanged += HandleStatusChanged;
        AuthFlow.BusyChanged -= HandleBusyChanged;
        AuthFlow.BusyChanged += HandleBusyChanged;

        SetStep(Step.SignIn);
        SetStatus(string.Empty);
        _email?.Focus();
    }

    public override void OnHidden()
    {
        AuthFlow.StatusChanged -= HandleStatusChanged;
        AuthFlow.BusyChanged -= HandleBusyChanged;
    }

    // --------------------------------------------------------------------
    // Steps
    // --------------------------------------------------------------------

    private void SetStep(Step step)
    {
        _step = step;

        if (_dialogRoot == null) return;

        foreach (Step s in System.Enum.GetValues(typeof(Step)))
            _dialogRoot.EnableInClassList("email--" + s.ToString().ToLowerInvariant(), s == step);

        if (_title != null) _title.text = TitleFor(step);

        // the password prompt reads differently on the reset step
        Placeholder(_password, step == Step.Reset ? "NEW PASSWORD" : "PASSWORD");

        SetStatus(string.Empty);
    }

    private static string TitleFor(Step step)
    {
        switch (step)
        {
            case Step.Register: return "CREATE ACCOUNT";
            case Step.Code:     return "CHECK YOUR EMAIL";
            case Step.Reset:    return "NEW PASSWORD";
            default:            return "LOGIN";
        }
    }

    /// <summary>
    /// Sets the placeholder prompt of a field and keeps it visible while the field has focus.
    /// </summary>
    private static void Placeholder(TextField field, string text)
    {
        if (field == null) return;
        field.textEdition.placeholder = text;

        // keep the prompt while the field is focused
        field.textEdition.hidePlaceholderOnFocus = false;
    }

    // --------------------------------------------------------------------
    // Actions — a successful sign-in is handed to AuthFlow, a failure
    // shows the server's message
    // --------------------------------------------------------------------

    private async Task SignInAsync()
    {
        // Require checks the Email property, so an empty field passes when
        // EmailAuthService.PendingEmail holds an address.
        if (!Require(Email, "Enter your email.") || !Require(Password, "Enter your password.")) return;

        SetStatus("Signing you in, please wait...");
        AuthFlow.ConfigureApi();

        var result = await EmailAuthService.LoginAsync(Email, Password);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        await AuthFlow.CompleteSignInAsync(result.Data);
    }

    private async Task RegisterAsync()
    {
        if (!Require(Email, "Enter your email.") || !Require(Password, "Choose a password.")) return;

        SetStatus("Creating your account, please wait...");
        AuthFlow.ConfigureApi();

        var result = await EmailAuthService.RegisterAsync(Email, Password, Username);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // Signing in comes before the code step, so the player stays signed in even if they never
        // verify.
        await AuthFlow.CompleteSignInAsync(result.Data);

        // the player is signed in already, which closed this popup; it comes back for the code
        // step, which lets them verify the address
        Router?.Show(this);
        SetStep(Step.Code);
        // Runs after SetStep so the filled code is not cleared by the step change.
        PrefillDevCode();
    }

    private async Task VerifyAsync()
    {
        if (!Require(Email, "Enter your email.") || !Require(Code, "Enter the code.")) return;

        SetStatus("Checking your code...");
        AuthFlow.ConfigureApi();

        var result = await EmailAuthService.VerifyAsync(Email, Code);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        SetStatus("Email verified.");
        Hide(null);
    }

    private async Task ResendAsync()
    {
        if (!Require(Email, "Enter your email.")) return;

        SetStatus("Sending a new code...");
        AuthFlow.ConfigureApi();

        var result = await EmailAuthService.ResendAsync(Email);

        // the message does not reveal whether the address has an account
        SetStatus(result.Ok ? "If that address needs verifying, a new code is on its way." : result.Message);
    }

    private async Task ForgotAsync()
    {
        if (!Require(Email, "Enter your email.")) return;

        SetStatus("Sending a reset code...");
        AuthFlow.ConfigureApi();

        var result = await EmailAuthService.ForgotAsync(Email);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // The step changes before the status is set, since SetStep clears the status.
        SetStep(Step.Reset);
        // no mention of the email here, by design
        SetStatus("If that address has an account, a reset code is on its way.");
    }

    private async Task ResetAsync()
    {
        if (!Require(Email, "Enter your email.") || !Require(Code, "Enter the code from your email.") || !Require(Password, "Choose a new password."))
            return;

        SetStatus("Setting your new password...");
        AuthFlow.ConfigureApi();

        var result = await EmailAuthService.ResetAsync(Email, Code, Password);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        await AuthFlow.CompleteSignInAsync(result.Data);
    }

    // --------------------------------------------------------------------
    // Plumbing
    // --------------------------------------------------------------------

    private string Email    => _email == null || string.IsNullOrWhiteSpace(_email.value) ? EmailAuthService.PendingEmail : _email.value.Trim();
    private string Password => _password?.value;
    /// <summary>
    /// Returns null when the code field is not in the layout; Require then reports it as missing.
    /// </summary>
    private string Code     => _code?.value.Trim();
    /// <summary>
    /// Null when blank, so registering without a display name sends no name.
    /// </summary>
    private string Username => _username == null || string.IsNullOrWhiteSpace(_username.value) ? null : _username.value.Trim();

    /// <summary>
    /// Every action goes through AuthFlow, whose busy state disables the dialog via
    /// HandleBusyChanged.
    /// </summary>
    private void Run(System.Func<Task> flow) => AuthFlow.RunAsync(flow);

    private bool Require(string value, string message)
    {
        if (!string.IsNullOrWhiteSpace(value)) return true;
        SetStatus(message);
        return false;
    }

    private void HandleStatusChanged(string message)
    {
        // an empty message does not clear the status shown here
        if (!string.IsNullOrEmpty(message)) SetStatus(message);
    }

    private void HandleBusyChanged(bool busy)
    {
        if (_dialogRoot == null) return;
        _dialogRoot.Query<Button>().ForEach(b => b.SetEnabled(!busy));
        _dialogRoot.Query<TextField>().ForEach(f => f.SetEnabled(!busy));
    }

    /// <summary>
    /// Fills in the code the server returned with the last request, when there is one.
    /// </summary>
    private void PrefillDevCode()
    {
        var code = EmailAuthService.LastDevCode;
        // An empty or missing code leaves whatever the player has typed.
        if (!string.IsNullOrEmpty(code) && _code != null) _code.value = code;
    }

    private void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }

    private static void Click(VisualElement root, string elementName, System.Action action)
    {
        var button = root.Q<Button>(elementName);
        if (button != null) button.clicked += action;
    }
}
