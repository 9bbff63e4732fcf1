// Stand-in for the game's account service (REST, in memory): the "Laravel" backend the client reaches through
// LaravelApi. Every path is under /api; errors are {message, code, errors}; 401 when the bearer token is unknown.
// Start: dotnet run --project stubs/AccountServer [-- [--urls http://127.0.0.1:PORT] [--GrantsEnabled=true] [--ServerKey=KEY]]
using System.Text.Json.Nodes;
using AccountServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:8090");
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();

var store = new Store();
// Real-money packs are never fulfilled (billing stand-in), so grants are off and the dev grant answers not_found,
// unless started with --GrantsEnabled=true.
bool grantsEnabled = app.Configuration.GetValue<bool>("GrantsEnabled");
// The game's servers (Nakama) call with this key, not with a player's token.
string serverKey = app.Configuration["ServerKey"] ?? "jd_dev_account_server_key";

void Map(string method, string pattern, Func<Call, object> handler, bool auth = true)
{
    app.MapMethods("/api" + pattern, new[] { method }, async (HttpContext http) =>
    {
        try
        {
            var body = method is "GET" or "DELETE" ? new JsonObject() : await Json.ReadBody(http);
            lock (store.Gate)
            {
                string? token = http.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..].Trim() : null;
                var me = token != null && store.Tokens.TryGetValue(token, out var a) ? a : null;
                if (auth && me == null) throw new ApiError(401, "unauthenticated", "Unauthenticated.");
                return Results.Json(handler(new Call(http, body, me!, token)), Json.Options);
            }
        }
        catch (ApiError e)
        {
            return Results.Json(new { message = e.Message, code = e.Code, errors = e.Errors ?? new() }, Json.Options, statusCode: e.Status);
        }
    });
}

// ---------------------------------------------------------------- auth

Map("POST", "/auth/guest", c =>
{
    var device = c.Body.Str("device_id")?.Trim();
    if (string.IsNullOrEmpty(device)) throw ApiError.Field("device_id", "The device id field is required.");
    var a = store.Accounts.FirstOrDefault(x => x.DeviceId == device && x.IsGuest) ?? store.Create();
    a.DeviceId = device;
    return Json.Auth(store, a);
}, auth: false);

Map("POST", "/auth/social", c =>
{
    var provider = c.Body.Str("provider")?.Trim();
    var token = c.Body.Str("token")?.Trim();
    if (string.IsNullOrEmpty(provider)) throw ApiError.Field("provider", "The provider field is required.");
    if (string.IsNullOrEmpty(token)) throw ApiError.Field("token", "The token field is required.");
    // The provider's token is taken as its user id: no provider is asked.
    var key = provider + ":" + token;
    if (!store.Social.TryGetValue(key, out var a))
    {
        a = store.Social[key] = store.Create();
        a.Providers.Add(provider);
        a.Verified = true;
    }
    return Json.Auth(store, a);
}, auth: false);

Map("POST", "/auth/email/register", c =>
{
    var email = Store.CheckEmail(c.Body.Str("email"));
    var password = Store.CheckPassword(c.Body.Str("password"));
    var name = c.Body.Str("username");
    if (name != null) name = store.CheckUsername(name, null);
    if (store.FindByEmail(email) != null)
        throw new ApiError(409, "email_already_registered", "That email is already registered.");
    var a = store.Create();
    if (name != null) a.Username = name;
    a.Email = email;
    a.Password = password;
    a.Providers.Add("email");
    a.VerifyCode = Store.NewCode();
    return Json.Auth(store, a, a.VerifyCode);
}, auth: false);

Map("POST", "/auth/email/login", c =>
{
    var a = store.FindByEmail(c.Body.Str("email"));
    if (a == null || a.Password == null || a.Password != c.Body.Str("password"))
        throw new ApiError(401, "invalid_credentials", "Those details don't match an account.");
    return Json.Auth(store, a);
}, auth: false);

Map("POST", "/auth/email/link", c =>
{
    var email = Store.CheckEmail(c.Body.Str("email"));
    var password = Store.CheckPassword(c.Body.Str("password"));
    if (c.Me.Email != null) throw ApiError.Field("email", "This account already has an email.");
    if (store.FindByEmail(email) != null)
        throw new ApiError(409, "email_already_registered", "That email is already registered.");
    c.Me.Email = email;
    c.Me.Password = password;
    c.Me.Providers.Add("email");
    c.Me.Verified = false;
    c.Me.VerifyCode = Store.NewCode();
    c.Me.DeviceId = null;   // no longer a guest of this device
    return new { user = Json.User(c.Me), linked_providers = c.Me.Providers, dev_code = c.Me.VerifyCode };
});

