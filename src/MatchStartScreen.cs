using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The counted-down "match found" screen between queue and play: both lineups, what mode,
/// and where. If the match falls through first, the player is sent to the exit screen.
/// </summary>
public class MatchStartScreen : UITKScreen
{
    /// <summary>Where the player lands if the match falls through before the connect.</summary>
    [Tooltip("Where the player lands if the match falls through before the connect.")]
    [SerializeField] private string exitScreen = "StartGame";

    /// <summary>Indexed by team id. Team 0 is the red side in the match, team 1 the blue.</summary>
    [Tooltip("Indexed by team id. Team 0 is the red side in the match, team 1 the blue.")]
    [SerializeField] private string[] teamNames = { "TEAM ALPHA", "TEAM NOVA" };

    /// <summary>
    /// Cloned once per seat; left empty, every lineup stays blank while the mode, map and countdown
    /// still show.
    /// </summary>
    [SerializeField] private VisualTreeAsset seatTemplate;

    // The card's runner wears one of the game's nine robes.
    private const int RunnerFigures = 9;

    /// <summary>
    /// Carries the slide-in; OnShown removes and re-adds it so the transition runs on each open.
    /// </summary>
    private const string InClass = "match-start--in";

    private Label _leftTeamName;
    private Label _rightTeamName;
    private Label _modeName;
    private Label _map;
    private Label _countdown;
    private VisualElement _leftLineup;
    private VisualElement _rightLineup;
    private IVisualElementScheduledItem _tick;

    /// <summary>
    /// Subscribed for the whole enabled lifetime, not just while shown, because a match-ready is
    /// what brings this screen up.
    /// </summary>
    private void OnEnable()
    {
        MatchmakingService.OnMatchReady += HandleMatchReady;
    }

    private void OnDisable()
    {
        MatchmakingService.OnMatchReady -= HandleMatchReady;
    }

    protected override void OnBind(VisualElement root)
    {
        _leftTeamName = root.Q<Label>("LeftTeamName");
        _rightTeamName = root.Q<Label>("RightTeamName");
        _modeName = root.Q<Label>("ModeName");
        _map = root.Q<Label>("Map");
        _countdown = root.Q<Label>("Countdown");
        _leftLineup = root.Q<VisualElement>("LeftLineup");
        _rightLineup = root.Q<VisualElement>("RightLineup");

        // Not scheduled yet - created once and reused across every open.
        _tick = null;
    }

    public override void OnShown()
    {
        // Failure and close handlers are only attached while shown; a match falling through while
        // another screen is up does not redirect anyone.
        MatchmakingService.OnError += HandleFellThrough;
        MatchmakingService.OnLobbyClosed += HandleClosed;

        Fill();
        Tick();

        // Every 100 ms keeps the whole-second display within a tenth of a second of the real
        // count.
        if (_tick == null) _tick = Root.schedule.Execute(Tick).Every(100);
        _tick.Resume();

        // Drop the class for a moment so reopening plays the slide-in again rather than
        // sitting where it ended last time.
        Root.RemoveFromClassList(InClass);
        // The 30 ms gap lets the removal take effect before the class returns. Root is
        // null-checked because the screen may be unbound by then.
        Root.schedule.Execute(() => Root?.AddToClassList(InClass)).StartingIn(30);
    }

    public override void OnHidden()
    {
        MatchmakingService.OnError -= HandleFellThrough;
        MatchmakingService.OnLobbyClosed -= HandleClosed;

        // Only ticks - the service keeps owning the assignment and the connect, so returning
        // to this screen later would not lose the countdown.
        _tick?.Pause();
    }

