using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The dedicated server's half of a match: admit the right players, run the match, report the result,
/// and put the server back in the pool.
/// 
/// A dedicated server fields one match at a time, for exactly as many players as the mode needs. That
/// makes the match's roster a single number - <see cref="GameMode.PlayerCount"/> - so "is everyone here"
/// is not a timer, it is a count. Nothing else has to happen for the match to begin.
/// 
/// Who is allowed in came from Nakama: each client presented a single-use ticket naming its match (see
/// MirrorTicketAuthenticator). This class reads that off the authenticated connection rather than off
/// any message the client could lie in.
/// </summary>
public class MatchLifecycle : MonoBehaviour
{
    /// <summary>Where the server is in its one-match life.</summary>
    public enum Phase
    {
        /// <summary>Nobody is here; the server is in the pool waiting for an allocation.</summary>
        Idle,
        /// <summary>The match is named but not every slot is filled yet.</summary>
        Filling,
        /// <summary>The match is live.</summary>
        Running,
        /// <summary>The result has been reported; the server is tearing back down to Idle.</summary>
        Reporting,
    }
    
    public static MatchLifecycle Instance { get; private set; }

    [Tooltip("Seconds to wait for the full roster before giving up and resetting.")]
    [SerializeField] private float fillTimeoutSeconds = 60f;

    [Tooltip("Seconds after the last player leaves before the match is reported and reset.")]
    [SerializeField] private float emptyGraceSeconds = 5f;

    [Tooltip("Seconds a won match stays up before it is reported and the map reloads. The reload takes "
           + "every client still connected with it, so this is how long the players' result screens "
           + "live; MatchUI sends them home a little before it runs out.")]
    [SerializeField] private float resultHoldSeconds = 20f;

    [Tooltip("Fallback environment, used only if Nakama's ticket does not name one. Normally the scene "
           + "comes from the mode's scene pool in config.lua.")]
    [SerializeField] private string gameSceneName = "Map_2";

    // Keyed by Nakama user id so a player re-authenticating after a dropped socket is the same person.
    private readonly Dictionary<string, MirrorTicketAuthenticator.AuthedPlayer> _players = new();
    
    public Phase Current { get; private set; } = Phase.Idle;

    /// <summary>True when the server is not hosting a match - the allocator's "is this one free" check.</summary>
    public bool IsIdle => Current == Phase.Idle;

    /// <summary>The one match this server hosts; null while in the pool.</summary>
    public string MatchId { get; private set; }

    /// <summary>The mode being played; null while in the pool.</summary>
    public string ModeKey { get; private set; }
    
    private int _expectedPlayers;
    private string _scene;
    
    private Coroutine _fillTimeout;
    private Coroutine _emptyWatch;
    
    private void Awake()
    {
        // Only one lifecycle may exist; a duplicate removes just this component, not its
        // GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        MirrorTicketAuthenticator.OnPlayerAuthenticated += HandlePlayerAuthenticated;
    }

    private void OnDisable()
    {
        // Unsubscribing here keeps the static event from calling into a disabled or destroyed
        // component.
        MirrorTicketAuthenticator.OnPlayerAuthenticated -= HandlePlayerAuthenticated;
    }
    
    private void HandlePlayerAuthenticated(NetworkConnectionToClient conn, MirrorTicketAuthenticator.AuthedPlayer player)
    {
        // Order matters: BeginMatch sets MatchId from this very player, so the first arrival
        // always passes the match check below and opens the match it names.
        if (Current == Phase.Idle)
        {
            BeginMatch(player);
        }

        if (player.MatchId != MatchId)
        {
            // A ticket for a match this server is not running. Nakama should never route one here, but
            // "should never" is not a thing to build admission on.
            Debug.LogWarning($"MatchLifecycle: {player.Username} has a ticket for match {player.MatchId} but this server is running {MatchId}; disconnecting.");
            conn.Disconnect();
            return;
        }

        // Keyed by user id, so a re-authenticating player overwrites their own entry and the count
        // does not grow. Five tickets from four users still read as 4 present.
        _players[player.UserId] = player;
        
        Debug.Log($"MatchLifecycle: {_players.Count}/{_expectedPlayers} players present.");

        // StartMatch returns unless the phase is Filling, so arrivals after the match is running
        // reach this line without restarting anything.
        if (_players.Count >= _expectedPlayers)
        {
            StartMatch();
        }
    }
    