Map("POST", "/auth/email/verify", c =>
{
    var email = Store.CheckEmail(c.Body.Str("email"));
    var code = c.Body.Str("code")?.Trim();
    if (string.IsNullOrEmpty(code)) throw ApiError.Field("code", "The code field is required.");
    var a = store.FindByEmail(email);
    if (a == null || a.VerifyCode == null || a.VerifyCode != code)
        throw new ApiError(422, "invalid_code", "That code is wrong or has expired.");
    a.Verified = true;
    a.VerifyCode = null;
    return new { ok = true, user = Json.User(a) };
}, auth: false);

Map("POST", "/auth/email/resend", c =>
{
    var a = store.FindByEmail(Store.CheckEmail(c.Body.Str("email")));
    if (a == null || a.Verified) return new { ok = true };   // says nothing about the address
    a.VerifyCode = Store.NewCode();
    return new { ok = true, dev_code = a.VerifyCode };
}, auth: false);

Map("POST", "/auth/email/forgot", c =>
{
    var a = store.FindByEmail(Store.CheckEmail(c.Body.Str("email")));
    if (a == null) return new { ok = true };
    a.ResetCode = Store.NewCode();
    return new { ok = true, dev_code = a.ResetCode };
}, auth: false);

Map("POST", "/auth/email/reset", c =>
{
    var email = Store.CheckEmail(c.Body.Str("email"));
    var code = c.Body.Str("code")?.Trim();
    if (string.IsNullOrEmpty(code)) throw ApiError.Field("code", "The code field is required.");
    var password = Store.CheckPassword(c.Body.Str("password"));
    var a = store.FindByEmail(email);
    if (a == null || a.ResetCode == null || a.ResetCode != code)
        throw new ApiError(422, "invalid_code", "That code is wrong or has expired.");
    a.Password = password;
    a.ResetCode = null;
    a.Verified = true;      // the code reached the inbox
    return Json.Auth(store, a);
}, auth: false);

Map("POST", "/auth/logout", c =>
{
    store.Tokens.Remove(c.Token!);
    return new { ok = true };
});

// ---------------------------------------------------------------- me

Map("GET", "/me", c => new
{
    user = Json.User(c.Me), wallet = Json.Wallet(c.Me), stats = Json.Stats(c.Me), progression = Json.Progression(c.Me),
});

Map("PATCH", "/me", c =>
{
    if (!c.Body.ContainsKey("username") && !c.Body.ContainsKey("country"))
        throw ApiError.Field("username", "Nothing to update.");
    string? name = c.Body.ContainsKey("username") ? store.CheckUsername(c.Body.Str("username"), c.Me) : null;
    string? country = c.Body.Str("country")?.Trim().ToUpperInvariant();
    if (country != null && (country.Length != 2 || !country.All(char.IsAsciiLetterUpper)))
        throw ApiError.Field("country", "Use a two-letter country code, like AE.");
    if (name != null) c.Me.Username = name;
    if (c.Body.ContainsKey("country")) c.Me.Country = country;   // null clears it
    return new { user = Json.User(c.Me) };
});

Map("GET", "/me/wallet", c => Json.Wallet(c.Me));

Map("GET", "/me/matches", c =>
{
    int page = Math.Max(1, c.Int("page", 1)), perPage = Math.Clamp(c.Int("per_page", 20), 1, 50);
    var all = Enumerable.Reverse(c.Me.Matches).ToList();
    var slice = all.Skip((page - 1) * perPage).Take(perPage).Select(Json.Match).ToList();
    return new { matches = slice, page, per_page = perPage, has_more = page * perPage < all.Count, total = all.Count };
});

// A solo run's coins: keyed by the run id, so a second report of the same run pays nothing more.
Map("POST", "/me/coins", c =>
{
    var runId = c.Body.Str("run_id") is { Length: > 0 } r ? r : Guid.NewGuid().ToString("N");
    return store.BankCoins(c.Me, "run:" + runId, runId, solo: true, c.Body.Long("coins"), c.Body.Long("objective_bonus"));
});

// ---------------------------------------------------------------- matches

Map("GET", "/match/fees", _ => new { fees = Tables.Fees });