    /// <summary>
    /// Either refreshes the open screen or brings it up, depending on whether it is already
    /// current.
    /// </summary>
    private void HandleMatchReady(MatchAssignment assignment)
    {
        if (Router == null) return;

        if (Router.Current == this)
        {
            // Every confirmation after the first is a correction - someone else's card arrived
            // late - and the lineup has to move with it.
            if (IsShown) Fill();
            return;
        }

        // Mid-switch the previous screen is still handing over; cut that short rather than
        // waiting it out.
        if (Router.IsSwitching) Router.ShowImmediate(this);
        else Router.ShowTab(this);
    }

    private void HandleFellThrough(string message)
    {
        Leave();
    }

    private void HandleClosed()
    {
        Leave();
    }

    private void Leave()
    {
        // Leave is reached from either service event; if the screen is not shown, the player is
        // elsewhere and is not pulled away.
        if (!IsShown || Router == null) return;

        UITKScreen exit = Router.ScreenByName(exitScreen);
        // An exitScreen that names no screen leaves the player on this screen with no redirect.
        if (exit != null) Router.ShowImmediate(exit);
    }

    private void Tick()
    {
        if (_countdown == null) return;

        MatchmakingService matchmaker = Matchmaker;
        // With no matchmaker the remaining time is zero, so the label reads MATCH STARTING rather
        // than a stale count.
        float remaining = matchmaker != null ? matchmaker.LaunchAt - Time.realtimeSinceStartup : 0f;

        if (remaining <= 0f)
        {
            _countdown.text = "MATCH STARTING...";
            return;
        }

        // Rounds up so the display reaches 0:00 only once time has run out; 61.2 s left becomes 62
        // and shows 1:02.
        int seconds = Mathf.CeilToInt(remaining);
        _countdown.text = $"MATCH STARTS IN {seconds / 60}:{seconds % 60:00}";
    }

    private void Fill()
    {
        MatchmakingService matchmaker = Matchmaker;
        MatchAssignment mine = matchmaker != null ? matchmaker.Assignment : null;
        MatchRoster roster = matchmaker != null ? matchmaker.LastRoster : null;

        // Mode and map ride the assignment, not GlobalScript, so a player who never queued
        // here is not told the wrong mode. Falls back to the local choice only if the
        // assignment carries no online mode.
        GameMode mode = mine != null ? mine.mode.FromModeKey() : GlobalScript.CurrentGameMode;
        // Also covers a mode key that maps to a non-online mode, not only a missing assignment.
        if (!mode.IsOnline()) mode = GlobalScript.CurrentGameMode;

        if (_modeName != null) _modeName.text = mode.DisplayName();
        if (_map != null) _map.text = MapTitleFor(mine != null ? mine.scene : null).ToUpperInvariant();

        // Without this the header label sits over the centre of the cards and reads as
        // a third team that has no runners.
        Root.EnableInClassList("match-start--ffa", !mode.IsTeamMode());

        // Small team modes get the roomy layout, e.g. a team size of 2 qualifies, 5 does not.
        Root.EnableInClassList("match-start--roomy", mode.IsTeamMode() && mode.TeamSize() <= 2);

        string me = NakamaConnection.Instance != null ? NakamaConnection.Instance.UserId : null;
        var all = roster?.players ?? new List<RosterPlayer>();

        if (!mode.IsTeamMode())
        {
            var everyone = new List<RosterPlayer>(all);
            // Free-for-all puts everyone in one list ordered by team, then slot, so the order is
            // stable between refills.
            everyone.Sort((a, b) => a.team != b.team ? a.team.CompareTo(b.team) : a.slot.CompareTo(b.slot));

            FillLineup(_leftLineup, everyone, mode.PlayerCount(), figureOffset: 0, me, mine, false);
            _rightLineup?.Clear();
            return;
        }

        // Your own team always goes on the left; without an assignment team 0 is assumed to be
        // yours.
        int mySide = mine != null ? mine.team : 0;
        int otherSide = mySide == 0 ? 1 : 0;

        SetTeam(_leftTeamName, mySide);
        SetTeam(_rightTeamName, otherSide);

        int seats = mode.TeamSize();
        FillLineup(_leftLineup, roster != null ? roster.Team(mySide) : new List<RosterPlayer>(), seats, figureOffset: 0, me, mine, true);
        // The right-hand runners start at figure index seats, so the two sides do not repeat the
        // same robes seat by seat.
        FillLineup(_rightLineup, roster != null ? roster.Team(otherSide) : new List<RosterPlayer>(), seats, figureOffset: seats, me, null, false);
    }

