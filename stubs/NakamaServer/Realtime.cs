// Stand-in for Nakama's realtime socket (/ws, JSON envelopes): cid replies, status, match join/leave, parties and their matchmaking.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace NakamaServer;

/// <summary>One socket session.</summary>
sealed class Conn
{
    public readonly string SessionId = Guid.NewGuid().ToString();
    public User User;
    public string Status;
    public readonly Channel<string> Out = Channel.CreateUnbounded<string>();

    public JsonObject Presence() => new() { ["user_id"] = User.Id, ["session_id"] = SessionId, ["username"] = User.Username };
}

sealed class Party
{
    public string Id, Label;
    public bool Open, Hidden;
    public int MaxSize;
    public Conn Leader;
    public readonly List<Conn> Members = new();    // oldest first
    public readonly List<Conn> Requests = new();   // join requests to a closed party

    public JsonObject Json(Conn self) => new()
    {
        ["party_id"] = Id, ["open"] = Open, ["hidden"] = Hidden, ["max_size"] = MaxSize, ["label"] = Label ?? "",
        ["self"] = self.Presence(), ["leader"] = Leader.Presence(),
        ["presences"] = new JsonArray(Members.Select(m => (JsonNode)m.Presence()).ToArray()),
    };
}

sealed class Realtime(Hub hub)
{
    readonly Dictionary<string, Conn> _sessions = new();
    readonly Dictionary<string, Party> _parties = new();

    public bool IsOnline(string userId) => _sessions.Values.Any(c => c.User.Id == userId);

    // GET /ws?token=&status=&lang=&format=json
    public async Task Accept(HttpContext c)
    {
        if (!c.WebSockets.IsWebSocketRequest) { await Http.Error(400, 3, "Expected a WebSocket upgrade").ExecuteAsync(c); return; }
        string format = c.Request.Query["format"];
        // Nakama also accepts format=protobuf, but this stub refuses any format other than JSON
        // with a 400.
        if (!string.IsNullOrEmpty(format) && format != "json") { await Http.Error(400, 3, "Only format=json is supported").ExecuteAsync(c); return; }
        var conn = new Conn();
        lock (hub.Gate) conn.User = hub.Accounts.Verify(c.Request.Query["token"], refresh: false);
        if (conn.User == null) { await Http.Error(401, 16, "Auth token invalid").ExecuteAsync(c); return; }
        // The lang query value is never read here, whereas Nakama keeps it as the session's
        // language.
        if (bool.TryParse(c.Request.Query["status"], out bool appear) && appear) conn.Status = "";

        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        lock (hub.Gate) _sessions[conn.SessionId] = conn;
        Hub.Log($"socket open {conn.User.Username} session {conn.SessionId}");
        var writer = WriteLoop(ws, conn);
        try { await ReadLoop(ws, conn); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (hub.Gate) Disconnect(conn);
            conn.Out.Writer.TryComplete();
            await writer;
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (WebSocketException) { }
            Hub.Log($"socket closed {conn.User.Username} session {conn.SessionId}");
        }
    }

