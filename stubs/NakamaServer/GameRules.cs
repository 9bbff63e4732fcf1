// Stand-in for the game's Nakama runtime module: the RPCs (profile, loadout, game-server registry and tickets) and the match handler that seats matched players and hands out game servers.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NakamaServer;

sealed class GameServer
{
    public string Id, Host, Region, Build;
    public int Port, Capacity, Players;
    public bool InUse;
    public string MatchId;               // the match it is handed to, until rpc_gs_match_ended or the heartbeat frees it
    public DateTime LastSeen, AllocatedAt;
}

sealed class Seat
{
    public string UserId, Username;
    public int Team, Slot;
    public Conn Matched;                 // the session the matchmaker matched
    public Conn Joined;                  // the session now in the match, if any
}

sealed class GameMatch
{
    public string Id, Mode, Scene, ServerId;
    public List<Seat> Seats;
    public string State = "joining";     // joining -> assigned -> running -> ended; or cancelled
}

sealed class GsTicket
{
    public string Token, ServerId, MatchId, Mode, Scene, UserId, Username;
    public int Team, Slot;
    public DateTime Expires;
    public bool Used;
}

sealed class GameRules(Hub hub)
{
    // Match state op codes (MatchmakingService.HandleMatchState).
    const int OpAssignment = 1, OpCancel = 2, OpRoster = 3;

    readonly Dictionary<string, GameMatch> _matches = new();
    readonly Dictionary<string, GameServer> _servers = new();
    readonly Dictionary<string, GsTicket> _tickets = new();

    Settings S => hub.S;

    // ================= RPCs =================

    // POST /v2/rpc/{id} (body: the payload as a JSON string) or GET with ?payload=; a session (Bearer) or ?http_key=.
    public async Task<IResult> HttpRpc(HttpContext c, string id)
    {
        string httpKey = c.Request.Query["http_key"];
        string raw = HttpMethods.IsGet(c.Request.Method) ? null : await Http.Body(c);
        lock (hub.Gate)
        {
            User user = null;
            if (!string.IsNullOrEmpty(httpKey))
            {
                if (httpKey != S.HttpKey) return Http.Error(401, 16, "HTTP key invalid");
            }
            else if ((user = hub.Accounts.FromBearer(c)) == null) return Http.Error(401, 16, "Auth token invalid");

            string payload = c.Request.Query["payload"];
            if (raw != null)
            {
                payload = raw;
                // A body that does not start with a quote is taken as the payload itself in this
                // stub. Nakama reads the body as a JSON-encoded string and takes it raw only when
                // the unwrap query parameter is given.
                if (raw.TrimStart().StartsWith('"'))
                    try { payload = JsonSerializer.Deserialize<string>(raw); }
                    catch (JsonException) { return Http.Error(400, 3, "Unable to read the request body as a JSON string."); }
            }
            try { return Http.Json(new JsonObject { ["id"] = id, ["payload"] = Rpc(id, payload, user) }); }
            catch (NakamaError e) { return Http.Error(e.Status, e.Code, e.Message); }
        }
    }

    /// <summary>Runs one RPC (inside the lock); user is null for an http_key call. Returns the payload JSON.</summary>
    public string Rpc(string id, string payload, User user)
    {
        var p = J.Parse(payload) ?? throw new NakamaError(400, 3, "The payload must be a JSON object.");
        if (id is "rpc_get_profile" or "rpc_set_loadout")
        {
            if (user == null) throw new NakamaError(401, 16, $"{id} needs a user session.");
            return J.Write(id == "rpc_get_profile" ? GetProfile(user) : SetLoadout(user, p));
        }
        if (id?.StartsWith("rpc_gs_") == true && J.Str(p, "secret") != S.GsSecret)
            throw new NakamaError(403, 7, "Invalid game server secret.");
        JsonObject result = id switch
        {
            "rpc_gs_register" => Register(p),
            "rpc_gs_heartbeat" => Heartbeat(p),
            "rpc_gs_validate_ticket" => ValidateTicket(p),
            "rpc_gs_match_ready" => MatchReady(p),
            "rpc_gs_match_ended" => MatchEnded(p),
            _ => throw new NakamaError(404, 5, "RPC function not found"),
        };
        return J.Write(result);
    }