    private void SetTeam(Label label, int team)
    {
        if (label == null) return;

        // Team ids outside teamNames show as one-based, e.g. team 2 reads "TEAM 3". Every id
        // except 1 gets the t0 colour.
        label.text = team >= 0 && team < teamNames.Length ? teamNames[team] : $"TEAM {team + 1}";
        label.EnableInClassList("match-start__team-name--t0", team != 1);
        label.EnableInClassList("match-start__team-name--t1", team == 1);
    }

    private void FillLineup(VisualElement lineup, List<RosterPlayer> players, int seats, int figureOffset,
        string me, MatchAssignment mySeat, bool mySide)
    {
        if (lineup == null) return;
        lineup.Clear();
        if (seatTemplate == null) return;

        // Never fewer cards than players, so a roster larger than the mode's size is still shown
        // in full.
        seats = Mathf.Max(seats, players.Count);

        for (int i = 0; i < seats; i++)
        {
            VisualElement card = seatTemplate.CloneTree().Q<VisualElement>("Seat");
            if (card == null) continue;

            RosterPlayer player = i < players.Count ? players[i] : null;
            // With a known player, the match is by user id. Before any roster arrives, your own
            // side marks your assigned slot as you.
            bool isMe = player != null
                ? !string.IsNullOrEmpty(me) && player.userId == me
                : mySide && players.Count == 0 && mySeat != null && mySeat.slot == i;

            VisualElement runner = card.Q<VisualElement>("Runner");
            // Runner classes run 1..9 and wrap; seat 10 with offset 0 gets figure 2.
            runner?.AddToClassList($"match-start__runner--{(i + figureOffset) % RunnerFigures + 1}");

            card.EnableInClassList("match-start__seat--empty", player == null && !isMe);
            card.EnableInClassList("match-start__seat--you", isMe);

            card.Q<Label>("Tag")?.EnableInClassList("is-hidden", !isMe);

            Label nameLabel = card.Q<Label>("Name");
            if (nameLabel != null) nameLabel.text = player != null ? player.username : string.Empty;

            lineup.Add(card);
        }
    }

    /// <summary>
    /// What the header calls a scene. Unlisted falls back to the scene name - a new map is
    /// not blank, just unpolished until it is added here.
    /// </summary>
    [Tooltip("What the header calls each scene a match can load. A scene not listed shows its own name, so a new map is never blank - just unpolished until it is added here.")]
    [SerializeField] private MapTitle[] mapTitles =
    {
        new MapTitle { scene = "Map_2", title = "Construction District" },
    };

    [System.Serializable]
    public class MapTitle
    {
        public string scene;
        public string title;
    }

    private string MapTitleFor(string scene)
    {
        if (string.IsNullOrEmpty(scene)) return string.Empty;

        foreach (MapTitle entry in mapTitles)
        {
            if (entry != null && entry.scene == scene && !string.IsNullOrEmpty(entry.title))
                return entry.title;
        }

        // An unlisted scene shows its name with underscores as spaces, e.g. "Map_2" becomes "Map
        // 2".
        return scene.Replace('_', ' ');
    }

    /// <summary>
    /// Looked up fresh on every use, so this screen holds no reference across network manager
    /// restarts.
    /// </summary>
    private static MatchmakingService Matchmaker
    {
        get
        {
            return NetworkManager.singleton != null
                ? NetworkManager.singleton.GetComponent<MatchmakingService>()
                : null;
        }
    }
}
