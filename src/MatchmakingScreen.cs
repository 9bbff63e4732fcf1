using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The matchmaking panel: it appears the moment the player clicks Ready and shows everyone being
/// seated, so the slots fill in live instead of the player staring at a spinner.
///
/// Teams vs teams-less. The team modes seat their slots as two teams, so their columns are
/// "Team A" and "Team B". Free For All seats every player as a team of one, so splitting by team
/// would put one player per column; it gets one flat column instead, told by
/// <see cref="GameModeExtensions.IsTeamMode"/>.
/// </summary>
public class MatchmakingScreen : MonoBehaviour
{
    /// <summary>
    /// Team slots, used by the team modes — two teams sized by the mode.
    /// </summary>
    [Header("Team slots")]
    [Tooltip("Used by the team modes. Ignored when the mode has no teams.")]
    [SerializeField] private MatchmakingPlayerScreenReferences[] playersTeamA;
    /// <summary>
    /// Indexed in parallel with roster.Team(1); slots past the team's player count show the empty
    /// label.
    /// </summary>
    [SerializeField] private MatchmakingPlayerScreenReferences[] playersTeamB;
    public TMP_Text teamAName;
    public TMP_Text teamBName;

    /// <summary>
    /// Team-less slots: one flat list, used INSTEAD of the two team arrays when the mode has no
    /// teams (Free For All).
    /// </summary>
    [Header("Team-less slots")]
    [Tooltip(
        "One flat list of slots, used INSTEAD of the two team arrays when the mode has no teams (Free For All). "
            + "Free For All is seated as four teams of one, so splitting by team would put one player per column.")]
    [SerializeField] private MatchmakingPlayerScreenReferences[] playersNoTeam;

    [Tooltip("Optional: the two team headers, hidden in a team-less mode.")]
    [SerializeField] private GameObject teamHeadings;

    [Header("Status")]
    [SerializeField] private TMP_Text statusText;
    [Tooltip("Optional: shows this mode's entry fee while queueing.")]
    [SerializeField] private TMP_Text entryFeeText;

    /// <summary>
    /// Set by any error so that a following lobby close leaves the panel up with the reason
    /// readable.
    /// </summary>
    private bool _failed;

    private void OnEnable()
    {
        MatchmakingService.OnStatus += HandleStatus;
        MatchmakingService.OnRosterChanged += HandleRoster;
        MatchmakingService.OnError += HandleError;
        MatchmakingService.OnLobbyClosed += HandleClosed;

        // Reset on each open, so an error from an earlier attempt does not keep a later panel from
        // closing.
        _failed = false;

        // Slots are cleared and the mode's layout chosen before queueing, so no roster can land on
        // stale names.
        ClearSlots();
        HandleStatus("Searching for a " + GameModeExtensions.DisplayName(mode) + " match...");
        if (entryFeeText != null)
            entryFeeText.text = string.Empty;
        // Not awaited: OnEnable cannot wait, and BeginQueueAsync checks afterwards that the panel
        // is still live.
        BeginQueueAsync();
    }

    /// <summary>
    /// Checks the fee, then queues. Queueing is refused client-side with a readable reason rather
    /// than letting the server's refusal surface as a black screen.
    /// </summary>
    private async System.Threading.Tasks.Task BeginQueueAsync()
    {
        var check = await MatchFees.CheckAsync(mode);
        // The fee check may finish after the panel was closed or destroyed; queueing then would
        // join a match nobody is watching.
        if (this == null || !isActiveAndEnabled)
            return;

        if (entryFeeText != null)
            entryFeeText.text = check.Fee > 0 ? $"Entry costs {check.Fee:N0} coins" : string.Empty;

        if (!check.CanQueue)
        {
            // This sets _failed, so the panel stays open showing why queueing was refused.
            HandleError(check.Message);
            return;
        }

        var matchmaker = Matchmaker;
        if (matchmaker != null)
            matchmaker.Queue(mode);
        else
            HandleError("Matchmaking is unavailable (network rig missing).");
    }

    /// <summary>
    /// Unsubscribing matters because the events are static; a disabled or destroyed panel would
    /// otherwise still receive callbacks.
    /// </summary>
    private void OnDisable()
    {
        MatchmakingService.OnStatus -= HandleStatus;
        MatchmakingService.OnRosterChanged -= HandleRoster;
        MatchmakingService.OnError -= HandleError;
        MatchmakingService.OnLobbyClosed -= HandleClosed;
    }

