// Stand-in for Mirror's NetworkIdentity: the network id and flags of an object, what identifies it to a client (a scene
// object by its place in the scene, else its prefab's name), its SyncVars' bytes, and the start/stop callbacks of its
// NetworkBehaviours, in Mirror's order. A client of a server in the same process shares the server's object.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        /// <summary>
        /// Shared by a prefab and every object instantiated from it (Instantiate copies the reference), so an object knows
        /// whether it came from a prefab (assetId) or was built with its scene (sceneId).
        /// </summary>
        internal sealed class Origin
        {
            internal NetworkIdentity first;
        }

        private static uint _nextNetworkId = 1;
        private static NetworkIdentity _previousLocalPlayer;

        private Origin origin;

        [field: NonSerialized] public uint netId { get; internal set; }
        [field: NonSerialized] public bool isServer { get; internal set; }
        [field: NonSerialized] public bool isClient { get; internal set; }
        [field: NonSerialized] public bool isLocalPlayer { get; internal set; }
        [field: NonSerialized] public bool isOwned { get; internal set; }

        /// <summary>Server side: the connection that owns this object.</summary>
        [field: NonSerialized] public NetworkConnectionToClient connectionToClient { get; internal set; }

        /// <summary>Client side: the connection to the server, set on the local player.</summary>
        [field: NonSerialized] public NetworkConnection connectionToServer { get; internal set; }

        /// <summary>The connections that see this object, by connectionId.</summary>
        [NonSerialized] public readonly Dictionary<int, NetworkConnectionToClient> observers = new Dictionary<int, NetworkConnectionToClient>();

        [NonSerialized] internal bool destroyCalled;
        [NonSerialized] internal bool clientStarted;
        [NonSerialized] private bool _hadAuthority;
        [NonSerialized] private NetworkBehaviour[] _behaviours;

        public NetworkIdentity() { origin = new Origin { first = this }; }

        /// <summary>
        /// Non-zero for an object that was built with its scene (not instantiated): a hash of the scene's name and the object's
        /// place in it (the names on its path, each with its place among same-named siblings), the same in every process.
        /// </summary>
        public ulong sceneId
        {
            get
            {
                if (go == null || go.isAsset || origin == null || !ReferenceEquals(origin.first, this)) return 0;
                var path = new System.Text.StringBuilder(go.scene.name);
                for (var t = transform; t != null; t = t.parent)
                {
                    var siblings = t.parent != null ? Enumerable.Range(0, t.parent.childCount).Select(t.parent.GetChild)
                        : FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(x => x.parent == null && x.go.sceneData == go.sceneData);
                    path.Append('/').Append(t.name).Append('#').Append(siblings.TakeWhile(x => x != t).Count(x => x.name == t.name));
                }
                ulong hash = 14695981039346656037;
                foreach (char c in path.ToString()) hash = (hash ^ c) * 1099511628211;
                return hash == 0 ? 1 : hash;
            }
        }

        /// <summary>The name of the prefab this object was instantiated from (Mirror's assetId).</summary>
        internal string AssetId => origin?.first != null && origin.first != this ? origin.first.gameObject.name : null;

        /// <summary>The NetworkBehaviours of this object and of its children without an identity of their own.</summary>
        public NetworkBehaviour[] NetworkBehaviours =>
            _behaviours ??= GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.netIdentity == this).ToArray();

        internal static uint GetNextNetworkId() => _nextNetworkId++;

        internal static void ResetStatics()
        {
            _nextNetworkId = 1;
            _previousLocalPlayer = null;
        }

        private void OnDestroy()
        {
            if (isServer && !destroyCalled) NetworkServer.OnIdentityDestroyed(this);
            if (isLocalPlayer && NetworkClient.localPlayer == this) NetworkClient.localPlayer = null;
            if (isClient && NetworkClient.spawned.TryGetValue(netId, out var i) && i == this) NetworkClient.spawned.Remove(netId);
        }

        // ── Ownership and observers (server side) ──

        internal void SetClientOwner(NetworkConnectionToClient conn)
        {
            if (connectionToClient != null && conn != connectionToClient)
            {
                Debug.LogError($"Object {this} netId={netId} already has an owner. Use RemoveClientAuthority() first");
                return;
            }
            connectionToClient = conn;
            conn?.owned.Add(this);
        }

        /// <summary>Takes the object away from its owning connection.</summary>
        public void RemoveClientAuthority()
        {
            if (connectionToClient == null) return;
            var previous = connectionToClient;
            connectionToClient = null;
            previous.owned.Remove(this);
            if (previous.isReady && observers.ContainsKey(previous.connectionId))
                previous.Send(new ChangeOwnerMessage { netId = netId, isOwner = false, isLocalPlayer = false });
        }

        // ── SyncVars: all of them (spawn), or the ones that changed since the last send (server) ──

        internal byte[] SerializeAll()
        {
            var w = new NetworkWriter();
            foreach (var nb in NetworkBehaviours) nb.WriteSyncVars(w, null);
            return w.ToArray();
        }

        internal void DeserializeAll(byte[] payload, bool shared)
        {
            var r = new NetworkReader(payload);
            foreach (var nb in NetworkBehaviours) nb.ReadSyncVars(r, shared);
        }

        internal void MarkSent()
        {
            foreach (var nb in NetworkBehaviours) nb.MarkSent();
        }

        /// <summary>The changed SyncVars as (component, field, value) entries, or null when none changed.</summary>
        internal byte[] SerializeChanges()
        {
            var w = new NetworkWriter();
            bool any = false;
            var behaviours = NetworkBehaviours;
            for (int i = 0; i < behaviours.Length; i++)
                any |= behaviours[i].WriteSyncVars(w, (byte)i);
            return any ? w.ToArray() : null;
        }

        internal void DeserializeChanges(byte[] payload, bool shared)
        {
            var r = new NetworkReader(payload);
            var behaviours = NetworkBehaviours;
            while (r.HasMore)
            {
                int component = (byte)r.Read(typeof(byte));
                behaviours[component].ReadSyncVarChange(r, shared);
            }
        }

        internal void AddObserver(NetworkConnectionToClient conn)
        {
            if (observers.ContainsKey(conn.connectionId)) return;
            observers[conn.connectionId] = conn;
            conn.AddToObserving(this);
        }

        internal void RemoveObserverOnly(NetworkConnectionToClient conn) => observers.Remove(conn.connectionId);

        internal void ClearObservers()
        {
            foreach (var conn in observers.Values) conn.observing.Remove(this);
            observers.Clear();
        }

        // ── Callbacks, in Mirror's order ──

        private void ForEachBehaviour(Action<NetworkBehaviour> call)
        {
            foreach (var nb in NetworkBehaviours)
                if (!ReferenceEquals(nb, null)) Engine.Guard(() => call(nb));
        }

        internal void OnStartServer() => ForEachBehaviour(nb => nb.OnStartServer());
        internal void OnStopServer() => ForEachBehaviour(nb => nb.OnStopServer());

        internal void OnStartClient()
        {
            if (clientStarted) return;
            clientStarted = true;
            ForEachBehaviour(nb => nb.OnStartClient());
        }

        internal void OnStopClient()
        {
            if (!clientStarted) return;
            ForEachBehaviour(nb => nb.OnStopClient());
        }

        internal void OnStartLocalPlayer()
        {
            if (_previousLocalPlayer == this) return;
            _previousLocalPlayer = this;
            ForEachBehaviour(nb => nb.OnStartLocalPlayer());
        }

        internal void OnStopLocalPlayer()
        {
            if (_previousLocalPlayer == this) _previousLocalPlayer = null;
            ForEachBehaviour(nb => nb.OnStopLocalPlayer());
        }

        /// <summary>OnStartAuthority when ownership was gained, OnStopAuthority when it was lost.</summary>
        internal void NotifyAuthority()
        {
            if (!_hadAuthority && isOwned) ForEachBehaviour(nb => nb.OnStartAuthority());
            if (_hadAuthority && !isOwned) ForEachBehaviour(nb => nb.OnStopAuthority());
            _hadAuthority = isOwned;
        }

        /// <summary>Back to the unspawned state.</summary>
        internal void ResetState()
        {
            clientStarted = false;
            isClient = false;
            isServer = false;
            isOwned = false;
            NotifyAuthority();
            netId = 0;
            connectionToServer = null;
            connectionToClient = null;
            ClearObservers();
            if (isLocalPlayer && NetworkClient.localPlayer == this) NetworkClient.localPlayer = null;
            if (_previousLocalPlayer == this) _previousLocalPlayer = null;
            isLocalPlayer = false;
            destroyCalled = false;
            foreach (var nb in NetworkBehaviours) nb.ForgetSyncVars();
            _behaviours = null;
        }
    }
}
