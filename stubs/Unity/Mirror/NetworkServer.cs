// Stand-in for Mirror's NetworkServer: listens on the active transport's port, keeps the connections, hands messages to the
// registered handlers, spawns objects and tells ready connections about them (spawn, destroy, owner, SyncVar changes), runs the
// Commands that arrive and sends the Rpcs the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    public static class NetworkServer
    {
        private static bool _initialized;

        public static int maxConnections;

        /// <summary>True while the server listens.</summary>
        public static bool active { get; internal set; }

        /// <summary>While the server loads a scene, messages from clients wait until it is done.</summary>
        public static bool isLoadingScene;

        /// <summary>Disconnect a connection whose message handler throws (Mirror's default).</summary>
        public static bool exceptionsDisconnect = true;

        /// <summary>The host's own client connection (id 0), or null.</summary>
        public static NetworkConnectionToClient localConnection { get; private set; }

        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        /// <summary>Every object the server has spawned, by netId.</summary>
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        internal static readonly Dictionary<Type, Action<NetworkConnectionToClient, object>> handlers = new Dictionary<Type, Action<NetworkConnectionToClient, object>>();

        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;
        public static Action<NetworkConnectionToClient, TransportError, string> OnErrorEvent;

        internal static void ResetState()
        {
            _initialized = false; active = false; isLoadingScene = false; maxConnections = 0;
            exceptionsDisconnect = true; localConnection = null;
            connections.Clear(); spawned.Clear(); handlers.Clear();
            OnConnectedEvent = null; OnDisconnectedEvent = null; OnErrorEvent = null;
        }

        // ── Start / stop ──

        /// <summary>Starts listening on the active transport's port.</summary>
        public static void Listen(int maxConns)
        {
            if (Transport.active == null)
            {
                Debug.LogError("NetworkServer.Listen: there is no active transport. Set Transport.active (NetworkManager does) first.");
                return;
            }
            if (!_initialized)
            {
                connections.Clear();
                _initialized = true;
            }
            maxConnections = maxConns;
            isLoadingScene = false;
            if (!SocketNetwork.StartListening(Transport.active)) return;
            active = true;
            // Only the ready, command and NetworkTransform handlers are registered here. Mirror's
            // server also registers its ping and pong handlers for NetworkTime, which this stub
            // leaves out, and Mirror has no NetworkTransform handler in NetworkServer.
            ReplaceHandler<ReadyMessage>(OnClientReadyMessage);
            ReplaceHandler<CommandMessage>(OnCommandMessage);
            ReplaceHandler<NetworkTransformMessage>(NetworkTransform.OnServerMessage);
        }

        /// <summary>Disconnects everyone, stops listening, unspawns what was spawned and clears the handlers.</summary>
        public static void Shutdown()
        {
            if (_initialized)
            {
                DisconnectAll();
                SocketNetwork.StopListening();
                _initialized = false;
            }
            isLoadingScene = false;
            connections.Clear();
            handlers.Clear();
            CleanupSpawned();
            active = false;
            localConnection = null;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            OnErrorEvent = null;
        }

        private static void CleanupSpawned()
        {
            foreach (var identity in spawned.Values.ToList())
                if (identity != null) Destroy(identity.gameObject);
            spawned.Clear();
        }

        // ── Connections ──

        internal static bool IsCurrent(NetworkConnectionToClient conn) =>
            !conn.closed && connections.TryGetValue(conn.connectionId, out var c) && c == conn;

        internal static void SetLocalConnection(NetworkConnectionToClient conn)
        {
            if (localConnection != null)
            {
                Debug.LogError("Local connection already exists");
                return;
            }
            localConnection = conn;
        }

        public static bool AddConnection(NetworkConnectionToClient conn)
        {
            if (connections.ContainsKey(conn.connectionId)) return false;
            connections[conn.connectionId] = conn;
            return true;
        }

        public static bool RemoveConnection(int connectionId) => connections.Remove(connectionId);

        /// <summary>A connection arrived through the transport (on the frame after the socket was accepted).</summary>
        internal static void OnTransportConnected(NetworkConnectionToClient conn)
        {
            if (conn.closed) return;
            if (!active || connections.ContainsKey(conn.connectionId) || connections.Count >= maxConnections)
            {
                // not listening any more, a duplicate, or the server is full: kick it
                conn.Disconnect();
                return;
            }
            OnConnected(conn);
        }

        internal static void OnConnected(NetworkConnectionToClient conn)
        {
            AddConnection(conn);
            OnConnectedEvent?.Invoke(conn);
        }

        /// <summary>Mirror's host stop: the host's own connection leaves the server.</summary>
        internal static void OnTransportDisconnected(int connectionId)
        {
            if (connections.TryGetValue(connectionId, out var conn)) OnTransportDisconnected(conn);
        }

        internal static void OnTransportDisconnected(NetworkConnectionToClient conn)
        {
            if (!connections.TryGetValue(conn.connectionId, out var c) || c != conn) return;
            conn.closed = true;
            conn.isReady = false;
            RemoveConnection(conn.connectionId);
            if (conn == localConnection) localConnection = null;
            if (OnDisconnectedEvent != null) OnDisconnectedEvent.Invoke(conn);
            else DestroyPlayerForConnection(conn);
        }

        /// <summary>Disconnects every connection (each gets its OnServerDisconnect now, its client when the close reaches it).</summary>
        public static void DisconnectAll()
        {
            foreach (var conn in connections.Values.ToList())
                conn.Disconnect();
            connections.Clear();
            localConnection = null;
        }

        // ── Messages ──

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            MessagePacking.Register(typeof(T));
            if (handlers.ContainsKey(typeof(T)))
                Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            handlers[typeof(T)] = Wrap(handler, requireAuthentication);
        }

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            MessagePacking.Register(typeof(T));
            handlers[typeof(T)] = Wrap(handler, requireAuthentication);
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(typeof(T));

        private static Action<NetworkConnectionToClient, object> Wrap<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication) =>
            (conn, message) =>
            {
                if (requireAuthentication && !conn.isAuthenticated)
                {
                    Debug.LogWarning($"Disconnecting connection: {conn}. Received message {typeof(T)} that required authentication, but the user has not authenticated yet");
                    conn.Disconnect();
                    return;
                }
                handler(conn, (T)message);
            };

        /// <summary>Hands a message that arrived on <paramref name="conn"/> to its handler.</summary>
        internal static void HandleBytes(NetworkConnectionToClient conn, byte[] bytes)
            => NetworkConnection.Dispatch(handlers, conn, bytes, exceptionsDisconnect);

        /// <summary>A client's [Command]: run on the object with its sender, if the sender may call it.</summary>
        private static void OnCommandMessage(NetworkConnectionToClient conn, CommandMessage msg)
        {
            if (!spawned.TryGetValue(msg.netId, out var identity) || identity == null)
            {
                Debug.LogWarning($"Spawned object not found when handling Command message {msg.functionName} netId={msg.netId}");
                return;
            }
            var method = NetworkBehaviour.Remote(identity, msg.componentIndex, msg.functionName, out var nb);
            if (method?.GetCustomAttribute<CommandAttribute>() is not CommandAttribute command) return;
            if (command.requiresAuthority && identity.connectionToClient != conn)
            {
                Debug.LogWarning($"Command for object without authority [netId={msg.netId}]");
                return;
            }
            NetworkBehaviour.InvokeRemote(nb, method, msg.payload, conn);
        }

        /// <summary>Sends to the ready connections that see the object (not its owner unless <paramref name="includeOwner"/>).</summary>
        internal static void SendToReadyObservers<T>(NetworkIdentity identity, T message, bool includeOwner = true) where T : struct, NetworkMessage
        {
            foreach (var conn in identity.observers.Values.ToList())
                if (conn.isReady && (includeOwner || conn != identity.connectionToClient)) conn.Send(message);
        }

        /// <summary>After every LateUpdate: each spawned object's changed SyncVars go to the connections that see it.</summary>
        internal static void Broadcast()
        {
            if (!active) return;
            foreach (var identity in spawned.Values.ToList())
            {
                if (identity == null || identity.observers.Count == 0) continue;
                var payload = identity.SerializeChanges();
                if (payload != null) SendToReadyObservers(identity, new EntityStateMessage { netId = identity.netId, payload = payload });
            }
        }

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false) where T : struct, NetworkMessage
        {
            if (!active)
            {
                Debug.LogWarning("Can not send using NetworkServer.SendToAll<T>(T msg) because NetworkServer is not active");
                return;
            }
            foreach (var conn in connections.Values.ToList())
            {
                if (sendToReadyOnly && !conn.isReady) continue;
                conn.Send(message, channelId);
            }
        }

        // ── Ready ──

        private static void OnClientReadyMessage(NetworkConnectionToClient conn, ReadyMessage msg) => SetClientReady(conn);

        /// <summary>The connection has loaded the scene: it now gets the spawned objects (once it has a player).</summary>
        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            if (conn.identity != null) SpawnObserversForConnection(conn);
        }

        public static void SetClientNotReady(NetworkConnectionToClient conn)
        {
            if (!conn.isReady) return;
            conn.isReady = false;
            conn.RemoveFromObservingsObservers();
            conn.Send(new NotReadyMessage());
        }

        /// <summary>Before a scene change: no connection gets spawns until it is ready again.</summary>
        public static void SetAllClientsNotReady()
        {
            foreach (var conn in connections.Values.ToList())
                SetClientNotReady(conn);
        }

        /// <summary>
        /// Objects are added as observers one by one in netId order. This stub sends no
        /// ObjectSpawnStartedMessage before the spawns and no ObjectSpawnFinishedMessage after
        /// them, unlike Mirror, which brackets the spawns with those two messages.
        /// </summary>
        private static void SpawnObserversForConnection(NetworkConnectionToClient conn)
        {
            if (!conn.isReady) return;
            foreach (var identity in spawned.Values.OrderBy(i => i.netId).ToList())
                if (identity != null && identity.gameObject.activeSelf)
                    identity.AddObserver(conn);
        }

        internal static void ShowForConnection(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (conn.isReady) SendSpawnMessage(identity, conn);
        }

        /// <summary>
        /// Every receiver gets the same SerializeAll payload here. Mirror instead builds one spawn
        /// payload for the owner and a separate one for the other observers.
        /// </summary>
        private static void SendSpawnMessage(NetworkIdentity identity, NetworkConnectionToClient conn) =>
            conn.Send(new SpawnMessage
            {
                netId = identity.netId,
                isLocalPlayer = conn.identity == identity,
                isOwner = identity.connectionToClient == conn,
                sceneId = identity.sceneId,
                assetId = identity.sceneId == 0 ? identity.AssetId : null,
                position = identity.transform.localPosition,
                rotation = identity.transform.localRotation,
                scale = identity.transform.localScale,
                payload = identity.SerializeAll(),
            });

        // ── Players ──

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            if (player == null || !player.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogWarning($"AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            identity.SetClientOwner(conn);
            SetClientReady(conn);
            Respawn(identity);
            return true;
        }

        /// <summary>Destroys the connection's objects (its player included).</summary>
        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            conn.DestroyOwnedObjects();
            conn.RemoveFromObservingsObservers();
            conn.identity = null;
        }

        private static void Respawn(NetworkIdentity identity)
        {
            if (identity.netId == 0) Spawn(identity.gameObject, identity.connectionToClient);
            else foreach (var conn in connections.Values.ToList())
                if (conn.isReady) identity.AddObserver(conn);
        }

        // ── Spawning ──

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (obj == null)
            {
                Debug.LogError("SpawnObject for null object");
                return;
            }
            if (obj.isAsset)
            {
                Debug.LogError($"GameObject {obj.name} is a prefab, it can't be spawned. Instantiate it first.");
                return;
            }
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (!obj.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }
            if (identity.netId != 0 && spawned.ContainsKey(identity.netId))
            {
                Debug.LogWarning($"{identity.name} [netId={identity.netId}] was already spawned.");
                return;
            }
            if (ownerConnection != null) identity.SetClientOwner(ownerConnection);

            if (!identity.isServer && identity.netId == 0)
            {
                identity.isServer = true;
                identity.netId = NetworkIdentity.GetNextNetworkId();
                spawned[identity.netId] = identity;
                identity.OnStartServer();
                identity.MarkSent();
            }

            // every ready connection sees every object (no interest management)
            foreach (var conn in connections.Values.ToList())
                if (conn.isReady) identity.AddObserver(conn);
        }

        /// <summary>Spawns the NetworkIdentity objects of the loaded scenes (activating them first, as Mirror does).</summary>
        public static bool SpawnObjects()
        {
            if (!active) return false;
            var identities = Object.FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(i => i.sceneId != 0 && i.netId == 0).ToList();
            foreach (var identity in identities)
                if (!identity.gameObject.activeSelf) identity.gameObject.SetActive(true);
            foreach (var identity in identities)
                if (identity != null && identity.netId == 0 && identity.gameObject.activeInHierarchy)
                    Spawn(identity.gameObject);
            return true;
        }

        /// <summary>Unspawns and destroys the object (a scene object is reset and deactivated instead).</summary>
        public static void Destroy(GameObject obj) => DestroyObject(obj, obj != null && obj.TryGetComponent(out NetworkIdentity i) && i.sceneId != 0 ? DestroyMode.Reset : DestroyMode.Destroy);

        private enum DestroyMode { Destroy, Reset }

        private static void DestroyObject(GameObject obj, DestroyMode mode)
        {
            if (obj == null)
            {
                Debug.Log("NetworkServer DestroyObject is null");
                return;
            }
            if (!obj.TryGetComponent(out NetworkIdentity identity)) return;
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy() called without an active server. Servers can only destroy while active, clients can only ask the server to destroy (for example, with a [Command]), after which the server may decide to destroy the object and broadcast the change to all clients.");
                return;
            }
            DestroyObject(identity, mode);
        }

        /// <summary>A spawned object is being destroyed (its scene unloads, or game code destroyed it): unspawn it.</summary>
        internal static void OnIdentityDestroyed(NetworkIdentity identity)
        {
            if (active) DestroyObject(identity, DestroyMode.Destroy, true);
        }

        private static void DestroyObject(NetworkIdentity identity, DestroyMode mode, bool fromOnDestroy = false)
        {
            spawned.Remove(identity.netId);
            identity.connectionToClient?.owned.Remove(identity);
            SendToReadyObservers(identity, new ObjectDestroyMessage { netId = identity.netId });
            identity.ClearObservers();

            // a client of this process shares the object: its client side stops now, as Mirror's host client does
            if (identity.isClient) NetworkClient.StopIdentity(identity);

            identity.OnStopServer();

            if (mode == DestroyMode.Reset)
            {
                identity.ResetState();
                if (!fromOnDestroy && identity.gameObject.activeSelf) identity.gameObject.SetActive(false);
            }
            else
            {
                identity.destroyCalled = true;
                if (!fromOnDestroy) Object.Destroy(identity.gameObject);
            }
        }
    }
}
