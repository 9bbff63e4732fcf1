using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// Profile screen dropdown for the country leaderboard.
///
/// Usage: put the TMP_Dropdown and a save Button on the profile panel and wire Save. Calling
/// Save() with nothing picked is safe and only shows a message.
public class CountryPicker : MonoBehaviour
{
    [System.Serializable]
    public class CountryOption
    {
        [Tooltip("ISO 3166-1 alpha-2, e.g. US.")]
        public string code;
        [Tooltip("Shown in the dropdown, e.g. United States.")]
        public string displayName;
    }

    /// The picker's options, used when `countries` is left empty in the inspector.
    static readonly List<CountryOption> BuiltIn = new List<CountryOption>
    {
        new CountryOption{code="US",displayName="United States"}, new CountryOption{code="CA",displayName="Canada"},
        new CountryOption{code="MX",displayName="Mexico"}, new CountryOption{code="BR",displayName="Brazil"},
        new CountryOption{code="AR",displayName="Argentina"}, new CountryOption{code="CL",displayName="Chile"},
        new CountryOption{code="CO",displayName="Colombia"}, new CountryOption{code="GB",displayName="United Kingdom"},
        new CountryOption{code="IE",displayName="Ireland"}, new CountryOption{code="FR",displayName="France"},
        new CountryOption{code="DE",displayName="Germany"}, new CountryOption{code="ES",displayName="Spain"},
        new CountryOption{code="PT",displayName="Portugal"}, new CountryOption{code="IT",displayName="Italy"},
        new CountryOption{code="NL",displayName="Netherlands"}, new CountryOption{code="SE",displayName="Sweden"},
        new CountryOption{code="PL",displayName="Poland"}, new CountryOption{code="TR",displayName="Turkey"},
        new CountryOption{code="RU",displayName="Russia"}, new CountryOption{code="UA",displayName="Ukraine"},
        new CountryOption{code="AE",displayName="United Arab Emirates"}, new CountryOption{code="SA",displayName="Saudi Arabia"},
        new CountryOption{code="QA",displayName="Qatar"}, new CountryOption{code="EG",displayName="Egypt"},
        new CountryOption{code="MA",displayName="Morocco"}, new CountryOption{code="NG",displayName="Nigeria"},
        new CountryOption{code="ZA",displayName="South Africa"}, new CountryOption{code="PK",displayName="Pakistan"},
        new CountryOption{code="IN",displayName="India"}, new CountryOption{code="BD",displayName="Bangladesh"},
        new CountryOption{code="CN",displayName="China"}, new CountryOption{code="JP",displayName="Japan"},
        new CountryOption{code="KR",displayName="South Korea"}, new CountryOption{code="TH",displayName="Thailand"},
        new CountryOption{code="VN",displayName="Vietnam"}, new CountryOption{code="PH",displayName="Philippines"},
        new CountryOption{code="ID",displayName="Indonesia"}, new CountryOption{code="MY",displayName="Malaysia"},
        new CountryOption{code="SG",displayName="Singapore"}, new CountryOption{code="AU",displayName="Australia"},
        new CountryOption{code="NZ",displayName="New Zealand"},
    };

    [Header("Countries")]
    [Tooltip("Leave EMPTY to use the built-in list. Fill it to offer a shorter or reordered set - the server accepts any valid code either way.")]
    [SerializeField] List<CountryOption> countries = new List<CountryOption>();

    [Header("Controls")]
    [Tooltip("Populated on enable from the country list below.")]
    [SerializeField] TMP_Dropdown dropdown;
    [Tooltip("Optional: saves the current selection. You can also call Save() yourself.")]
    [SerializeField] Button saveButton;
    [Tooltip("Optional: save immediately when the dropdown changes, no button needed.")]
    [SerializeField] bool saveOnChange;

    [Header("Labels")]
    [Tooltip("Optional: shows the region the chosen country resolved to, e.g. 'Asia-Pacific'.")]
    [SerializeField] TMP_Text regionLabel;
    [Tooltip("Optional: success and error messages.")]
    [SerializeField] TMP_Text statusText;

    bool _busy;
    string _lastKnownCountry;

    /// <summary>
    /// Null when there is no dropdown or no options. An out-of-range dropdown value is clamped into
    /// the list, so a value of 50 with 41 built-in options returns the last entry, "NZ".
    /// </summary>
    public string SelectedCode
    {
        get
        {
            var options = Options();
            if (dropdown == null || options.Count == 0) return null;
            var i = Mathf.Clamp(dropdown.value, 0, options.Count - 1);
            return options[i].code;
        }
    }

