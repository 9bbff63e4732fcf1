using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Nakama;

/// The client-side half of the matchmaking pipeline. Knows nothing about dedicated-server processes — that's
/// GameServerLauncher's job. The flow:
///
///   1. Client connects to Nakama and submits a matchmaker ticket (solo) or a party ticket (party leader).
///      The search window over skill tiers widens over time for solo tickets.
///   2. On MatchmakerMatched the client joins the session match and waits for roster updates, a match
///      assignment, or a cancellation pushed as match state.
///   3. Once an assignment arrives, an optional intro delay elapses and GameServerLauncher connects
///      to the assigned game server via Mirror.
[RequireComponent(typeof(NetworkManager))]
public class MatchmakingService : MonoBehaviour
{
    public enum State { Idle, Connecting, Searching, Matched, Launching, InGame, Failed }

    public static event Action<string> OnStatus;
    public static event Action<int> OnPlayerCount;
    public static event Action OnLobbyClosed;
    public static event Action<MatchRoster> OnRosterChanged;
    public static event Action<MatchAssignment> OnMatchReady;
    public static event Action<string> OnError;
    /// Fired once the intro delay elapses and the client is about to connect, so listeners that
    /// survive the upcoming network scene change can arm a just-in-time apply without
    /// racing/interrupting the "match found" screen.
    public static event Action<MatchAssignment> OnMatchLaunching;

    public State Current { get; private set; } = State.Idle;
    public GameMode QueuedMode { get; private set; }
    public MatchAssignment Assignment { get; private set; }
    public MatchRoster LastRoster { get; private set; }
    public OnlineConfig Config => config;
    /// Real (unscaled) clock time at which the client will initiate the game-server connect. 0 while
    /// not launching. Exposing the absolute time — rather than a fresh countdown duration — lets the
    /// UI recompute its seconds-remaining every frame.
    public float LaunchAt { get; private set; }

    [Header("Config")]
    [SerializeField]
    private OnlineConfig config;

    [Header("Scenes")]
    public string homeSceneName = "Home";

    private NetworkManager _manager;
    private IMatchmakerTicket _ticket;
    private string _sessionMatchId;
    private Coroutine _timeoutRoutine;
    /// Runs between the match assignment arriving and the client actually connecting to the game server,
    /// so the match-found screen stays visible for a moment before the scene swap hides it.
    private Coroutine _introRoutine;
    private bool _socketHandlersBound;

    /// Which bucket this player matches into. This exists to stop solo and party players from
    /// sharing a match.
    public const string QueueRandom = "random";
    public const string QueueParty = "party";

    /// <summary>
    /// Skill-tier matching + search widening. Each client reads its own standing, queries for candidates
    /// within its current tier spread, and only widens that window if nobody's been found for a while.
    /// The last step drops the tier filter entirely.
    /// </summary>
    private static readonly (float seconds, int spread)[] TierSpreads =
    {
        (0f,  0),
        (15f, 1),
        (30f, 2),
        (45f, 3)
    };

    [Serializable] private class ProfileRpcResponse { public ProfilePayload profile; }
    /// <summary>
    /// Field names must match the keys in the rpc_get_profile JSON, because JsonUtility maps fields
    /// by name.
    /// </summary>
    [Serializable] private class ProfilePayload { public double mmr; public int tier_rank; }

    private int _tierRank;
    private int _wideningStep;
    private Dictionary<string, string> _stringProps;
    private Dictionary<string, double> _numericProps;
    private Coroutine _widening;
    private int _cancelGeneration;

    private ISocket Socket => NakamaConnection.Instance.Socket;

    private void Awake()
    {
        _manager = GetComponent<NetworkManager>();
        if (config == null)
            Debug.LogError("MatchmakingService: no OnlineConfig assigned - online play is disabled.", this);
    }

    private void OnDestroy()
    {
        UnbindSocketHandlers();
    }

