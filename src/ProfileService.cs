using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Reads and writes the signed-in player's profile on the server (GET /me, PATCH /me) and keeps the most recent copy
/// for the screens that show it.
/// </summary>
public static class ProfileService
{
    public const string CodeNotSignedIn   = "not_signed_in";
    public const string CodeNotConfigured = "not_configured";

    /// <summary>The most recent profile the server sent us, so screens that opened before the fetch landed can show it
    /// too. Cleared on sign-out.</summary>
    public static UserDto Last { get; private set; }

    public static event Action<UserDto> Updated;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlayMode()
    {
        Last    = null;
        Updated = null;
    }

    // -------- current player (GET /me) --------

    /// <summary>Re-reads the signed-in player's row. Returns the last known profile when signed out, when the
    /// response carries no user, or when the request fails.</summary>
    public static async Task<UserDto> RefreshAsync()
    {
        // Signed out or unconfigured returns the cached profile, which may be null, and no request
        // is made.
        if (!LaravelApi.IsConfigured || !LaravelSession.IsLoggedIn) return Last;

        try
        {
            var me   = await LaravelApi.GetAsync<MeResponse>("/me");
            var user = me?.User;
            if (user == null) return Last;

            // Fill stats and progression from the response when the row itself lacks them.
            user.Stats       ??= me.Stats;
            user.Progression ??= me.Progression;
            // The wallet sent with /me is applied before the profile is published, so listeners
            // see a balance that matches it.
            if (me.Wallet != null) WalletService.Apply(me.Wallet);

            Publish(user);
            return user;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"ProfileService: /me failed ({e.Message}).");
            return Last;
        }
    }

    /// <summary>Forget the cached profile (called on sign-out).</summary>
    public static void Clear() => Last = null;

    /// <summary>Publishes a profile that arrived attached to another response (purchase). A null user means the
    /// mutation refused to report one and the last known profile is left alone.</summary>
    public static void Publish(UserDto user)
    {
        if (user == null) return;
        Last = user;
        Updated?.Invoke(user);
    }

    /// <summary>PATCH /me - either field may be null, meaning "leave that one alone"; only the given fields are sent.</summary>
    public static async Task<ApiResult<UserDto>> UpdateAsync(string username = null, string country = null)
    {
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning("ProfileService: LaravelApi.Configure has not been called, so the profile cannot be saved.");
            return ApiResult<UserDto>.Fail(CodeNotConfigured, "Profile unavailable right now.");
        }
        if (!LaravelSession.IsLoggedIn) return ApiResult<UserDto>.Fail(CodeNotSignedIn, "Sign in to edit your profile.");
        // Both fields null is refused without a request.
        if (username == null && country == null) return ApiResult<UserDto>.Fail("nothing_to_do", "Nothing to save.");

        try
        {
            ProfileResponse response;
            // One anonymous object per field combination, so a field left null is left out of the
            // body rather than sent as null and cleared.
            if (username != null && country != null) response = await LaravelApi.PatchAsync<object, ProfileResponse>("/me", new { username, country });
            else if (username != null)               response = await LaravelApi.PatchAsync<object, ProfileResponse>("/me", new { username });
            else                                     response = await LaravelApi.PatchAsync<object, ProfileResponse>("/me", new { country });

            var user = response?.User;
            if (user != null)
            {
                LaravelSession.UpdateUser(user);
                Publish(user);
            }
            // Success can carry a null user when the response had none; in that case the session
            // and cache are left unchanged.
            return ApiResult<UserDto>.Success(user);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<UserDto>.Fail(e.Code, MessageFor(e));
        }
    }

    /// <summary>PATCH /me with just the country - null clears it back to "no flag".</summary>
    public static Task<ApiResult<UserDto>> SetCountryAsync(string countryCode) => UpdateAsync(country: countryCode);

    /// <summary>PATCH /me with just the name.</summary>
    public static Task<ApiResult<UserDto>> SetUsernameAsync(string username) => UpdateAsync(username: username);

    static string MessageFor(LaravelApiException e)
    {
        // A 422 is a validation error and its server message is shown to the player as it is.
        if (e.StatusCode == 422 && !string.IsNullOrEmpty(e.Message)) return e.Message;
        if (e.Code == "connection_failed") return "Couldn't reach the server. Check your connection.";
        // Anything else is ours to investigate, not the player's to read - log it so the status code travels with
        // the report instead of being lost to a generic string.
        Debug.LogWarning($"ProfileService: {e.Code} ({e.StatusCode}) - {e.Message}");
        return !string.IsNullOrEmpty(e.Message) ? e.Message : "Couldn't save your profile.";
    }

    [Serializable] class ProfileResponse { public UserDto User; }
}
