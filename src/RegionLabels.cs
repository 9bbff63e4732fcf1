/// <summary>
/// Human-readable labels for region codes. The raw codes ("NA", "EU", ...) are
/// short and unclear on their own; every UI surface shows the label while the
/// wire keeps sending the code.
/// </summary>
public static class RegionLabels
{
    /// <summary>
    /// Written in upper case so they match the ToUpperInvariant result used by LabelFor.
    /// </summary>
    public const string NA = "NA";
    public const string LATAM = "LATAM";
    public const string EU = "EU";
    public const string MENA = "MENA";
    public const string APAC = "APAC";

    /// <summary>Display name for a region code; unknown codes pass through unchanged.</summary>
    public static string LabelFor(string region)
    {
        // Null and empty both return an empty string, never null.
        if (string.IsNullOrEmpty(region)) return string.Empty;
        // Case-insensitive match; unknown codes still pass through with their
        // original casing.
        switch (region.ToUpperInvariant())
        {
            // Example: "eu" or "Eu" becomes "EU" after upper-casing and maps to "Europe".
            case NA: return "North America";
            case LATAM: return "Latin America";
            case EU: return "Europe";
            case MENA: return "Middle East & Africa";
            case APAC: return "Asia-Pacific";
            // Returns the input string itself, not the upper-cased copy, so "xx" stays "xx".
            default: return region;
        }
    }
}
