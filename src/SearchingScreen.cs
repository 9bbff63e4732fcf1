/*
 * Queues the player for the current game mode and shows the search as it goes. On show it
 * subscribes to the matchmaking service's static events, draws empty seats and starts an
 * asynchronous entry check that ends in either a queue request or an error. Status, error and
 * roster events rewrite the labels and rebuild the seats. Hiding unsubscribes every handler, so
 * shows and hides must stay paired. An error sets a failure flag that keeps the message up: a
 * later lobby close no longer goes back, and Cancel goes back instead of cancelling.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Waiting for a networked match: starting one queues the player and the screen shows the
/// seats filling up as the roster arrives.
///
/// Cancel drops the ticket. When the lobby closes without an error, the screen goes back.
/// </summary>
public class SearchingScreen : UITKScreen
{
    [SerializeField] private VisualTreeAsset seatTemplate;

    private Label _status;
    private Label _title;
    private Label _found;
    private Label _detail;
    private VisualElement _seats;
    private Button _cancel;
    private GameMode _mode = GameMode.OneVsOne;
    private bool _failed;

    /// <summary>
    /// Looked up on every access rather than cached, and null when there is no NetworkManager
    /// singleton; callers treat null as matchmaking being unavailable.
    /// </summary>
    private static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>()
            : null;

    protected override void OnBind(VisualElement root)
    {
        _status = root.Q<Label>("Status");
        _title = root.Q<Label>("Title");
        _found = root.Q<Label>("Found");
        _detail = root.Q<Label>("Detail");
        _seats = root.Q<VisualElement>("Seats");
        _cancel = root.Q<Button>("Cancel");

        if (_cancel != null) _cancel.clicked += Quit;
    }

    public override void OnShown()
    {
        _mode = GlobalScript.CurrentGameMode;
        _failed = false;

        MatchmakingService.OnStatus += HandleStatus;
        MatchmakingService.OnRosterChanged += HandleRoster;
        MatchmakingService.OnError += HandleError;
        MatchmakingService.OnLobbyClosed += HandleClosed;

        if (_title != null) _title.text = "SEARCHING FOR RUNNERS...";
        if (_detail != null) _detail.text = _mode.DisplayName().ToUpperInvariant();

        Fill(null);
        HandleStatus($"Searching for a {_mode.DisplayName()} match...");

        // A paid mode can only be queued once the entry check allows it.
        BeginQueueAsync();
    }

    public override void OnHidden()
    {
        MatchmakingService.OnStatus -= HandleStatus;
        MatchmakingService.OnRosterChanged -= HandleRoster;
        MatchmakingService.OnError -= HandleError;
        MatchmakingService.OnLobbyClosed -= HandleClosed;
    }

    private async Task BeginQueueAsync()
    {
        var entry = await MatchFees.CheckAsync(_mode);
        // The entry check is awaited, so by the time it finishes the component may have been
        // destroyed (Unity's == null) or the screen hidden; either way nothing more is done and no
        // queue request is sent.
        if (this == null || IsShown == false) return;

        if (_detail != null && entry.Fee > 0)
        {
            _detail.text = $"{_mode.DisplayName().ToUpperInvariant()}  ·  ENTRY {entry.Fee:N0} COINS";
        }

        if (!entry.CanQueue)
        {
            HandleError(entry.Message);
            return;
        }

        var matchmaker = Matchmaker;
        if (matchmaker != null) matchmaker.Queue(_mode);
        else HandleError("Matchmaking is unavailable (network rig missing).");
    }

    private void Quit()
    {
        // With no matchmaker, or after an error (the lobby has closed already), there is no ticket to
        // drop, so cancel just goes back.
        var matchmaker = Matchmaker;
        if (matchmaker != null && !_failed) matchmaker.Cancel();
        else Router?.Back();
    }

    // --- tickets ------------------------------------------------------------

    private void HandleStatus(string status)
    {
        if (_status != null) _status.text = status;
    }

    private void HandleError(string message)
    {
        if (_status != null) _status.text = message;
        _failed = true; // keep the message up; nothing is happening to close it
    }

    private void HandleClosed()
    {
        if (_failed) return;
        Router?.Back();
    }

    private void HandleRoster(MatchRoster roster)
    {
        Fill(roster == null ? null : Everyone(roster));
    }

    private static List<RosterPlayer> Everyone(MatchRoster roster)
    {
        var all = new List<RosterPlayer>();
        if (roster.players == null) return all;

        all.AddRange(roster.players);
        // Orders by team first, then by slot within a team, so seats fill in a stable order: (team
        // 1, slot 0), (team 0, slot 1), (team 0, slot 0) becomes (0,0), (0,1), (1,0).
        all.Sort((a, b) => a.team != b.team ? a.team.CompareTo(b.team) : a.slot.CompareTo(b.slot));
        return all;
    }

    // --- rendering ----------------------------------------------------------

    private void Fill(List<RosterPlayer> players)
    {
        // Seats come from the mode's player count, and found players fill them from the front. If
        // more players arrive than there are seats, only the first ones are drawn. With null
        // players every seat is empty and the count reads 0.
        var seats = _mode.PlayerCount();
        var found = players?.Count ?? 0;

        if (_found != null) _found.text = $"{found} / {seats} RUNNERS FOUND";
        if (_seats == null || seatTemplate == null) return;

        // Rebuilt from scratch on each call, so repeated roster updates never stack extra seats.
        _seats.Clear();
        for (var slot = 0; slot < seats; ++slot)
        {
            var taken = slot < found;

            var seat = seatTemplate.CloneTree().Q<VisualElement>("Seat");
            if (seat == null) continue;

            seat.EnableInClassList("seat--taken", taken);

            var name = seat.Q<Label>("Name");
            if (name != null) name.text = taken ? players[slot].username : string.Empty;

            _seats.Add(seat);
        }
    }
}
