/// <summary>Helpers for <see cref="GameMode"/>.</summary>
public static class GameModeExtensions
{
    /// <summary>
    /// What the server calls this mode ("1v1", "2v2", "5v5", "FFA"); null for Solo.
    /// </summary>
    public static string ToModeKey(this GameMode mode)
    {
        // Each key here must match a case in FromModeKey below, or a key read back from the server
        // turns into Solo instead of its mode.
        switch (mode)
        {
            case GameMode.OneVsOne: return "1v1";
            case GameMode.TwoVsTwo: return "2v2";
            case GameMode.FiveVsFive: return "5v5";
            case GameMode.FreeForAll: return "FFA";
            default: return null;
        }
    }

    /// <summary>
    /// Players on one side: FreeForAll gives 1 because every player stands alone, and Solo plus any
    /// mode without a case also give 1 through the default.
    /// </summary>
    public static int TeamSize(this GameMode mode)
    {
        switch (mode)
        {
            case GameMode.OneVsOne: return 1;
            case GameMode.TwoVsTwo: return 2;
            case GameMode.FiveVsFive: return 5;
            case GameMode.FreeForAll: return 1;
            default: return 1;
        }
    }

    /// <summary>Total players in a match of this mode.</summary>
    public static int PlayerCount(this GameMode mode)
    {
        // This is not always TeamSize times two: OneVsOne gives 2 = 1 × 2 and FiveVsFive gives 10
        // = 5 × 2, but FreeForAll gives 4 with a TeamSize of 1.
        switch (mode)
        {
            case GameMode.OneVsOne: return 2;
            case GameMode.TwoVsTwo: return 4;
            case GameMode.FiveVsFive: return 10;
            case GameMode.FreeForAll: return 4;
            default: return 1;
        }
    }

    /// <summary>True for every mode but Solo.</summary>
    public static bool IsOnline(this GameMode mode)
    {
        return mode != GameMode.Solo;
    }

    /// <summary>
    /// OneVsOne counts as a team mode even though its TeamSize is 1; only FreeForAll and Solo
    /// return false.
    /// </summary>
    public static bool IsTeamMode(this GameMode mode)
    {
        return mode == GameMode.OneVsOne || mode == GameMode.TwoVsTwo || mode == GameMode.FiveVsFive;
    }

    /// <summary>
    /// Follows TeamSize, so only TwoVsTwo (2) and FiveVsFive (5) return true; OneVsOne returns
    /// false even though IsTeamMode counts it.
    /// </summary>
    public static bool HasTeammates(this GameMode mode)
    {
        return mode.TeamSize() > 1;
    }

    /// <summary>
    /// FreeForAll is shown as "Individual" rather than its "FFA" key; a mode without a case falls
    /// back to its enum member name.
    /// </summary>
    public static string DisplayName(this GameMode mode)
    {
        switch (mode)
        {
            case GameMode.Solo: return "Solo Practice";
            case GameMode.OneVsOne: return "1v1";
            case GameMode.TwoVsTwo: return "2v2";
            case GameMode.FiveVsFive: return "5v5";
            case GameMode.FreeForAll: return "Individual";
            default: return mode.ToString();
        }
    }

    /// <summary>Inverse of <see cref="ToModeKey"/>; unknown or empty strings mean Solo.</summary>
    public static GameMode FromModeKey(this string key)
    {
        // A null key matches no case and also lands on the default, so it reads as Solo.
        switch (key)
        {
            case "1v1": return GameMode.OneVsOne;
            case "2v2": return GameMode.TwoVsTwo;
            case "5v5": return GameMode.FiveVsFive;
            case "FFA": return GameMode.FreeForAll;
            default: return GameMode.Solo;
        }
    }
}