    void OnEnable()
    {
        // Populate runs before the listeners are attached, so rebuilding the options cannot fire
        // HandleChanged or trigger a save.
        Populate();
        Bind(ProfileService.Last);
        if (saveButton) saveButton.onClick.AddListener(Save);
        if (dropdown) dropdown.onValueChanged.AddListener(HandleChanged);
        ProfileService.Updated += HandleProfileUpdated;
    }

    void OnDisable()
    {
        if (saveButton) saveButton.onClick.RemoveListener(Save);
        if (dropdown) dropdown.onValueChanged.RemoveListener(HandleChanged);
        ProfileService.Updated -= HandleProfileUpdated;
    }

    /// Call to apply the current selection. Safe to call repeatedly.
    public void Save()
    {
        // The busy flag blocks a second request while one is in flight. It is cleared only in
        // SaveAsync, after the awaited call returns to a live component.
        if (_busy) return;
        var code = SelectedCode;
        if (string.IsNullOrEmpty(code)) { SetStatus("No country selected."); return; }

        _busy = true;
        SetInteractable(false);
        SetStatus("Saving...");
        // This is fire-and-forget. Any exception from the service call stays in the discarded task
        // and is never surfaced here.
        _ = SaveAsync(code);
    }

    async Task SaveAsync(string code)
    {
        var result = await ProfileService.SetCountryAsync(code);
        // If the component was destroyed during the await, there is nothing left to update. If it
        // was only disabled, the busy flag and controls are restored but no result is shown.
        if (this == null) return;

        _busy = false;
        SetInteractable(true);
        if (!isActiveAndEnabled) return;

        if (!result.Ok) { SetStatus(result.Message ?? "Couldn't save your country."); return; }
        SetStatus("Saved.");
        if (regionLabel != null && result.Data != null)
            regionLabel.text = RegionLabels.LabelFor(result.Data.Region);
    }

    void HandleChanged(int _)
    {
        // The server's answer replaces this once it arrives, but clear a stale label at once so
        // the player is not looking at the previous country's region.
        if (regionLabel != null && !saveOnChange) regionLabel.text = "-";
        if (saveOnChange) Save();
    }

    void HandleProfileUpdated(UserDto user) => Bind(user);

    // -- Population ---------------------------------------------------------------------

    void Populate()
    {
        if (dropdown == null) return;

        var options = Options();
        var labels = new List<string>(options.Count);
        foreach (var o in options)
            labels.Add(string.IsNullOrEmpty(o.displayName) ? o.code : o.displayName);

        dropdown.ClearOptions();
        dropdown.AddOptions(labels);

        // Default to the player's saved country so the control never opens on a stranger.
        SelectCode(_lastKnownCountry);
    }

    /// Point the control at a user: picks their country and shows the region it resolves to.
    public void Bind(UserDto user)
    {
        if (user == null) return;
        SelectCode(user.Country);
        if (regionLabel != null) regionLabel.text = RegionLabels.LabelFor(user.Region);
    }

    /// Selects a country by code without firing the change event, so the initialisation cannot
    /// itself trigger a save or show a stale region.
    public void SelectCode(string code)
    {
        // A null code keeps the previously remembered country, so a user with no country does not
        // wipe a known selection. The remembered code also seeds the next Populate.
        _lastKnownCountry = code ?? _lastKnownCountry;
        if (dropdown == null || string.IsNullOrEmpty(_lastKnownCountry)) return;

        var options = Options();
        for (var i = 0; i < options.Count; i++)
        {
            // Matching ignores case, so a saved "us" still selects "US".
            if (string.Equals(options[i].code, _lastKnownCountry, System.StringComparison.OrdinalIgnoreCase))
            {
                dropdown.SetValueWithoutNotify(i);
                return;
            }
        }
        // Not in this (possibly trimmed) list: leave the control where it was rather than guess.
    }

    /// <summary>
    /// An inspector list with at least one entry fully replaces the built-in list; the two are
    /// never merged.
    /// </summary>
    List<CountryOption> Options()
        => countries != null && countries.Count > 0 ? countries : BuiltIn;

    void SetInteractable(bool value)
    {
        if (dropdown != null) dropdown.interactable = value;
        if (saveButton != null) saveButton.interactable = value;
    }

    void SetStatus(string message)
    {
        if (statusText != null) statusText.text = message;
    }
}
