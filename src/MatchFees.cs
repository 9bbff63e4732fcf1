/*
 * Keeps a mode-key-to-fee table that is loaded once per process from the game API, and shares one
 * in-progress fetch among callers that overlap. For and CheckAsync answer price and affordability
 * questions from this table. CheckAsync awaits the load first, so it uses the fetched fees when
 * the fetch succeeded and treats every mode as free otherwise. Once the table is set it is never
 * refreshed.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The match entry fee for each game mode, fetched from the game API.
/// </summary>
public static class MatchFees
{
    /// <summary>
    /// Null means not loaded; after a fetch that came back without fees it holds an empty table,
    /// which still counts as loaded.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, long> _fees;
    private static Task _inFlight;

    /// <summary>Raised once the fee table has been fetched.</summary>
    public static event Action Loaded;

    /// <summary>True once the fee table is in hand.</summary>
    public static bool IsLoaded => _fees != null;

    /// <summary>The entry fee in whole coins for a mode; 0 while the table has not loaded.</summary>
    public static long For(GameMode mode)
    {
        string key = mode.ToModeKey();
        // A mode that ToModeKey maps to no key is free, and so is a mode missing from the table.
        if (key == null || _fees == null) return 0;
        return _fees.TryGetValue(key, out long fee) ? fee : 0;
    }

    /// <summary>
    /// Fetches the fee table once per process. Safe to call repeatedly; when the fetch cannot
    /// run or fails, the fees stay zero.
    /// </summary>
    public static Task EnsureLoadedAsync()
    {
        if (_fees != null) return Task.CompletedTask;
        // A finished fetch is not reused: one that returned at once (signed out) has already run its
        // finally when it is assigned here.
        if (_inFlight != null && !_inFlight.IsCompleted) return _inFlight;
        _inFlight = FetchAsync();
        return _inFlight;
    }

    private static async Task FetchAsync()
    {
        try
        {
            // Returning here leaves _fees null, so the next EnsureLoadedAsync tries again.
            if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return;
            // A null response or a missing Fees field becomes an empty table, which marks the fees
            // as loaded with every mode at 0 and stops any further fetch.
            _fees = (await LaravelApi.GetAsync<MatchFeesDto>("/match/fees"))?.Fees
                ?? new System.Collections.Generic.Dictionary<string, long>();
            Loaded?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"MatchFees: could not fetch entry fees ({e.Message}).");
        }
        finally
        {
            // Cleared whether the fetch succeeded or failed, so after a failure the next call
            // starts a new fetch.
            _inFlight = null;
        }
    }

    /// <summary>
    /// Whether the player can afford to queue this mode right now. A mode with no fee — the fee
    /// table not loaded, or a zero fee — always returns ok, so a menu that failed to price itself
    /// degrades to the old behaviour rather than locking players out.
    /// </summary>
    public static async Task<EntryCheck> CheckAsync(GameMode mode)
    {
        await EnsureLoadedAsync();

        long fee = For(mode);
        // A signed-out player passes whatever the fee is.
        if (fee <= 0 || !LaravelSession.IsLoggedIn) return new EntryCheck { Fee = fee, CanQueue = true };

        // Example: a fee of 500 with a balance of 320 refuses the queue, and the message quotes
        // both numbers.
        if (Wallet.Coins < fee)
        {
            return new EntryCheck
            {
                Fee = fee,
                CanQueue = false,
                Message = $"You need {fee:N0} coins to play {mode.DisplayName()}. You have {Wallet.Coins:N0}.",
            };
        }
        return new EntryCheck { Fee = fee, CanQueue = true };
    }

    /// <summary>Result of an entry-fee affordability check.</summary>
    public struct EntryCheck
    {
        /// <summary>The fee, in whole coins (0 = free or unpriced).</summary>
        public long Fee;

        /// <summary>True when the player may queue this mode.</summary>
        public bool CanQueue;

        /// <summary>Why they cannot, when <see cref="CanQueue"/> is false.</summary>
        public string Message;
    }
}
