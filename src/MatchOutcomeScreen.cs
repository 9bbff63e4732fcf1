using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The beat between match and results: VICTORY or DEFEAT over the map's name,
/// the coins the match earned, this match's objective stars, the local
/// climber's card and their teammate's, and the profile's level bar. A tap
/// anywhere that is not a button moves on to the results.
/// </summary>
public class MatchOutcomeScreen : UITKScreen
{
    /// <summary>
    /// Both the button poll and the refresh run on this period, five times a second; paused
    /// whenever the screen is hidden.
    /// </summary>
    const int RefreshMilliseconds = 200;
    const string HiddenClass = "is-hidden";
    const string LitStarClass = "outcome-star--lit";

    // Dimmed ink for the map's coin pool, as HTML hex.
    const string DimInk = "#8C8C99";

    [Tooltip("The map's name as the subtitle shows it, after VICTORY or DEFEAT.")]
    [SerializeField] string mapName = "CONSTRUCTION DISTRICT";

    readonly MatchEndButtons _buttons = new MatchEndButtons();
    Label _outcomeWord;
    Label _mapName;
    VisualElement _stars;
    VisualElement[] _star;
    Label _starsCount;
    VisualElement _cardYou;
    VisualElement _cardMate;
    Label _coinsReward;
    VisualElement _tierRail;
    VisualElement _tierFill;
    Label _tierLabel;
    IVisualElementScheduledItem _refresh;

    protected override void OnBind(VisualElement root)
    {
        _outcomeWord = root.Q<Label>("OutcomeWord");
        _mapName = root.Q<Label>("MapName");
        _stars = root.Q<VisualElement>("Stars");
        // Exactly three star slots; any objectives past the third are neither shown nor counted in
        // the tally.
        _star = new[] { root.Q<VisualElement>("Star0"), root.Q<VisualElement>("Star1"), root.Q<VisualElement>("Star2") };
        _starsCount = root.Q<Label>("StarsCount");
        _cardYou = root.Q<VisualElement>("CardYou");
        _cardMate = root.Q<VisualElement>("CardMate");
        _coinsReward = root.Q<Label>("CoinsReward");
        _tierRail = root.Q<VisualElement>("TierRail");
        _tierFill = root.Q<VisualElement>("TierFill");
        _tierLabel = root.Q<Label>("TierLabel");

        // The buttons first, then the whole-screen tap — a tap on a button
        // goes to that button, never to the screen's own advance.
        _buttons.Bind(root);
        root.RegisterCallback<PointerUpEvent>(OnTap);
        // Created paused so the poll only runs between OnShown and OnHidden.
        _refresh = root.schedule.Execute(_buttons.Tick).Every(RefreshMilliseconds);
        _refresh.Pause();
    }

    public override void OnShown()
    {
        // Everything is drawn from MatchResult's snapshot, so Capture must already have run before
        // the screen shows.
        Render();
        _buttons.Tick();
        _refresh?.Resume();

        // The level bar is drawn from the profile, so it redraws whenever the
        // profile changes while the screen is up.
        ProfileService.Updated += OnProfileUpdated;
    }

    public override void OnHidden()
    {
        _refresh?.Pause();
        ProfileService.Updated -= OnProfileUpdated;
    }

    void OnProfileUpdated(UserDto _) => RenderTier();

    // CONTINUE is a Button, so its own tap never reaches here — a tap anywhere
    // else (the banner, a card, the gap) advances too.
    static void OnTap(PointerUpEvent evt)
    {
        // A tap can land on a label inside a button, so the ancestor check is what keeps CONTINUE
        // and the rest from also advancing.
        if (evt.target is VisualElement element &&
            (element is Button || element.GetFirstAncestorOfType<Button>() != null))
        {
            return;
        }

        MatchUI.Instance?.ShowResults();
    }

