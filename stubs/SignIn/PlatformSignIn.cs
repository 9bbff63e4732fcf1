// Stand-in for the platform sign-in services the game offers (Google Play Games, Sign in with Apple, Facebook Login):
// each signs in the one account of that service on this device (an id made on first use and kept in PlayerPrefs) and
// hands back its token, which the account service stand-in takes as that service's user id.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace SignIn
{
    public sealed class PlatformSignIn : ILoginProvider
    {
        /// <summary>The sign-ins this build offers, by the provider keys the account service knows.</summary>
        public static readonly PlatformSignIn[] Offered = { new PlatformSignIn("google_play"), new PlatformSignIn("apple"), new PlatformSignIn("facebook") };

        public PlatformSignIn(string providerKey) { ProviderKey = providerKey; }

        public string ProviderKey { get; }

        public bool IsAvailable => true;

        public Task<SocialCredential> SignInAsync()
        {
            string key = "signin." + ProviderKey + ".account";
            if (!PlayerPrefs.HasKey(key))
            {
                PlayerPrefs.SetString(key, Guid.NewGuid().ToString("N"));
                PlayerPrefs.Save();
            }
            return Task.FromResult(new SocialCredential { Provider = ProviderKey, Token = PlayerPrefs.GetString(key) });
        }
    }
}
