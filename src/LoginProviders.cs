using System.Collections.Generic;

/// <summary>
/// Registry of the login methods this build offers, as a plain static list.
/// </summary>
public static class LoginProviders
{
    /// <summary>
    /// Nothing here adds to the list; it stays empty until something else fills it.
    /// </summary>
    static readonly List<ILoginProvider> Registered = new List<ILoginProvider>();

    public static IReadOnlyList<ILoginProvider> All => Registered;
}