    private void BeginMatch(MirrorTicketAuthenticator.AuthedPlayer first)
    {
        MatchId = first.MatchId;
        ModeKey = first.Mode;
        
        // The ticket is the contract: every player in a match was queued with the same mode, and the
        // server was allocated off that mode too. It is a fact about the match, not about this server.
        GameMode mode = ModeKey.FromModeKey();
        // This count is the whole start condition; the match begins as soon as this many distinct
        // users are present.
        _expectedPlayers = mode.PlayerCount();
        
        // A missing or whitespace-only scene on the ticket falls back to the inspector's
        // gameSceneName.
        _scene = !string.IsNullOrWhiteSpace(first.Scene) ? first.Scene : gameSceneName;
        
        _players.Clear();
        Current = Phase.Filling;

        // Mirror would otherwise admit a random 11th player while a 10-man match is still filling.
        if (NetworkManager.singleton != null)
        {
            // Caps Mirror at exactly the roster size for the rest of this match.
            NetworkManager.singleton.maxConnections = _expectedPlayers;
        }

        Debug.Log($"MatchLifecycle: hosting {ModeKey} match {MatchId} in '{_scene}' " +
                  $"for {_expectedPlayers} players.");
        
        // Kept so StartMatch and Reset can stop it once it is no longer needed.
        _fillTimeout = StartCoroutine(FillTimeout());
    }
    
    private IEnumerator FillTimeout()
    {
        yield return new WaitForSeconds(fillTimeoutSeconds);

        // The roster completed, or the match was reset, while this waited.
        if (Current != Phase.Filling)
        {
            yield break;
        }

        // The match never assembled. NetworkServer.DisconnectAll drops the connections that did
        // arrive, so they are not left holding half a roster hostage.
        Debug.LogWarning($"MatchLifecycle: only {_players.Count}/{_expectedPlayers} players arrived; " +
                         "abandoning match.");

        NetworkServer.DisconnectAll();
        // Runs ReportAndReset nested inside this coroutine. With no winning team it reports
        // without the result hold.
        yield return ReportAndReset();
    }
    
    private void StartMatch()
    {
        if (Current != Phase.Filling)
        {
            return;
        }
        
        if (_fillTimeout != null)
        {
            StopCoroutine(_fillTimeout);
            _fillTimeout = null;
        }

        Current = Phase.Running;

        // ServerChangeScene is Mirror's own load: it tells every client to load the scene too.
        if (SceneManager.GetActiveScene().name == _scene)
        {
            // First match on this boot: NetworkStartPosition objects are per-scene singletons that
            // Mirror only discovers on a scene load. Reloading the game scene that is already
            // loaded throws (its CheckSpawnables dereferences a start position that never
            // registered), so sitting in it is the correct state, not an error.
            Debug.Log($"MatchLifecycle: all {_expectedPlayers} players present; already in {_scene}.");
        }
        else
        {
            Debug.Log($"MatchLifecycle: all {_expectedPlayers} players present; loading {_scene}.");
            NetworkManager.singleton.ServerChangeScene(_scene);
        }

        // Nobody can be blocked: if Nakama is unreachable the match runs regardless - the server already
        // holds everyone's authenticated identity.
        string payload = "{" +
                         $"\"server_id\":\"{GameServerBootstrap.ServerId}\"," +
                         $"\"match_id\":\"{MatchId}\"," +
                         $"\"player_count\":{_players.Count}" +
                         "}";

        // The callback is null, so the outcome of this report never affects the running match.
        StartCoroutine(NakamaServerApi.Instance.Rpc("rpc_gs_match_ready", payload, null));
    }
    
    /// <summary>
    /// A connection went away. If the last player leaves, the match is over.
    /// </summary>
    public void HandleDisconnect(NetworkConnectionToClient conn)
    {
        if (Current != Phase.Running && Current != Phase.Filling)
        {
            return;
        }

        if (MirrorTicketAuthenticator.Authed.TryGetValue(conn.connectionId, out var player))
        {
            Debug.Log($"MatchLifecycle: {player.Username} left.");
        }

        // A count of 0 or 1 both start the watch. The watch itself waits for exactly zero after
        // the grace period before acting.
        if (NetworkServer.connections.Count <= 1 && _emptyWatch == null)
        {
            _emptyWatch = StartCoroutine(WatchForEmpty());
        }
    }
    
