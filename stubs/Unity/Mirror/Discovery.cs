// Stand-in for Mirror.Discovery (NetworkDiscovery, ServerRequest/ServerResponse, NetworkDiscoveryHUD): discovery inside this
// process. A NetworkDiscovery that advertises answers the requests of the ones that search on the same port; a request goes
// out every ActiveDiscoveryInterval seconds (the first on the next frame), its answer comes one frame later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.Events;

namespace Mirror.Discovery
{
    [Serializable] public class ServerFoundUnityEvent<TResponseType> : UnityEvent<TResponseType> { }

    public struct ServerRequest : NetworkMessage { }

    public struct ServerResponse : NetworkMessage
    {
        /// <summary>Where the answer came from.</summary>
        public IPEndPoint EndPoint { get; set; }
        /// <summary>The address to connect to (NetworkManager.StartClient(uri)).</summary>
        public Uri uri;
        /// <summary>Tells servers apart (a server answers every request with the same id).</summary>
        public long serverId;
    }

    [DisallowMultipleComponent]
    public class NetworkDiscovery : MonoBehaviour
    {
        [Tooltip("The UDP port the server will listen for multi-cast messages")]
        public int serverBroadcastListenPort = 47777;

        [Tooltip("If true, broadcasts a discovery request every ActiveDiscoveryInterval seconds")]
        public bool enableActiveDiscovery = true;

        [Tooltip("Time in seconds between multi-cast messages")]
        [Range(1, 60)]
        public float ActiveDiscoveryInterval = 3;

        [Tooltip("Transport to be advertised during discovery")]
        public Transport transport;

        [Tooltip("Invoked when a server is found")]
        public ServerFoundUnityEvent<ServerResponse> OnServerFound = new ServerFoundUnityEvent<ServerResponse>();

        [field: NonSerialized] public long ServerId { get; private set; }

        [NonSerialized] private bool _searching;
        [NonSerialized] private float _nextRequestAt;

        private static readonly Dictionary<int, NetworkDiscovery> Advertisers = new Dictionary<int, NetworkDiscovery>();
        private static readonly List<NetworkDiscovery> Searching = new List<NetworkDiscovery>();
        private static readonly List<Action> InFlight = new List<Action>();

        internal static void ResetState()
        {
            Advertisers.Clear();
            Searching.Clear();
            InFlight.Clear();
            NetworkDiscoveryHUD.OnDiscoverServerAction = null;
        }

        public virtual void Start()
        {
            if (ServerId == 0) ServerId = RandomLong();
            if (transport == null) transport = Transport.active;
        }

        private static long RandomLong() => System.Random.Shared.NextInt64(1, long.MaxValue);

        /// <summary>Searches for servers: OnServerFound (and NetworkDiscoveryHUD.OnDiscoverServerAction) for each answer.</summary>
        public void StartDiscovery()
        {
            StopDiscovery();
            _searching = true;
            _nextRequestAt = Time.realtimeSinceStartup;
            Searching.Add(this);
        }

        /// <summary>Stops searching and advertising.</summary>
        public void StopDiscovery() => Shutdown();

        /// <summary>Answers the requests of searching NetworkDiscoverys on serverBroadcastListenPort.</summary>
        public void AdvertiseServer()
        {
            StopDiscovery();
            if (Advertisers.TryGetValue(serverBroadcastListenPort, out var other) && other != null && other != this)
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
            Advertisers[serverBroadcastListenPort] = this;
        }

        private void Shutdown()
        {
            _searching = false;
            Searching.Remove(this);
            if (Advertisers.TryGetValue(serverBroadcastListenPort, out var a) && ReferenceEquals(a, this))
                Advertisers.Remove(serverBroadcastListenPort);
        }

        private void OnDisable() => Shutdown();
        private void OnDestroy() => Shutdown();
        private void OnApplicationQuit() => Shutdown();

        /// <summary>The server's answer: its id and the transport's address.</summary>
        protected virtual ServerResponse ProcessRequest(ServerRequest request, IPEndPoint endpoint)
        {
            if (ServerId == 0) ServerId = RandomLong();
            var t = transport != null ? transport : Transport.active;
            if (t == null) throw new InvalidOperationException("NetworkDiscovery has no transport to advertise.");
            return new ServerResponse { serverId = ServerId, uri = t.ServerUri() };
        }

        /// <summary>The client's handling of an answer: the address becomes the one the answer came from.</summary>
        protected virtual void ProcessResponse(ServerResponse response, IPEndPoint endpoint)
        {
            response.EndPoint = endpoint;
            response.uri = new UriBuilder(response.uri) { Host = endpoint.Address.ToString() }.Uri;
            OnServerFound.Invoke(response);
            NetworkDiscoveryHUD.OnDiscoverServerAction?.Invoke(response);
        }

        internal static void Step()
        {
            int n = InFlight.Count;
            while (n-- > 0 && InFlight.Count > 0)
            {
                var a = InFlight[0];
                InFlight.RemoveAt(0);
                Engine.Guard(a);
            }
            foreach (var d in Searching.ToList())
            {
                if (d == null) { Searching.Remove(d); continue; }
                if (!d._searching || !d.enableActiveDiscovery || Time.realtimeSinceStartup < d._nextRequestAt) continue;
                d._nextRequestAt = Time.realtimeSinceStartup + Mathf.Max(0.01f, d.ActiveDiscoveryInterval);
                d.BroadcastDiscoveryRequest();
            }
        }

        /// <summary>Sends a request to the server advertising on this port in this process (answered on the next frame).</summary>
        public void BroadcastDiscoveryRequest()
        {
            var client = this;
            int port = serverBroadcastListenPort;
            InFlight.Add(() =>
            {
                if (!Advertisers.TryGetValue(port, out var server) || server == null || !server.isActiveAndEnabled) return;
                var response = server.ProcessRequest(new ServerRequest(), new IPEndPoint(IPAddress.Loopback, 0));
                var from = new IPEndPoint(IPAddress.Loopback, port);
                InFlight.Add(() =>
                {
                    if (client == null || !client._searching) return;
                    client.ProcessResponse(response, from);
                });
            });
        }
    }

    /// <summary>Mirror's discovery HUD; it draws nothing here. Discovery raises OnDiscoverServerAction for each server found.</summary>
    [DisallowMultipleComponent]
    public class NetworkDiscoveryHUD : MonoBehaviour
    {
        /// <summary>Raised by NetworkDiscovery whenever a server answers.</summary>
        public static Action<ServerResponse> OnDiscoverServerAction;
    }
}
