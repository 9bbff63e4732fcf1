/*
 * Reads the coin count from CoinTracker together with the stored objective bonus, then posts them
 * to the match's route when a match assignment exists, or to a per-run route keyed by _runId
 * otherwise. It records the server's answer and applies the returned wallet. Reported, LastAwarded
 * and ObjectiveBonus are process-wide static state; only Reset clears them and mints a new run id,
 * so it must run between matches or BankAsync keeps returning false. The bonus is read at bank
 * time, so SetObjectiveBonus must run before BankAsync.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Reports the coins a match earned, plus the objective bonus, and banks them through the
/// game API.
///
/// <para>Idempotent on this side: <see cref="Reported"/> stops a second report for the same
/// match until <see cref="Reset"/> is called. The server applies its own caps and reports
/// when it clamped the award.</para>
/// </summary>
public static class MatchCoinsService
{
    /// <summary>
    /// Identifier for this run, used to key the award when there is no match id. Minted by
    /// <see cref="Reset"/>, or on the first bank without a match when none exists yet.
    /// </summary>
    private static string _runId;

    /// <summary>True once this session has reported its match's coins to the server.</summary>
    public static bool Reported { get; private set; }

    /// <summary>What the server actually awarded this session (after caps and the win bonus).</summary>
    public static int LastAwarded { get; private set; }

    /// <summary>The objective bonus the next award carries.</summary>
    public static int ObjectiveBonus { get; private set; }

    /// <summary>
    /// Forgets the previous match. Call this when the player returns to the menu so the next
    /// match is reported afresh rather than silently skipped.
    /// </summary>
    public static void Reset()
    {
        Reported = false;
        LastAwarded = 0;
        ObjectiveBonus = 0;
        // Format "N" gives 32 hex digits with no hyphens.
        _runId = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Sets the objective bonus, in whole coins, carried on the next award. Negative values
    /// are treated as zero.
    /// </summary>
    public static void SetObjectiveBonus(int coins)
    {
        // Example: -5 is stored as 0, while 12 stays 12.
        ObjectiveBonus = Mathf.Max(0, coins);
    }

    /// <summary>
    /// Banks the match's coins. A no-op when neither coins nor a bonus were earned, when nobody
    /// is signed in, or when the coins were already banked.
    /// </summary>
    public static async Task<bool> BankAsync()
    {
        // A skipped call returns false just like a failed one; Reported is what tells the two
        // apart.
        if (Reported) return false;

        int coins = CoinTracker.Count;
        int bonus = ObjectiveBonus;
        // A bonus alone is enough to bank: 0 coins with a 15 bonus still posts.
        if (coins <= 0 && bonus <= 0) return false;

        // Reported stays false here, so a later call made after signing in can still bank this
        // match.
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return false;

        // With a match id the coins are reported against that match; without one they are
        // reported under this run's id.
        string matchId = CurrentMatchId();
        bool noMatch = string.IsNullOrEmpty(matchId);
        // Minted lazily and kept, so repeated no-match banks within one run send the same run id.
        if (noMatch && string.IsNullOrEmpty(_runId))
            _runId = Guid.NewGuid().ToString("N");

        try
        {
            MatchCoinsResponse resp;
            if (noMatch)
            {
                resp = await LaravelApi.PostAsync<object, MatchCoinsResponse>("/me/coins",
                    new { coins, objectiveBonus = bonus, runId = _runId });
            }
            else
            {
                resp = await LaravelApi.PostAsync<object, MatchCoinsResponse>("/match/" + matchId + "/coins",
                    new { coins, objectiveBonus = bonus });
            }

            // Reached only when the post did not throw; a failed request leaves Reported false, so
            // the call can be retried.
            Reported = true;
            // A null response still counts as reported, with 0 recorded as awarded.
            LastAwarded = resp != null ? resp.CoinsAwarded : 0;
            if (resp != null && resp.Wallet != null) WalletService.Apply(resp.Wallet);

            if (resp != null && resp.Clamped)
            {
                Debug.LogWarning($"MatchCoins: reported {coins} coins and a {bonus} bonus but the server " +
                    $"clamped the award to {resp.CoinsAwarded}. Raise " +
                    "economy.match_coins_max or economy.objective_bonus_max if the route or the map's objectives legitimately pay more than that.");
            }
            return true;
        }
        catch (Exception e)
        {
            // Errors are logged and turned into a false return rather than passed on to the
            // caller.
            Debug.LogWarning($"MatchCoins: could not bank {coins} coins and a {bonus} bonus ({e.Message}).");
            return false;
        }
    }

    /// <summary>
    /// The id of the match this client was assigned, when there is one. Null outside a match.
    /// </summary>
    private static string CurrentMatchId()
    {
        var manager = Mirror.NetworkManager.singleton;
        if (manager == null) return null;

        var matchmaking = manager.GetComponent<MatchmakingService>();
        return matchmaking != null ? matchmaking.Assignment?.matchId : null;
    }
}