    private IEnumerator WatchForEmpty()
    {
        // A grace period rather than resetting instantly: a player re-authenticating after a dropped
        // socket lands back in the same match, which costs the roster nothing.
        yield return new WaitForSeconds(emptyGraceSeconds);
        // Cleared before the checks below, so a later disconnect can start a fresh watch even when
        // this one exits early.
        _emptyWatch = null;

        // Someone came back during the grace period, so the match carries on.
        if (NetworkServer.connections.Count > 0)
        {
            yield break;
        }

        // The match may have been reported or reset while this waited, for example by EndMatch.
        if (Current == Phase.Idle || Current == Phase.Reporting)
        {
            yield break;
        }

        Debug.Log("MatchLifecycle: everyone left; reporting and resetting.");
        yield return ReportAndReset();
    }
    
    /// <summary>
    /// The match has been decided: one team is beaten, or the clock has run out. Reports the result
    /// and hands the server back on a coroutine.
    /// </summary>
    public void EndMatch(int? winningTeam)
    {
        StartCoroutine(ReportAndReset(winningTeam));
    }
    
    private IEnumerator ReportAndReset(int? winningTeam = null)
    {
        // Filling timeout, the empty watch and EndMatch can all end up here. Only the first caller
        // gets past this guard, so the result is reported once.
        if (Current == Phase.Reporting || Current == Phase.Idle)
        {
            yield break;
        }

        // Set before the first yield so a second caller during the hold or the RPC sees Reporting
        // and bails.
        Current = Phase.Reporting;

        // A decided match stays up for a moment: Mirror reloads the whole environment for anyone still
        // connected, which would throw the victory screen away straight away, and a result screen that
        // no client can see has done its one job for nobody.
        if (winningTeam != null)
        {
            // Unscaled time, so the hold lasts its full length whatever Time.timeScale the match
            // left behind.
            float until = Time.unscaledTime + resultHoldSeconds;

            // Stop waiting the moment the room has emptied; nobody is left to watch the hold out.
            while (Time.unscaledTime < until && NetworkServer.connections.Count > 0)
            {
                yield return null;
            }
        }

        var players = new StringBuilder();
        bool first = true;
        foreach (var p in _players.Values)
        {
            if (!first) players.Append(',');

            players.Append("{")
                .Append($"\"user_id\":\"{p.UserId}\",")
                .Append($"\"team\":{p.Team},")
                .Append("\"rank_points\":0")
                .Append("}");

            first = false;
        }

        string payload = "{" +
                         $"\"server_id\":\"{GameServerBootstrap.ServerId}\"," +
                         $"\"match_id\":\"{MatchId}\"," +
                         (winningTeam is int team ? $"\"winning_team\":{team}," : string.Empty) +
                         $"\"players\":[{players}]" +
                         "}";
        
        yield return NakamaServerApi.Instance.Rpc("rpc_gs_match_ended", payload, (success, response) =>
        {
            if (!success)
            {
                // A failed hand-back is logged; the heartbeat stops carrying this server's real state
                // and releases it instead.
                Debug.LogError($"MatchLifecycle: could not report result - {response}. " +
                               "The heartbeat will release this server instead.");
            }
        });
        
        // Reached whether or not the report succeeded, so the server always returns to Idle.
        Reset();
    }
    
    private void Reset()
    {
        if (_fillTimeout != null)
        {
            StopCoroutine(_fillTimeout);
            _fillTimeout = null;
        }
        
        if (_emptyWatch != null)
        {
            StopCoroutine(_emptyWatch);
            _emptyWatch = null;
        }
        
        _players.Clear();
        // Authenticated connections from this match are forgotten so none carry into the next
        // allocation.
        MirrorTicketAuthenticator.Authed.Clear();
        
        MatchId = null;
        ModeKey = null;
        _expectedPlayers = 0;
        
        Current = Phase.Idle;
        if (NetworkManager.singleton != null)
        {
            // Restores a fixed cap for the pool; the next BeginMatch replaces it with that mode's
            // player count.
            NetworkManager.singleton.maxConnections = 10;
        }
        
        // Back to the boot scene, which gives the server a clean NetworkManager state with zero players
        // and no match objects, ready to be allocated again without rebooting the container.
        if (NetworkServer.active)
        {
            // ServerChangeScene requires a non-empty scene name. Prefer NetworkManager's configured
            // onlineScene (the boot scene, which has no match objects); fall back to the scene this
            // match came up on.
            string bootScene = string.IsNullOrEmpty(NetworkManager.singleton.onlineScene)
                ? _scene
                : NetworkManager.singleton.onlineScene;
            // ServerChangeScene needs a scene name, so with neither onlineScene nor a match scene,
            // the current scene stays loaded.
            if (!string.IsNullOrEmpty(bootScene))
            {
                NetworkManager.singleton.ServerChangeScene(bootScene);
            }
        }

        Debug.Log("MatchLifecycle: reset; server is back in the pool.");
    }
}
