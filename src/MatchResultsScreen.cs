using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// GLOBAL RESULTS — the board after the VICTORY/DEFEAT beat
/// (MatchOutcomeScreen): the outcome banner with the local team's name, then
/// every row of MatchResult ranked, banded by team when the mode has
/// teammates.
/// </summary>
public class MatchResultsScreen : UITKScreen
{
    const int RefreshMilliseconds = 200;

    // The gold of YOUR row's "(YOU)" tag, as HTML hex.
    const string YouInk = "#F7C948";

    readonly MatchEndButtons _buttons = new MatchEndButtons();

    VisualElement _banner;
    Label _bannerWord;
    Label _bannerTeam;
    VisualElement _rows;
    IVisualElementScheduledItem _refresh;

    protected override void OnBind(VisualElement root)
    {
        _banner = root.Q<VisualElement>("Banner");
        _bannerWord = root.Q<Label>("BannerWord");
        _bannerTeam = root.Q<Label>("BannerTeam");
        _rows = root.Q<VisualElement>("Rows");

        _buttons.Bind(root);
        // Created paused; runs only while the screen is shown.
        _refresh = root.schedule.Execute(_buttons.Tick).Every(RefreshMilliseconds);
        _refresh.Pause();
    }

    public override void OnShown()
    {
        Render();
        _buttons.Tick();
        _refresh?.Resume();
    }

    public override void OnHidden() => _refresh?.Pause();

    void Render()
    {
        bool won = MatchResult.Won;
        bool multiplayer = MatchResult.Mode.HasTeammates();

        // Driven by Won, so a match left before it was decided also shows DEFEAT.
        _banner?.EnableInClassList("results__banner--lost", !won);
        if (_bannerWord != null) _bannerWord.text = won ? "VICTORY" : "DEFEAT";

        if (_bannerTeam != null)
        {
            MatchResultRow local = MatchResult.Local;
            // No team name in solo modes, where there is one band at most.
            _bannerTeam.text = multiplayer && local != null ? " · " + MatchResult.TeamName(local.Team) : string.Empty;
        }

        if (_rows == null) return;

        _rows.Clear();
        // A sentinel no real team uses, so the first multiplayer row always opens a band.
        int shownTeam = int.MinValue;
        foreach (MatchResultRow row in MatchResult.Rows)
        {
            // Each team gets its own band over its rows, in the board's order
            // (MatchResult.Rows).
            if (multiplayer && row.Team != shownTeam)
            {
                shownTeam = row.Team;
                _rows.Add(TeamBar(shownTeam));
            }

            _rows.Add(Row(row));
        }
    }

    // The team's name heading its own rows.
    static VisualElement TeamBar(int team)
    {
        var bar = new VisualElement();
        bar.AddToClassList("results-team");
        bar.AddToClassList(TeamClass("results-team", team));

        var label = new Label(MatchResult.TeamName(team));
        label.AddToClassList("results-team__name");
        bar.Add(label);
        return bar;
    }

    // Rank, name, then the four columns: altitude climbed, times fallen,
    // coins collected, and XP — which always shows "-".
    static VisualElement Row(MatchResultRow row)
    {
        var element = new VisualElement();
        element.AddToClassList("results-row");
        element.AddToClassList(TeamClass("results-row", row.Team));
        if (row.IsLocal) element.AddToClassList("results-row--you");

        Add(element, "results-row__glow");
        Add(element, "results-row__plate");
        AddLabel(element, "results-row__rank", row.Rank.ToString());
        Add(element, "results-row__avatar");
        AddLabel(element, "results-row__name", row.IsLocal ? $"{row.Name} <color={YouInk}>(YOU)</color>" : row.Name);
        AddLabel(element, "results-row__cell results-row__cell--altitude", MatchOutcomeScreen.Altitude(row));
        AddLabel(element, "results-row__cell results-row__cell--falls", row.Falls.HasValue ? row.Falls.Value.ToString() : "-");
        AddLabel(element, "results-row__cell results-row__cell--coins", MatchOutcomeScreen.Coins(row));
        AddLabel(element, "results-row__cell results-row__cell--xp", "-");
        if (row.Mvp) Add(element, "results-row__mvp");

        return element;
    }

    /// <summary>
    /// Every team other than 1 takes the team0 styling, including indices above 1.
    /// </summary>
    static string TeamClass(string block, int team) => $"{block}--team{(team == 1 ? 1 : 0)}";

    // Cosmetic child — ignores picking, so taps pass through it.
    static void Add(VisualElement parent, string classes)
    {
        // Ignoring picking lets a tap on a row reach whatever is behind it.
        var element = new VisualElement { pickingMode = PickingMode.Ignore };
        // Split on single spaces, so one string can carry several classes.
        foreach (string cls in classes.Split(' '))
            element.AddToClassList(cls);
        parent.Add(element);
    }

    // Cosmetic label — ignores picking, so taps pass through it.
    static void AddLabel(VisualElement parent, string classes, string text)
    {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        foreach (string cls in classes.Split(' '))
            label.AddToClassList(cls);
        parent.Add(label);
    }
}
