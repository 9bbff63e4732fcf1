using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Fetches <c>GET /progression/config</c> once per process and exposes the server's level curve and tier table.
/// </summary>
public static class ProgressionConfig
{
    static ProgressionConfigDto _config;
    static Task                 _inFlight;

    /// <summary>Raised once the numbers have been replaced.</summary>
    public static event Action Loaded;

    public static bool IsLoaded => _config != null;

    public static ProgressionConfigDto Current => _config;

    public static List<TierDto> Tiers => _config?.Tiers;

    /// <summary>Kicks off the fetch if nothing has asked yet. Safe to call repeatedly and safe to never await.
    /// A fetch already running is shared, so two callers cannot each start their own request.</summary>
    public static Task EnsureLoadedAsync()
    {
        if (_config != null)     return Task.CompletedTask;
        // A finished task is not reused; once a fetch is done it has either loaded the config or
        // can be tried again.
        if (_inFlight != null && !_inFlight.IsCompleted) return _inFlight;
        _inFlight = FetchAsync();
        return _inFlight;
    }

    static async Task FetchAsync()
    {
        try
        {
            if (!LaravelApi.IsConfigured)
            {
                Debug.LogWarning("ProgressionConfig: LaravelApi.Configure has not been called, so tiers and the level curve fall back to their built-in defaults.");
                return;
            }
            // Returns while still unloaded, so a later call after sign-in fetches again.
            if (!LaravelSession.IsLoggedIn) return;   // authenticated API - no guest request (stays unloaded, retries once signed in)

            _config = await LaravelApi.GetAsync<ProgressionConfigDto>("/progression/config");
            Loaded?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"ProgressionConfig: could not fetch progression config ({e.Message}).");
        }
        finally
        {
            // Runs on every exit, including failure, so a failed fetch never blocks retries.
            _inFlight = null;
        }
    }

    /// <summary>Requirement for <paramref name="level"/>, from whatever is loaded; <c>0</c> when out of range or not fetched yet.</summary>
    public static long XpForLevel(int level)
    {
        var levels = _config?.Levels;
        // Levels are 1-based: level 1 reads Levels[0]. Anything outside 1 to Levels.Count gives 0.
        if (levels == null || level < 1 || level > levels.Count) return 0;
        return levels[level - 1];
    }

    /// <summary>0 when no configuration is loaded (signed out / offline / pre-fetch).</summary>
    public static int MaxLevel => _config?.MaxLevel ?? 0;
}
