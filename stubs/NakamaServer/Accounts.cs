// Stand-in for Nakama's accounts and sessions: device/custom authentication, JWT-shaped session and refresh tokens, GET /v2/account.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace NakamaServer;

sealed class User
{
    public string Id, Username, DeviceId, CustomId;
    public DateTime Created = DateTime.UtcNow;
    public readonly Profile Profile = new();
}

/// <summary>The game's per-user profile, as rpc_get_profile returns it (PlayerProfile.cs field names).</summary>
sealed class Profile
{
    public int Currency, Coins, Gems, RankPoints, TierRank, Matches, Wins, Losses;
    public double Mmr = 1000;
    public bool GlueGloves, DoubleJumpShoes, Dash, InvisibleCloak, StaminaJuice;
    public string Skin = "default";
}

sealed class Accounts(Hub hub)
{
    readonly Dictionary<string, User> _byId = new();
    readonly Dictionary<string, User> _byDevice = new();
    readonly Dictionary<string, User> _byCustom = new();
    readonly Dictionary<string, User> _byName = new(StringComparer.OrdinalIgnoreCase);

    public User Find(string userId) => userId != null && _byId.TryGetValue(userId, out var u) ? u : null;

    // POST /v2/account/authenticate/{device|custom}?create=&username=  (basic auth: server key)
    public async Task<IResult> Authenticate(HttpContext c, string kind)
    {
        if (!ServerKeyOk(c)) return Http.Error(401, 16, "Server key invalid");
        var body = J.Parse(await Http.Body(c));
        string id = J.Str(body, "id");
        string what = kind == "device" ? "Device ID" : "Custom ID";
        if (string.IsNullOrEmpty(id)) return Http.Error(400, 3, $"{what} is required.");
        // This stub only caps the id at 128 characters, unlike Nakama, which refuses a device id
        // outside 10-128 bytes and a custom id outside 6-128 bytes.
        if (id.Length > 128) return Http.Error(400, 3, $"{what} invalid, must be 1-128 bytes.");
        bool create = !string.Equals(c.Request.Query["create"], "false", StringComparison.OrdinalIgnoreCase);
        string username = c.Request.Query["username"];
        if (string.IsNullOrEmpty(username)) username = null;
        if (username != null && (username.Length > 128 || username.Any(char.IsControl)))
            return Http.Error(400, 3, "Username invalid, no spaces or control characters allowed.");

        lock (hub.Gate)
        {
            var byKind = kind == "device" ? _byDevice : _byCustom;
            if (byKind.TryGetValue(id, out var user)) return Session(user, created: false);
            if (!create) return Http.Error(404, 5, "User account not found.");

            // The id is derived from the auth id, so a restarted stand-in gives the same account back.
            string uid = NameUuid(kind + ":" + id);
            bool created = false;
            if (!_byId.TryGetValue(uid, out user))
            {
                if (username != null && _byName.ContainsKey(username))
                    return Http.Error(409, 6, "Username is already in use.");
                // A new account's id here is NameUuid of the kind and the auth id, unlike Nakama,
                // which gives each new account a random UUID.
                user = Add(uid, username ?? GeneratedName(uid));
                created = true;
            }
            if (kind == "device") user.DeviceId = id; else user.CustomId = id;
            byKind[id] = user;
            Hub.Log($"auth {kind} '{id}' -> {user.Username} ({user.Id}){(created ? " created" : "")}");
            return Session(user, created);
        }
    }

    // POST /v2/account/session/refresh {token: refresh token}  (basic auth: server key)
    public async Task<IResult> Refresh(HttpContext c)
    {
        if (!ServerKeyOk(c)) return Http.Error(401, 16, "Server key invalid");
        string token = J.Str(J.Parse(await Http.Body(c)), "token");
        if (string.IsNullOrEmpty(token)) return Http.Error(400, 3, "Refresh token is required.");
        lock (hub.Gate)
        {
            var user = Verify(token, refresh: true);
            return user == null ? Http.Error(401, 16, "Refresh token invalid or expired.") : Session(user, created: false);
        }
    }

