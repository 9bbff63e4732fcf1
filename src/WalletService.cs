using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Keeps the player's displayed wallet in step with the server, which owns every balance: reads GET /me/wallet and
/// applies the balances the server states. It never applies an amount the server didn't state.
/// </summary>
public static class WalletService
{
    /// <summary>Runs at most one balance fetch at a time.</summary>
    static bool _refreshing;

    public static event Action Refreshed;

    /// <summary>
    /// Fetches the wallet and writes its (coins, gems) pair through to <see cref="Wallet"/> in one write. Safe to call
    /// any time - a network failure leaves the cached balances alone rather than zeroing them.
    /// </summary>
    public static async Task RefreshAsync()
    {
        // A concurrent call returns at once without waiting, so its caller does not see the fetch
        // that is running.
        if (_refreshing) return;
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return;   // authenticated API; no guest fetch

        _refreshing = true;
        try
        {
            var wallet = await LaravelApi.GetAsync<WalletDto>("/me/wallet");
            // A null body leaves the balances as they were and raises no Refreshed.
            if (wallet == null) return;

            Wallet.ApplyServerBalances(wallet.Coins, wallet.Diamonds);
            Refreshed?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"WalletService: balance refresh failed ({e.Message}).");
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Applies the balances a mutation answered with, directly - the response body already is the snapshot, so no
    /// extra GET is needed.
    /// </summary>
    public static void Apply(WalletDto wallet)
    {
        if (wallet == null) return;
        Wallet.ApplyServerBalances(wallet.Coins, wallet.Diamonds);
        Refreshed?.Invoke();
    }

    /// <summary>
    /// Asks the server for its balance and applies it. Kept as the named seam for callers that have no response to
    /// apply; every mutation that has one uses <see cref="Apply"/> instead.
    /// </summary>
    public static Task ReconcileAsync() => RefreshAsync();

    /// <summary>
    /// Sends a purchase of <paramref name="sku"/> to the server (POST /shop/purchase) and applies the wallet it answers
    /// with. <paramref name="currency"/> is the currency to pay in. When the server refuses, the displayed balance is
    /// re-read from the server.
    /// </summary>
    public static async void ConfirmPurchase(string sku, CurrencyType currency)
    {
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return;   // authenticated API - nothing to confirm as a guest

        try
        {
            var response = await LaravelApi.PostAsync<object, PurchaseResponse>(
                "/shop/purchase",
                new { sku, currency = ServerCurrency(currency), idempotency_key = $"buy:{sku}:{Guid.NewGuid():N}" });

            if (response?.Wallet != null) Apply(response.Wallet);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"WalletService: purchase of '{sku}' was refused ({e.Message}); restoring the server balance.");
            // Any failure, including a network error, re-reads the balance from the server. Being
            // async void, nothing can observe this method's outcome.
            await ReconcileAsync();
        }
    }

    /// <summary>Maps the client's local currency enum onto the names the server expects (lowercase).</summary>
    static string ServerCurrency(CurrencyType currency) =>
        currency == CurrencyType.Gems ? "diamonds" : "coins";
}
