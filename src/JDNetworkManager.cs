using System.IO;
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.Events;
using Mirror;
using JetBrains.Annotations;

public class JDNetworkManager : NetworkManager
{
    [Tooltip("Scene the game server idles in between matches. Never pushed to clients.")]
    public string lobbySceneName = "Home";

    /// <summary>
    /// Fires once the spawn is in place, with the authenticated team already applied
    /// (0 while that is not known yet).
    /// </summary>
    public static event Action<NetworkConnectionToClient, int> OnPlayerSpawned;

    /// <summary>
    /// Without an auth entry, team and slot stay 0 and the spawn chain falls back from there.
    /// </summary>
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // Who this connection is was settled during authentication and stored against
        // the connection id, so the player can be spawned on the right team's marker.
        int team = 0;
        int slot = 0;
        // Entries are keyed by connection id and removed in OnServerDisconnect.
        if (MirrorTicketAuthenticator.Authed.TryGetValue(conn.connectionId, out var auth))
        {
            team = auth.Team;
            slot = auth.Slot;
        }
        else
        {
            Debug.LogWarning($"JDNetworkManager: connection {conn.connectionId} has no ticket " +
                             "identity; spawning at the default position.");
        }

        // Null means the prefab is placed at its own stored position and rotation.
        Transform spawn = ResolveSpawn(team, slot);

        GameObject player = spawn != null
            ? Instantiate(playerPrefab, spawn.position, spawn.rotation)
            : Instantiate(playerPrefab);

        // For example, "Player [T1:2]" for team 1, slot 2, which makes seats readable in the
        // hierarchy.
        player.name = $"{playerPrefab.name} [T{team}:{slot}]";
        // Added before the event fires, so listeners see the connection's player already in place.
        NetworkServer.AddPlayerForConnection(conn, player);

        OnPlayerSpawned?.Invoke(conn, team);
    }

    /// <summary>
    /// The slot it asked for, then any free marker on its own team, then the
    /// team-th spawn in team/slot order, then Mirror's start positions.
    /// </summary>
    private Transform ResolveSpawn(int team, int slot)
    {
        Transform spawn = TeamSpawnPoint.Find(team, slot);
        if (spawn != null)
            return spawn;

        spawn = TeamSpawnPoint.AnyForTeam(team);
        if (spawn != null)
        {
            Debug.LogWarning($"JDNetworkManager: no spawn for team {team} slot {slot}; " +
                             "using another slot on the same team.");
            return spawn;
        }

        // This lookup is indexed by the team number, not by the slot.
        spawn = TeamSpawnPoint.Nth(team);
        if (spawn != null)
        {
            Debug.LogWarning($"JDNetworkManager: no TeamSpawnPoint for team {team}; using spawn " +
                             $"#{team} in team/slot order. Add a TeamSpawnPoint with teamId {team} " +
                             "to place this seat deliberately.");
            return spawn;
        }

        if (startPositions.Count > 0)
        {
            Debug.LogWarning($"JDNetworkManager: no TeamSpawnPoint for team {team}; " +
                             "falling back to Mirror start positions.");
            // Mirror's playerSpawnMethod decides which start position is used.
            return GetStartPosition();
        }

        Debug.LogError("JDNetworkManager: no spawn points at all; spawning at the origin.");
        return null;
    }

    public override void OnServerSceneChanged(string sceneName)
    {
        // The base handler runs first, so the scene name is cleared after anything it sets.
        base.OnServerSceneChanged(sceneName);

        if (sceneName == lobbySceneName)
        {
            // Back in the lobby as a holding area: clear the networkSceneName so new
            // clients are not sent to an old match.
            networkSceneName = string.Empty;
            Debug.Log("JDNetworkManager: back in the lobby scene; no scene will be pushed to new clients.");
        }
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Runs while the Authed entry still exists. The entry is removed next so a reused
        // connection id does not inherit a stale identity.
        MatchLifecycle.Instance?.HandleDisconnect(conn);
        MirrorTicketAuthenticator.Authed.Remove(conn.connectionId);

        if (MatchChat.Instance != null)
            MatchChat.Instance.RecountOnline();

        base.OnServerDisconnect(conn);
    }

    #region Authentication -> match routing

    /// <summary>
    /// Client side: connected to the game server. Tells matchmaking, unless this
    /// process is the game server itself.
    /// </summary>
    public override void OnClientConnect()
    {
        base.OnClientConnect();

        if (GameServerBootstrap.IsGameServer) return;

        GetComponent<MatchmakingService>()?.HandleGameServerConnected();
    }

    /// <summary>
    /// Client side: before Mirror loads the scene the server asked for. Shows the
    /// loading overlay for a normal scene change.
    /// </summary>
    public override void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
    {
        base.OnClientChangeScene(newSceneName, sceneOperation, customHandling);

        // With customHandling the caller loads the scene itself, so no overlay is shown.
        if (GameServerBootstrap.IsGameServer || customHandling) return;

        // Shown here, and finished with Complete in OnClientSceneChanged below.
        if (sceneOperation != SceneOperation.Normal) return;

        bool returningToLobby = newSceneName == offlineScene;
        var overlay = LoadingOverlay.Instance;
        // Without an overlay the scene change goes ahead with no loading screen.
        if (overlay == null) return;

        overlay.Show(returningToLobby ? LoadingOverlay.Reason.ReturnHome : LoadingOverlay.Reason.Match);
        overlay.TrackMirrorSceneLoad(returningToLobby);
    }

    public override void OnClientSceneChanged()
    {
        base.OnClientSceneChanged();

        if (GameServerBootstrap.IsGameServer) return;

        if (LoadingOverlay.Exists)
            LoadingOverlay.Instance.Complete();

        // Request the local player once the match scene is loaded on an
        // authenticated connection, unless one already exists.
        if (NetworkClient.localPlayer != null) return;
        // Without this check, a player would be requested before the ticket handshake has
        // finished.
        if (NetworkClient.connection == null || !NetworkClient.connection.isAuthenticated) return;

        string activeScene = SceneManager.GetActiveScene().name;
        if (!IsMatchScene(activeScene)) return;

        // AddPlayer needs a ready connection, so Ready is sent first if it has not been.
        if (!NetworkClient.ready)
            NetworkClient.Ready();

        NetworkClient.AddPlayer();
        Debug.Log($"JDNetworkManager: requested player spawn in '{activeScene}'.");
    }

    /// <summary>
    /// True for the scene the assigned match will load. Without an assignment it
    /// falls back to the build's default online scene.
    /// </summary>
    private bool IsMatchScene(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName)) return false;

        var mm = GetComponent<MatchmakingService>();
        // The assignment's scene takes precedence over onlineScene whenever it is set.
        string expected = mm?.Assignment?.scene;
        if (!string.IsNullOrEmpty(expected))
            return sceneName == expected;

        // onlineScene is held as a path, so "Assets/Scenes/Arena.unity" is compared as "Arena".
        return !string.IsNullOrEmpty(onlineScene) &&
               sceneName == Path.GetFileNameWithoutExtension(onlineScene);
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();

        if (GameServerBootstrap.IsGameServer) return;

        GetComponent<MatchmakingService>()?.HandleGameServerDisconnected();
    }

    #endregion
}
