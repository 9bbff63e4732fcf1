using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Lets the player change their name and country, and gives a guest the way to turn
/// their account into one that signs in with an email and a password.
///
/// Name and country are saved together, and only the ones the player actually changed
/// are sent. For a guest the bottom half is a form that links an email and a password
/// to the current account — see <see cref="EmailAuthService.LinkAsync"/>; for a
/// registered player it is hidden.
/// </summary>
public class EditRunnerPopup : UITKPopup
{
    /// <summary>
    /// The upper bound of 24 matches the field's maxLength set in OnBind.
    /// </summary>
    private static readonly Regex NamePattern    = new Regex("^[A-Za-z0-9_]{3,24}$");
    /// <summary>
    /// Letters only, checked after the value is uppercased, so "ae" is accepted and sent as "AE".
    /// </summary>
    private static readonly Regex CountryPattern = new Regex(@"^[A-Za-z]{2}$");

    private TextField _name, _country, _email, _password;
    private VisualElement _upgrade, _dialog;
    private Label _status;
    private bool _busy;

    protected override void OnBind(VisualElement root)
    {
        _dialog  = root.Q<VisualElement>("Dialog");
        _name    = root.Q<TextField>("NameField");
        _country = root.Q<TextField>("CountryField");
        _email    = root.Q<TextField>("LinkEmail");
        _password = root.Q<TextField>("LinkPassword");
        _upgrade  = root.Q<VisualElement>("Upgrade");
        _status   = root.Q<Label>("Status");

        if (_password != null) _password.isPasswordField = true;
        // Typing stops at the limits the patterns allow, 24 for a name and 2 for a country.
        if (_name != null)     _name.maxLength = 24;
        if (_country != null)  _country.maxLength = 2;

        var save = root.Q<Button>("Save");
        if (save != null) save.clicked += () => RunAsync(SaveAsync);
        var link = root.Q<Button>("Link");
        if (link != null) link.clicked += () => RunAsync(LinkAsync);
    }

    public override void OnShow(UITKPopupData data)
    {
        var profile = ProfileService.Last;
        // The last published profile wins; the session values are used only before any profile is
        // known.
        var name = profile != null ? profile.Username : LaravelSession.Username;
        var guest = profile != null ? profile.IsGuest : LaravelSession.IsGuest;

        // The link fields are emptied on every show so an earlier entry never carries over.
        if (_name != null)     _name.value = name ?? string.Empty;
        if (_country != null)  _country.value = profile?.Country ?? string.Empty;
        if (_email != null)    _email.value = string.Empty;
        if (_password != null) _password.value = string.Empty;

        // nothing to prompt for once the account is complete
        _upgrade?.EnableInClassList("is-hidden", !guest);

        SetStatus(string.Empty);
        SetBusy(false);
    }

    // --------------------------------------------------------------------
    // Save
    // --------------------------------------------------------------------

    /// <summary>
    /// Saves the name and/or country, only the ones the player changed. A refusal from
    /// the server is shown with the server's own message. The country is sent trimmed
    /// and uppercased.
    /// </summary>
    private async Task SaveAsync()
    {
        var current = ProfileService.Last;
        // The name is compared against this value, so an unchanged name is not sent.
        var src = current != null ? current.Username : LaravelSession.Username;

        var name    = _name?.value?.Trim() ?? string.Empty;
        var country = _country?.value?.Trim().ToUpperInvariant() ?? string.Empty;

        if (!NamePattern.IsMatch(name))
        {
            SetStatus("Names are 3-24 letters, numbers or _.");
            return;
        }

        // An empty country is allowed and means leave the country as it is; it is never sent as a
        // clear.
        if (country.Length > 0 && !CountryPattern.IsMatch(country))
        {
            SetStatus("Use a two-letter country code, like AE.");
            return;
        }

        // only values that differ from what the profile already holds are sent
        var newName    = name != src ? name : null;
        // Example: profile country "AE" and input " ae " gives "AE", equal, so the country is null
        // and not sent.
        var newCountry = country.Length > 0 && country != (current?.Country ?? string.Empty) ? country : null;

        // nothing changed — close quietly rather than sending a request that does nothing
        if (newName == null && newCountry == null)
        {
            Hide(null);
            return;
        }

        SetStatus("Saving...");
        var result = await ProfileService.UpdateAsync(newName, newCountry);
        // The popup may have been destroyed or closed while waiting; then nothing on it is
        // touched.
        if (this == null || !IsShown) return;

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // The popup closes only on success, so a refusal stays on screen with the server's
        // message.
        Hide(null);
    }

    // --------------------------------------------------------------------
    // Link
    // --------------------------------------------------------------------

    /// <summary>
    /// Asks the server to attach the email and the password to the signed-in guest,
    /// then publishes the returned profile.
    /// </summary>
    private async Task LinkAsync()
    {
        var email    = _email?.value?.Trim();
        // The password is not trimmed, so spaces in it are kept as typed.
        var password = _password?.value;

        if (string.IsNullOrWhiteSpace(email))    { SetStatus("Enter an email address."); return; }
        if (string.IsNullOrWhiteSpace(password)) { SetStatus("Choose a password."); return; }

        SetStatus("Saving your account...");

        AuthFlow.ConfigureApi();
        var result = await EmailAuthService.LinkAsync(email, password);
        // Same guard as in SaveAsync: stop if the popup was destroyed or closed during the
        // request.
        if (this == null || !IsShown) return;

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // Publishing updates ProfileService.Last, so the next OnShow sees the account as no longer
        // a guest.
        ProfileService.Publish(result.Data?.User);

        // the offer is spent
        _upgrade?.AddToClassList("is-hidden");

        SetStatus("Account saved. Sign in with that email on any device.");
    }

    // --------------------------------------------------------------------
    // Plumbing
    // --------------------------------------------------------------------

    /// <summary>
    /// Runs one of the button presses, ignoring presses while another is running. The
    /// buttons and fields are disabled meanwhile.
    /// </summary>
    private async Task RunAsync(System.Func<Task> action)
    {
        // A second press while a request runs is dropped, not queued.
        if (_busy) return;

        SetBusy(true);
        try
        {
            await action();
        }
        finally
        {
            // The check skips resetting the controls when the component has been destroyed during
            // the await.
            if (this != null) SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        if (_dialog == null) return;

        // Every button and text field in the dialog is toggled, including ones added to the layout
        // later.
        _dialog.Query<Button>().ForEach(b => b.SetEnabled(!busy));
        _dialog.Query<TextField>().ForEach(f => f.SetEnabled(!busy));
    }

    private void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // An empty message hides the label rather than leaving a blank line.
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
