using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.UIElements;
using AudioSettings = TELVOVIO.Audio.AudioSettings;

/// <summary>
/// Settings as a tab. Sound and feel tweaks here save as the player drags them; account and
/// session actions stay behind a confirm because they are not undoable.
/// </summary>
public class SettingScreen : UITKScreen
{
    // USS class names, kept in one place so a style rename does not silently stop a control.
    private const string SelectedClass = "is-selected";
    private const string HiddenClass = "is-hidden";
    private const string BareClass = "set-screen--bare";

    // The app's own screen and popup names. Sign-out is only offered where there is somewhere
    // for it to go, so the screen is found by name rather than assumed to exist.
    private const string SignInScreen = "SignIn";
    private const string EditRunnerPopup = "EditRunner";

    // Graphics quality is shown, but fixed at this index.
    private const int FixedQualityIndex = 2;

    private const string PlatformAccount = "Apple ID";

    private Label _accountName;
    private Label _accountInitial;
    private Label _accountMeta;
    private VisualElement _accountOnline;
    private Label _region;
    private Button _linkedAccounts;
    private Button _connectPlatform;
    private Button _restore;
    private Button _signOut;
    private bool _restoring;

    /// <summary>
    /// Each bound control adds one redraw here; OnShown runs them all so the view matches saved
    /// values.
    /// </summary>
    private readonly List<Action> _refresh = new List<Action>();

    private UITKPopupRouter Popups => GetComponentInParent<IUITKHost>()?.Popups;

    protected override void OnBind(VisualElement root)
    {
        // Cleared first so binding again does not leave redraws for old elements.
        _refresh.Clear();

        // Each control is looked up on its own and skipped when absent, so one reworked row
        // never takes the whole screen down with it.

        BindSlider(root, "Master", () => AudioSettings.MasterVolume, v => AudioSettings.MasterVolume = v, Percent);
        BindSlider(root, "Music", () => AudioSettings.MusicVolume, v => AudioSettings.MusicVolume = v, Percent);
        BindSlider(root, "Sfx", () => AudioSettings.SfxVolume, v => AudioSettings.SfxVolume = v, Percent);
        BindSlider(root, "Voice", () => AudioSettings.VoiceVolume, v => AudioSettings.VoiceVolume = v, Percent);
        BindToggle(root, "MuteAll", () => AudioSettings.MuteAll, on => AudioSettings.MuteAll = on);

        BindSegment(root, "Haptics",
            () => (int)GameSettings.HapticIntensity,
            index =>
            {
                GameSettings.HapticIntensity = (HapticIntensity)index;
                // Feel the new strength, so the choice is not a guess.
                Haptics.Play(HapticImpact.Medium);
            });

        BindSlider(root, "Camera", () => GameSettings.CameraSensitivity, v => GameSettings.CameraSensitivity = v,
            v => v.ToString("0.0", CultureInfo.InvariantCulture));

        // Quality is shown but not changeable here.
        BindSegment(root, "Quality", () => FixedQualityIndex, null);
        BindToggle(root, "ShowFps", () => GameSettings.ShowFps, on => GameSettings.ShowFps = on);

        BindToggle(root, "ChatFromStrangers",
            () => GameSettings.ChatFromStrangers,
            on => GameSettings.ChatFromStrangers = on);

        BindToggle(root, "ShowStatus",
            () => GameSettings.ShowStatus,
            on =>
            {
                GameSettings.ShowStatus = on;
                // The online marker depends on this setting, so the account block is redrawn at
                // once.
                ShowAccount(null);
            });
        BindToggle(root, "MatchInvites",
            () => GameSettings.MatchInvites,
            on => GameSettings.MatchInvites = on);
        BindToggle(root, "BlockVoiceChat",
            () => GameSettings.BlockVoiceChat,
            on => GameSettings.BlockVoiceChat = on);

        _accountName = root.Q<Label>("AccountName");
        _accountInitial = root.Q<Label>("AccountInitial");
        _accountMeta = root.Q<Label>("AccountMeta");

        _accountOnline = root.Q<VisualElement>("AccountOnline");
        _region = root.Q<Label>("Region");

        _linkedAccounts = root.Q<Button>("LinkedAccounts");
        if (_linkedAccounts != null) _linkedAccounts.clicked += ShowLinkedAccounts;

        _connectPlatform = root.Q<Button>("ConnectPlatform");
        if (_connectPlatform != null) _connectPlatform.clicked += OfferPlatformLink;

        var connectLabel = root.Q<Label>("ConnectPlatformLabel");
        if (connectLabel != null) connectLabel.text = "Connect Apple ID";

        _restore = root.Q<Button>("RestorePurchases");
        if (_restore != null) _restore.clicked += () => RestoreAsync();

        _signOut = root.Q<Button>("SignOut");
        if (_signOut != null) _signOut.clicked += ConfirmSignOut;

        var version = root.Q<Label>("Version");
        if (version != null) version.text = "v" + Application.version;

        // Without the shell's top bar the screen uses its bare layout.
        var content = root.Q("SettingRoot") ?? root;
        // The bare class is added only when the screen shows without the top bar.
        content.EnableInClassList(BareClass, !ShowsTopBar);
    }