    // GET /v2/account  (bearer session)
    public IResult Account(HttpContext c)
    {
        lock (hub.Gate)
        {
            var user = FromBearer(c);
            if (user == null) return Http.Error(401, 16, "Auth token invalid");
            string time = user.Created.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // The wallet is always the fixed string "{}" in this stub, unlike Nakama, which
            // returns the account's stored wallet as a JSON string.
            var account = new JsonObject
            {
                ["user"] = new JsonObject
                {
                    ["id"] = user.Id, ["username"] = user.Username, ["lang_tag"] = "en",
                    ["online"] = hub.Realtime.IsOnline(user.Id), ["create_time"] = time, ["update_time"] = time,
                },
                ["wallet"] = "{}",
                ["devices"] = user.DeviceId == null ? new JsonArray() : new JsonArray(new JsonObject { ["id"] = user.DeviceId }),
            };
            if (user.CustomId != null) account["custom_id"] = user.CustomId;
            return Http.Json(account);
        }
    }

    public User FromBearer(HttpContext c)
    {
        string header = c.Request.Headers.Authorization;
        return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? Verify(header[7..].Trim(), refresh: false) : null;
    }

    bool ServerKeyOk(HttpContext c)
    {
        string header = c.Request.Headers.Authorization;
        if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            int colon = pair.IndexOf(':');
            return (colon < 0 ? pair : pair[..colon]) == hub.S.ServerKey;
        }
        catch (FormatException) { return false; }
    }

    IResult Session(User user, bool created) => Http.Json(new JsonObject
    {
        ["created"] = created, ["token"] = Issue(user, refresh: false), ["refresh_token"] = Issue(user, refresh: true),
    });

    User Add(string uid, string username)
    {
        var user = new User { Id = uid, Username = username };
        _byId[uid] = user;
        _byName[username] = user;
        return user;
    }

    // ---- tokens: header.payload.signature, base64url, HS256; payload {tid, uid, usn, exp, iat} ----

    string Issue(User user, bool refresh)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["tid"] = Guid.NewGuid().ToString(), ["uid"] = user.Id, ["usn"] = user.Username,
            ["exp"] = now + (refresh ? hub.S.RefreshExpirySec : hub.S.TokenExpirySec), ["iat"] = now,
        };
        string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(J.Write(payload)));
        return head + "." + Sign(head, refresh);
    }

    /// <summary>The user a valid, unexpired token names; one unknown to this process (restarted) is restored from its claims.</summary>
    public User Verify(string token, bool refresh)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || Sign(parts[0] + "." + parts[1], refresh) != parts[2]) return null;
        JsonObject claims;
        try { claims = J.Parse(Encoding.UTF8.GetString(Unb64(parts[1]))); } catch (FormatException) { return null; }
        string uid = J.Str(claims, "uid"), usn = J.Str(claims, "usn");
        if (uid == null || usn == null || (J.Num(claims, "exp") ?? 0) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return Find(uid) ?? Add(uid, _byName.ContainsKey(usn) ? GeneratedName(uid) : usn);
    }

    string Sign(string head, bool refresh)
    {
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(refresh ? hub.S.RefreshKey : hub.S.TokenKey));
        return B64(mac.ComputeHash(Encoding.UTF8.GetBytes(head)));
    }

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] Unb64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
    }

    static byte[] Hash(string s) => SHA1.HashData(Encoding.UTF8.GetBytes(s));

    static string NameUuid(string name)
    {
        var b = Hash(name)[..16];
        b[6] = (byte)((b[6] & 0x0F) | 0x50);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        string h = Convert.ToHexString(b).ToLowerInvariant();
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    // Nakama gives a new account without a username ten random letters; here they come from the user id.
    string GeneratedName(string uid)
    {
        const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        for (int n = 0; ; n++)
        {
            var h = Hash(uid + "#" + n);
            string name = new(h.Take(10).Select(x => letters[x % letters.Length]).ToArray());
            if (!_byName.ContainsKey(name)) return name;
        }
    }
}