// An online match's coins: keyed by the match id. Its row comes from the game server's result (below), not from here.
Map("POST", "/match/{id}/coins", c =>
    store.BankCoins(c.Me, "match:" + c.Route("id"), c.Route("id"), solo: false, c.Body.Long("coins"), c.Body.Long("objective_bonus")));

// The players of a server call, by custom id ("lv_<id>"); the call must carry the server key and name known accounts.
List<(string id, Account? a)> ServerPlayers(Call c)
{
    if (c.Http.Request.Headers["X-Server-Key"] != serverKey) throw new ApiError(401, "unauthenticated", "Unauthenticated.");
    var ids = (c.Body["players"] as JsonArray)?.Select(p => p?.ToString() ?? "").ToList() ?? new();
    var players = ids.Select(id => (id, a: id.StartsWith("lv_") && long.TryParse(id[3..], out var n) ? store.Find(n) : null)).ToList();
    if (players.FirstOrDefault(p => p.a == null) is { id: not null } unknown)
        throw new ApiError(404, "player_not_found", $"No account {unknown.id}.");
    return players;
}

// Nakama, when a match forms: the mode's entry fee from every player, or from none; once per match.
Map("POST", "/server/match/{id}/entry", c =>
{
    long fee = Tables.Fees.GetValueOrDefault(c.Body.Str("mode") ?? "");
    var players = ServerPlayers(c);
    var key = "entry:" + c.Route("id");
    var due = players.Where(p => !p.a!.Replies.ContainsKey(key)).ToList();
    var poor = due.Where(p => p.a!.Coins < fee).Select(p => p.id).ToList();
    if (poor.Count > 0)
        throw new ApiError(409, "insufficient_funds", "Not enough coins for the entry fee.", new() { ["players"] = poor.ToArray() });
    foreach (var (_, a) in due)
    {
        a!.Coins -= fee;
        a.Replies[key] = fee;
    }
    return new { fee, wallets = players.ToDictionary(p => p.id, p => p.a!.Coins) };
}, auth: false);

// Nakama, when a game server reports a decided match {mode, players, winners}: each player's row, once per match.
Map("POST", "/server/match/{id}/result", c =>
{
    var players = ServerPlayers(c);
    var winners = (c.Body["winners"] as JsonArray)?.Select(p => p?.ToString()).ToHashSet() ?? new();
    var key = "result:" + c.Route("id");
    foreach (var (id, a) in players)
        if (a!.Replies.TryAdd(key, true))
            store.RecordMatch(a, c.Route("id"), c.Body.Str("mode") ?? "", winners.Contains(id), ranked: true);
    return new { recorded = players.Count };
}, auth: false);

// ---------------------------------------------------------------- shop and store

Map("GET", "/shop/items", _ => new
{
    items = Tables.Shop.Select(i => new { sku = i.Sku, name = i.Name, price_diamonds = i.Diamonds, price_coins = (long?) i.Coins, consumable = true }),
});

Map("POST", "/shop/purchase", c =>
{
    var sku = c.Body.Str("sku");
    var currency = c.Body.Str("currency");
    var key = c.Body.Str("idempotency_key");
    if (key != null && c.Me.Replies.ContainsKey("buy:" + key)) return new { sku, wallet = Json.Wallet(c.Me) };
    var item = Tables.Shop.FirstOrDefault(i => i.Sku == sku);
    if (item.Sku == null) throw new ApiError(404, "not_found", "No such item.");
    if (currency is not ("coins" or "diamonds")) throw ApiError.Field("currency", "The currency must be coins or diamonds.");
    bool coins = currency == "coins";
    long price = coins ? item.Coins : item.Diamonds;
    if ((coins ? c.Me.Coins : c.Me.Diamonds) < price)
        throw new ApiError(409, "insufficient_funds", coins ? "Not enough coins." : "Not enough diamonds.");
    if (coins) c.Me.Coins -= price; else c.Me.Diamonds -= price;
    if (key != null) c.Me.Replies["buy:" + key] = sku!;
    return new { sku, wallet = Json.Wallet(c.Me) };
});

Map("GET", "/store/packs", _ => new
{
    grants_enabled = grantsEnabled,
    packs = Tables.Packs.Select(p => new { sku = p.Sku, name = p.Name, currency = p.Currency, amount = p.Amount, price_label = p.Price }),
});

// The billing stand-in: no payment can be taken, so a known pack is always refused.
Map("POST", "/store/packs/{sku}/purchase", c =>
{
    if (!Tables.Packs.Any(p => p.Sku == c.Route("sku"))) throw new ApiError(404, "unknown_pack", "That pack is no longer available.");
    throw new ApiError(503, "payments_unavailable", "Purchases aren't available yet.");
});

