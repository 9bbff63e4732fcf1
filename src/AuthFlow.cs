using System;
using System.Linq;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// Shared driver behind both login screens: runs a sign-in, exchanges it for a website
/// token, connects to Nakama, and leaves the result in <see cref="LaravelSession"/>.
///
/// Held as one class rather than duplicated in each screen because the two screens share an
/// identical backend path and only the picture differs. A screen should be replaceable by
/// design language alone, so it must not own any of this.
///
/// Exposed as events rather than returned values so a screen can show progress and failure
/// without knowing anything about the Nakama or Laravel layers.
/// </summary>
public static class AuthFlow
{
    /// <summary>Progress and error text a screen should mirror.</summary>
    public static event Action<string> StatusChanged;

    /// <summary>True while a sign-in is in flight. Screens bind buttons to this.</summary>
    public static event Action<bool> BusyChanged;

    /// <summary>A sign-in finished and Nakama is connected.</summary>
    public static event Action Completed;

    /// <summary>True between a click and the flow resolving, successfully or not.</summary>
    public static bool IsBusy { get; private set; }

    /// <summary>Asset the matchmaking layer already uses; login is not a second source of truth.</summary>
    public static OnlineConfig Config
    {
        get
        {
            // This is null when there is no NetworkManager or no MatchmakingService on it; that
            // null goes to Configure and ConnectAsync.
            return NetworkManager.singleton != null
                ? NetworkManager.singleton.GetComponent<MatchmakingService>()?.Config
                : null;
        }
    }

    /// <summary>Points the REST client at the configured website backend.</summary>
    public static void ConfigureApi()
    {
        LaravelApi.Configure(Config);
    }

    /// <summary>
    /// Runs one sign-in flow, ignoring the call while another is in flight. API errors are
    /// shown as they come; anything else shows a generic message and is logged.
    /// </summary>
    public static async Task RunAsync(Func<Task> flow)
    {
        // This check and the flag are not atomic, but Unity runs these calls on the main thread,
        // so a second click in the same flow returns here.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        BusyChanged?.Invoke(true);
        // The previous error is cleared at the start, so a failure message never lingers into a
        // retry.
        SetStatus(string.Empty);

        try
        {
            await flow();
        }
        catch (LaravelApiException e)
        {
            SetStatus(e.Message);
        }
        catch (Exception e)
        {
            // Other exceptions, including the game-server connection failure from
            // CompleteSignInAsync, show only this generic text, while the detail goes to the log.
            SetStatus("Something went wrong. Please try again.");
            Debug.LogError(string.Format("AuthFlow: {0}", e));
        }
        finally
        {
            // The busy flag is reset in finally so a thrown flow never leaves the sign-in buttons
            // disabled.
            IsBusy = false;
            BusyChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Continues as a guest on this device, which is the no-cost path and the one new
    /// players should meet first.
    /// </summary>
    public static async Task GuestAsync()
    {
        SetStatus("Signing you in...");
        ConfigureApi();

        string deviceId = NakamaConnection.Instance.GetOrCreateDeviceId();
        AuthResponse auth = await LaravelApi.PostAsync<object, AuthResponse>(
            "/auth/guest",
            new { device_id = deviceId });

        await CompleteSignInAsync(auth);
    }

    /// <summary>
    /// Signs in with a social provider. Screens should only offer providers for which
    /// <see cref="IsProviderAvailable"/> returns true.
    /// </summary>
    public static async Task SocialAsync(string providerKey)
    {
        ILoginProvider provider = LoginProviders.All
            .FirstOrDefault(p => p.ProviderKey == providerKey);
        // An unknown provider key returns silently, with no status text.
        if (provider == null)
        {
            return;
        }

        // The provider sign-in runs before "Signing you in..." is shown, so no status appears
        // while the provider UI is open.
        SocialCredential credential = await provider.SignInAsync();

        SetStatus("Signing you in...");
        ConfigureApi();

        AuthResponse auth = await LaravelApi.PostAsync<object, AuthResponse>(
            "/auth/social",
            new { provider = credential.Provider, token = credential.Token });

        await CompleteSignInAsync(auth);
    }

    /// <summary>
    /// True when a sign-in for <paramref name="providerKey"/> can actually be launched on
    /// this build right now. Lets a screen decide button interactivity without holding a
    /// reference to the <see cref="ILoginProvider"/> instance itself.
    /// </summary>
    public static bool IsProviderAvailable(string providerKey)
    {
        ILoginProvider provider = LoginProviders.All
            .FirstOrDefault(p => p.ProviderKey == providerKey);
        return provider != null && provider.IsAvailable;
    }

    /// <summary>
    /// Human-readable name for a provider key, for display only (never sent to the server).
    /// Unknown keys fall back to the raw key rather than throwing, in case the server starts
    /// returning a provider this client version doesn't recognise yet.
    /// </summary>
    public static string DisplayNameFor(string providerKey)
    {
        switch (providerKey)
        {
            case "google_play": return "Google";
            case "apple": return "Apple";
            case "facebook": return "Facebook";
            default: return providerKey;
        }
    }

    /// <summary>
    /// Saves the session, then brings the game-server connection up. Shared by guest and
    /// social sign-in because both hand back the same token shape and the order has to be
    /// identical: the session has to exist before Nakama does.
    /// </summary>
    public static async Task CompleteSignInAsync(AuthResponse auth)
    {
        // If Nakama fails below, the Laravel session is already saved, so the player counts as
        // logged in and coin and gem reads switch to the server mirror.
        LaravelSession.Save(auth);

        SetStatus("Connecting to the game server...");

        // Drop any Nakama session left over from a previous account, so this sign-in
        // cannot write into the old account's data.
        NakamaConnection.Instance.ClearSession();

        if (!await NakamaConnection.Instance.ConnectAsync(Config))
        {
            throw new Exception(
                "Signed in, but could not reach the game server. "
                + "Check your connection and try again.");
        }

        SetStatus("Loading your profile...");

        // Pulls the authoritative coin and gem balances right at login.
        await WalletService.RefreshAsync();

        Completed?.Invoke();
    }

    public static void SetStatus(string message)
    {
        StatusChanged?.Invoke(message);
    }
}
