// Stand-in for Mirror's NetworkAuthenticator: the server decides on each new connection (ServerAccept/ServerReject), the client
// on its own (ClientAccept/ClientReject); NetworkManager listens to the two UnityEvents and goes on with the handshake.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Mirror
{
    [Serializable] public class UnityEventNetworkConnection : UnityEvent<NetworkConnectionToClient> { }

    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        /// <summary>Raised on the server when a connection is accepted.</summary>
        public UnityEventNetworkConnection OnServerAuthenticated = new UnityEventNetworkConnection();

        /// <summary>Raised on the client when it accepts the server's answer.</summary>
        public UnityEvent OnClientAuthenticated = new UnityEvent();

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }

        /// <summary>Called on the server for each new connection.</summary>
        public virtual void OnServerAuthenticate(NetworkConnectionToClient conn) { }

        protected void ServerAccept(NetworkConnectionToClient conn) => OnServerAuthenticated.Invoke(conn);

        protected void ServerReject(NetworkConnectionToClient conn) => conn.Disconnect();

        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        /// <summary>Called on the client once it is connected.</summary>
        public virtual void OnClientAuthenticate() { }

        protected void ClientAccept() => OnClientAuthenticated.Invoke();

        protected void ClientReject()
        {
            if (NetworkClient.connection == null) return;
            NetworkClient.connection.isAuthenticated = false;
            NetworkClient.connection.Disconnect();
        }
    }
}