    static async Task WriteLoop(WebSocket ws, Conn conn)
    {
        try
        {
            await foreach (var text in conn.Out.Reader.ReadAllAsync())
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
    }

    async Task ReadLoop(WebSocket ws, Conn conn)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            Handle(conn, text);
        }
    }

    void Handle(Conn conn, string text)
    {
        var env = J.Parse(text);
        string cid = J.Str(env, "cid");
        string kind = null;
        JsonObject body = null;
        foreach (var (key, value) in env ?? new JsonObject())
            if (key != "cid") { kind = key; body = value as JsonObject; break; }
        lock (hub.Gate)
        {
            try
            {
                if (kind == null) throw new NakamaError(400, 1, "Unrecognized message.");
                Dispatch(conn, cid, kind, body ?? new JsonObject());
            }
            catch (NakamaError e)
            {
                var error = new JsonObject { ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } };
                if (cid != null) error["cid"] = cid;
                Send(conn, error);
            }
        }
    }

    void Dispatch(Conn conn, string cid, string kind, JsonObject m)
    {
        switch (kind)
        {
            case "ping":
                Reply(conn, cid, "pong", new JsonObject());
                return;
            case "status_update":
                // The status is only stored here. Nakama also sends a status presence event to the
                // users who follow this one.
                conn.Status = J.Str(m, "status");
                Reply(conn, cid);
                return;
            case "rpc":
            {
                string id = J.Str(m, "id");
                string payload = hub.Rules.Rpc(id, J.Str(m, "payload"), conn.User);
                Reply(conn, cid, "rpc", new JsonObject { ["id"] = id, ["payload"] = payload });
                return;
            }
            case "matchmaker_add":
            {
                var ticket = hub.Matchmaker.Add(conn, null, m);
                Reply(conn, cid, "matchmaker_ticket", new JsonObject { ["ticket"] = ticket.Id });
                hub.Matchmaker.Process();
                return;
            }
            case "matchmaker_remove":
                hub.Matchmaker.Remove(J.Str(m, "ticket"), conn, null);
                Reply(conn, cid);
                return;
            case "match_join":
                hub.Rules.Join(conn, cid, J.Str(m, "match_id") ?? J.Str(m, "token"));
                return;
            case "match_leave":
                hub.Rules.Leave(conn, J.Str(m, "match_id"));
                Reply(conn, cid);
                return;
            case "match_data_send":
                // The game's match handler takes no state from clients.
                Reply(conn, cid);
                return;
            case "party_create":
            {
                int max = (int)(J.Num(m, "max_size") ?? 0);
                if (max < 1 || max > 256) throw new NakamaError(400, 3, "Invalid party max size, must be 1-256.");
                var party = new Party
                {
                    Id = Guid.NewGuid() + ".nakama", Open = J.Bool(m, "open"), Hidden = J.Bool(m, "hidden"),
                    MaxSize = max, Label = J.Str(m, "label"), Leader = conn,
                };
                party.Members.Add(conn);
                _parties[party.Id] = party;
                Hub.Log($"party {party.Id} created by {conn.User.Username} (max {max}, {(party.Open ? "open" : "closed")}, label '{party.Label}')");
                Reply(conn, cid, "party", party.Json(conn));
                return;
            }
            case "party_join":
            {
                var party = PartyOf(m);
                if (party.Members.Contains(conn)) { Reply(conn, cid); return; }
                if (party.Members.Count >= party.MaxSize) throw new NakamaError(400, 3, "Party is full.");
                if (party.Open) { Reply(conn, cid); AddMember(party, conn); return; }
                if (party.Requests.Any(r => r.User.Id == conn.User.Id)) throw new NakamaError(400, 3, "Duplicate party join request.");
                if (party.Members.Any(r => r.User.Id == conn.User.Id)) throw new NakamaError(400, 3, "Already a party member.");
                if (party.Requests.Count >= party.MaxSize) throw new NakamaError(400, 3, "Party join requests full.");
                party.Requests.Add(conn);
                Reply(conn, cid);
                Send(party.Leader, "party_join_request", new JsonObject
                {
                    ["party_id"] = party.Id, ["presences"] = new JsonArray(conn.Presence()),
                });
                return;
            }
            case "party_join_request_list":
            {
                var party = LeaderParty(m, conn);
                Reply(conn, cid, "party_join_request", new JsonObject
                {
                    ["party_id"] = party.Id,
                    ["presences"] = new JsonArray(party.Requests.Select(r => (JsonNode)r.Presence()).ToArray()),
                });
                return;
            }
            case "party_accept":
            {
                var party = LeaderParty(m, conn);
                if (party.Members.Count >= party.MaxSize) throw new NakamaError(400, 3, "Party is full.");
                string sessionId = J.Str(m["presence"] as JsonObject, "session_id");
                var joiner = party.Requests.FirstOrDefault(r => r.SessionId == sessionId)
                    ?? throw new NakamaError(400, 3, "Party join request not found.");
                party.Requests.Remove(joiner);
                Reply(conn, cid);
                AddMember(party, joiner);
                return;
            }
            case "party_leave":
            {
                if (_parties.TryGetValue(J.Str(m, "party_id") ?? "", out var party))
                {
                    party.Requests.Remove(conn);
                    if (party.Members.Contains(conn)) LeaveParty(party, conn);
                }
                Reply(conn, cid);
                return;
            }
            case "party_data_send":
            {
                var party = PartyOf(m);
                if (!party.Members.Contains(conn)) throw new NakamaError(400, 3, "Not a party member.");
                // Like Nakama, the sender does not get its own data back.
                foreach (var member in party.Members.Where(x => x != conn))
                    Send(member, "party_data", new JsonObject
                    {
                        ["party_id"] = party.Id, ["presence"] = conn.Presence(),
                        ["op_code"] = J.Str(m, "op_code") ?? "0", ["data"] = J.Str(m, "data") ?? "",
                    });
                Reply(conn, cid);
                return;
            }
            case "party_matchmaker_add":
            {
                var party = LeaderParty(m, conn);
                var ticket = hub.Matchmaker.Add(conn, party, m);
                var ack = new JsonObject { ["party_id"] = party.Id, ["ticket"] = ticket.Id };
                Reply(conn, cid, "party_matchmaker_ticket", ack);
                foreach (var member in party.Members.Where(x => x != conn)) Send(member, "party_matchmaker_ticket", ack.DeepClone());
                hub.Matchmaker.Process();
                return;
            }
            case "party_matchmaker_remove":
            {
                var party = LeaderParty(m, conn);
                hub.Matchmaker.Remove(J.Str(m, "ticket"), conn, party);
                Reply(conn, cid);
                return;
            }
            default:
                // Other message kinds that Nakama handles, such as channel_join, match_create or
                // status_follow, get this error here instead of their normal reply.
                throw new NakamaError(400, 1, $"Unrecognized message '{kind}'.");
        }
    }

    Party PartyOf(JsonObject m) =>
        _parties.TryGetValue(J.Str(m, "party_id") ?? "", out var party) ? party : throw new NakamaError(400, 3, "Party not found.");

    Party LeaderParty(JsonObject m, Conn conn)
    {
        var party = PartyOf(m);
        return party.Leader == conn ? party : throw new NakamaError(400, 3, "Party leader only.");
    }

    void AddMember(Party party, Conn joiner)
    {
        var others = party.Members.ToList();
        party.Members.Add(joiner);
        hub.Matchmaker.RemoveParty(party);   // membership changed: its matchmaking stops
        Send(joiner, "party", party.Json(joiner));
        foreach (var member in others)
            Send(member, "party_presence_event", new JsonObject
            {
                ["party_id"] = party.Id, ["joins"] = new JsonArray(joiner.Presence()), ["leaves"] = new JsonArray(),
            });
        Hub.Log($"party {party.Id}: {joiner.User.Username} joined ({party.Members.Count}/{party.MaxSize})");
    }

    void LeaveParty(Party party, Conn conn)
    {
        party.Members.Remove(conn);
        hub.Matchmaker.RemoveParty(party);
        Hub.Log($"party {party.Id}: {conn.User.Username} left ({party.Members.Count}/{party.MaxSize})");
        if (party.Members.Count == 0) { _parties.Remove(party.Id); return; }
        foreach (var member in party.Members)
            Send(member, "party_presence_event", new JsonObject
            {
                ["party_id"] = party.Id, ["joins"] = new JsonArray(), ["leaves"] = new JsonArray(conn.Presence()),
            });
        if (party.Leader != conn) return;
        party.Leader = party.Members[0];   // the oldest member leads
        foreach (var member in party.Members)
            Send(member, "party_leader", new JsonObject { ["party_id"] = party.Id, ["presence"] = party.Leader.Presence() });
    }

    void Disconnect(Conn conn)
    {
        _sessions.Remove(conn.SessionId);
        hub.Matchmaker.RemoveSession(conn);
        foreach (var party in _parties.Values.ToList())
        {
            party.Requests.Remove(conn);
            if (party.Members.Contains(conn)) LeaveParty(party, conn);
        }
        hub.Rules.Disconnected(conn);
    }

    // ---- sending ----

    public static void Reply(Conn conn, string cid, string key = null, JsonNode body = null)
    {
        if (cid == null) return;
        var env = new JsonObject { ["cid"] = cid };
        if (key != null) env[key] = body;
        Send(conn, env);
    }

    public static void Send(Conn conn, string key, JsonNode body) => Send(conn, new JsonObject { [key] = body });

    static void Send(Conn conn, JsonObject env) => conn.Out.Writer.TryWrite(J.Write(env));
}
