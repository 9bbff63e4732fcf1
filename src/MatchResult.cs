using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

/// <summary>
/// What the board shows a runner: set once when the match ends — your own
/// climb, then everyone the match carried, ranked. A standalone run has no
/// other climber to put there, so the board holds a lone row of yours.
/// </summary>
public static class MatchResult
{
    // Display names of the two teams; any other index falls back to its number.
    static readonly string[] TeamNames = { "TEAM ALPHA", "TEAM NOVA" };

    /// <summary>
    /// One shared list, rebuilt by every Capture; screens read it through Rows and never change it.
    /// </summary>
    static readonly List<MatchResultRow> _rows = new List<MatchResultRow>();

    public static IReadOnlyList<MatchResultRow> Rows => _rows;

    public static MatchResultRow Local { get; private set; }
    public static bool Won { get; private set; }
    public static GameMode Mode { get; private set; }

    // What the match earned: the coins collected plus the objective bonus.
    public static int CoinsEarned { get; private set; }

    // How many of this match's objectives were done at capture.
    public static int ObjectivesDone { get; private set; }

    /// <summary>
    /// Team 0 and 1 have names; team 5 reads "TEAM 6", and a negative team the same way, as its
    /// index plus one.
    /// </summary>
    public static string TeamName(int team) =>
        team >= 0 && team < TeamNames.Length ? TeamNames[team] : $"TEAM {team + 1}";

    // The local climber's teammate, if that teammate is in the match.
    public static MatchResultRow BestTeammate
    {
        get
        {
            if (Local == null) return null;
            foreach (MatchResultRow row in _rows)
            {
                // The first teammate in ranked order wins, so after Rank this is the
                // highest-placed teammate.
                if (!row.IsLocal && row.Team == Local.Team) return row;
            }
            return null;
        }
    }

    // The board is a per-match snapshot; clearing on play entry covers editor
    // play that keeps static state between sessions.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOnPlay()
    {
        _rows.Clear();
        Local = null;
    }

    public static void Capture()
    {
        // Capture must follow MatchSession.Finish: Won, WinningTeam and the objective states are
        // read as they stand now.
        _rows.Clear();
        Mode = GlobalScript.CurrentGameMode;
        Won = MatchSession.Won;
        // Matches MatchSession.CoinsBalance's pre-report sum, so the reward and the wallet agree.
        CoinsEarned = MatchSession.CoinsCollected + MatchObjectives.BonusEarned;
        ObjectivesDone = CountDone();

        // Your own climb: the height the climber stands at now, this run's
        // falls, and the coins collected over the map's pool.
        PlayerController player = MatchSession.Player;
        Local = new MatchResultRow
        {
            Name = LocalName(),
            Team = MatchSession.LocalTeam,
            IsLocal = true,
            AltitudeMetres = player != null ? Mathf.Max(0f, player.transform.position.y) : (float?)null,
            Falls = MatchSession.Falls,
            Coins = MatchSession.CoinsCollected,
            CoinsOnRoute = MatchSession.CoinsOnRoute,
        };
        _rows.Add(Local);

        if (Mode.IsOnline()) AddRemoteRunners();
        // Ranking last keeps the remote rows and the roster's team correction in the order.
        Rank();
    }

    // SHARE's clipboard line: the outcome, then this run's height, falls and
    // coins.
    public static string ShareText
    {
        get
        {
            string opener = Won ? "I reached the summit in Just Different!" : "I climbed for the summit in Just Different.";
            if (Local == null) return opener;

            var claim = new List<string>();
            if (Local.AltitudeMetres.HasValue)
                claim.Add($"{Local.AltitudeMetres.Value:N0}m");

            // Falls default to 0 here, so a missing count reads "0 falls".
            claim.Add(Local.Falls.GetValueOrDefault() == 1 ? "1 fall" : $"{Local.Falls.GetValueOrDefault()} falls");
            claim.Add($"{Local.Coins.GetValueOrDefault()}/{Local.CoinsOnRoute.GetValueOrDefault()} coins");

            return opener + " " + string.Join(" - ", claim);
        }
    }

    /// <summary>
    /// Each source is tried in turn, skipping empty names, before the literal fallback.
    /// </summary>
    static string LocalName() =>
        NonEmpty(ProfileService.Last?.Username) ??
        NonEmpty(LaravelSession.Username) ??
        NonEmpty(NakamaConnection.Instance?.Username) ??
        "YOU";

