// Stand-in for Mirror's NetworkConnection, NetworkConnectionToClient and NetworkConnectionToServer: the two ends of a connection
// inside this process; Send hands the message to the other end, which gets it on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public const int LocalConnectionId = 0;

        /// <summary>Unique per server connection; 0 is the host's own client.</summary>
        public readonly int connectionId;

        public bool isAuthenticated;

        /// <summary>A ready connection receives spawns and state; not ready while it loads a scene.</summary>
        public bool isReady;

        public float lastMessageTime;

        /// <summary>The player object of this connection.</summary>
        public NetworkIdentity identity { get; internal set; }

        /// <summary>The objects this connection has authority over (its player included).</summary>
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        /// <summary>The other end of this connection, in this process.</summary>
        internal NetworkConnection peer;
        internal bool closed;
        internal bool isLocal;

        internal NetworkConnection() { }
        internal NetworkConnection(int networkConnectionId) { connectionId = networkConnectionId; }

        /// <summary>Sends a message to the other end; it is handled there on the next frame.</summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage => Transmit(message);

        internal abstract void Transmit(object message);

        /// <summary>Closes the connection: this end at once, the other on the next frame.</summary>
        public abstract void Disconnect();

        public override string ToString() => $"connection({connectionId})";

        /// <summary>Hands a message that arrived on <paramref name="conn"/> to its handler; a throwing handler disconnects it when asked to.</summary>
        internal static void Dispatch<TConn>(Dictionary<Type, Action<TConn, object>> handlers, TConn conn, object message, bool exceptionsDisconnect)
            where TConn : NetworkConnection
        {
            if (!handlers.TryGetValue(message.GetType(), out var handler))
            {
                Debug.LogWarning($"Unknown message {message.GetType().FullName} for {conn}. This can happen if no handler was registered for this message.");
                return;
            }
            conn.lastMessageTime = Time.time;
            try { handler(conn, message); }
            catch (Exception e)
            {
                var inner = e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                Debug.LogError($"Disconnecting connId={conn.connectionId} to prevent exploits from an Exception in MessageHandler: {inner.GetType().Name} {inner.Message}\n{inner.StackTrace}");
                if (exceptionsDisconnect) conn.Disconnect();
            }
        }
    }

    /// <summary>The server's end of a client's connection.</summary>
    public class NetworkConnectionToClient : NetworkConnection
    {
        public readonly string address;

        /// <summary>The spawned objects this connection sees.</summary>
        internal readonly HashSet<NetworkIdentity> observing = new HashSet<NetworkIdentity>();

        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "localhost") : base(networkConnectionId)
        {
            address = clientAddress;
        }

        internal override void Transmit(object message) => InProcessNetwork.SendToClient(this, message);

        public override void Disconnect()
        {
            isReady = false;
            InProcessNetwork.ServerDisconnect(this);
        }

        internal void AddToObserving(NetworkIdentity netIdentity)
        {
            observing.Add(netIdentity);
            NetworkServer.ShowForConnection(netIdentity, this);
        }

        internal void RemoveFromObservingsObservers()
        {
            foreach (var netIdentity in observing)
                netIdentity.RemoveObserverOnly(this);
            observing.Clear();
        }

        internal void DestroyOwnedObjects()
        {
            foreach (var netIdentity in new HashSet<NetworkIdentity>(owned))
            {
                if (netIdentity == null) continue;
                if (netIdentity.sceneId != 0) netIdentity.RemoveClientAuthority();
                else NetworkServer.Destroy(netIdentity.gameObject);
            }
            owned.Clear();
        }
    }

    /// <summary>The client's end of its connection to the server.</summary>
    public class NetworkConnectionToServer : NetworkConnection
    {
        /// <summary>The address the client connected to.</summary>
        public string address { get; internal set; } = "localhost";

        internal override void Transmit(object message) => InProcessNetwork.SendToServer(this, message);

        public override void Disconnect()
        {
            isReady = false;
            NetworkClient.ready = false;
            InProcessNetwork.ClientDisconnect(this, true);
        }
    }
}
