using System.Threading.Tasks;

/// <summary>A social sign-in method listed in <see cref="LoginProviders"/>.</summary>
public interface ILoginProvider
{
    /// <summary>The provider key the account service knows ("google_play", "apple", "facebook").</summary>
    string ProviderKey { get; }

    /// <summary>True when this sign-in can be launched on this build right now.</summary>
    bool IsAvailable { get; }

    /// <summary>Runs the provider's sign-in and returns the token the account service verifies.</summary>
    Task<SocialCredential> SignInAsync();
}