    /// Reads the caller's own MMR + tier off the server via the `rpc_get_profile` RPC.
    /// Falls back to rank 0 / default MMR on any failure rather than blocking the queue entirely.
    private async Task<(double mmr, int tierRank)> FetchStandingAsync()
    {
        try
        {
            var rpc = await NakamaConnection.Instance.Client.RpcAsync(NakamaConnection.Instance.Session, "rpc_get_profile", "{}");
            var parsed = JsonUtility.FromJson<ProfileRpcResponse>(rpc.Payload);
            // The 1000 fallback applies only when the response or its profile is null. A profile
            // that lacks mmr keeps the field's default of 0.
            double mmr = parsed?.profile?.mmr ?? 1000f;
            int tierRank = parsed?.profile?.tier_rank ?? 0;
            return (mmr, tierRank);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Matchmaking: could not read standing ({e.Message}); using defaults.");
            return (1000f, 0);
        }
    }

    /// Matchmaker query string for the current widening step. `queue` always present (party vs solo
    /// separation), tier bucket only for solo tickets before the last step — the last step drops it entirely.
    private static string BuildQuery(string modeKey, string queue, int tierRank, int spread)
    {
        string query = $"+properties.mode:{modeKey} +properties.queue:{queue}";
        // Party tickets and the final step (spread 3, since there are four entries) carry no tier
        // filter.
        if (queue == QueueParty || spread >= TierSpreads.Length - 1) return query;
        // The window is tierRank ± spread, clamped to 0..TierSpreads.Length-1. For example,
        // tierRank 2 with spread 1 gives tier_rank 1..3, and tierRank 0 with spread 2 gives 0..2.
        int minTier = Mathf.Max(0, tierRank - spread);
        int maxTier = Mathf.Min(TierSpreads.Length - 1, tierRank + spread);
        query += $" +properties.tier_rank:>={minTier} +properties.tier_rank:<={maxTier}";
        return query;
    }

    private void StartWidening(string modeKey, int count)
    {
        // Only one widening coroutine may run at a time. A second one would reissue the ticket
        // twice per step.
        StopWidening();
        _widening = StartCoroutine(WidenOverTime(modeKey, count));
    }

    private void StopWidening()
    {
        if (_widening == null) return;
        StopCoroutine(_widening);
        _widening = null;
    }

    private IEnumerator WidenOverTime(string modeKey, int count)
    {
        // Steps are spaced by the difference between their offsets (15s each here), and each
        // reissue finishes before the next wait starts. After step 3 the loop ends and the ticket
        // stays unfiltered.
        while (_wideningStep < TierSpreads.Length - 1)
        {
            var next = TierSpreads[_wideningStep + 1];
            float wait = next.seconds - TierSpreads[_wideningStep].seconds;
            yield return new WaitForSeconds(wait);
            // A match found during the wait leaves Searching without stopping this coroutine. This
            // check keeps it from putting a new ticket back in the queue.
            if (Current != State.Searching) yield break;

            _wideningStep++;
            // The old ticket's query is frozen at submit time — to actually search a wider window the
            // ticket has to be torn down and resubmitted.
            var task = ReissueTicketAsync(modeKey, count, next.spread);
            while (!task.IsCompleted) yield return null;
        }
    }

    private async Task ReissueTicketAsync(string modeKey, int count, int spread)
    {
        int generation = _cancelGeneration;
        try
        {
            // The old ticket goes first so the player never sits in the queue twice. If removal
            // throws, no new ticket is added and the flow fails.
            if (_ticket != null) await Socket.RemoveMatchmakerAsync(_ticket);
            if (generation != _cancelGeneration) return;
            var ticket = await Socket.AddMatchmakerAsync(BuildQuery(modeKey, QueueRandom, _tierRank, spread), count, count, _stringProps, _numericProps);
            if (generation != _cancelGeneration)
            {
                await RemoveStrayTicketAsync(ticket);
                return;
            }
            _ticket = ticket;
            // The final step gets its own status because it searches every tier.
            SetState(State.Searching, spread >= TierSpreads.Length - 1 ? "Searching all skill levels..." : "Widening the search...");
        }
        catch (Exception e)
        {
            if (generation != _cancelGeneration) return;
            Fail($"Lost the queue while widening the search: {e.Message}");
        }
    }

    private async Task RemoveStrayTicketAsync(IMatchmakerTicket ticket)
    {
        try
        {
            await Socket.RemoveMatchmakerAsync(ticket);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Matchmaking: could not remove ticket ({e.Message}).");
        }
    }

