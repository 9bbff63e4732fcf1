using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Friends, requests and search against the Laravel API. Stateless, like
/// LeaderboardService: failures come back as an ApiResult, and the session is
/// deliberately NOT cleared on failure.
/// </summary>
public static class FriendService
{
    /// <summary>
    /// These codes are compared with LaravelApiException.Code in MessageFor; not_signed_in and
    /// not_configured also come from GuardCode.
    /// </summary>
    public const string CodeTargetRequired  = "target_required";
    public const string CodePlayerNotFound  = "player_not_found";
    public const string CodeNotSignedIn     = "not_signed_in";
    public const string CodeNotConfigured   = "not_configured";

    /// <summary>
    /// Goes through GetAsync, so when signed out it uses GetAsync's message, as RequestsAsync does.
    /// </summary>
    public static Task<ApiResult<FriendsResponse>> ListAsync()
        => GetAsync<FriendsResponse>("/friends", "Couldn't load your friends.");

    public static Task<ApiResult<FriendRequestsResponse>> RequestsAsync()
        => GetAsync<FriendRequestsResponse>("/friends/requests", "Couldn't load friend requests.");

    public static Task<ApiResult<FriendSearchResponse>> SearchAsync(string query)
    {
        // Null counts as empty, so it fails the length check below.
        string trimmed = query == null ? string.Empty : query.Trim();

        // A too-short query never costs a round trip just to be rejected.
        if (trimmed.Length < 2)
            return Task.FromResult(ApiResult<FriendSearchResponse>.Fail(
                "query_too_short", "Type at least two characters."));

        // The query is trimmed and escaped, so spaces, & or # in a name stay inside q; for
        // example, "  ab " is sent as "ab".
        return GetAsync<FriendSearchResponse>(
            "/friends/search?q=" + UnityWebRequest.EscapeURL(trimmed),
            "Couldn't search for players.");
    }

    /// <summary>
    /// Account code and username share this box, so it is told apart before
    /// sending rather than left for the server to guess.
    /// </summary>
    public static async Task<ApiResult<FriendRequestCreatedDto>> AddAsync(
        string accountCode = null, string username = null)
    {
        string guard = GuardCode();
        if (guard != null)
            return ApiResult<FriendRequestCreatedDto>.Fail(guard, GuardMessage(guard, "Sign in to add friends."));

        object body;
        // When both are given, the account code wins and the username is ignored.
        if (!string.IsNullOrWhiteSpace(accountCode))
            body = new { account_code = accountCode.Trim() };
        else if (!string.IsNullOrWhiteSpace(username))
            body = new { username = username.Trim() };
        else
            return ApiResult<FriendRequestCreatedDto>.Fail(CodeTargetRequired, "Enter a code or a name.");

        try
        {
            // The body uses the snake_case field names account_code and username.
            var created = await LaravelApi.PostAsync<object, FriendRequestCreatedDto>("/friends/requests", body);
            return ApiResult<FriendRequestCreatedDto>.Success(created);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<FriendRequestCreatedDto>.Fail(e.Code, MessageFor(e, "Couldn't send that request."));
        }
    }

    public static async Task<ApiResult<bool>> AcceptAsync(long friendshipId)
    {
        string guard = GuardCode();
        if (guard != null)
            return ApiResult<bool>.Fail(guard, GuardMessage(guard, "Sign in to accept requests."));

        try
        {
            // The id goes into the path as given; nothing here checks that it is positive.
            await LaravelApi.PostAsync<object>($"/friends/requests/{friendshipId}/accept");
            return ApiResult<bool>.Success(true);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<bool>.Fail(e.Code, MessageFor(e, "Couldn't accept that request."));
        }
    }

    /// <summary>Removes the friendship or declines the pending request.</summary>
    public static async Task<ApiResult<bool>> RemoveAsync(long friendshipId)
    {
        string guard = GuardCode();
        if (guard != null)
            return ApiResult<bool>.Fail(guard, GuardMessage(guard, "Sign in first."));

        try
        {
            await LaravelApi.DeleteAsync($"/friends/{friendshipId}");
            return ApiResult<bool>.Success(true);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<bool>.Fail(e.Code, MessageFor(e, "Couldn't remove that friend."));
        }
    }

    // -------------------------------------------------------------- internals

    /// <summary>
    /// Runs before any async work so UI can show a reason immediately rather
    /// than after a guaranteed network round trip.
    /// </summary>
    static string GuardCode()
    {
        // A forgotten Configure shows itself through this warning instead of
        // presenting as "not signed in".
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning("FriendService: LaravelApi.Configure has not been called, so no request " +
                             "can be made. It is called from LoginScreen on sign-in and from " +
                             "HomeManager.ValidateSessionAsync on resume.");
            return CodeNotConfigured;
        }

        // Null means the call may proceed; every caller tests for non-null before doing any work.
        return LaravelSession.IsLoggedIn ? null : CodeNotSignedIn;
    }

    static string GuardMessage(string code, string signedOutMessage)
        => code == CodeNotConfigured ? "Friends unavailable right now." : signedOutMessage;

    static async Task<ApiResult<T>> GetAsync<T>(string path, string fallbackMessage)
    {
        string guard = GuardCode();
        if (guard != null)
            return ApiResult<T>.Fail(guard, GuardMessage(guard, "Sign in to see your friends."));

        try
        {
            return ApiResult<T>.Success(await LaravelApi.GetAsync<T>(path));
        }
        catch (LaravelApiException e)
        {
            return ApiResult<T>.Fail(e.Code, MessageFor(e, fallbackMessage));
        }
    }

    static string MessageFor(LaravelApiException e, string fallback)
    {
        switch (e.Code)
        {
            case CodePlayerNotFound:           return "No player with that code or name.";
            case CodeTargetRequired:           return "Enter a code or a name.";
            case "connection_failed":          return "Couldn't reach the server. Check your connection.";
        }

        // Unlike EmailAuthService, any non-empty server message is shown as is, including on 422
        // and 429; only an empty message is logged.
        if (!string.IsNullOrEmpty(e.Message)) return e.Message;

        Debug.LogWarning($"FriendService: {e.Code} ({e.StatusCode}).");
        return fallback;
    }
}