Map("POST", "/dev/wallet/grant", c =>
{
    if (!grantsEnabled) throw new ApiError(404, "not_found", "Not available.");
    var currency = c.Body.Str("currency");
    long amount = c.Body.Long("amount");
    if (currency is not ("coins" or "diamonds")) throw ApiError.Field("currency", "The currency must be coins or diamonds.");
    if (amount < 1 || amount > 1_000_000) throw ApiError.Field("amount", "The amount must be between 1 and 1000000.");
    if (currency == "coins") c.Me.Coins += amount; else c.Me.Diamonds += amount;
    return new { sku = "dev_grant", currency, amount, wallet = Json.Wallet(c.Me) };
});

// ---------------------------------------------------------------- friends

Map("GET", "/friends", c => new { friends = store.FriendsOf(c.Me).OrderBy(a => a.Username).Select(Json.Card) });

Map("GET", "/friends/requests", c =>
{
    var pending = store.FriendshipsOf(c.Me).Where(f => !f.Accepted).ToList();
    object Row(Friendship f, long other) => new { id = f.Id, user = Json.Card(store.Find(other)!), requested_at = f.RequestedAt.ToString("O") };
    return new
    {
        incoming = pending.Where(f => f.To == c.Me.Id).Select(f => Row(f, f.From)),
        outgoing = pending.Where(f => f.From == c.Me.Id).Select(f => Row(f, f.To)),
    };
});