    static string NonEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    // Everyone the roster knows besides the local climber, whose team the
    // roster corrects. With no roster, every spawned avatar this process does
    // not own gets a row with its current height.
    static void AddRemoteRunners()
    {
        var spawned = new Dictionary<int, List<PlayerAvatarSync>>();
        foreach (PlayerAvatarSync runner in Object.FindObjectsByType<PlayerAvatarSync>(FindObjectsInactive.Exclude))
        {
            // The avatar this process owns is the local climber, already recorded.
            if (runner.isOwned) continue;
            if (!spawned.TryGetValue(runner.Team, out List<PlayerAvatarSync> runners))
                spawned[runner.Team] = runners = new List<PlayerAvatarSync>();
            runners.Add(runner);
        }

        MatchmakingService matchmaking = NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>() : null;
        MatchRoster roster = matchmaking != null ? matchmaking.LastRoster : null;
        string localUserId = NakamaConnection.Instance?.UserId;

        var additions = new Dictionary<int, List<MatchResultRow>>();
        if (roster != null && roster.players != null)
        {
            foreach (RosterPlayer entry in roster.players)
            {
                if (entry == null) continue;

                // Own climb recorded above — team only from the roster.
                if (!string.IsNullOrEmpty(localUserId) && entry.userId == localUserId)
                {
                    // The local team is rewritten in place; Local and its row are the same object,
                    // so both change.
                    Local.Team = entry.team;
                    continue;
                }

                // Roster rows carry no falls or coins, so those columns show "-".
                var row = new MatchResultRow { Name = entry.username, Team = entry.team };
                _rows.Add(row);

                if (!additions.TryGetValue(row.Team, out List<MatchResultRow> mates))
                    additions[row.Team] = mates = new List<MatchResultRow>();
                mates.Add(row);
            }
        }
        else
        {
            // No roster ever arrived — record what was spawned rather than an
            // empty board.
            foreach (KeyValuePair<int, List<PlayerAvatarSync>> team in spawned)
            {
                foreach (PlayerAvatarSync runner in team.Value)
                {
                    _rows.Add(new MatchResultRow
                    {
                        Name = "RUNNER",
                        Team = team.Key,
                        AltitudeMetres = Mathf.Max(0f, runner.transform.position.y),
                    });
                }
            }
            // The roster branch's height matching is skipped; the spawned rows already carry
            // theirs.
            return;
        }

        // A height only where a team has exactly one roster row and exactly
        // one live avatar, so the avatar can only be that row's.
        foreach (KeyValuePair<int, List<MatchResultRow>> team in additions)
        {
            // With two avatars on a team there is no way to tell which is whose, so neither roster
            // row gets a height.
            if (team.Value.Count != 1 || !spawned.TryGetValue(team.Key, out List<PlayerAvatarSync> avatars) ||
                avatars.Count != 1) continue;

            team.Value[0].AltitudeMetres = Mathf.Max(0f, avatars[0].transform.position.y);
        }
    }

    // The winning team first, then by team, then by height climbed — rows with
    // no height below every climb — and the local climb first on a tie.
    static void Rank()
    {
        // With WinningTeam -1 no row matches, so teams simply sort by index and no one gets MVP.
        int winner = MatchSession.WinningTeam;
        _rows.Sort((row, other) =>
        {
            bool winning = row.Team == winner;
            bool otherWinning = other.Team == winner;
            if (winning != otherWinning) return winning ? -1 : 1;

            if (row.Team != other.Team) return row.Team.CompareTo(other.Team);

            if (row.AltitudeMetres.HasValue != other.AltitudeMetres.HasValue)
                return row.AltitudeMetres.HasValue ? -1 : 1;

            // Descending by height; rows without a height have already been split off above.
            int compare = other.AltitudeMetres.GetValueOrDefault().CompareTo(row.AltitudeMetres.GetValueOrDefault());
            if (compare != 0) return compare;
            if (row.IsLocal != other.IsLocal) return row.IsLocal ? -1 : 1;
            return 0;
        });

        for (int i = 0; i < _rows.Count; i++)
        {
            _rows[i].Rank = i + 1;
            // MVP only when the top row is on the winning team, which the first sort key ensures
            // after a decided match.
            _rows[i].Mvp = i == 0 && _rows[i].Team == winner;
        }
    }

    // The match's objectives done at the capture instant.
    static int CountDone()
    {
        var done = 0;
        for (int i = 0; i < MatchObjectives.Count; i++)
            if (MatchObjectives.StateOf(i) == MatchObjectiveState.Done) done++;
        return done;
    }
}

/// <summary>One climber's end-of-match line — your own, or everyone the match carried.</summary>
public class MatchResultRow
{
    public string Name;
    public int Team;
    public bool IsLocal;
    public int Rank;
    public bool Mvp;

    // The height the climber reached, in metres; null when it is not known.
    public float? AltitudeMetres;

    // Set for the local climber's own row; null where no count is known.
    public int? Falls;
    public int? Coins;
    public int? CoinsOnRoute;
}