    public override void OnShown()
    {
        foreach (var refresh in _refresh)
        {
            refresh();
        }

        // Sign-out takes the player to the sign-in screen. Where there is none, the control
        // is not offered at all rather than going nowhere.
        _signOut?.EnableInClassList(HiddenClass, Router?.ScreenByName(SignInScreen) == null);

        ProfileService.Updated += ShowAccount;
        ShowAccount(null);
        // The cached profile is shown first; the refresh fires Updated, which redraws with fresh
        // data.
        ProfileService.RefreshAsync();
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= ShowAccount;

        // Every slider change is already cached; this flushes it to disk once instead of
        // writing on each move.
        AudioSettings.Flush();
        GameSettings.Flush();
    }

    // --- sliders ------------------------------------------------------------

    private static string Percent(float value) => Mathf.RoundToInt(value * 100f) + "%";

    private void BindSlider(VisualElement root, string name, Func<float> get, Action<float> set,
        Func<float, string> format)
    {
        var slider = root.Q<Slider>(name);
        if (slider == null) return;

        var value = root.Q<Label>(name + "Value");

        AddFill(slider);

        slider.RegisterValueChangedCallback(evt =>
        {
            set(evt.newValue);
            UpdateFill(slider);
            // The label shows the value read back, so any clamping in the setter shows rather than
            // the raw drag.
            if (value != null) value.text = format(get());
        });

        _refresh.Add(() =>
        {
            // SetValueWithoutNotify so refreshing the view on OnShown does not write the
            // value back through the callback above.
            var current = get();
            slider.SetValueWithoutNotify(current);
            UpdateFill(slider);
            if (value != null) value.text = format(current);
        });
    }

    // The fill reaches the dragger's centre: half the dragger's width at the low end.
    private const int FillDraggerPercent = 50;

    /// <summary>
    /// A fill child inside the slider's tracker, resized whenever the tracker's layout changes.
    /// </summary>
    private static void AddFill(Slider slider)
    {
        var tracker = slider.Q(className: "unity-base-slider__tracker");
        // A slider bound again keeps its one fill rather than gaining a second.
        if (tracker == null || tracker.Q(className: "set-slider__fill") != null) return;

        var fill = new VisualElement { pickingMode = PickingMode.Ignore };
        fill.AddToClassList("set-slider__fill");
        tracker.Add(fill);

        // Tracker and dragger sizes are only known after layout, so the fill is resized each time
        // layout changes.
        tracker.RegisterCallback<GeometryChangedEvent>(_ => UpdateFill(slider));
    }