    /// <summary>
    /// Leaves the queue. Without a network rig it simply closes the panel.
    /// </summary>
    public void QuitButton()
    {
        // Cancel is expected to close the lobby, which reaches HandleClosed and hides the panel;
        // with an error showing, HandleClosed keeps it, so it is hidden here.
        var matchmaker = Matchmaker;
        if (matchmaker != null)
            matchmaker.Cancel();
        if (matchmaker == null || _failed)
            gameObject.SetActive(false);
    }

    /// <summary>The matchmaking component on the network rig, or null when there is no rig (editor scenes).</summary>
    private static MatchmakingService Matchmaker =>
        Mirror.NetworkManager.singleton != null ? Mirror.NetworkManager.singleton.GetComponent<MatchmakingService>() : null;

    private void HandleStatus(string status)
    {
        if (statusText != null)
            statusText.text = status;
    }

    /// <summary>
    /// <see cref="MatchmakingService.OnError"/>: shows the reason and keeps the panel open.
    /// </summary>
    private void HandleError(string message)
    {
        if (statusText != null)
            statusText.text = message;
        _failed = true;
    }

    /// <summary>
    /// The lobby closed: hide the panel, unless an error is on show, which stays readable.
    /// </summary>
    private void HandleClosed()
    {
        if (_failed)
            return;
        gameObject.SetActive(false);
    }

    /// <summary>In a team mode the columns are the two teams; a team-less mode fills one flat
    /// column with everyone.</summary>
    private void HandleRoster(MatchRoster roster)
    {
        // A null roster leaves the slots as they are rather than blanking them.
        if (roster == null)
            return;

        // Free For All seats each player as a team of one, so one flat column is used instead of
        // per-team columns.
        if (!GameModeExtensions.IsTeamMode(mode))
        {
            FillTeam(playersNoTeam, Everyone(roster));
            return;
        }

        FillTeam(playersTeamA, roster.Team(0));
        FillTeam(playersTeamB, roster.Team(1));
    }

    /// <summary>A team-less roster's players, ordered by team, then by slot.</summary>
    private static List<RosterPlayer> Everyone(MatchRoster roster)
    {
        var everyone = new List<RosterPlayer>();
        if (roster.players == null)
            return everyone;
        everyone.AddRange(roster.players);
        // Ordering by team, then slot keeps each player in a fixed row as others join; e.g. (team
        // 1, slot 0) comes before (team 2, slot 0).
        everyone.Sort((a, b) => a.team != b.team ? a.team.CompareTo(b.team) : a.slot.CompareTo(b.slot));
        return everyone;
    }

    private void FillTeam(MatchmakingPlayerScreenReferences[] slots, List<RosterPlayer> players)
    {
        if (slots == null)
            return;

        for (int i = 0; i < slots.Length; i++)
        {
            var player = slots[i];
            if (player == null)
                continue;

            // A null list or a short list leaves the remaining slots empty; players beyond the
            // slot count are not shown.
            bool filled = players != null && i < players.Count;

            if (player.name != null)
                player.name.text = filled ? players[i].username : emptySlotLabel;

            if (player.emptyState != null)
                player.emptyState.SetActive(!filled);
            if (player.filledState != null)
                player.filledState.SetActive(filled);
        }
    }

    /// <summary>Wipes the demo names the slots ship with, so the panel starts empty until the roster arrives.</summary>
    private void ClearSlots()
    {
        // Headers show only in team modes, matching which slot set HandleRoster will fill.
        if (teamHeadings != null)
            teamHeadings.SetActive(GameModeExtensions.IsTeamMode(mode));

        if (!GameModeExtensions.IsTeamMode(mode))
        {
            FillTeam(playersNoTeam, null);
            return;
        }

        FillTeam(playersTeamA, null);
        FillTeam(playersTeamB, null);
    }

    /// <summary>
    /// Which queue this panel joins when it opens.
    /// </summary>
    [Header("Mode")]
    [Tooltip("Which queue this panel joins when it opens.")]
    [SerializeField] private GameMode mode = GameMode.OneVsOne;

    /// <summary>Shown in any slot that has no player yet.</summary>
    [Tooltip("Placeholder shown in a slot with no player yet.")]
    [SerializeField] private string emptySlotLabel = "Searching...";

    /// <summary>
    /// One player slot, shared by the team columns and the flat team-less list.
    /// </summary>
    [System.Serializable]
    public class MatchmakingPlayerScreenReferences
    {
        public TMP_Text name;

        [Tooltip("Optional: shown while this slot is still empty.")]
        public GameObject emptyState;

        [Tooltip("Optional: shown once a real player fills this slot.")]
        public GameObject filledState;
    }
}