    void Render()
    {
        if (_outcomeWord != null)
        {
            _outcomeWord.text = MatchResult.Won ? "VICTORY" : "DEFEAT";
        }

        if (_mapName != null)
        {
            _mapName.text = " · " + mapName;
        }

        if (_coinsReward != null)
        {
            _coinsReward.text = string.Format("+{0:N0}", MatchResult.CoinsEarned);
        }

        RenderStars();
        RenderCard(_cardYou, MatchResult.Local);
        RenderCard(_cardMate, MatchResult.BestTeammate);
        RenderTier();
    }

    // This match's objective stars, lit for each one done, with the "n/N"
    // tally. A match with no objective set hides the whole row.
    void RenderStars()
    {
        // Example: five objectives against three slots gives count 3 and a tally of "n/3".
        int count = Mathf.Min(MatchObjectives.Count, _star.Length);
        _stars?.EnableInClassList(HiddenClass, count == 0);

        int done = 0;
        for (int i = 0; i < _star.Length; i++)
        {
            if (_star[i] == null) continue;
            _star[i].EnableInClassList(HiddenClass, i >= count);

            bool lit = i < count && MatchObjectives.StateOf(i) == MatchObjectiveState.Done;
            _star[i].EnableInClassList(LitStarClass, lit);
            if (lit) done++;
        }

        if (_starsCount != null)
        {
            _starsCount.text = string.Format("{0}/{1}", done, count);
        }
    }

    // One climber's card: name, altitude, falls and coins, with the MVP badge
    // when the row earned it. A missing row hides the card.
    static void RenderCard(VisualElement card, MatchResultRow row)
    {
        if (card == null) return;

        // The card is hidden before the early return, so a teammate card from an earlier render
        // never lingers.
        card.EnableInClassList(HiddenClass, row == null);
        if (row == null) return;

        SetText(card, "Name", row.Name);
        SetText(card, "Altitude", Altitude(row));
        SetText(card, "Falls", row.Falls.HasValue ? row.Falls.Value.ToString() : "-");
        SetText(card, "Coins", Coins(row));
        card.Q<VisualElement>("Mvp")?.EnableInClassList(HiddenClass, !row.Mvp);
    }

    // The level the profile sits at and its progress toward the next one; the
    // bar hides while no profile has been loaded.
    void RenderTier()
    {
        ProgressionDto progression = ProfileService.Last?.Progression;
        _tierRail?.EnableInClassList(HiddenClass, progression == null);
        if (progression == null) return;

        if (_tierLabel != null)
        {
            // The label always names the next level as Level + 1, even when NextLevelXp says there
            // is none.
            _tierLabel.text = string.Format("TIER {0} > {1}", progression.Level, progression.Level + 1);
        }

        // The share of the next level's XP already earned; full when there is
        // no next level to climb toward.
        float fraction = progression.NextLevelXp is > 0
            ? Mathf.Clamp01((float)progression.Xp / progression.NextLevelXp.Value)
            : 1f;
        // The fill grows as height, so the bar fills upward; 1,200 of 2,000 XP gives 60%.
        if (_tierFill != null) _tierFill.style.height = Length.Percent(fraction * 100f);
    }

    // "-" when the row carries no height.
    public static string Altitude(MatchResultRow row) =>
        row.AltitudeMetres.HasValue ? string.Format("{0:N0}m", Mathf.RoundToInt(row.AltitudeMetres.Value)) : "-";

    // "-" when the row carries no coin count, else the coins collected over
    // the map's pool, the pool dimmed.
    public static string Coins(MatchResultRow row) =>
        row.Coins.HasValue
            ? string.Format("{0}<color={1}>/{2}</color>", row.Coins.Value, DimInk, row.CoinsOnRoute.GetValueOrDefault())
            : "-";

    // Sets a named label's text when the card has that label.
    static void SetText(VisualElement parent, string name, string text)
    {
        Label label = parent.Q<Label>(name);
        if (label != null) label.text = text;
    }
}