    private static void UpdateFill(Slider slider)
    {
        var tracker = slider.Q(className: "unity-base-slider__tracker");
        var fill = tracker?.Q(className: "set-slider__fill");
        var dragger = slider.Q(className: "unity-base-slider__dragger");
        if (fill == null || dragger == null) return;

        var range = slider.highValue - slider.lowValue;
        // A zero or inverted range draws the fill at its minimum rather than dividing by zero.
        var t = range > 0f ? Mathf.Clamp01((slider.value - slider.lowValue) / range) : 0f;

        var draggerWidth = dragger.layout.width;
        // Example: dragger 20, tracker 220, t 0.5 gives 10 + 0.5 × 200 = 110.
        fill.style.width = draggerWidth * (FillDraggerPercent / 100f)
                           + t * Mathf.Max(0f, tracker.layout.width - draggerWidth);
    }

    // --- toggles and segments -----------------------------------------------

    private void BindToggle(VisualElement root, string name, Func<bool> get, Action<bool> set)
    {
        var toggle = root.Q<Button>(name);
        if (toggle == null) return;

        var pill = toggle.Q(className: "set-switch");
        toggle.clicked += () =>
        {
            set(!get());
            // The pill reads the value back after setting it, so it shows what was stored.
            pill?.EnableInClassList(SelectedClass, get());
        };

        _refresh.Add(() => pill?.EnableInClassList(SelectedClass, get()));
    }

    private void BindSegment(VisualElement root, string name, Func<int> get, Action<int> set)
    {
        var segment = root.Q(name);
        if (segment == null) return;

        var cells = segment.Query<Button>().ToList();

        void Paint(int chosen)
        {
            for (var i = 0; i < cells.Count; ++i)
            {
                cells[i].EnableInClassList(SelectedClass, i == chosen);
            }
        }

        for (var i = 0; i < cells.Count; ++i)
        {
            var index = i;
            // A null setter makes the segment read only: its cells are disabled and get no click
            // handler.
            if (set == null)
            {
                // Read only: shown, but not changeable.
                cells[i].SetEnabled(false);
                continue;
            }

            cells[i].clicked += () =>
            {
                set(index);
                // Repainted from the stored value, not the clicked index, so the highlight matches
                // what was kept.
                Paint(get());
            };
        }

        _refresh.Add(() => Paint(get()));
    }

    // --- account ------------------------------------------------------------

