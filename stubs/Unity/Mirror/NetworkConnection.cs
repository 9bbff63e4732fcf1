// Stand-in for Mirror's NetworkConnection, NetworkConnectionToClient and NetworkConnectionToServer: the two ends of a connection
// (a socket, or the host's own client joined without one); Send writes the message's bytes, handled at the other end on a later frame.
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

        /// <summary>The socket this end writes to; for the host's own client, the other end instead.</summary>
        internal System.Net.Sockets.Socket socket;
        internal NetworkConnection localPeer;
        internal bool closed;

        internal NetworkConnection() { }
        internal NetworkConnection(int networkConnectionId) { connectionId = networkConnectionId; }

        /// <summary>Sends a message to the other end; it is handled there on a later frame.</summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
            => SocketNetwork.Send(this, MessagePacking.Pack(message));

        /// <summary>Closes the connection: this end at once, the other when the close reaches it.</summary>
        public abstract void Disconnect();

        public override string ToString() => $"connection({connectionId})";

        /// <summary>Hands a message that arrived on <paramref name="conn"/> to its handler; a throwing handler disconnects it when asked to.</summary>
        internal static void Dispatch<TConn>(Dictionary<Type, Action<TConn, object>> handlers, TConn conn, byte[] bytes, bool exceptionsDisconnect)
            where TConn : NetworkConnection
        {
            object message;
            ushort id;
            try { message = MessagePacking.Unpack(bytes, out id); }
            catch (Exception e)
            {
                Debug.LogWarning($"{conn} sent an unreadable message ({e.Message}): disconnecting.");
                conn.Disconnect();
                return;
            }
            if (message == null || !handlers.TryGetValue(message.GetType(), out var handler))
            {
                Debug.LogWarning($"Unknown message id: {id} for connection: {conn}. This can happen if no handler was registered for this message.");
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

        /// <summary>The server drops the connection: its side at once, the client's when the close reaches it.</summary>
        public override void Disconnect()
        {
            isReady = false;
            if (closed) return;
            closed = true;
            NetworkServer.OnTransportDisconnected(this);
            SocketNetwork.Close(this);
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

        /// <summary>The client leaves: its side at once, the server's when the close reaches it.</summary>
        public override void Disconnect()
        {
            isReady = false;
            NetworkClient.ready = false;
            if (closed) return;
            closed = true;
            SocketNetwork.Close(this);
            if (NetworkClient.connection == this) NetworkClient.OnTransportDisconnected();
        }
    }
}
