// Stand-in for the game's account service (REST, in memory): the JSON shapes of its answers, snake_case as the
// client's DTOs (LaravelApiException.cs) read them, and the reading of request bodies.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AccountServer;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static object Wallet(Account a) => new { coins = a.Coins, diamonds = a.Diamonds };

    public static object Stats(Account a) => new
    {
        wins = a.Matches.Count(m => m.Outcome == "win"),
        losses = a.Matches.Count(m => m.Outcome != "win"),
        current_streak = a.CurrentStreak,
        best_streak = a.BestStreak,
    };

    public static object Progression(Account a)
    {
        int level = Tables.LevelOf(a.Xp);
        return new
        {
            season = Tables.Season,
            points = a.Points,
            tier = Tables.TierOf(a.Points),
            xp = a.Xp,
            level,
            next_level_xp = level < Tables.MaxLevel ? Tables.Levels[level] : (long?) null,
            ranked = a.Ranked,
        };
    }

    public static object User(Account a) => new
    {
        id = a.Id,
        username = a.Username,
        account_code = a.AccountCode,
        joined_at = a.JoinedAt,
        country = a.Country,
        region = a.Region,
        is_guest = a.IsGuest,
        is_verified = a.Verified,
        linked_providers = a.Providers,
        stats = Stats(a),
        progression = Progression(a),
    };

    public static object Auth(Store s, Account a, string? devCode = null) => new
    {
        token = s.IssueToken(a),
        nakama_custom_id = "lv_" + a.Id,
        user = User(a),
        dev_code = devCode,
    };

    public static object Card(Account a) => new
    {
        id = a.Id,
        username = a.Username,
        account_code = a.AccountCode,
        country = a.Country,
        region = a.Region,
        tier = Tables.TierOf(a.Points),
        points = a.Points,
        level = Tables.LevelOf(a.Xp),
    };

    public static object Match(MatchRecord m) => new
    {
        match_id = m.MatchId, mode = m.Mode, outcome = m.Outcome,
        points_delta = m.PointsDelta, xp_delta = m.XpDelta, finished_at = m.FinishedAt,
    };

    // ---- request bodies

    public static async Task<JsonObject> ReadBody(HttpContext ctx)
    {
        if (ctx.Request.ContentLength == 0) return new JsonObject();
        using var reader = new StreamReader(ctx.Request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        try
        {
            return JsonNode.Parse(text) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new ApiError(400, "bad_request", "The body is not a JSON object.");
        }
    }

    public static string? Str(this JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : body[key]?.ToJsonString();

    /// <summary>A whole number, 0 when absent; anything else is a 422 on that field.</summary>
    public static long Long(this JsonObject body, string key)
    {
        var node = body[key];
        if (node == null) return 0;
        if (node is JsonValue v && v.TryGetValue<long>(out var n)) return n;
        throw ApiError.Field(key, $"The {key.Replace('_', ' ')} must be an integer.");
    }
}