    private void ShowAccount(UserDto user)
    {
        if (user == null) user = ProfileService.Last;

        // Without a profile the session's name and guest flag are used instead.
        var username = user != null ? user.Username : LaravelSession.Username;
        // Never empty, because the initial below takes the first character.
        if (string.IsNullOrEmpty(username)) username = "Runner";

        var guest = user != null ? user.IsGuest : LaravelSession.IsGuest;

        if (_accountName != null) _accountName.text = username;
        if (_accountInitial != null) _accountInitial.text = username.Substring(0, 1).ToUpperInvariant();

        if (_accountMeta != null)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(user?.AccountCode)) parts.Add("ID: " + user.AccountCode);
            if (user?.JoinedAt != null) parts.Add("Joined " + user.JoinedAt.Value.ToLocalTime().ToString("MMM yyyy", CultureInfo.InvariantCulture));
            // With no code and no join date the line is left empty.
            _accountMeta.text = string.Join(" · ", parts);
        }

        _accountOnline?.EnableInClassList(HiddenClass, !GameSettings.ShowStatus);
        // Guests see the connect offer; linked accounts see the list instead.
        _linkedAccounts?.EnableInClassList(HiddenClass, guest);
        _connectPlatform?.EnableInClassList(HiddenClass, !guest);

        if (_region != null) _region.text = "Region: " + (string.IsNullOrEmpty(user?.Region) ? "-" : user.Region);
    }

    private void ShowLinkedAccounts()
    {
        var methods = new List<string>();
        var providers = ProfileService.Last?.LinkedProviders;
        if (providers != null)
        {
            foreach (var provider in providers)
            {
                methods.Add(ProviderName(provider));
            }
        }

        Popups?.Show("Message", new MessagePopupData
        {
            Title = "LINKED ACCOUNTS",
            Body = methods.Count > 0
                ? string.Join(", ", methods) + ". Sign in with any of them to reach this runner."
                : "This runner is linked. Sign in with it on any device.",
            Primary = "OK",
            Style = "update",
        });
    }

    private static string ProviderName(string provider)
    {
        return provider switch
        {
            "email" => "Email",
            "google" => "Google",
            "apple" => PlatformAccount,
            "facebook" => "Facebook",
            _ => provider,
        };
    }

    private void OfferPlatformLink()
    {
        // Where the EditRunner popup is on hand, offer it: a linked email is the route to the
        // same runner on another device.
        if (Popups?.PopupByName(EditRunnerPopup) == null)
        {
            Popups?.Show("Message", new MessagePopupData
            {
                Title = "COMING SOON",
                Body = "Connecting Apple ID is not ready yet. Add an email in Edit Runner, from"
                       + " the menu, to keep this runner on any device.",
                Primary = "OK",
                Style = "update",
            });
            return;
        }

        Popups.Show("Message", new MessagePopupData
        {
            Title = "COMING SOON",
            Body = "Connecting Apple ID is not ready yet. Add an email to keep this runner on"
                   + " any device.",
            Primary = "ADD EMAIL",
            Secondary = "LATER",
            OnPrimary = () => Popups?.Show(EditRunnerPopup, null),
            Style = "update",
        });
    }

    // --- session ------------------------------------------------------------

    private async Task RestoreAsync()
    {
        // A second tap while a restore runs is ignored; the button is also disabled until it ends.
        if (_restoring) return;
        _restoring = true;
        _restore?.SetEnabled(false);

        var result = await PurchaseRestoreService.RestoreAsync();

        _restoring = false;
        // The flag is cleared before this check so a later instance is never blocked; the button
        // is re-enabled only if the screen still exists.
        if (this == null) return;
        _restore?.SetEnabled(true);
        // A result that arrives after the screen is hidden is not shown.
        if (IsShown == false) return;

        Popups?.Show("Message", new MessagePopupData
        {
            Title = "PURCHASES",
            Body = result,
            Primary = "OK",
            Style = "update",
        });
    }

    private void ConfirmSignOut()
    {
        var guest = ProfileService.Last != null ? ProfileService.Last.IsGuest : LaravelSession.IsGuest;
        Popups?.Show("Message", new MessagePopupData
        {
            Title = "SIGN OUT?",
            Body = guest
                ? "You are playing as a guest. Play as a guest again on this device and this runner comes back."
                : "Sign back in with your linked account to pick up where you left off.",
            Primary = "SIGN OUT",
            Secondary = "CANCEL",
            OnPrimary = () => SignOutAsync(),
            Style = "error",
        });
    }

    private async Task SignOutAsync()
    {
        // The token is revoked on the server too, so a copy of it cannot outlive this.
        // Bounded: a dead link must not be able to stop the player getting back in.
        await Task.WhenAny(RevokeTokenAsync(), Task.Delay(2000));
        if (this == null) return;

        // Forget it locally whether or not the revoke got through: this device is out either way.
        LaravelSession.Clear();
        ProfileService.Clear();

        // To the sign-in screen, when there is one.
        var signIn = Router?.ScreenByName(SignInScreen);
        // Without a sign-in screen the session is still cleared but the screen stays.
        if (signIn != null) Router.ShowTab(signIn);
    }

    private static async Task RevokeTokenAsync()
    {
        // With no API or no login there is no token to revoke.
        if (!LaravelApi.IsConfigured || !LaravelSession.IsLoggedIn) return;
        try
        {
            await LaravelApi.PostAsync<LaravelApi.EmptyResponse>("/auth/logout");
        }
        catch (Exception ex)
        {
            // A failed logout is only logged, because local sign-out goes ahead anyway.
            Debug.Log($"{nameof(SettingScreen)}: logout request did not complete ({ex.Message}).");
        }
    }
}
