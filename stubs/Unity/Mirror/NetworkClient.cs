// Stand-in for Mirror's NetworkClient: this process's one client. It connects to the server at the address and the
// transport's port (or fails on a later frame), hands messages to the registered handlers, and spawns the objects the server
// shows it: a scene object found by its place in the scene, a prefab instantiated by its registered name, with their SyncVar
// values (hooks on later changes), ownership and the local player; OnStartClient, OnStartAuthority, OnStartLocalPlayer in
// Mirror's order. A client whose server runs in this same process (tests) shares the server's objects, as Mirror's host
// client does: it takes their flags and callbacks, not copies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        private enum ConnectState { None, Connecting, Connected, Disconnecting, Disconnected }

        private static ConnectState _state = ConnectState.None;

        /// <summary>True while connecting or connected.</summary>
        public static bool active => _state == ConnectState.Connecting || _state == ConnectState.Connected;
        public static bool isConnected => _state == ConnectState.Connected;

        public static NetworkConnectionToServer connection { get; internal set; }

        /// <summary>True once Ready() was sent (the client has loaded the scene).</summary>
        public static bool ready;

        public static NetworkIdentity localPlayer { get; internal set; }

        /// <summary>While the client loads a scene, messages from the server wait until it is done.</summary>
        public static bool isLoadingScene;

        /// <summary>Disconnect when a message handler throws (Mirror's default).</summary>
        public static bool exceptionsDisconnect = true;

        /// <summary>The objects this client has been shown, by netId.</summary>
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        internal static readonly Dictionary<Type, Action<NetworkConnection, object>> handlers = new Dictionary<Type, Action<NetworkConnection, object>>();

        public static Action OnConnectedEvent;
        public static Action OnDisconnectedEvent;
        public static Action<TransportError, string> OnErrorEvent;

        internal static void ResetState()
        {
            _state = ConnectState.None; connection = null; ready = false; localPlayer = null;
            isLoadingScene = false; exceptionsDisconnect = true;
            spawned.Clear(); handlers.Clear();
            OnConnectedEvent = null; OnDisconnectedEvent = null; OnErrorEvent = null;
        }

        // ── Connecting ──

        private static bool Initialize()
        {
            if (Transport.active == null)
            {
                Debug.LogError("There was no active transport when calling NetworkClient.Connect, If you are calling Connect manually then make sure to set 'Transport.active' first");
                return false;
            }
            ReplaceHandler<SpawnMessage>(OnSpawn);
            ReplaceHandler<ObjectDestroyMessage>(OnObjectDestroy);
            ReplaceHandler<ChangeOwnerMessage>(OnChangeOwner);
            ReplaceHandler<EntityStateMessage>(OnEntityState);
            ReplaceHandler<RpcMessage>(OnRpcMessage);
            ReplaceHandler<NetworkTransformMessage>(NetworkTransform.OnClientMessage);
            isLoadingScene = false;
            return true;
        }

        /// <summary>Connects to the server listening on the active transport's port at <paramref name="address"/>.</summary>
        public static void Connect(string address)
        {
            if (!Initialize()) return;
            _state = ConnectState.Connecting;
            connection = new NetworkConnectionToServer { address = address };
            SocketNetwork.ClientConnect(connection, address, Transport.active.ListenPort);
        }

        /// <summary>Connects to the server at the Uri's host and port (the transport's port when the Uri has none).</summary>
        public static void Connect(Uri uri)
        {
            var scheme = Transport.active?.UriScheme;
            if (scheme != null && uri.Scheme != scheme)
                throw new ArgumentException($"Invalid url {uri}, use {scheme}://host:port instead", nameof(uri));
            if (!Initialize()) return;
            _state = ConnectState.Connecting;
            connection = new NetworkConnectionToServer { address = uri.Host };
            SocketNetwork.ClientConnect(connection, uri.Host, uri.IsDefaultPort || uri.Port <= 0 ? Transport.active.ListenPort : uri.Port);
        }

        /// <summary>Mirror's host client: connected to this process's server at once.</summary>
        public static void ConnectHost()
        {
            if (!Initialize()) return;
            _state = ConnectState.Connected;
            connection = new NetworkConnectionToServer();
            NetworkServer.SetLocalConnection(SocketNetwork.ConnectHost(connection));
        }

        /// <summary>The host's connection arrives on the server now and on the client on the next frame.</summary>
        internal static void InvokeHostConnected()
        {
            if (NetworkServer.localConnection == null || connection == null) return;
            NetworkServer.OnConnected(NetworkServer.localConnection);
            SocketNetwork.QueueHostConnected(connection);
        }

        internal static void OnTransportConnected()
        {
            if (connection == null) return;
            _state = ConnectState.Connected;
            OnConnectedEvent?.Invoke();
        }

        internal static void OnTransportError(TransportError error, string reason)
        {
            Debug.LogWarning($"Client Transport Error: {error}: {reason}. This is fine.");
            OnErrorEvent?.Invoke(error, reason);
        }

        internal static void OnTransportDisconnected()
        {
            if (_state == ConnectState.Disconnected) return;
            OnDisconnectedEvent?.Invoke();
            _state = ConnectState.Disconnected;
            ready = false;
            localPlayer = null;
            connection = null;
        }

        /// <summary>Disconnects from the server (OnDisconnectedEvent at once; the server hears of it when the close reaches it).</summary>
        public static void Disconnect()
        {
            if (_state != ConnectState.Connecting && _state != ConnectState.Connected) return;
            _state = ConnectState.Disconnecting;
            ready = false;
            connection?.Disconnect();
        }

        /// <summary>Stops the client side of every object it was shown and clears the client's state and handlers.</summary>
        public static void Shutdown()
        {
            // the client's own copies go with it; objects shared with this process's server stay
            foreach (var identity in spawned.Values.ToList())
                if (identity != null && identity.isServer) StopIdentity(identity);
                else if (identity != null) Unspawn(identity);
            spawned.Clear();
            handlers.Clear();
            if (connection != null && !connection.closed)
            {
                connection.closed = true;
                SocketNetwork.Close(connection);
            }
            _state = ConnectState.None;
            connection = null;
            localPlayer = null;
            ready = false;
            isLoadingScene = false;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            OnErrorEvent = null;
        }

        // ── Messages ──

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            MessagePacking.Register(typeof(T));
            if (handlers.ContainsKey(typeof(T)))
                Debug.LogWarning($"NetworkClient.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            handlers[typeof(T)] = Wrap(handler, requireAuthentication);
        }

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            MessagePacking.Register(typeof(T));
            handlers[typeof(T)] = Wrap(handler, requireAuthentication);
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(typeof(T));

        private static Action<NetworkConnection, object> Wrap<T>(Action<T> handler, bool requireAuthentication) =>
            (conn, message) =>
            {
                if (requireAuthentication && !conn.isAuthenticated)
                {
                    Debug.LogWarning($"Disconnecting connection: {conn}. Received message {typeof(T)} that required authentication, but the user has not authenticated yet");
                    conn.Disconnect();
                    return;
                }
                handler((T)message);
            };

        internal static void HandleBytes(NetworkConnectionToServer conn, byte[] bytes)
            => NetworkConnection.Dispatch(handlers, conn, bytes, exceptionsDisconnect);

        /// <summary>Sends a message to the server (handled there on a later frame).</summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null)
            {
                Debug.LogError("NetworkClient Send with no connection");
                return;
            }
            if (_state != ConnectState.Connected)
            {
                Debug.LogError("NetworkClient Send when not connected to a server");
                return;
            }
            connection.Send(message, channelId);
        }

        // ── Ready and players ──

        /// <summary>Tells the server this client has loaded the scene and may be shown objects.</summary>
        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("NetworkClient is already ready. It shouldn't be called twice.");
                return false;
            }
            if (connection == null)
            {
                Debug.LogError("Ready() called with invalid connection object: conn=null");
                return false;
            }
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        /// <summary>Asks the server for this client's player (NetworkManager.OnServerAddPlayer).</summary>
        public static bool AddPlayer()
        {
            if (connection == null)
            {
                Debug.LogError("AddPlayer requires a valid NetworkClient.connection.");
                return false;
            }
            if (!ready)
            {
                Debug.LogError("AddPlayer requires a ready NetworkClient.");
                return false;
            }
            if (connection.identity != null)
            {
                Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?");
                return false;
            }
            connection.Send(new AddPlayerMessage());
            return true;
        }

        internal static void InternalAddPlayer(NetworkIdentity identity)
        {
            localPlayer = identity;
            if (ready && connection != null) connection.identity = identity;
            else Debug.LogWarning("NetworkClient can't AddPlayer before being ready. Please call NetworkClient.Ready() first. Clients are considered ready after joining the game world.");
        }

        // ── Spawning ──

        /// <summary>The object this client knows by <paramref name="netId"/>, or null.</summary>
        internal static NetworkIdentity FindSpawned(uint netId) => spawned.TryGetValue(netId, out var i) && i != null ? i : null;

        /// <summary>A server of this process has this object: its client shares it (host-style) rather than making a copy.</summary>
        private static NetworkIdentity Shared(uint netId) =>
            NetworkServer.active && NetworkServer.spawned.TryGetValue(netId, out var i) && i != null ? i : null;

        private static void OnSpawn(SpawnMessage message)
        {
            var identity = Shared(message.netId);
            bool shared = identity != null;
            if (!shared)
            {
                identity = FindSpawned(message.netId) ?? Spawn(message);
                if (identity == null) return;
                identity.netId = message.netId;
                identity.transform.localPosition = message.position;
                identity.transform.localRotation = message.rotation;
                identity.transform.localScale = message.scale;
                if (!identity.gameObject.activeSelf) identity.gameObject.SetActive(true);
            }
            spawned[message.netId] = identity;
            identity.DeserializeAll(message.payload, shared);
            if (message.isOwner) connection?.owned.Add(identity);
            if (message.isLocalPlayer) InternalAddPlayer(identity);
            identity.isOwned = message.isOwner;

            identity.isClient = true;
            identity.isLocalPlayer = localPlayer == identity;
            if (identity.isLocalPlayer) identity.connectionToServer = connection;

            identity.OnStartClient();
            identity.NotifyAuthority();
            if (identity.isLocalPlayer) identity.OnStartLocalPlayer();
        }

        /// <summary>The client's copy: the scene object at that place, or a new instance of the registered prefab.</summary>
        private static NetworkIdentity Spawn(SpawnMessage message)
        {
            if (message.sceneId != 0)
            {
                var found = UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault(i => i.netId == 0 && i.sceneId == message.sceneId);
                if (found == null)
                    Debug.LogError($"Spawn scene object not found for {message.sceneId:X}. Make sure that client and server use exactly the same project. This only happens if the hierarchy gets out of sync.");
                return found;
            }
            var manager = NetworkManager.singleton;
            var prefab = manager != null && manager.playerPrefab != null && manager.playerPrefab.name == message.assetId
                ? manager.playerPrefab : Resources.Load<GameObject>(message.assetId);
            if (prefab == null)
            {
                Debug.LogError($"Failed to spawn server object, did you forget to add it to the NetworkManager? assetId={message.assetId} netId={message.netId}");
                return null;
            }
            return UnityEngine.Object.Instantiate(prefab, message.position, message.rotation).GetComponent<NetworkIdentity>();
        }

        private static void OnObjectDestroy(ObjectDestroyMessage message)
        {
            var identity = FindSpawned(message.netId);
            if (identity == null || identity.isServer) return;
            Unspawn(identity);
        }

        /// <summary>A client's own copy goes: a scene object is reset and disabled, a prefab's instance destroyed.</summary>
        private static void Unspawn(NetworkIdentity identity)
        {
            StopIdentity(identity);
            if (identity.sceneId != 0)
            {
                identity.ResetState();
                identity.gameObject.SetActive(false);
            }
            else UnityEngine.Object.Destroy(identity.gameObject);
        }

        private static void OnChangeOwner(ChangeOwnerMessage message)
        {
            var identity = FindSpawned(message.netId);
            if (identity == null) return;
            if (identity.isLocalPlayer && !message.isLocalPlayer)
            {
                identity.OnStopLocalPlayer();
                identity.isLocalPlayer = false;
                if (localPlayer == identity) localPlayer = null;
            }
            identity.isOwned = message.isOwner;
            if (message.isOwner) connection?.owned.Add(identity); else connection?.owned.Remove(identity);
            identity.NotifyAuthority();
            if (message.isLocalPlayer && !identity.isLocalPlayer)
            {
                InternalAddPlayer(identity);
                identity.isLocalPlayer = true;
                identity.connectionToServer = connection;
                identity.OnStartLocalPlayer();
            }
        }

        private static void OnEntityState(EntityStateMessage message) =>
            FindSpawned(message.netId)?.DeserializeChanges(message.payload, Shared(message.netId) != null);

        /// <summary>A [ClientRpc] or [TargetRpc] from the server, run on this client's object.</summary>
        private static void OnRpcMessage(RpcMessage message)
        {
            var identity = FindSpawned(message.netId);
            if (identity == null)
            {
                Debug.LogWarning($"Spawned object not found when handling ClientRpc message {message.functionName} netId={message.netId}");
                return;
            }
            var method = NetworkBehaviour.Remote(identity, message.componentIndex, message.functionName, out var nb);
            if (method != null) NetworkBehaviour.InvokeRemote(nb, method, message.payload, connection);
        }

        /// <summary>The client side of an object stops: OnStopLocalPlayer, OnStopClient, OnStopAuthority.</summary>
        internal static void StopIdentity(NetworkIdentity identity)
        {
            if (identity.isLocalPlayer && identity.clientStarted) identity.OnStopLocalPlayer();
            identity.OnStopClient();
            identity.clientStarted = false;
            identity.isOwned = false;
            identity.NotifyAuthority();
            identity.isClient = false;
            connection?.owned.Remove(identity);
            if (spawned.TryGetValue(identity.netId, out var i) && i == identity) spawned.Remove(identity.netId);
        }
    }
}