    /// A solo player clicked an online mode. Queue tickets carry a `queue` property, and random
    /// tickets only ever match `queue:random` ones. A party leader calls QueueAsPartyLeaderAsync() instead.
    public async void Queue(GameMode mode)
    {
        // Failed counts as idle, so a player can queue again right after an error.
        if (Current != State.Idle && Current != State.Failed)
        {
            Debug.LogWarning($"MatchmakingService: already busy ({Current}); ignoring Queue({mode}).");
            return;
        }

        if (!mode.IsOnline())
        {
            Debug.LogError($"MatchmakingService: {mode} is not an online mode.");
            return;
        }

        QueuedMode = mode;
        GlobalScript.CurrentGameMode = mode;
        Assignment = null;
        LastRoster = null;
        SetState(State.Connecting, "Connecting...");
        // Clears any count left over from a previous attempt.
        OnPlayerCount?.Invoke(0);

        int generation = _cancelGeneration;
        var connection = NakamaConnection.Instance;
        if (!await connection.ConnectAsync(config))
        {
            Fail("Could not reach the server. Check your connection.");
            return;
        }
        await connection.EnsureFreshSessionAsync();
        if (generation != _cancelGeneration) return;

        // Bound only after ConnectAsync. With no socket yet, BindSocketHandlers returns without
        // setting its flag.
        BindSocketHandlers();

        try
        {
            string modeKey = mode.ToModeKey();
            int count = mode.PlayerCount();

            var (mmr, tierRank) = await FetchStandingAsync();
            _tierRank = tierRank;
            // Every queue attempt starts from the narrowest window.
            _wideningStep = 0;

            // Kept in fields so ReissueTicketAsync resubmits with the same properties.
            _stringProps = new Dictionary<string, string>
            {
                { "mode", modeKey },
                { "queue", QueueRandom }
            };
            // tier_rank must be numeric, not string — the query uses `>=`/`<=` range filters against it.
            _numericProps = new Dictionary<string, double>
            {
                { "mmr", mmr },
                { "tier_rank", tierRank }
            };

            // minCount equals maxCount, so a match forms only with exactly PlayerCount() players.
            var ticket = await Socket.AddMatchmakerAsync(
                query: BuildQuery(modeKey, QueueRandom, tierRank, TierSpreads[0].spread),
                minCount: count,
                maxCount: count,
                stringProperties: _stringProps,
                numericProperties: _numericProps);

            if (generation != _cancelGeneration)
            {
                await RemoveStrayTicketAsync(ticket);
                return;
            }
            _ticket = ticket;
            SetState(State.Searching, $"Searching for a {mode.DisplayName()} match...");
            OnPlayerCount?.Invoke(1);
            // This is an overall cap that runs alongside widening. With a timeout under 45s the
            // unfiltered step is never reached.
            StartTimeout(config.matchmakingTimeoutSeconds, "No match found. Try again.");
            StartWidening(modeKey, count);
        }
        catch (Exception e)
        {
            Fail($"Could not join the queue: {e.Message}");
        }
    }

    /// Puts this client into the searching state while its party's ticket is queued, so the
    /// MatchmakerMatched callback is handled like for a solo ticket.
    public void EnterPartyQueue(GameMode mode)
    {
        // Party members submit no ticket of their own and get no widening; the leader's ticket
        // covers them.
        if (Current != State.Idle && Current != State.Failed) return;

        QueuedMode = mode;
        GlobalScript.CurrentGameMode = mode;
        BindSocketHandlers();
        SetState(State.Searching, $"Searching for a {mode.DisplayName()} match with your party...");
        StartTimeout(config.matchmakingTimeoutSeconds, "No match found. Try again.");
    }

