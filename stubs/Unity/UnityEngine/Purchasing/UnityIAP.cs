// Stand-in for Unity IAP (UnityEngine.Purchasing, v5 services): there is no store here, so purchasing is unavailable:
// connecting fails and a restore reports no success. Nothing here makes a purchase succeed.
using System;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing
{
    public enum ConnectionState { Connected, Connecting, Disconnected, Disconnecting, Unavailable }

    public interface IStoreService
    {
        ConnectionState GetConnectionState();
        /// <summary>Connects to the store; fails here ("PurchasingUnavailable").</summary>
        Task Connect();
    }

    public interface IPurchaseService
    {
        /// <summary>Restores earlier purchases; calls back (success, error).</summary>
        void RestoreTransactions(Action<bool, string> callback);
    }

    public static class UnityIAPServices
    {
        private static readonly UnavailableStore Store = new UnavailableStore();

        public static IStoreService DefaultStore() => Store;
        public static IPurchaseService DefaultPurchase() => Store;

        /// <summary>The store of a player without a store: it never connects, so nothing is bought or restored.</summary>
        private sealed class UnavailableStore : IStoreService, IPurchaseService
        {
            private const string Unavailable = "PurchasingUnavailable";

            public ConnectionState GetConnectionState() => ConnectionState.Unavailable;

            public Task Connect() => Task.FromException(new InvalidOperationException($"Store connection failed: {Unavailable}"));

            public void RestoreTransactions(Action<bool, string> callback) => callback?.Invoke(false, Unavailable);
        }
    }
}
