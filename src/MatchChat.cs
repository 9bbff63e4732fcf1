/*
 * Carries match chat from a client's Send through the server-side CmdSend. That command sanitizes
 * the text, applies a per-connection throttle and stamps the sender's identity, team and loadout
 * from state held on the server. It then either RPCs the line to every client or targets each
 * same-team connection, and each receiving client raises OnMessage. Beside chat, the server keeps
 * a synced player count, recounted from the authenticated ticket set at server start and on every
 * new authentication. Clients learn of changes through OnOnlineCountChanged. The throttle table
 * and the count are cleared when the server starts and stops, so one match's timestamps never
 * block the next.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Real-time text chat for an active match, carried over Mirror.
///
/// <para>A chat line goes to the server as a command. The server checks the sender's connection,
/// enforces a per-connection rate limit and never trusts the client to name itself: it stamps
/// the identity and team from the connection's authenticated ticket, then either broadcasts the
/// line or fans it out to the connections on the sender's team. An out-of-team reader gets
/// <b>no packet at all</b> for team-only chat.</para>
///
/// <para>The <see cref="OnMessage"/> event is raised locally on every client that receives a
/// line so the UI can render it.</para>
/// </summary>
[RequireComponent(typeof(NetworkIdentity))]
public class MatchChat : NetworkBehaviour
{
    /// <summary>Maximum characters kept from any one message. Enforced on the server.</summary>
    public const int MaxLength = 200;

    /// <summary>Minimum spacing between messages from one connection. Enforced on the server.</summary>
    private const float RateLimitSeconds = 1f;

    /// <summary>Name used when the sender's authenticated ticket names nobody.</summary>
    private const string UnknownSender = "Player";

    /// <summary>
    /// Packed loadout value meaning "no cosmetic data was available" for the sender.
    /// </summary>
    public const int UnknownAvatar = -1;

    /// <summary>
    /// How many players are in this match right now, counted on the server from the
    /// authenticated ticket set. 0 when chat isn't up.
    /// </summary>
    public static int OnlineCount =>
        Instance != null ? Instance._online : 0;

    /// <summary>
    /// Written only on the server, by RecountOnline and OnStopServer; Mirror replicates it to
    /// clients, where the hook runs on each change.
    /// </summary>
    [SyncVar(hook = nameof(OnOnlineChanged))]
    private int _online;

    /// <summary>
    /// Fires whenever the match's player count changes.
    /// </summary>
    public static event Action<int> OnOnlineCountChanged;

    /// <summary>
    /// Set by Awake, so the most recently awakened chat object wins; the static Send and
    /// OnlineCount both go through it.
    /// </summary>
    public static MatchChat Instance { get; private set; }

    /// <summary>
    /// Raised on every client when a chat line reaches them.
    /// Parameters: sender userId, sender display name, sender team, packed loadout
    /// (or <see cref="UnknownAvatar"/> when unavailable),
    /// sanitised message text, and whether the line is team-only.
    /// </summary>
    public static event Action<string, string, int, int, string, bool> OnMessage;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        // The identity check keeps a destroyed older object from clearing a newer instance's
        // registration.
        if (Instance == this) Instance = null;
    }

    public override void OnStartServer()
    {
        // A new match is a new roster: forget the previous match's throttle state and count
        // the ticket set from scratch.
        _lastSend.Clear();
        RecountOnline();

        // Recount whenever somebody is let into this match.
        MirrorTicketAuthenticator.OnPlayerAuthenticated += HandleAuthenticated;
    }

    public override void OnStopServer()
    {
        // The authenticator's event is static and holds a reference to this object, so without
        // unsubscribing a stopped chat would keep recounting, and a restart would subscribe a
        // second time.
        MirrorTicketAuthenticator.OnPlayerAuthenticated -= HandleAuthenticated;
        _lastSend.Clear();
        _online = 0;
    }

    public override void OnStartClient()
    {
        // Tell the UI the count this client starts with; later changes arrive through the
        // SyncVar hook.
        OnOnlineCountChanged?.Invoke(_online);
    }

    private void HandleAuthenticated(NetworkConnectionToClient conn, MirrorTicketAuthenticator.AuthedPlayer player)
    {
        // Both parameters are unused: the recount reads the whole ticket set, so the event only
        // serves as a trigger.
        RecountOnline();
    }

    /// <summary>
    /// Sets the count from the authenticated ticket set. Server only: the ticket set lives on
    /// the server.
    /// </summary>
    [Server]
    public void RecountOnline()
    {
        // The count is the number of entries in the Authed table, which is keyed by connection id.
        _online = MirrorTicketAuthenticator.Authed.Count;
    }

    private void OnOnlineChanged(int _, int now)
    {
        OnOnlineCountChanged?.Invoke(now);
    }

    /// <summary>
    /// Sends <paramref name="message"/> to the server, which decides who hears it. Returns false
    /// when the text is blank or when chat isn't up.
    /// </summary>
    public static bool Send(string message, bool teamOnly)
    {
        // Mirror can only send a command while a client is active, so without one the call reports
        // failure instead of sending.
        if (Instance == null || !NetworkClient.active) return false;
        if (string.IsNullOrWhiteSpace(message)) return false;
        // The raw text is sent as typed; trimming, flattening and the length cap are applied on
        // the server only.
        Instance.CmdSend(message, teamOnly);
        return true;
    }

    /// <summary>
    /// Client -> server. Deliberately carries no sender identity: the server reads who sent
    /// it from the connection and from the ticket the connection authenticated with, so it
    /// cannot be spoofed.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdSend(string message, bool teamOnly, NetworkConnectionToClient sender = null)
    {
        // Mirror fills sender when the command arrives over the network; without it there is
        // nothing to attribute the line to, so it is dropped.
        if (sender == null) return;
        message = Sanitize(message);
        // Sanitizing comes before the throttle so that a line which cleans down to nothing, such
        // as "  \n\t", returns here without using up the sender's one-second slot.
        if (message.Length == 0) return;
        if (!AllowedToSend(sender.connectionId)) return;

        // The loadout comes off the sender's avatar presence when there is one; otherwise the
        // sentinel stays.
        int avatar = UnknownAvatar;
        if (sender.identity != null)
        {
            var presence = sender.identity.GetComponent<PlayerAvatarSync>();
            // The loadout value is taken as-is from the sender's PlayerAvatarSync component and is
            // not interpreted here.
            if (presence != null) avatar = presence.PackedLoadout;
        }

        // Attribute the line from the connection's verified ticket, not from anything the
        // client said about itself. A connection with no ticket record is treated as team 0.
        string senderId = string.Empty;
        string senderName = UnknownSender;
        int senderTeam = 0;
        if (MirrorTicketAuthenticator.Authed.TryGetValue(sender.connectionId, out MirrorTicketAuthenticator.AuthedPlayer authed))
        {
            // A null user id becomes an empty string, so receivers always get a non-null id.
            senderId = authed.UserId ?? string.Empty;
            senderName = string.IsNullOrWhiteSpace(authed.Username) ? UnknownSender : authed.Username;
            senderTeam = authed.Team;
        }
        else
        {
            Debug.LogWarning($"MatchChat: connection {sender.connectionId} sent a message with no " +
                             "authenticated ticket; attributing it to team 0.");
        }
        // The ticket's username goes into the same UI event as the message, so it gets the same
        // trimming, noparse stripping and 200-character cap.
        senderName = Sanitize(senderName);

        // The client chooses only whether the line is team-only; which team hears it always comes
        // from the ticket above.
        if (teamOnly)
            SendToTeam(senderId, senderName, senderTeam, avatar, message);
        else
            RpcReceive(senderId, senderName, senderTeam, avatar, message, false);
    }

    /// <summary>
    /// Server -> every client: the all-chat path.
    /// </summary>
    [ClientRpc]
    private void RpcReceive(string senderId, string senderName, int senderTeam, int avatar, string message, bool teamOnly)
    {
        OnMessage?.Invoke(senderId, senderName, senderTeam, avatar, message, teamOnly);
    }

    /// <summary>
    /// Server -> one client. Used for team-only chat.
    /// </summary>
    [TargetRpc]
    private void TargetReceive(NetworkConnection target, string senderId, string senderName, int senderTeam, int avatar, string message, bool teamOnly)
    {
        // Mirror uses target to route the call to that one connection; the body never reads it.
        OnMessage?.Invoke(senderId, senderName, senderTeam, avatar, message, teamOnly);
    }

    /// <summary>
    /// Fans a team-only line out by hand to every ready connection whose ticket carries the
    /// sender's team.
    /// </summary>
    [Server]
    private void SendToTeam(string senderId, string senderName, int senderTeam, int avatar, string message)
    {
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
        {
            // Connections that are not ready are skipped, since they cannot receive RPCs yet.
            if (conn == null || !conn.isReady) continue;
            // A connection with no ticket counts as team 0, the same rule the sender gets, so an
            // unticketed sender's team line reaches team 0 and other unticketed connections.
            int connTeam = 0;
            if (MirrorTicketAuthenticator.Authed.TryGetValue(conn.connectionId, out MirrorTicketAuthenticator.AuthedPlayer authed))
                connTeam = authed.Team;
            // Example: for a sender on team 2, only connections whose ticket says team 2 pass. The
            // sender's own ready connection always passes, so the sender sees the line echoed
            // back.
            if (connTeam != senderTeam) continue;
            TargetReceive(conn, senderId, senderName, senderTeam, avatar, message, true);
        }
    }

    /// <summary>Returns true when the connection is under the send-rate limit.</summary>
    [Server]
    private bool AllowedToSend(int connectionId)
    {
        // Unscaled time keeps the throttle independent of Time.timeScale, so slowing or pausing
        // the game does not change it.
        float now = Time.unscaledTime;
        // Example: last send at 10.0; an attempt at 10.6 gives 0.6 < 1 and is refused without
        // moving the stamp; one at 11.0 gives 1.0, is allowed and stamps 11.0.
        if (_lastSend.TryGetValue(connectionId, out float last) &&
            now - last < RateLimitSeconds)
        {
            return false;
        }
        _lastSend[connectionId] = now;
        return true;
    }

    /// <summary>
    /// Trims, flattens newlines and tabs, removes closing noparse tags, and caps length.
    /// </summary>
    private static string Sanitize(string raw)
    {
        // Null and all-whitespace input both come back empty, which CmdSend treats as nothing to
        // send.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        string clean = raw.Trim();

        // Newlines serve no purpose in a single-row chat line; tabs are folded to a plain
        // space the same way.
        clean = clean.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

        // A player's literal text must not be able to close the label's noparse region early
        // and have what follows rendered as live markup.
        clean = StripClosingNoparse(clean);

        // The cap applies after stripping, so removed tags do not count toward it; a 230-character
        // line keeps its first 200.
        if (clean.Length > MaxLength)
            clean = clean.Substring(0, MaxLength);

        // The second trim removes spaces left at either end by stripping or truncation, for
        // example "hi </noparse>" becomes "hi ", which becomes "hi".
        return clean.Trim();
    }

    /// <summary>
    /// Removes every occurrence of <c>&lt;/noparse&gt;</c>, ignoring case.
    /// Loops so that removing an overlapped copy cannot leave one behind.
    /// </summary>
    private static string StripClosingNoparse(string text)
    {
        int at;
        // The match ignores case, so "</NOPARSE>" is removed too; for "</no</noparse>parse>",
        // removing the inner copy joins a new one, which the next pass removes.
        while ((at = text.IndexOf("</noparse>", StringComparison.OrdinalIgnoreCase)) >= 0)
            text = text.Remove(at, "</noparse>".Length);
        return text;
    }

    /// <summary>
    /// Holds the time of the last accepted line per connection id; an entry is added on a
    /// connection's first accepted line and dropped only when the whole table is cleared at server
    /// start or stop.
    /// </summary>
    private readonly Dictionary<int, float> _lastSend = new Dictionary<int, float>();
}
