using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The coin/gem pack catalogue.
///
/// Read-only: packs are server config and never written from the game. <see cref="PurchaseAsync"/>
/// takes a pack SKU, never a price.
/// </summary>
public static class CurrencyPackService
{
    private static List<CurrencyPackDto> _packs;
    private static Task _inFlight;

    /// <summary>Raised once the catalogue arrives (or arrives empty).</summary>
    public static event Action Loaded;

    /// <summary>True once the catalogue has been fetched, even when the server returned none.</summary>
    public static bool IsLoaded => _packs != null;

    /// <summary>
    /// Before loading, callers get an empty sequence rather than null.
    /// </summary>
    public static IEnumerable<CurrencyPackDto> Packs => _packs ?? (IEnumerable<CurrencyPackDto>)new CurrencyPackDto[0];

    /// <summary>False server-side when the fulfilment flag is off — tells the shop to sell these as coming soon.</summary>
    public static bool GrantsEnabled { get; private set; }

    public static string LastError { get; private set; }

    public static Task EnsureLoadedAsync()
    {
        if (_packs != null)
            return Task.CompletedTask;
        // Concurrent callers share one fetch; a finished one (failed, or signed out, which finishes
        // before it is assigned here) is not reused, so it can be retried.
        if (_inFlight == null || _inFlight.IsCompleted) _inFlight = FetchAsync();
        return _inFlight;
    }

    public static void Invalidate()
    {
        // Clearing _packs makes the next EnsureLoadedAsync fetch again.
        _packs = null;
        GrantsEnabled = false;
    }

    private static async Task FetchAsync()
    {
        LastError = null;
        try
        {
            if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured)
            {
                LastError = "Not signed in.";
                // On this early return and on an exception _packs stays null and Loaded is not
                // raised, so IsLoaded stays false.
                return;
            }

            var response = await LaravelApi.GetAsync<CurrencyPacksResponse>("/store/packs");

            // A null response or missing list counts as loaded and empty, not as a failure.
            _packs = response?.Packs ?? new List<CurrencyPackDto>();
            GrantsEnabled = response != null && response.GrantsEnabled;

            Loaded?.Invoke();
        }
        catch (Exception e)
        {
            LastError = e.Message;
            Debug.LogWarning($"CurrencyPackService: could not load packs ({e.Message}).");
        }
        finally
        {
            _inFlight = null;
        }
    }

    /// <summary>The pack with this SKU, or <c>null</c>. Also returns <c>null</c> if the catalogue has not been loaded yet.</summary>
    public static CurrencyPackDto Find(string sku)
    {
        if (_packs == null || string.IsNullOrEmpty(sku))
            return null;
        foreach (var p in _packs)
            if (p != null && p.Sku == sku)
                return p;
        return null;
    }

    /// <summary>
    /// Buys a pack by SKU. The server charges the price it owns and grants that pack's amount —
    /// nothing here is trusted for either.
    ///
    /// The idempotency key is one per CLICK.
    /// </summary>
    public static async Task<ApiResult<CurrencyGrantResponse>> PurchaseAsync(string sku)
    {
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured)
            return ApiResult<CurrencyGrantResponse>.Fail("not_signed_in", "Sign in first.");

        // A fresh GUID per call makes each click a distinct purchase, while retries of one request
        // share the key.
        var key = $"pack:{sku}:{Guid.NewGuid():N}";

        try
        {
            var granted = await LaravelApi.PostAsync<object, CurrencyGrantResponse>(
                "/store/packs/" + sku + "/purchase", new { idempotency_key = key });

            // The wallet is updated from the server's reply, not computed here.
            if (granted?.Wallet != null)
                WalletService.Apply(granted.Wallet);

            return ApiResult<CurrencyGrantResponse>.Success(granted);
        }
        catch (LaravelApiException e)
        {
            // Only LaravelApiException is turned into a result; any other exception propagates to
            // the caller.
            return ApiResult<CurrencyGrantResponse>.Fail(e.Code, MessageFor(e));
        }
    }

    /// <summary>Dev-only wallet grant.</summary>
    public static async Task<ApiResult<CurrencyGrantResponse>> GrantAsync(string currency, int amount)
    {
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured)
            return ApiResult<CurrencyGrantResponse>.Fail("not_signed_in", "Sign in first.");

        try
        {
            var granted = await LaravelApi.PostAsync<object, CurrencyGrantResponse>(
                "/dev/wallet/grant", new { currency, amount });

            if (granted?.Wallet != null)
                WalletService.Apply(granted.Wallet);

            return ApiResult<CurrencyGrantResponse>.Success(granted);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<CurrencyGrantResponse>.Fail(e.Code, MessageFor(e));
        }
    }

    /// <summary>
    /// A named code gets a sentence; anything else is logged raw, and only then does a server
    /// message pass through.
    /// </summary>
    private static string MessageFor(LaravelApiException e)
    {
        switch (e.Code)
        {
            case "payments_unavailable": return "Purchases aren't available yet.";
            case "unknown_pack": return "That pack is no longer available.";
            case "not_found": return "Not available.";
        }

        // Checked after the named codes, so a known code keeps its sentence even on a 429.
        if (e.StatusCode == 429) return "Too many attempts. Wait a moment.";

        Debug.LogWarning($"CurrencyPackService: {e.Code} ({e.StatusCode}) - {e.Message}");

        if (!string.IsNullOrEmpty(e.Message))
            return e.Message;
        return "Something went wrong.";
    }
}
