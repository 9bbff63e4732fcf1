/*
 * Draws a season pass track from an inspector-set tier array, marking each tier reached once the
 * player's ranked season points meet its threshold. On show it subscribes to profile updates and
 * redraws at once with the last known profile; hiding unsubscribes. Each redraw clears the track
 * and clones one row per tier from the template.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The season pass: a reward track earned in ranked points. Tiers and rewards are inspector
/// data.
/// </summary>
public class SeasonPassScreen : UITKScreen
{
    [Serializable]
    public class Tier
    {
        /// <summary>
        /// Defaults for an element newly added in the inspector; the array initializer below sets
        /// the starting tiers.
        /// </summary>
        public int points = 100;
        public string free = "100 COINS";
        public string premium = "1 JEWEL";
    }

    /// <summary>
    /// Nothing sorts the tiers, so the track shows them exactly as listed.
    /// </summary>
    [Tooltip("In order. Points are the season total the tier unlocks at.")]
    [SerializeField] private Tier[] tiers =
    {
        new Tier { points = 250, free = "150 COINS", premium = "SKIN: ASH" },
        new Tier { points = 500, free = "1 JEWEL", premium = "300 COINS" },
        new Tier { points = 1000, free = "250 COINS", premium = "3 JEWELS" },
        new Tier { points = 2000, free = "2 JEWELS", premium = "SKIN: EMBER" },
        new Tier { points = 3500, free = "500 COINS", premium = "6 JEWELS" },
        new Tier { points = 5000, free = "3 JEWELS", premium = "SKIN: TITAN" },
    };

    [SerializeField] private VisualTreeAsset tierTemplate;

    private VisualElement _track;
    private Label _season;
    private Label _points;
    private UserDto _user;

    protected override void OnBind(VisualElement root)
    {
        _track = root.Q<VisualElement>("Track");
        _season = root.Q<Label>("Season");
        _points = root.Q<Label>("Points");
    }

    public override void OnShown()
    {
        ProfileService.Updated += Show;
        Show(ProfileService.Last);
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= Show;
    }

    private void Show(UserDto user)
    {
        // A null argument redraws with the last user seen.
        if (user != null) _user = user;

        var progression = _user?.Progression;
        // Points count only when the progression is ranked. Otherwise, or before any profile has
        // arrived, every tier shows as not reached.
        var points = progression != null && progression.Ranked ? progression.Points : 0;

        if (_season != null)
        {
            _season.text = progression != null && !string.IsNullOrEmpty(progression.Season)
                ? "SEASON " + progression.Season
                : "THIS SEASON";
        }

        if (_points != null) _points.text = points.ToString("N0") + " POINTS";
        if (_track == null || tierTemplate == null) return;

        _track.Clear();

        foreach (var tier in tiers)
        {
            var row = tierTemplate.CloneTree().Q<VisualElement>("Tier");
            if (row == null) continue;

            // Reaching a tier is inclusive: with 500 points the 250 and 500 tiers are reached and
            // the 1000 tier is not.
            row.EnableInClassList("tier--reached", points >= tier.points);

            var pointsLabel = row.Q<Label>("Points");
            if (pointsLabel != null) pointsLabel.text = tier.points.ToString("N0");

            var free = row.Q<Label>("Free");
            if (free != null) free.text = tier.free;

            var premium = row.Q<Label>("Premium");
            if (premium != null) premium.text = tier.premium;

            _track.Add(row);
        }
    }
}