Map("GET", "/friends/search", c =>
{
    var q = c.Http.Request.Query["q"].ToString().Trim();
    if (q.Length < 2) throw ApiError.Field("q", "Type at least two characters.");
    var found = store.Accounts
        .Where(a => a != c.Me && (a.AccountCode.Equals(q, StringComparison.OrdinalIgnoreCase)
                                  || a.Username.Contains(q, StringComparison.OrdinalIgnoreCase)))
        .OrderBy(a => a.AccountCode.Equals(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(a => a.Username)
        .Take(20).Select(Json.Card);
    return new { results = found };
});

Map("POST", "/friends/requests", c =>
{
    var code = c.Body.Str("account_code")?.Trim();
    var name = c.Body.Str("username")?.Trim();
    if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(name))
        throw new ApiError(422, "target_required", "Enter a code or a name.");
    var target = !string.IsNullOrEmpty(code)
        ? store.Accounts.FirstOrDefault(a => a.AccountCode.Equals(code, StringComparison.OrdinalIgnoreCase))
        : store.Accounts.FirstOrDefault(a => a.Username.Equals(name, StringComparison.OrdinalIgnoreCase));
    if (target == null) throw new ApiError(404, "player_not_found", "No player with that code or name.");
    if (target == c.Me) throw new ApiError(422, "cannot_add_self", "That's you.");

    var f = store.FriendshipsOf(c.Me).FirstOrDefault(x => x.From == target.Id || x.To == target.Id);
    if (f == null)
        store.Friendships.Add(f = new Friendship { Id = store.NextId(), From = c.Me.Id, To = target.Id });
    else if (!f.Accepted && f.To == c.Me.Id)
        f.Accepted = true;   // they had asked already: asking back accepts
    return new { id = f.Id, status = f.Accepted ? "accepted" : "pending", user = Json.Card(target) };
});

Map("POST", "/friends/requests/{id}/accept", c =>
{
    var f = store.Friendships.FirstOrDefault(x => x.Id == c.RouteId("id") && x.To == c.Me.Id && !x.Accepted)
            ?? throw new ApiError(404, "not_found", "No such request.");
    f.Accepted = true;
    return new { id = f.Id, status = "accepted", user = Json.Card(store.Find(f.From)!) };
});

// Removes a friendship or declines/withdraws a request, by its id (or by the friend's user id).
Map("DELETE", "/friends/{id}", c =>
{
    long id = c.RouteId("id");
    var f = store.FriendshipsOf(c.Me).FirstOrDefault(x => x.Id == id)
            ?? store.FriendshipsOf(c.Me).FirstOrDefault(x => x.Accepted && (x.From == id || x.To == id) && id != c.Me.Id)
            ?? throw new ApiError(404, "not_found", "No such friend or request.");
    store.Friendships.Remove(f);
    return new { ok = true };
});

// ---------------------------------------------------------------- leaderboards and progression

Map("GET", "/leaderboards", c =>
{
    string scope = c.Query("scope") ?? "global", window = c.Query("window") ?? "season";
    if (scope is not ("global" or "region" or "friends")) throw ApiError.Field("scope", "The selected scope is invalid.");
    if (scope == "friends") window = "season";   // the friend board is season-only
    var now = DateTime.UtcNow;
    DateTime? since = window switch
    {
        "season" => Tables.SeasonStart, "today" => now.Date, "week" => now.AddDays(-7), "month" => now.AddDays(-30),
        "all" => DateTime.MinValue, _ => null,
    };
    if (since == null) throw ApiError.Field("window", "The selected window is invalid.");
    if (c.Query("season") is { } season && season != Tables.Season)
        throw new ApiError(404, "invalid_season", "That season doesn't exist.");

    string? region = null;
    IEnumerable<Account> pool = store.Accounts;
    if (scope == "region")
    {
        region = c.Query("region")?.ToUpperInvariant() ?? c.Me.Region
                 ?? throw new ApiError(422, "region_unknown", "Set your country in your profile to see the regional board.");
        if (!Tables.RegionCodes.Contains(region)) throw new ApiError(422, "region_unknown", "Unknown region.");
        pool = pool.Where(a => a.Region == region);
    }
    else if (scope == "friends")
    {
        pool = store.FriendsOf(c.Me).Append(c.Me);
    }

    // Players with a ranked result in the window; the season window ranks by points, the others by wins.
    bool seasonWindow = window == "season";
    var rows = pool.Select(a => (a, ms: a.Matches.Where(m => m.Ranked && m.FinishedAt >= since).ToList()))
        .Where(x => x.ms.Count > 0)
        .Select(x => (x.a, points: seasonWindow ? x.a.Points : 0L, wins: x.ms.Count(m => m.Outcome == "win"), losses: x.ms.Count(m => m.Outcome != "win")))
        .OrderByDescending(x => x.points).ThenByDescending(x => x.wins).ThenBy(x => x.losses).ThenBy(x => x.a.Id)
        .Select((x, i) => new
        {
            rank = i + 1, user_id = x.a.Id, username = x.a.Username, country = x.a.Country, region = x.a.Region,
            tier = Tables.TierOf(x.a.Points), points = x.points, current_streak = x.a.CurrentStreak,
            wins = x.wins, losses = x.losses, ratio = x.wins + x.losses == 0 ? 0f : MathF.Round((float) x.wins / (x.wins + x.losses), 2),
        }).ToList();

    const int perPage = 20;
    int page = Math.Max(1, c.Int("page", 1));
    var mine = rows.FirstOrDefault(r => r.user_id == c.Me.Id);
    return new
    {
        entries = rows.Skip((page - 1) * perPage).Take(perPage),
        page, per_page = perPage, has_more = page * perPage < rows.Count,
        me = new { rank = mine?.rank, points = mine?.points ?? (seasonWindow ? c.Me.Points : 0), tier = Tables.TierOf(c.Me.Points), ranked = mine != null },
        season = Tables.Season, window, scope, region,
    };
});

Map("GET", "/progression/config", _ => new
{
    season = new { key = Tables.Season, starts_at = Tables.SeasonStart.ToString("yyyy-MM-ddTHH:mm:ssZ"), ends_at = Tables.SeasonEnd.ToString("yyyy-MM-ddTHH:mm:ssZ") },
    tiers = Tables.Tiers.Select(t => new { key = t.Key, label = t.Label, min_points = t.MinPoints }),
    points = new Dictionary<string, long> { ["win"] = Tables.WinPoints, ["loss"] = Tables.LossPoints },
    levels = Tables.Levels,
    max_level = Tables.MaxLevel,
});

app.MapFallback(() => Results.Json(new { message = "Not found.", code = "not_found", errors = new { } }, Json.Options, statusCode: 404));

app.Run();

/// <summary>One request as a handler sees it: the body, the signed-in account and the route/query values.</summary>
record Call(HttpContext Http, JsonObject Body, Account Me, string? Token)
{
    public string? Query(string name) => Http.Request.Query[name] is { Count: > 0 } v && v.ToString().Length > 0 ? v.ToString() : null;
    public int Int(string name, int fallback) => int.TryParse(Query(name), out var n) ? n : fallback;
    public string Route(string name) => Http.Request.RouteValues[name]?.ToString() ?? "";
    public long RouteId(string name) => long.TryParse(Route(name), out var id) ? id : throw new ApiError(404, "not_found", "Not found.");
}
