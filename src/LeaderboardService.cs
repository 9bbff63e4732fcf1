using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Exposes the leaderboards across Laravel REST. Independent of Nakama's
/// leaderboard RPC and realtime multiplayer.
/// </summary>
public static class LeaderboardService
{
    public const string ScopeGlobal = "global";
    public const string ScopeRegion = "region";
    public const string ScopeFriends = "friends";

    public const string WindowSeason = "season";
    public const string WindowToday = "today";
    public const string WindowWeek = "week";
    public const string WindowMonth = "month";
    public const string WindowAll = "all";

    /// <summary>Regional scope requested by an account with no country set.</summary>
    public const string CodeRegionUnknown = "region_unknown";

    /// <summary>Friends scope against a backend without a friend system yet.</summary>
    public const string CodeFriendsUnavailable = "friends_unavailable";

    /// <summary>An explicit season that doesn't exist on the server.</summary>
    public const string CodeInvalidSeason = "invalid_season";

    /// <summary>No Laravel session - the leaderboard is an account feature.</summary>
    public const string CodeNotSignedIn = "not_signed_in";

    /// <summary>
    /// No backend address was ever supplied - <see cref="LaravelApi.Configure"/>
    /// has not been called. Distinct from a connection failure: nothing was
    /// attempted.
    /// </summary>
    public const string CodeNotConfigured = "not_configured";

    /// <summary>Whether a window aggregates season points at all.</summary>
    public static bool WindowHasPoints(string window) => window == WindowSeason;

    public static async Task<ApiResult<LeaderboardResponse>> FetchAsync(
        string scope = ScopeGlobal, string window = WindowSeason, int page = 1,
        string region = null, string season = null)
    {
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning("LeaderboardService: LaravelApi.Configure has not been called, so "
                             + "no request can be made. It is called from LoginScreen on "
                             + "sign-in and from HomeManager.ValidateSessionAsync on resume "
                             + "- a screen reached without passing through either will "
                             + "land here.");
            return ApiResult<LeaderboardResponse>.Fail(CodeNotConfigured,
                "Leaderboard unavailable right now.");
        }

        if (!LaravelSession.IsLoggedIn)
            return ApiResult<LeaderboardResponse>.Fail(CodeNotSignedIn,
                "Sign in to see the leaderboard.");

        // A window passed with the friends scope is overridden here, before the query is built.
        if (scope == ScopeFriends)
            window = WindowSeason;   // the friend board is season-only

        var path =
            $"/leaderboards?scope={scope}&window={window}&page={Mathf.Max(1, page)}";

        if (!string.IsNullOrEmpty(region)) path += $"&region={UnityWebRequest.EscapeURL(region)}";
        if (!string.IsNullOrEmpty(season)) path += $"&season={UnityWebRequest.EscapeURL(season)}";

        try
        {
            return ApiResult<LeaderboardResponse>.Success(await LaravelApi.GetAsync<LeaderboardResponse>(path));
        }
        catch (LaravelApiException e)
        {
            // Failures come back as results, never exceptions, so callers branch on the code
            // rather than catching.
            return ApiResult<LeaderboardResponse>.Fail(e.Code, MessageFor(e));
        }
    }

    private static string MessageFor(LaravelApiException e)
    {
        switch (e.Code)
        {
            case CodeRegionUnknown:      return "Set your country in your profile to see the regional board.";
            case CodeFriendsUnavailable: return "Friend leaderboards aren't available yet.";
            case CodeInvalidSeason:      return "That season doesn't exist.";
            case "connection_failed":    return "Couldn't reach the server. Check your connection.";
            default:
                Debug.LogWarning($"LeaderboardService: {e.Code} ({e.StatusCode}) - {e.Message}");
                return string.IsNullOrEmpty(e.Message) ? "Couldn't load the leaderboard." : e.Message;
        }
    }
}
