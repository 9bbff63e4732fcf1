using System.Collections.Generic;

/// <summary>
/// Display metadata per server tier key, for the hex badge and profile chip.
/// Titles live on the server (TierDto.Label); this holds only the built-in keys and
/// fallback labels. Ordered lowest to highest, which is also the provisional ladder.
/// </summary>
public static class TierPresentation
{
    public const string Noob = "noob";
    public const string Pro = "pro";
    public const string Legend = "legend";
    public const string Titan = "titan";

    /// <summary>How many tiers the built-in ladder has.</summary>
    public static int Count { get { return Keys.Length; } }

    private static readonly string[] Keys = { Noob, Pro, Legend, Titan };

    /// <summary>Used only until the server catalogue arrives, then replaced.</summary>
    private static readonly string[] Labels = { "Noob", "Pro", "Legend", "Titan" };

    /// <summary>0-based rank within the known ladder, 0 for Noob.</summary>
    public static int RankOf(string tierKey)
    {
        // A null or empty key ranks as Noob, the same as an unknown key, so rank 0 covers both
        // cases.
        if (string.IsNullOrEmpty(tierKey)) return 0;

        // Prefer the ladder the server actually handed over.
        List<TierDto> tiers = ProgressionConfig.Tiers;
        // The server's list order decides the rank, so a server ladder with a different order or
        // length overrides the built-in one.
        if (tiers != null)
        {
            for (int i = 0; i < tiers.Count; i++)
                if (tiers[i] != null && tiers[i].Key == tierKey) return i;
        }

        for (int i = 0; i < Keys.Length; i++)
            if (Keys[i] == tierKey) return i;
        return 0;
    }

    /// <summary>
    /// Readable label: the server's own string when the catalogue has loaded,
    /// the canonical English name otherwise, the raw key as a last resort.
    /// Keys remain canonical in the DB and in logs, so this must never be
    /// substituted for the key on the wire.
    /// </summary>
    public static string LabelFor(string tierKey)
    {
        if (string.IsNullOrEmpty(tierKey)) return string.Empty;

        List<TierDto> tiers = ProgressionConfig.Tiers;
        if (tiers != null)
        {
            for (int i = 0; i < tiers.Count; i++)
                if (tiers[i] != null && tiers[i].Key == tierKey
                    && !string.IsNullOrEmpty(tiers[i].Label)) return tiers[i].Label;
        }

        for (int i = 0; i < Keys.Length; i++)
            if (Keys[i] == tierKey) return Labels[i];
        // An unknown key is shown as-is, for example "mythic" displays as "mythic".
        return tierKey;
    }

    /// <summary>Minimum raw points for a tier. 0 when unknown.</summary>
    public static long MinPointsFor(string tierKey)
    {
        // There is no built-in fallback here: before the server catalogue loads, every tier
        // reports 0.
        List<TierDto> tiers = ProgressionConfig.Tiers;
        if (tiers == null || string.IsNullOrEmpty(tierKey)) return 0;
        for (int i = 0; i < tiers.Count; i++)
            if (tiers[i] != null && tiers[i].Key == tierKey) return tiers[i].MinPoints;
        return 0;
    }
}