    // rpc_get_profile {} -> {ok, user_id, username, profile:{...}} (NakamaProfileService.ProfileResponse, PlayerProfile, MatchmakingService.ProfilePayload)
    JsonObject GetProfile(User u)
    {
        var p = u.Profile;
        return new JsonObject
        {
            ["ok"] = true, ["user_id"] = u.Id, ["username"] = u.Username,
            ["profile"] = new JsonObject
            {
                ["currency"] = p.Currency, ["coins"] = p.Coins, ["gems"] = p.Gems, ["rank_points"] = p.RankPoints,
                ["mmr"] = p.Mmr, ["tier_rank"] = p.TierRank,
                ["gear"] = new JsonObject
                {
                    ["glue_gloves"] = p.GlueGloves, ["double_jump_shoes"] = p.DoubleJumpShoes, ["dash"] = p.Dash,
                    ["invisible_cloak"] = p.InvisibleCloak, ["stamina_juice"] = p.StaminaJuice,
                },
                ["loadout"] = new JsonObject { ["skin"] = p.Skin },
                ["stats"] = new JsonObject { ["matches"] = p.Matches, ["wins"] = p.Wins, ["losses"] = p.Losses },
            },
        };
    }

    // rpc_set_loadout {skin} -> {ok, loadout:{skin}} (NakamaProfileService.SetSkinAsync)
    JsonObject SetLoadout(User u, JsonObject p)
    {
        string skin = J.Str(p, "skin");
        if (string.IsNullOrWhiteSpace(skin) || skin.Length > 64) throw new NakamaError(400, 3, "skin must be a non-empty id of at most 64 characters.");
        u.Profile.Skin = skin;
        Hub.Log($"loadout {u.Username}: skin '{skin}'");
        return new JsonObject { ["ok"] = true, ["loadout"] = new JsonObject { ["skin"] = skin } };
    }

