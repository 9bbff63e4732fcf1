using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The store's catalogue, read from the server instead of hardcoded in the app: the server owns the price table (gold
/// and gems).
///
/// One <c>GET /shop/items</c> per process, lazy (first store render) - the same shape as ProgressionConfig. Items are
/// keyed by SKU.
/// </summary>
public static class ShopService
{
    public  static event Action Loaded;   // raised when a fetch stores a catalogue

    static Dictionary<string, ShopItemDto> _items;
    static Task                            _inFlight;

    public static bool IsLoaded => _items != null;

    public static IEnumerable<ShopItemDto> Items => _items?.Values ?? Enumerable.Empty<ShopItemDto>();

    /// <summary>The item for a SKU, or null when the catalogue has not loaded / contains no such SKU (the view then shows
    /// no price rather than a made-up one).</summary>
    public static ShopItemDto Find(string sku)
        => _items != null && !string.IsNullOrEmpty(sku) && _items.TryGetValue(sku, out var item) ? item : null;

    /// <summary>Gold cost per the server catalogue, or null when the SKU is unknown.</summary>
    public static long? CoinPrice(string sku) => Find(sku)?.PriceCoins;

    /// <summary>
    /// Unlike CoinPrice, an unknown SKU returns 0 rather than null.
    /// </summary>
    public static long DiamondPrice(string sku) => Find(sku)?.PriceDiamonds ?? 0;

    /// <summary>Same shape as <see cref="ProgressionConfig"/>: a fetch already running is shared, so two callers cannot
    /// both start a request.</summary>
    public static Task EnsureLoadedAsync()
    {
        if (_items != null)   return Task.CompletedTask;
        // The same sharing rule as ProgressionConfig: a running fetch is handed to every caller.
        if (_inFlight != null && !_inFlight.IsCompleted) return _inFlight;
        _inFlight = FetchAsync();
        return _inFlight;
    }

    /// <summary>Drops the cached catalogue so the next <see cref="EnsureLoadedAsync"/> refetches (e.g. a price change mid-session).</summary>
    public static void Invalidate() => _items = null;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlayMode()
    {
        _items    = null;
        _inFlight = null;
        Loaded    = null;
    }

    static async Task FetchAsync()
    {
        try
        {
            if (!LaravelApi.IsConfigured)
            {
                Debug.LogWarning("ShopService: LaravelApi.Configure has not been called, so the shop catalogue cannot be fetched and prices stay unknown.");
                return;
            }
            if (!LaravelSession.IsLoggedIn) return;   // authenticated API - no guest request (stays unloaded, retries once signed in)

            var response = await LaravelApi.GetAsync<ShopItemsResponse>("/shop/items");
            var keyed    = new Dictionary<string, ShopItemDto>();
            if (response?.Items != null)
                foreach (var item in response.Items)
                    if (item != null && !string.IsNullOrEmpty(item.Sku)) keyed[item.Sku] = item;

            // An empty catalogue is never cached; IsLoaded stays false so the next open fetches
            // again.
            if (keyed.Count == 0)
            {
                Debug.LogWarning("ShopService: /shop/items returned no items; the store will ask again next time it opens.");
                return;
            }

            _items = keyed;
            Loaded?.Invoke();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"ShopService: could not fetch the shop catalogue ({e.Message}).");
        }
        finally
        {
            _inFlight = null;
        }
    }
}
