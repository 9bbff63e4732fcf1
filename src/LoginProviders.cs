using System.Collections.Generic;

/// <summary>
/// Registry of the login methods this build offers, as a plain static list.
/// </summary>
public static class LoginProviders
{
    /// <summary>
    /// Filled by the start through <see cref="Register"/> with the sign-ins the build offers.
    /// </summary>
    static readonly List<ILoginProvider> Registered = new List<ILoginProvider>();

    public static IReadOnlyList<ILoginProvider> All => Registered;

    /// <summary>Offers a sign-in; registering a provider key again replaces the earlier one.</summary>
    public static void Register(ILoginProvider provider)
    {
        Registered.RemoveAll(p => p.ProviderKey == provider.ProviderKey);
        Registered.Add(provider);
    }
}
