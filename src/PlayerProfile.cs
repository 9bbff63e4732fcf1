using System;

/// <summary>
/// Mirror of the profile returned by the Nakama profile RPCs (stats, gear, loadout).
/// </summary>
[Serializable]
public class PlayerProfile
{
    // Populated by NakamaProfileService from the response envelope, not from the
    // `profile` object itself.
    [NonSerialized] public string userId;
    /// <summary>
    /// NonSerialized keeps JsonUtility from reading or writing these fields, so they exist only on
    /// the client side.
    /// </summary>
    [NonSerialized] public string username;

    public int currency;
    public int coins;
    public int gems;          // server field name, kept so RPC JSON round-trips
    public int rank_points;   // server field name - ladder position within current rank
    /// <summary>
    /// Defaults to 1000 when the server's JSON has no mmr field.
    /// </summary>
    public double mmr = 1000.0;   // separate from rank_points
    public GearOwnership gear = new GearOwnership();
    public Loadout loadout = new Loadout();
    public ProfileStats stats = new ProfileStats();
}

/// <summary>
/// Which gear items the player owns. Field names match the server's JSON keys, so
/// JsonUtility round-trips them unchanged.
/// </summary>
[Serializable]
public class GearOwnership
{
    public bool glue_gloves;
    public bool double_jump_shoes;
    public bool dash;
    public bool invisible_cloak;
    public bool stamina_juice;
}

[Serializable]
public class Loadout
{
    public string skin = "default";   // cosmetic only
}

/// <summary>
/// Lifetime record for the player. matches = completed matches played; wins/losses split
/// those.
/// </summary>
[Serializable]
public class ProfileStats
{
    public int matches;
    public int wins;
    public int losses;
    /// <summary>
    /// Gives 0 for no matches instead of dividing by zero; e.g. 3 wins in 4 matches gives 0.75.
    /// </summary>
    public float WinRate => matches <= 0 ? 0f : (float)wins / matches;
}
