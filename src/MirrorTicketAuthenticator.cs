// Gates dedicated-server connections on a Nakama session ticket — no second login, no
// claimed-but-unverified player id. The client sets its ticket via SetClientCredentials before
// starting its connection; the server validates it against Nakama before accepting.
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class MirrorTicketAuthenticator : NetworkAuthenticator
{
    /// <summary>
    /// Keyed by connectionId. Entries are written on accept and cleared only when the server stops.
    /// </summary>
    public static readonly Dictionary<int, AuthedPlayer> Authed = new Dictionary<int, AuthedPlayer>();

    /// Fires on the SERVER once a connection's ticket is validated against Nakama — includes the team/slot
    /// the ticket resolved to.
    public static event Action<NetworkConnectionToClient, AuthedPlayer> OnPlayerAuthenticated;

    public class AuthedPlayer
    {
        public string UserId;
        public string Username;
        public string MatchId;
        public string Mode;
        public int Team;
        public int Slot;
        public string Scene;
    }

    /// <summary>
    /// Set this on the client before starting its connection.
    ///
    /// UserId is purely defensive: the server takes the user_id/username Nakama itself returns for the
    /// ticket, and refuses to proceed if the claimed id disagrees with that result.
    /// </summary>
    public void SetClientCredentials(string ticket, string userId)
    {
        _ticket = ticket;
        _userId = userId;
    }

    // ---- Server ----

    public override void OnStartServer()
    {
        // requireAuthentication is false because this message must be handled before the
        // connection is authenticated.
        NetworkServer.RegisterHandler<AuthRequestMessage>(OnAuthRequestMessage, false);
    }

    public override void OnStopServer()
    {
        NetworkServer.UnregisterHandler<AuthRequestMessage>();
        Authed.Clear();
    }

    // Validation is async (HTTP to Nakama) and starts when the client's AuthRequestMessage arrives;
    // the real accept/reject happens in HandleValidation once the callback fires.
    public override void OnServerAuthenticate(NetworkConnectionToClient conn)
    {
        // Intentionally empty — see OnAuthRequestMessage below.
    }

    void OnAuthRequestMessage(NetworkConnectionToClient conn, AuthRequestMessage msg)
    {
        // An empty ticket is refused without making any RPC call.
        if (string.IsNullOrEmpty(msg.Ticket))
        {
            Reject(conn, "missing ticket");
            return;
        }
        if (!NakamaServerApi.Instance.IsConfigured)
        {
            Debug.LogError("TicketAuth: NakamaServerApi is not configured; rejecting all connections.");
            Reject(conn, "server misconfigured");
            return;
        }

        // The server's own identity never comes from the client's payload — it comes from this process.
        string serverId = GameServerBootstrap.ServerId;
        // Sanitize strips quotes and backslashes so neither value can break out of its JSON
        // string.
        string payload = "{\"ticket\":\"" + Sanitize(msg.Ticket) + "\",\"server_id\":\"" + Sanitize(serverId) + "\"}";
        StartCoroutine(NakamaServerApi.Instance.Rpc(
            "rpc_gs_validate_ticket", payload,
            (success, response) => HandleValidation(conn, msg, success, response)));
    }

    /// <summary>
    /// Runs in the RPC callback, possibly after the client has left. Every path sends a verdict
    /// unless the connection is gone.
    /// </summary>
    void HandleValidation(NetworkConnectionToClient conn, AuthRequestMessage msg, bool success, string response)
    {
        // The connection may have dropped while validation was in flight.
        if (conn == null || (!conn.isReady && !NetworkServer.connections.ContainsKey(conn.connectionId)))
        {
            Debug.Log("TicketAuth: connection went away during validation.");
            return;
        }

        if (!success)
        {
            Debug.LogWarning("TicketAuth: validation call failed - " + response);
            Reject(conn, "could not verify ticket");
            return;
        }

        TicketValidation result = null;
        // A malformed response leaves result null, and it is rejected below.
        try { result = JsonUtility.FromJson<TicketValidation>(response); }
        catch (Exception e) { Debug.LogWarning("TicketAuth: bad validation response - " + e.Message); }

        // Both ok and a non-empty user_id are required. An empty claimed UserId skips the mismatch
        // check below.
        if (result == null || !result.ok || string.IsNullOrEmpty(result.user_id))
        {
            Debug.LogWarning("TicketAuth: ticket rejected by Nakama.");
            Reject(conn, "invalid ticket");
            return;
        }

        // If the client claimed a different user_id than the ticket actually resolves to, reject rather
        // than trusting either side.
        if (!string.IsNullOrEmpty(msg.UserId) && msg.UserId != result.user_id)
        {
            Debug.LogWarning($"TicketAuth: claimed user {msg.UserId} but ticket belongs to {result.user_id}.");
            Reject(conn, "identity mismatch");
            return;
        }

        var authed = new AuthedPlayer { UserId = result.user_id, Username = result.username, MatchId = result.match_id, Mode = result.mode, Team = result.team, Slot = result.slot, Scene = result.scene };
        // Stored before ServerAccept so handlers triggered by the accept can look the player up.
        Authed[conn.connectionId] = authed;

        // Code 100 is the only value the client's OnAuthResponseMessage accepts; any other code is
        // a rejection.
        conn.Send(new AuthResponseMessage { Code = 100, Message = "ok" });
        ServerAccept(conn);
        Debug.Log($"TicketAuth: accepted {authed.Username} ({authed.UserId}) " +
                  $"as team {authed.Team} slot {authed.Slot}");
        OnPlayerAuthenticated?.Invoke(conn, authed);
    }

    void Reject(NetworkConnectionToClient conn, string reason)
    {
        // The reason is sent before ServerReject drops the connection.
        conn.Send(new AuthResponseMessage { Code = 200, Message = reason });
        conn.isAuthenticated = false;
        ServerReject(conn);
    }

    // ---- Client ----

    public override void OnStartClient()
    {
        // Registered without requiring authentication because the response arrives before the
        // client is authenticated.
        NetworkClient.RegisterHandler<AuthResponseMessage>(OnAuthResponseMessage, false);
    }

    public override void OnStopClient()
    {
        NetworkClient.UnregisterHandler<AuthResponseMessage>();
    }

    // Sends the ticket and waits for the server's verdict before ClientAccept().
    public override void OnClientAuthenticate()
    {
        // With no ticket, no request is sent and the client rejects itself at once.
        if (string.IsNullOrEmpty(_ticket))
        {
            Debug.LogError("TicketAuth: no ticket set; call SetClientCredentials before StartClient.");
            ClientReject();
            return;
        }
        NetworkClient.Send(new AuthRequestMessage { Ticket = _ticket, UserId = _userId });
    }

    void OnAuthResponseMessage(AuthResponseMessage msg)
    {
        if (msg.Code == 100) ClientAccept();
        else
        {
            Debug.LogError("TicketAuth: server rejected us - " + msg.Message);
            ClientReject();
        }
    }

    string _ticket;
    string _userId;

    public struct AuthRequestMessage : NetworkMessage
    {
        public string Ticket;
        public string UserId; // sanity-checked against the ticket's resolved user_id; see SetClientCredentials/HandleValidation
    }
    public struct AuthResponseMessage : NetworkMessage
    {
        public byte Code; // 100 = success, 200 = failure
        public string Message;
    }

    static string Sanitize(string value)
    {
        // Player-supplied strings get JSON-encoded into a server->server RPC payload; strip quotes/backslashes
        // rather than pulling in a JSON library just for this one field.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // For example, a"b\c becomes abc. A null or empty value gives an empty string.
        return value.Replace("\\", string.Empty).Replace("\"", string.Empty);
    }
}
