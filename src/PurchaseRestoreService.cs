using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// Restores the player's prior purchases from the store (App Store / Play).
/// </summary>
public static class PurchaseRestoreService
{
    // How long to wait for the store to answer the restore before giving up.
    const int TimeoutMilliseconds = 30_000;

    /// <summary>Returns a sentence the UI can show verbatim. Never throws - a store that is unreachable or has nothing
    /// to restore is the normal case to end up in here, not an error to surface.</summary>
    public static async Task<string> RestoreAsync()
    {
        try
        {
            var store = UnityIAPServices.DefaultStore();
            // Connects only when not already connected; a failed connect is caught below and gets
            // the store-unavailable message.
            if (store.GetConnectionState() != ConnectionState.Connected)
                await store.Connect();

            var restored = new TaskCompletionSource<(bool ok, string error)>();
            // TrySetResult tolerates a callback that fires late or more than once.
            UnityIAPServices.DefaultPurchase().RestoreTransactions((ok, error) => restored.TrySetResult((ok, error)));

            // On timeout the restore keeps running; its late result goes unobserved.
            if (await Task.WhenAny(restored.Task, Task.Delay(TimeoutMilliseconds)) != restored.Task)
                return "The store did not answer. Try again in a moment.";

            // Result does not block here because WhenAny has already shown the task completed.
            var (ok, error) = restored.Task.Result;
            if (ok) return "Restore finished. Anything you own on this store account is back.";

            Debug.LogWarning($"PurchaseRestoreService: restore failed ({error}).");
            return "Purchases could not be restored. Check you are signed in to the store and try again.";
        }
        catch (Exception e)
        {
            Debug.LogWarning($"PurchaseRestoreService: {e.Message}");
            return "The store is not available right now. Try again later.";
        }
    }
}
