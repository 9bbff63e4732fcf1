using UnityEngine;

/// <summary>
/// Persisted form of the Laravel session: the Sanctum token plus the
/// identifiers that let Nakama sign in without asking the user anything.
/// </summary>
public static class LaravelSession
{
    private const string TokenPref = "laravel.token";
    private const string CustomIdPref = "laravel.customId";
    private const string UsernamePref = "laravel.username";
    private const string IsGuestPref = "laravel.isGuest";
    private const string UserIdPref = "laravel.userId";

    public static bool IsLoggedIn => !string.IsNullOrEmpty(Token);
    public static string Token => Get(TokenPref);
    public static string NakamaCustomId => Get(CustomIdPref);
    public static string Username => Get(UsernamePref);

    /// <summary>True until the guest is upgraded to a real account.</summary>
    public static bool IsGuest => Get(IsGuestPref) == "1";

    /// <summary>
    /// A missing or unparseable stored id reads as 0, the same value used for "no user".
    /// </summary>
    public static long UserId => long.TryParse(Get(UserIdPref), out var id) ? id : 0;

    public static void Save(AuthResponse auth)
    {
        if (auth == null) return;
        Set(TokenPref, auth.Token);
        Set(CustomIdPref, auth.NakamaCustomId);
        Set(UsernamePref, auth.User?.Username);
        // A response without a user stores a guest flag of "0" and clears the stored id.
        Set(IsGuestPref, auth.User != null && auth.User.IsGuest ? "1" : "0");
        Set(UserIdPref, auth.User != null ? auth.User.Id.ToString() : null);
        PlayerPrefs.Save();
    }

    public static void UpdateUser(UserDto user)
    {
        if (user == null) return;
        Set(UsernamePref, user.Username);
        Set(IsGuestPref, user.IsGuest ? "1" : "0");
        // Id 0 is treated as "not supplied", so a partial user object never wipes the stored id.
        if (user.Id != 0) Set(UserIdPref, user.Id.ToString());
        PlayerPrefs.Save();
    }

    public static void Clear()
    {
        PlayerPrefs.DeleteKey(Key(TokenPref));
        PlayerPrefs.DeleteKey(Key(CustomIdPref));
        PlayerPrefs.DeleteKey(Key(UsernamePref));
        PlayerPrefs.DeleteKey(Key(IsGuestPref));
        PlayerPrefs.DeleteKey(Key(UserIdPref));
        PlayerPrefs.Save();
        // Drop the cached balance with the session, so signing in as a
        // different account doesn't briefly show the previous one's coins.
        Wallet.ClearServerCache();
    }

    // Scoped through NakamaConnection, so switching between backends never
    // presents one backend's token to the other.
    private static string Key(string pref) => NakamaConnection.Instance.Scoped(pref);

    /// <summary>
    /// Missing keys read as empty strings, so IsLoggedIn is false and IsGuest false until something
    /// is saved.
    /// </summary>
    private static string Get(string pref) => PlayerPrefs.GetString(Key(pref), string.Empty);

    /// <summary>
    /// Null is stored as an empty string, which Get treats the same as a missing key.
    /// </summary>
    private static void Set(string pref, string value) => PlayerPrefs.SetString(Key(pref), value ?? string.Empty);
}