    // rpc_gs_register {server_id, public_host, port, region, build_version, capacity} -> {ok, server_id, heartbeat_sec}
    JsonObject Register(JsonObject p)
    {
        string id = J.Str(p, "server_id"), host = J.Str(p, "public_host");
        int port = (int)(J.Num(p, "port") ?? 0);
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(host) || port is < 1 or > 65535)
            throw new NakamaError(400, 3, "server_id, public_host and port (1-65535) are required.");
        // A (re)registering server has no match: whatever it held is over.
        if (_servers.TryGetValue(id, out var old) && old.MatchId != null) Release(old, "re-registered");
        _servers[id] = new GameServer
        {
            Id = id, Host = host, Port = port, Region = J.Str(p, "region") ?? "", Build = J.Str(p, "build_version") ?? "",
            Capacity = (int)(J.Num(p, "capacity") ?? 10), LastSeen = DateTime.UtcNow,
        };
        Hub.Log($"game server {id} registered at {host}:{port}");
        return new JsonObject { ["ok"] = true, ["server_id"] = id, ["heartbeat_sec"] = S.HeartbeatSec };
    }

    // rpc_gs_heartbeat {server_id, player_count, in_use} -> {ok, reregister}
    JsonObject Heartbeat(JsonObject p)
    {
        if (!_servers.TryGetValue(J.Str(p, "server_id") ?? "", out var gs))
            return new JsonObject { ["ok"] = false, ["reregister"] = true };
        gs.LastSeen = DateTime.UtcNow;
        gs.Players = (int)(J.Num(p, "player_count") ?? 0);
        gs.InUse = J.Bool(p, "in_use");
        // An idle server still holding a match: it ended without rpc_gs_match_ended (running), or nobody came in time.
        if (!gs.InUse && gs.MatchId != null)
        {
            var m = _matches.GetValueOrDefault(gs.MatchId);
            if (m == null || m.State != "assigned" || DateTime.UtcNow - gs.AllocatedAt > TimeSpan.FromSeconds(S.TicketTtlSec))
                Release(gs, "idle on heartbeat");
        }
        return new JsonObject { ["ok"] = true, ["reregister"] = false };
    }

    // rpc_gs_validate_ticket {ticket, server_id} -> {ok, user_id, username, match_id, mode, team, slot, scene}; a ticket works once.
    JsonObject ValidateTicket(JsonObject p)
    {
        string token = J.Str(p, "ticket") ?? "", server = J.Str(p, "server_id");
        string refusal = !_tickets.TryGetValue(token, out var t) ? "unknown ticket"
            : t.Used ? "ticket already used"
            : DateTime.UtcNow > t.Expires ? "ticket expired"
            : t.ServerId != server ? "ticket is for another server"
            : null;
        if (refusal != null)
        {
            Hub.Log($"ticket refused ({refusal}) on {server}");
            return new JsonObject { ["ok"] = false, ["reason"] = refusal };
        }
        t.Used = true;
        Hub.Log($"ticket of {t.Username} accepted on {server} (match {t.MatchId}, team {t.Team}, slot {t.Slot})");
        return new JsonObject
        {
            ["ok"] = true, ["user_id"] = t.UserId, ["username"] = t.Username, ["match_id"] = t.MatchId,
            ["mode"] = t.Mode, ["team"] = t.Team, ["slot"] = t.Slot, ["scene"] = t.Scene,
        };
    }

    // rpc_gs_match_ready {server_id, match_id, player_count} -> {ok}
    JsonObject MatchReady(JsonObject p)
    {
        string server = J.Str(p, "server_id");
        if (!_matches.TryGetValue(J.Str(p, "match_id") ?? "", out var m) || m.ServerId != server || m.State != "assigned")
            return new JsonObject { ["ok"] = false, ["reason"] = "no such match on this server" };
        m.State = "running";
        if (_servers.TryGetValue(server, out var gs)) gs.InUse = true;
        Hub.Log($"match {m.Id} running on {server} with {J.Num(p, "player_count") ?? 0} players");
        return new JsonObject { ["ok"] = true };
    }

    // rpc_gs_match_ended {server_id, match_id, winning_team?, players:[{user_id, team, rank_points}]} -> {ok}
    // A decided match counts for everyone listed (matches, wins/losses, rank points), here and, for the players who signed
    // in with an account, in the account service (each one's match row); an undecided one counts for nobody.
    JsonObject MatchEnded(JsonObject p)
    {
        string server = J.Str(p, "server_id");
        _servers.TryGetValue(server ?? "", out var gs);
        if (!_matches.TryGetValue(J.Str(p, "match_id") ?? "", out var m) || m.ServerId != server)
        {
            if (gs?.MatchId != null) Release(gs, "ended an unknown match");
            return new JsonObject { ["ok"] = false, ["reason"] = "no such match on this server" };
        }
        var winner = J.Num(p, "winning_team");
        JsonArray accounts = new(), winners = new();
        if (winner != null && p["players"] is JsonArray players)
            foreach (var entry in players.OfType<JsonObject>())
            {
                var user = hub.Accounts.Find(J.Str(entry, "user_id"));
                if (user == null) continue;
                bool won = (int)(J.Num(entry, "team") ?? -1) == (int)winner;
                user.Profile.Matches++;
                if (won) user.Profile.Wins++; else user.Profile.Losses++;
                user.Profile.RankPoints = Math.Max(0, user.Profile.RankPoints + (int)(J.Num(entry, "rank_points") ?? 0));
                if (user.CustomId?.StartsWith("lv_") != true) continue;
                accounts.Add(user.CustomId);
                if (won) winners.Add(user.CustomId);
            }
        if (accounts.Count > 0) _ = ReportResult(m, new JsonObject { ["players"] = accounts, ["winners"] = winners });
        Hub.Log($"match {m.Id} ended on {server}, winning team {(winner?.ToString() ?? "none")}");
        if (gs != null && gs.MatchId == m.Id) Release(gs, "match ended");
        m.State = "ended";
        return new JsonObject { ["ok"] = true };
    }

    void Release(GameServer gs, string why)
    {
        if (gs.MatchId != null && _matches.Remove(gs.MatchId, out var m))
        {
            if (m.State is "assigned" or "running") m.State = "ended";
            foreach (var key in _tickets.Where(kv => kv.Value.MatchId == m.Id).Select(kv => kv.Key).ToList()) _tickets.Remove(key);
        }
        Hub.Log($"game server {gs.Id} free ({why})");
        gs.MatchId = null;
        gs.InUse = false;
    }

    // ================= match handler =================

    /// <summary>The matchmaker formed a group: make the session match, seat everyone, tell each matched session.</summary>
    public void CreateMatch(List<Ticket> group)
    {
        string mode = Teams.ModeOf(group);
        var teams = Teams.Assign(group);
        var nextSlot = new Dictionary<int, int>();
        var m = new GameMatch { Id = Guid.NewGuid() + ".nakama", Mode = mode, Scene = S.Scene, Seats = new List<Seat>() };
        for (int i = 0; i < group.Count; i++)
            foreach (var member in group[i].Members)
            {
                int slot = nextSlot.GetValueOrDefault(teams[i]);
                nextSlot[teams[i]] = slot + 1;
                m.Seats.Add(new Seat { UserId = member.User.Id, Username = member.User.Username, Team = teams[i], Slot = slot, Matched = member });
            }
        _matches[m.Id] = m;
        Hub.Log($"matched {mode} {m.Id}: {string.Join(", ", m.Seats.Select(s => $"{s.Username} t{s.Team}s{s.Slot}"))}");

        foreach (var ticket in group)
            foreach (var member in ticket.Members)
            {
                var users = new JsonArray(group.SelectMany(t => t.Members.Select(x => (JsonNode)t.UserEntry(x))).ToArray());
                Realtime.Send(member, "matchmaker_matched", new JsonObject
                {
                    ["ticket"] = ticket.Id, ["match_id"] = m.Id, ["users"] = users, ["self"] = ticket.UserEntry(member),
                });
            }

        _ = Task.Delay(TimeSpan.FromSeconds(S.JoinTimeoutSec)).ContinueWith(_ =>
        {
            lock (hub.Gate)
                if (m.State == "joining") Cancel(m, "timed out waiting for every player to join");
        });
    }

    public void Join(Conn conn, string cid, string matchId)
    {
        if (matchId == null || !_matches.TryGetValue(matchId, out var m)) throw new NakamaError(404, 4, "Match not found.");
        var seat = m.Seats.FirstOrDefault(s => s.UserId == conn.User.Id) ?? throw new NakamaError(403, 5, "Match join rejected: not in this match.");
        if (m.State != "joining" && seat.Joined != conn) throw new NakamaError(403, 5, "Match join rejected: the match has already started.");
        seat.Joined = conn;
        var joined = m.Seats.Where(s => s.Joined != null).ToList();
        Realtime.Reply(conn, cid, "match", new JsonObject
        {
            ["match_id"] = m.Id, ["authoritative"] = true, ["label"] = m.Mode, ["size"] = joined.Count,
            ["presences"] = new JsonArray(joined.Select(s => (JsonNode)s.Joined.Presence()).ToArray()),
            ["self"] = conn.Presence(),
        });
        if (m.State != "joining") return;

        var roster = new JsonObject
        {
            ["mode"] = m.Mode,
            ["players"] = new JsonArray(m.Seats.OrderBy(s => s.Team).ThenBy(s => s.Slot).Select(s => (JsonNode)new JsonObject
            {
                ["userId"] = s.UserId, ["username"] = s.Username, ["team"] = s.Team, ["slot"] = s.Slot, ["joined"] = s.Joined != null,
            }).ToArray()),
        };
        foreach (var s in joined) SendState(s.Joined, m, OpRoster, roster);
        if (joined.Count == m.Seats.Count) Assign(m);
    }

    /// <summary>
    /// Everyone is in: hand the match a free registered game server, take each player's entry fee (through the account
    /// service, for the players who signed in with an account), then give each player a one-use ticket to the server.
    /// </summary>
    void Assign(GameMatch m)
    {
        var alive = TimeSpan.FromSeconds(3 * S.HeartbeatSec);
        var gs = _servers.Values.FirstOrDefault(g => g.MatchId == null && !g.InUse && g.Capacity >= m.Seats.Count
                                                      && DateTime.UtcNow - g.LastSeen <= alive);
        if (gs == null) { Cancel(m, "no game server available"); return; }
        gs.MatchId = m.Id;
        gs.AllocatedAt = DateTime.UtcNow;
        m.ServerId = gs.Id;
        m.State = "paying";
        // An account's user signed in to Nakama with the account's custom id (lv_<account id>); a device-only user pays nothing.
        var paying = m.Seats.Select(s => hub.Accounts.Find(s.UserId)?.CustomId).Where(id => id?.StartsWith("lv_") == true).ToList();
        if (paying.Count == 0) { HandOut(m, gs); return; }
        _ = TakeFees(m, paying).ContinueWith(t =>
        {
            lock (hub.Gate)
            {
                var (ok, poor) = t.IsCompletedSuccessfully ? t.Result : (false, null);
                if (ok) { HandOut(m, gs); return; }
                Release(gs, "entry fee not taken");
                if (poor != null)
                    Cancel(m, "insufficient coins for the entry fee", s => poor.Contains(hub.Accounts.Find(s.UserId)?.CustomId) ? null : "another player could not pay; match cancelled");
                else Cancel(m, "could not take the entry fee");
            }
        });
    }

    static readonly HttpClient AccountHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The account service takes the mode's fee (its own fee table) from every paying player, or from none.
    /// Returns ok, or the custom ids short of coins (null when the service could not be asked).</summary>
    async Task<(bool ok, List<string> poor)> TakeFees(GameMatch m, List<string> customIds)
    {
        try
        {
            var (response, body) = await CallAccounts(m, "entry", new JsonObject { ["players"] = new JsonArray(customIds.Select(id => (JsonNode)id).ToArray()) });
            if (response.IsSuccessStatusCode)
            {
                Hub.Log($"match {m.Id}: entry fee {J.Num(body, "fee") ?? 0} taken from {string.Join(", ", customIds)}");
                return (true, null);
            }
            Hub.Log($"match {m.Id}: entry fee refused ({(int)response.StatusCode} {J.Str(body, "code")}: {J.Str(body, "message")})");
            if (J.Str(body, "code") == "insufficient_funds" && body?["errors"]?["players"] is JsonArray players)
                return (false, players.Select(p => p?.ToString()).ToList());
        }
        catch (Exception e) { Hub.Log($"match {m.Id}: account service unreachable ({e.Message})"); }
        return (false, null);
    }

    /// <summary>The account service records each account player's result of a decided match ({players, winners}), once.</summary>
    async Task ReportResult(GameMatch m, JsonObject result)
    {
        try
        {
            var (response, body) = await CallAccounts(m, "result", result);
            Hub.Log(response.IsSuccessStatusCode ? $"match {m.Id}: result recorded for {J.Write(result)}"
                : $"match {m.Id}: result refused ({(int)response.StatusCode} {J.Str(body, "code")}: {J.Str(body, "message")})");
        }
        catch (Exception e) { Hub.Log($"match {m.Id}: account service unreachable ({e.Message})"); }
    }

    /// <summary>POST {account-url}/server/match/{id}/{what} with the server key: the body with the match's mode.</summary>
    async Task<(HttpResponseMessage response, JsonObject body)> CallAccounts(GameMatch m, string what, JsonObject payload)
    {
        payload["mode"] = m.Mode;
        var request = new HttpRequestMessage(HttpMethod.Post, $"{S.AccountUrl.TrimEnd('/')}/server/match/{Uri.EscapeDataString(m.Id)}/{what}")
        {
            Content = new StringContent(J.Write(payload), System.Text.Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-Server-Key", S.AccountKey);
        using var response = await AccountHttp.SendAsync(request);
        return (response, J.Parse(await response.Content.ReadAsStringAsync()));
    }

    void HandOut(GameMatch m, GameServer gs)
    {
        m.State = "assigned";
        foreach (var s in m.Seats)
        {
            var t = new GsTicket
            {
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), ServerId = gs.Id,
                MatchId = m.Id, Mode = m.Mode, Scene = m.Scene, UserId = s.UserId, Username = s.Username,
                Team = s.Team, Slot = s.Slot, Expires = DateTime.UtcNow.AddSeconds(S.TicketTtlSec),
            };
            _tickets[t.Token] = t;
            SendState(s.Joined, m, OpAssignment, new JsonObject
            {
                ["host"] = gs.Host, ["port"] = gs.Port, ["ticket"] = t.Token, ["team"] = s.Team, ["slot"] = s.Slot,
                ["mode"] = m.Mode, ["scene"] = m.Scene, ["matchId"] = m.Id,
            });
        }
        Hub.Log($"match {m.Id} assigned to game server {gs.Id} ({gs.Host}:{gs.Port})");
    }

    /// <summary>Tells each joined player why (<paramref name="reasonFor"/> a seat's own reason, null for the common one).</summary>
    void Cancel(GameMatch m, string reason, Func<Seat, string> reasonFor = null)
    {
        m.State = "cancelled";
        _matches.Remove(m.Id);
        foreach (var s in m.Seats.Where(s => s.Joined != null))
            SendState(s.Joined, m, OpCancel, new JsonObject { ["reason"] = reasonFor?.Invoke(s) ?? reason });
        Hub.Log($"match {m.Id} cancelled: {reason}");
    }

    public void Leave(Conn conn, string matchId)
    {
        if (matchId == null || !_matches.TryGetValue(matchId, out var m)) return;
        var seat = m.Seats.FirstOrDefault(s => s.Joined == conn);
        if (seat == null) return;
        seat.Joined = null;
        if (m.State == "joining") Cancel(m, $"{seat.Username} left before the match started");
    }

    public void Disconnected(Conn conn)
    {
        foreach (var m in _matches.Values.ToList())
        {
            var seat = m.Seats.FirstOrDefault(s => s.Joined == conn || (s.Joined == null && s.Matched == conn));
            if (seat == null) continue;
            if (seat.Joined == conn) seat.Joined = null;
            if (m.State == "joining") Cancel(m, $"{seat.Username} left before the match started");
        }
    }

    static void SendState(Conn conn, GameMatch m, int op, JsonObject data) =>
        Realtime.Send(conn, "match_data", new JsonObject { ["match_id"] = m.Id, ["op_code"] = op.ToString(), ["data"] = J.Base64(data) });
}
