using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Balance of each <see cref="CurrencyType"/>, stored in PlayerPrefs.
///
/// It has to be shared by all of its callers, so money earned or spent on one screen is
/// visible on every other.
///
/// Coins and gems are mirrored from the server once an account is logged in; every other
/// currency, and every currency before login, is kept locally.
/// </summary>
public static class Wallet
{
    /// <summary>
    /// What a first launch starts with per currency. A first launch has to be able to
    /// buy something, otherwise the store cannot be tested on a fresh install without
    /// first editing PlayerPrefs by hand.
    /// </summary>
    public static int DefaultFor(CurrencyType currency)
    {
        switch (currency)
        {
            case CurrencyType.Coins:
                // Left at a testing-friendly amount so early progression stays quick to test.
                return 10000;
            case CurrencyType.Gems:
                return 24;
            case CurrencyType.Tickets:
                return 20;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Coins are stored under "Wallet_Coins", from the enum name, so renaming an enum member
    /// orphans its stored balance.
    /// </summary>
    private static string Key(CurrencyType currency)
    {
        return "Wallet_" + currency;
    }

    /// <summary>
    /// Key under which a server-backed balance is persisted locally, so a warm start shows
    /// the last-known value instantly instead of flashing the launch default. Distinct
    /// namespace from "Wallet_&lt;Currency&gt;" (the offline / pre-login store) because the
    /// two must never mix once an account is attached. Cleared on log-out.
    /// </summary>
    private static string MirrorKey(CurrencyType currency)
    {
        // Without a connection the key is unscoped; with one, it is scoped, so each account keeps
        // its own mirrored rows.
        NakamaConnection n = NakamaConnection.Instance;
        return n != null
            ? n.Scoped("laravel.wallet." + currency)
            : "laravel.wallet." + currency;
    }

    /// <summary>
    /// Balances mirrored from the server, per currency. Holding the last server value here
    /// keeps every call site synchronous. A mirror rather than a true cache because nothing
    /// in the client is authoritative about a server-held balance: the server is, and
    /// <see cref="ApplyServerBalances"/> overwrites this on every refresh.
    /// </summary>
    private static readonly Dictionary<CurrencyType, int> Cache = new Dictionary<CurrencyType, int>();

    /// <summary>
    /// True when this currency is held on the server rather than local to the device.
    /// Requires a logged-in account: a session without one has no server balances.
    /// </summary>
    private static bool ServerBacked(CurrencyType currency)
    {
        // Both conditions are needed: Tickets stay local even after login, and coins stay local
        // until a session exists.
        return IsServerCurrency(currency) && LaravelSession.IsLoggedIn;
    }

    private static bool IsServerCurrency(CurrencyType currency)
    {
        return currency == CurrencyType.Coins || currency == CurrencyType.Gems;
    }

    /// <summary>
    /// Raised whenever a balance changes. Screens showing a currency listen here rather
    /// than polling.
    /// </summary>
    public static event Action<CurrencyType, int> Changed;

    /// <summary>Returns the stored balance, seeding the default on first access.</summary>
    public static int Get(CurrencyType currency)
    {
        // Gating on the session makes coins and gems switch to the server path on login
        // and switch back on logout, with no separate wiring needed in the auth code.
        if (ServerBacked(currency))
        {
            int cached;
            // Once a value is cached it is returned without touching PlayerPrefs until
            // ApplyServerBalances or Set replaces it.
            if (Cache.TryGetValue(currency, out cached))
            {
                return cached;
            }

            // Warm start: no server value has landed this session yet, but a previous session
            // persisted its last-known value. Show that immediately so the balance never
            // flashes the launch default.
            int persisted = PlayerPrefs.GetInt(MirrorKey(currency), 0);
            Cache[currency] = persisted;
            return persisted;
        }

        string key = Key(currency);
        // The default is written on first read so it stays fixed from then on, and a later change
        // to DefaultFor does not alter an existing balance.
        if (!PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.SetInt(key, DefaultFor(currency));
            PlayerPrefs.Save();
        }
        return PlayerPrefs.GetInt(key, DefaultFor(currency));
    }

    /// <summary>Overwrites the stored balance.</summary>
    public static void Set(CurrencyType currency, int value)
    {
        // Balances never go below zero, so Add with a large negative amount bottoms out at 0
        // rather than going negative.
        value = Mathf.Max(0, value);
        // Server-backed: update the mirror and notify; the server stays the source of truth
        // for this value.
        if (ServerBacked(currency))
        {
            Cache[currency] = value;
            PlayerPrefs.SetInt(MirrorKey(currency), value);
            PlayerPrefs.Save();
            Changed?.Invoke(currency, value);
            return;
        }

        PlayerPrefs.SetInt(Key(currency), value);
        PlayerPrefs.Save();
        Changed?.Invoke(currency, value);
    }

    /// <summary>Adds to the balance. Pass a negative amount to subtract.</summary>
    public static void Add(CurrencyType currency, int amount)
    {
        // Read and write are separate calls; a positive amount that pushes past int.MaxValue wraps
        // negative and is then clamped to 0.
        Set(currency, Get(currency) + amount);
    }

    /// <summary>True when the balance covers <paramref name="price"/>.</summary>
    public static bool CanAfford(CurrencyType currency, int price)
    {
        return Get(currency) >= price;
    }

    /// <summary>
    /// Deducts <paramref name="price"/> and returns true, or returns false leaving the
    /// balance untouched. The two steps are one call on purpose, so the check and the
    /// deduction cannot be separated by some other code touching the balance in between.
    ///
    /// A negative price is refused rather than clamped to zero. Clamping would look like
    /// a successful zero-cost purchase, which would mask bad data in a catalog entry
    /// instead of surfacing it.
    /// </summary>
    public static bool TrySpend(CurrencyType currency, int price)
    {
        if (price < 0)
        {
            return false;
        }

        // A price of 0 always succeeds and still writes the balance and raises Changed.
        int balance = Get(currency);
        if (balance < price)
        {
            return false;
        }

        Set(currency, balance - price);
        return true;
    }

    /// <summary>Resets one currency to its default. Test utility.</summary>
    public static void Reset(CurrencyType currency)
    {
        Set(currency, DefaultFor(currency));
    }

    /// <summary>Resets every currency to default. Test utility.</summary>
    public static void ResetAll()
    {
        // While logged in, resetting Coins and Gems only overwrites the mirror, and the next
        // server refresh replaces it.
        foreach (CurrencyType currency in Enum.GetValues(typeof(CurrencyType)))
        {
            Reset(currency);
        }
    }

    /// <summary>
    /// Mirrors the server's authoritative coin and gem balances into the local cache.
    /// Raises <see cref="Changed"/> per currency only when the value actually changes
    /// (avoids spamming UI refreshes when the server re-sends an identical value).
    /// </summary>
    internal static void ApplyServerBalances(long coins, long diamonds)
    {
        ApplyOne(CurrencyType.Coins, coins);
        ApplyOne(CurrencyType.Gems, diamonds);
    }

    private static void ApplyOne(CurrencyType currency, long serverValue)
    {
        // Server is a long; the mirror is an int. Clamp up front so a large value can't
        // overflow. De-dupe on the clamped value so Changed never fires when nothing
        // actually changed.
        int clamped = (int)System.Math.Min(serverValue, int.MaxValue);
        int existing;
        // The first value of a session always counts as a change, even if it equals the persisted
        // warm-start value, because that warm-start value was cached by Get.
        bool changed = !Cache.TryGetValue(currency, out existing) || existing != clamped;
        Cache[currency] = clamped;
        PlayerPrefs.SetInt(MirrorKey(currency), clamped);
        PlayerPrefs.Save();
        if (changed)
        {
            Changed?.Invoke(currency, clamped);
        }
    }

    /// <summary>
    /// Drops the server-backed in-memory mirror and its persisted rows so nothing bleeds
    /// into the anonymous (pre-login) store on log-out.
    /// </summary>
    internal static void ClearServerCache()
    {
        foreach (CurrencyType currency in Enum.GetValues(typeof(CurrencyType)))
        {
            if (IsServerCurrency(currency))
            {
                // The offline "Wallet_" rows are left in place, so after log-out Get falls back to
                // whatever the device held before login.
                Cache.Remove(currency);
                PlayerPrefs.DeleteKey(MirrorKey(currency));
            }
        }
        PlayerPrefs.Save();
    }

    /// <summary>Coins shorthand for <see cref="Get(CurrencyType)"/>.</summary>
    public static int Coins
    {
        get { return Get(CurrencyType.Coins); }
    }

    /// <summary>Coins shorthand for <see cref="CanAfford(CurrencyType,int)"/>.</summary>
    public static bool CanAfford(int price)
    {
        return CanAfford(CurrencyType.Coins, price);
    }

    /// <summary>Coins shorthand for <see cref="TrySpend(CurrencyType,int)"/>.</summary>
    public static bool TrySpend(int price)
    {
        return TrySpend(CurrencyType.Coins, price);
    }
}