    /// The party leader's equivalent of Queue(): submits a party matchmaker ticket on behalf of the
    /// whole party and returns its ticket id. The matched result lands on the MatchmakerMatched callback
    /// and from there the regular launch path runs unchanged.
    public async Task<string> QueueAsPartyLeaderAsync(GameMode mode, string partyId)
    {
        string modeKey = mode.ToModeKey();
        int count = mode.PlayerCount();

        // tierRank only feeds BuildQuery, which adds no tier filter for party tickets, so no
        // tier_rank property is sent.
        var (mmr, tierRank) = await FetchStandingAsync();

        _stringProps = new Dictionary<string, string>
        {
            { "mode", modeKey },
            { "queue", QueueParty }
        };
        _numericProps = new Dictionary<string, double>
        {
            { "mmr", mmr }
        };

        // Bound before submitting so the handlers exist when a result arrives. Exceptions from the
        // awaits propagate to the caller.
        BindSocketHandlers();

        var partyMatch = await Socket.AddMatchmakerPartyAsync(partyId,
            query: BuildQuery(modeKey, QueueParty, tierRank, 0),
            minCount: count, maxCount: count,
            stringProperties: _stringProps, numericProperties: _numericProps);

        // State becomes Searching only after submission succeeds, and HandleMatchmakerMatched
        // ignores results in any other state.
        QueuedMode = mode;
        GlobalScript.CurrentGameMode = mode;
        SetState(State.Searching, $"Searching for a {mode.DisplayName()} match with your party...");
        StartTimeout(config.matchmakingTimeoutSeconds, "No match found. Try again.");

        return partyMatch.Ticket;
    }

    public async void Cancel()
    {
        // Coroutines stop first so none of them can fire Fail or a reissue while the awaits below
        // run.
        _cancelGeneration++;
        StopWidening();
        StopTimeout();
        StopIntro();
        // Ticket removal and leaving the match are awaited before Mirror and the socket handlers
        // are torn down.
        await SafeRemoveTicketAsync();
        await SafeLeaveSessionMatchAsync();
        TeardownMirror();
        UnbindSocketHandlers();
        SetState(State.Idle, "Cancelled.");
        OnLobbyClosed?.Invoke();

        // When the network manager has no offline scene of its own, return to the home scene here.
        if (!string.IsNullOrWhiteSpace(_manager.offlineScene)) return;
        // If the player is already home, or no LoadingOverlay exists, the scene is left as it is.
        if (SceneManager.GetActiveScene().name == homeSceneName) return;

        if (LoadingOverlay.Instance != null)
            LoadingOverlay.Instance.LoadScene(homeSceneName, LoadingOverlay.Reason.ReturnHome);
    }

    /// Leaves the online match and returns to the main menu. Reuses Cancel()'s teardown + scene-load path.
    public void QuitToHome()
    {
        Cancel();
    }

    // ---- Nakama socket wiring ------------------------------------------------------------

    private void BindSocketHandlers()
    {
        // A null socket leaves the flag false so a later call can still bind. The flag prevents
        // double subscription.
        if (_socketHandlersBound || Socket == null) return;
        Socket.ReceivedMatchmakerMatched += HandleMatchmakerMatched;
        Socket.ReceivedMatchState += HandleMatchState;
        NakamaConnection.OnDisconnected += HandleNakamaDisconnected;
        _socketHandlersBound = true;
    }

    private void UnbindSocketHandlers()
    {
        if (!_socketHandlersBound) return;
        if (Socket != null)
        {
            Socket.ReceivedMatchmakerMatched -= HandleMatchmakerMatched;
            Socket.ReceivedMatchState -= HandleMatchState;
        }
        NakamaConnection.OnDisconnected -= HandleNakamaDisconnected;
        _socketHandlersBound = false;
    }

    private async void HandleMatchmakerMatched(IMatchmakerMatched matched)
    {
        // Drops duplicate matches, late matches, and any that arrive after Cancel or Fail.
        if (Current != State.Searching) return;

        // The matchmaker consumes a matched ticket, so there is nothing left to remove.
        _ticket = null;
        LastRoster = null;
        // The search timeout must not fire while joining. The ready timeout replaces it once the
        // join succeeds.
        StopTimeout();
        SetState(State.Matched, "Match found - preparing...");

        try
        {
            var match = await Socket.JoinMatchAsync(matched.MatchId);
            _sessionMatchId = match.Id;
            StartTimeout(config.matchReadyTimeoutSeconds, "Could not start the match. Try again.");
        }
        catch (Exception e)
        {
            Fail($"Could not join the match: {e.Message}");
        }
    }

