using System;
using System.Threading.Tasks;
using Nakama;
using UnityEngine;

/// <summary>
/// The player's game profile - coins, gear ownership and the loadout - read and written
/// through Nakama RPCs (rpc_get_profile / rpc_set_loadout).
/// </summary>
public static class NakamaProfileService
{
    private const string RpcGetProfile = "rpc_get_profile";
    private const string RpcSetLoadout = "rpc_set_loadout";

    /// <summary>Last known profile, or null until the first successful Refresh.</summary>
    public static PlayerProfile Current { get; private set; }

    /// <summary>Fired after any successful Refresh / SetSkin so shop and loadout panels can update.</summary>
    public static event Action<PlayerProfile> OnProfileChanged;

    /// <summary>
    /// Pull the authoritative profile from Nakama. Best-effort: a failed refresh keeps the
    /// previous snapshot rather than wiping it, so a flaky request mid-shop doesn't zero the
    /// displayed balance.
    /// </summary>
    public static async Task<PlayerProfile> RefreshAsync()
    {
        // Accessing Instance creates the connection object if none exists yet, but that does not
        // sign anyone in.
        var connection = NakamaConnection.Instance;

        if (connection.Session == null)
        {
            Debug.LogWarning("Profile: not authenticated.");
            return null;
        }

        try
        {
            var rpc = await connection.Client.RpcAsync(connection.Session, RpcGetProfile, "{}");

            // JsonUtility leaves fields missing from the payload at their defaults, such as mmr
            // 1000 and an empty loadout.
            var response = JsonUtility.FromJson<ProfileResponse>(rpc.Payload);

            if (response?.profile == null)
            {
                Debug.LogWarning("Profile: empty response from rpc_get_profile.");
                return null;
            }

            // The whole snapshot is replaced; the user id and name are filled afterwards because
            // they come from the envelope.
            Current          = response.profile;
            Current.userId   = response.user_id;
            Current.username = response.username;
            OnProfileChanged?.Invoke(Current);
            return Current;
        }
        catch (Exception e)
        {
            Debug.LogError($"Profile: could not load - {e.Message}");
            return null;
        }
    }

    /// <summary>Set the currently-worn character skin.</summary>
    public static async Task<bool> SetSkinAsync(string skinId)
    {
        var connection = NakamaConnection.Instance;
        if (connection.Session == null) return false;

        try
        {
            // skinId goes into the JSON without escaping, so it must not contain quotes or
            // backslashes.
            var payload = $"{{\"skin\":\"{skinId}\"}}";
            await connection.Client.RpcAsync(connection.Session, RpcSetLoadout, payload);

            // Only the skin is updated locally, with no new fetch; without a loaded profile,
            // nothing is updated and no event fires.
            if (Current?.loadout != null)
            {
                Current.loadout.skin = skinId;
                OnProfileChanged?.Invoke(Current);
            }

            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Profile: could not set skin - {e.Message}");
            return false;
        }
    }

    // rpc_get_profile wraps the profile object, it doesn't return it bare.
    [Serializable]
    private class ProfileResponse
    {
        public bool ok;
        public string user_id;
        public string username;
        public PlayerProfile profile;
    }
}
