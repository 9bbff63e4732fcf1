// Stand-in for Mirror's NetworkClient: this process's one client. It connects to the server of this process listening on
// the address's port (or fails on the next frame), hands messages to the registered handlers, and starts the objects the
// server shows it (the server's own objects: OnStartClient, OnStartAuthority, OnStartLocalPlayer, as Mirror's host client).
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
            handlers[typeof(SpawnMessage)] = Wrap<SpawnMessage>(OnSpawn, true);
            isLoadingScene = false;
            return true;
        }

        /// <summary>Connects to the server listening on the active transport's port at <paramref name="address"/>.</summary>
        public static void Connect(string address)
        {
            if (!Initialize()) return;
            _state = ConnectState.Connecting;
            connection = new NetworkConnectionToServer { address = address };
            InProcessNetwork.ClientConnect(connection, address, Transport.active.ListenPort);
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
            InProcessNetwork.ClientConnect(connection, uri.Host, uri.IsDefaultPort || uri.Port <= 0 ? Transport.active.ListenPort : uri.Port);
        }

        /// <summary>Mirror's host client: connected to this process's server at once.</summary>
        public static void ConnectHost()
        {
            if (!Initialize()) return;
            _state = ConnectState.Connected;
            connection = new NetworkConnectionToServer();
            NetworkServer.SetLocalConnection(InProcessNetwork.ConnectHost(connection));
        }

        /// <summary>The host's connection arrives on the server now and on the client on the next frame.</summary>
        internal static void InvokeHostConnected()
        {
            if (NetworkServer.localConnection == null || connection == null) return;
            NetworkServer.OnConnected(NetworkServer.localConnection);
            InProcessNetwork.QueueHostConnected(connection);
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

        /// <summary>Disconnects from the server (OnDisconnectedEvent at once; the server hears of it on the next frame).</summary>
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
            foreach (var identity in spawned.Values.ToList())
                if (identity != null) StopIdentity(identity);
            spawned.Clear();
            handlers.Clear();
            if (connection != null) InProcessNetwork.ClientDisconnect(connection, false);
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
            if (handlers.ContainsKey(typeof(T)))
                Debug.LogWarning($"NetworkClient.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            handlers[typeof(T)] = Wrap(handler, requireAuthentication);
        }

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => handlers[typeof(T)] = Wrap(handler, requireAuthentication);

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

        internal static void Handle(NetworkConnectionToServer conn, object message)
            => NetworkConnection.Dispatch(handlers, conn, message, exceptionsDisconnect);

        /// <summary>Sends a message to the server (handled there on the next frame).</summary>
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

        // ── Spawning: the server's object is the client's too ──

        private static void OnSpawn(SpawnMessage message)
        {
            if (!NetworkServer.spawned.TryGetValue(message.netId, out var identity) || identity == null) return;
            spawned[message.netId] = identity;
            if (message.isOwner) connection?.owned.Add(identity);
            if (message.isLocalPlayer) InternalAddPlayer(identity);
            identity.isOwned = message.isOwner;

            identity.isClient = true;
            identity.isLocalPlayer = localPlayer == identity;
            if (identity.isLocalPlayer) identity.connectionToServer = connection;

            foreach (var nb in identity.NetworkBehaviours) nb.RecordSyncVars();
            identity.OnStartClient();
            identity.NotifyAuthority();
            if (identity.isLocalPlayer) identity.OnStartLocalPlayer();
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
            foreach (var nb in identity.NetworkBehaviours) nb.ForgetSyncVars();
            connection?.owned.Remove(identity);
            if (spawned.TryGetValue(identity.netId, out var i) && i == identity) spawned.Remove(identity.netId);
        }

        /// <summary>Calls the hooks of the SyncVars that changed on the objects this client was shown.</summary>
        internal static void PollSyncVarHooks()
        {
            if (spawned.Count == 0) return;
            foreach (var identity in spawned.Values.ToList())
                if (identity != null)
                    foreach (var nb in identity.NetworkBehaviours) nb.PollSyncVars();
        }
    }
}