    private void HandleMatchState(IMatchState state)
    {
        string json = System.Text.Encoding.UTF8.GetString(state.State);

        // Unknown op codes fall through and are ignored.
        switch (state.OpCode)
        {
            case 3: // roster
            {
                var roster = JsonUtility.FromJson<MatchRoster>(json);
                // An unparseable roster is dropped without failing the flow.
                if (roster == null) return;
                LastRoster = roster;
                OnRosterChanged?.Invoke(roster);
                OnPlayerCount?.Invoke(roster.Count);
                OnStatus?.Invoke($"Match found - {roster.Count}/{QueuedMode.PlayerCount()} ready...");
                return;
            }

            case 1: // match ready
            {
                var assignment = JsonUtility.FromJson<MatchAssignment>(json);
                if (assignment == null || !assignment.IsValid)
                {
                    Fail("The server sent an invalid match assignment.");
                    return;
                }
                LaunchInto(assignment);
                return;
            }

            case 2: // match cancelled
            {
                var cancelled = JsonUtility.FromJson<MatchCancelled>(json);
                // A null payload or null reason maps to the generic cancellation message.
                Fail(FriendlyCancelReason(cancelled?.reason));
                return;
            }
        }
    }

    private void HandleNakamaDisconnected(string reason)
    {
        // Once launching, play runs over Mirror and no longer depends on the Nakama socket. Idle
        // has nothing to fail.
        if (Current == State.InGame || Current == State.Launching || Current == State.Idle) return;
        Fail("Lost connection to the server.");
    }

    private void LaunchInto(MatchAssignment assignment)
    {
        StopTimeout();
        Assignment = assignment;
        SetState(State.Launching, "Joining match...");

        Debug.Log($"Matchmaking: assigned to {assignment}");

        // A negative intro clamps to 0. For example, a 3s intro at realtime 120.0 gives LaunchAt
        // 123.0.
        float intro = config != null ? Mathf.Max(0f, config.matchIntroSeconds) : 0f;
        LaunchAt = Time.realtimeSinceStartup + intro;

        // LaunchAt is set first so OnMatchReady listeners can already read it.
        OnMatchReady?.Invoke(assignment);
        // Not awaited, so leaving the session match never delays the connect.
        SafeLeaveSessionMatchAsync();

        // A newer assignment cancels any running intro before starting its own.
        StopIntro();
        if (intro > 0f)
            _introRoutine = StartCoroutine(ConnectAfterIntro(assignment));
        else
            ConnectTo(assignment);
    }

    private IEnumerator ConnectAfterIntro(MatchAssignment assignment)
    {
        // Uses real time, so a paused or scaled timeScale cannot stall the connect.
        while (Time.realtimeSinceStartup < LaunchAt)
            yield return null;
        _introRoutine = null;

        // Bail if something else tore the flow down or a fresh match got assigned while we were waiting.
        if (Current != State.Launching || Assignment != assignment) yield break;
        ConnectTo(assignment);
    }

    private void StopIntro()
    {
        if (_introRoutine == null) return;
        StopCoroutine(_introRoutine);
        _introRoutine = null;
    }

    private void ConnectTo(MatchAssignment assignment)
    {
        // Fires even when the launcher turns out to be missing.
        OnMatchLaunching?.Invoke(assignment);

        var launcher = GetComponent<GameServerLauncher>();
        if (launcher == null)
        {
            Fail("GameServerLauncher is missing from the network rig.");
            return;
        }
        if (!launcher.Connect(assignment)) Fail("Could not connect to the game server.");
    }

    // ---- GameServerLauncher callbacks ----------------------------------------------------

    public void HandleGameServerConnected()
    {
        // Only the first connect after launching counts; repeated or late callbacks are ignored.
        if (Current != State.Launching) return;
        SetState(State.InGame, "In match.");
        Debug.Log("Matchmaking: connected to game server.");

        // Join the voice room for this match.
        if (Assignment != null)
        {
            VoiceChatService.EnsureExists();
            VoiceChatService.Instance.JoinForMatchAsync(Assignment.matchId, Assignment.team);
        }
    }

