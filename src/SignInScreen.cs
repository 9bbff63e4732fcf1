/*
 * Shows sign-in buttons and mirrors AuthFlow's status text and busy state while visible. Guest and
 * provider taps start AuthFlow runs, and while a run is busy every button is disabled. A provider
 * that is not available only shows a message built from the serialized template.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class SignInScreen : UITKScreen
{
    [Tooltip("{0} is replaced with the provider name.")]
    [SerializeField] string unavailableProviderMessage = "{0} Account Setup required.";

    Label _status;
    Button _guest;
    Button _email;
    /// <summary>
    /// Starts empty so SetBusy has nothing to loop over before OnBind runs.
    /// </summary>
    Button[] _all = Array.Empty<Button>();

    protected override void OnBind(VisualElement root)
    {
        _status = root.Q<Label>("Status");
        _guest = root.Q<Button>("Guest");
        _email = root.Q<Button>("Email");

        Button google = root.Q<Button>("Google");
        Button apple = root.Q<Button>("Apple");
        // Includes the hidden provider buttons, so the busy state covers them too; null entries
        // are skipped in SetBusy.
        _all = new[] { _guest, _email, google, apple };

        if (_guest != null) _guest.clicked += () => AuthFlow.RunAsync(AuthFlow.GuestAsync);
        WireProvider(google, "google_play");
        WireProvider(apple, "apple");

        // The provider buttons are wired but stay hidden.
        google?.AddToClassList("is-hidden");
        apple?.AddToClassList("is-hidden");

        SetStatus(string.Empty);
    }

    public override void OnShown()
    {
        AuthFlow.StatusChanged += SetStatus;
        AuthFlow.BusyChanged += SetBusy;
        // Clears any message left from an earlier visit, then syncs the busy flag, which may have
        // changed while the screen was hidden.
        SetStatus(string.Empty);
        SetBusy(AuthFlow.IsBusy);
    }

    public override void OnHidden()
    {
        AuthFlow.StatusChanged -= SetStatus;
        AuthFlow.BusyChanged -= SetBusy;
    }

    void WireProvider(Button button, string providerKey)
    {
        if (button == null) return;
        button.clicked += () =>
        {
            if (!AuthFlow.IsProviderAvailable(providerKey))
            {
                // An empty serialized template falls back to a built-in one; either way {0}
                // becomes the provider's display name.
                string template = string.IsNullOrEmpty(unavailableProviderMessage)
                    ? "{0} is not set up yet."
                    : unavailableProviderMessage;
                SetStatus(string.Format(template, AuthFlow.DisplayNameFor(providerKey)));
                return;
            }
            AuthFlow.RunAsync(() => AuthFlow.SocialAsync(providerKey));
        };
    }

    void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // The label is hidden whenever there is no message to show.
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }

    void SetBusy(bool busy)
    {
        foreach (Button button in _all) button?.SetEnabled(!busy);
    }
}