    public void HandleGameServerDisconnected()
    {
        // Voice is torn down in every state, including Failed and Idle.
        LeaveVoice(); // always tear down voice too.
        switch (Current)
        {
            // A disconnect before reaching InGame means the server was never reached.
            case State.Launching:
                string target = Assignment != null
                    ? $"{Assignment.host}:{Assignment.port}"
                    : "the game server";
                Fail($"Could not reach the game server at {target}. Is a game server running?");
                break;

            case State.InGame:
                QuitToHome();
                break;
        }
    }

    // ---- Helpers -------------------------------------------------------------------------

    private void TeardownMirror()
    {
        // The host check comes first: a host is both server and client, and StopHost stops both.
        if (NetworkServer.active && NetworkClient.isConnected) _manager.StopHost();
        else if (NetworkClient.isConnected || NetworkClient.active) _manager.StopClient();
        else if (NetworkServer.active) _manager.StopServer();
    }

    private async Task SafeRemoveTicketAsync()
    {
        // Without a live socket the ticket cannot be removed, so it is only forgotten.
        if (_ticket == null || Socket == null || !Socket.IsConnected)
        {
            _ticket = null;
            return;
        }

        try
        {
            await Socket.RemoveMatchmakerAsync(_ticket);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Matchmaking: could not remove ticket ({e.Message}).");
        }
        finally
        {
            // Cleared on every path so that repeat calls are no-ops.
            _ticket = null;
        }
    }

    private async Task SafeLeaveSessionMatchAsync()
    {
        if (string.IsNullOrEmpty(_sessionMatchId) || Socket == null || !Socket.IsConnected)
        {
            _sessionMatchId = null;
            return;
        }

        try
        {
            await Socket.LeaveMatchAsync(_sessionMatchId);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Matchmaking: could not leave match ({e.Message}).");
        }
        finally
        {
            _sessionMatchId = null;
        }
    }

    private static string FriendlyCancelReason(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return "The match was cancelled.";
        // Checks are ordered and case-sensitive. A reason like "insufficient ... entry fee" yields
        // the coins message because "insufficient" is tested first.
        if (reason.Contains("insufficient")) return "Not enough coins for the entry fee.";
        if (reason.Contains("entry fee")) return "Could not take the entry fee. Try again shortly.";
        if (reason.Contains("no game server")) return "No servers available right now. Try again shortly.";
        if (reason.Contains("left before")) return "A player left. Returning to the menu.";
        if (reason.Contains("timed out")) return "A player didn't connect in time.";
        return "The match was cancelled.";
    }

    private void SetState(State state, string status)
    {
        Current = state;
        OnStatus?.Invoke(status);
    }

    /// Voice is a per-match, independent service (see VoiceChatService) — tear it down whenever a
    /// match ends. Safe to call with no active room; no-op if voice never got booted.
    private static void LeaveVoice()
    {
        if (VoiceChatService.Instance != null) VoiceChatService.Instance.LeaveAsync();
    }

    private void Fail(string message)
    {
        Debug.LogError($"Matchmaking failed: {message}");
        StopTimeout();
        StopWidening();
        StopIntro();
        // Not awaited: ticket and match cleanup finish in the background while the Failed state is
        // set immediately.
        SafeRemoveTicketAsync();
        SafeLeaveSessionMatchAsync();
        WalletService.RefreshAsync();
        LeaveVoice();
        // Failed lets Queue and EnterPartyQueue start again.
        SetState(State.Failed, message);
        OnError?.Invoke(message);
        OnLobbyClosed?.Invoke();
    }

    private void StartTimeout(float seconds, string message)
    {
        StopTimeout();
        _timeoutRoutine = StartCoroutine(TimeoutAfter(seconds, message));
    }

    private void StopTimeout()
    {
        if (_timeoutRoutine == null) return;
        StopCoroutine(_timeoutRoutine);
        _timeoutRoutine = null;
    }

    private IEnumerator TimeoutAfter(float seconds, string message)
    {
        yield return new WaitForSeconds(seconds);
        // Cleared before Fail so that Fail's StopTimeout does not stop this running coroutine.
        _timeoutRoutine = null;
        Fail(message);
    }

}
