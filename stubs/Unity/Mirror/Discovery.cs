// Stand-in for Mirror.Discovery (NetworkDiscovery, ServerRequest/ServerResponse, NetworkDiscoveryHUD): discovery over UDP,
// between processes. A NetworkDiscovery that advertises answers requests on serverBroadcastListenPort; one that searches
// broadcasts a request to that port every ActiveDiscoveryInterval seconds (the first on the next frame) and takes the
// answers. What arrives is handled on the loop at the start of a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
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

        /// <summary>Marks this stand-in's discovery packets; anything else on the port is ignored.</summary>
        private const long Handshake = 0x4A44_4C41_4E44_4953;

        /// <summary>The open sockets, closed when a new play session starts.</summary>
        private static readonly List<NetworkDiscovery> Open = new List<NetworkDiscovery>();

        [NonSerialized] private UdpClient _udp;
        [NonSerialized] private bool _advertising;
        [NonSerialized] private float _nextRequestAt;
        /// <summary>What the socket's thread received, handled on the loop.</summary>
        [NonSerialized] private ConcurrentQueue<(byte[] data, IPEndPoint from)> _inbox;

        internal static void ResetState()
        {
            foreach (var d in Open.ToList()) d.Shutdown();
            Open.Clear();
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
            Listen(new UdpClient(0) { EnableBroadcast = true }, false);
            _nextRequestAt = Time.realtimeSinceStartup;
        }

        /// <summary>Stops searching and advertising.</summary>
        public void StopDiscovery() => Shutdown();

        /// <summary>Answers the requests of searching NetworkDiscoverys on UDP serverBroadcastListenPort (throws when it is in use).</summary>
        public void AdvertiseServer()
        {
            StopDiscovery();
            Listen(new UdpClient(serverBroadcastListenPort) { EnableBroadcast = true }, true);
        }

        /// <summary>Reads datagrams on a thread of their own until the socket closes; the loop handles them (Step).</summary>
        private void Listen(UdpClient udp, bool advertising)
        {
            _udp = udp;
            _advertising = advertising;
            var inbox = _inbox = new ConcurrentQueue<(byte[], IPEndPoint)>();
            Open.Add(this);
            Task.Run(async () =>
            {
                while (true)
                {
                    try { var r = await udp.ReceiveAsync(); inbox.Enqueue((r.Buffer, r.RemoteEndPoint)); }
                    catch (ObjectDisposedException) { return; }
                    catch (SocketException) { if (udp.Client == null) return; }
                }
            });
        }

        private void Shutdown()
        {
            Open.Remove(this);
            _udp?.Dispose();
            _udp = null;
            _advertising = false;
            _inbox = null;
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

        /// <summary>Each frame: what arrived (requests answered, answers handed on), and a searcher's request when it is due.</summary>
        internal static void Step()
        {
            foreach (var d in Open.ToList())
            {
                if (d == null) { Open.Remove(d); continue; }
                while (d._inbox != null && d._inbox.TryDequeue(out var packet))
                {
                    var from = packet.from;
                    Engine.Guard(() => { if (d._advertising) d.Answer(packet.data, from); else d.Receive(packet.data, from); });
                }
                if (d._udp == null || d._advertising || !d.enableActiveDiscovery || Time.realtimeSinceStartup < d._nextRequestAt) continue;
                d._nextRequestAt = Time.realtimeSinceStartup + Mathf.Max(0.01f, d.ActiveDiscoveryInterval);
                d.BroadcastDiscoveryRequest();
            }
        }

        /// <summary>Sends a request by broadcast to serverBroadcastListenPort (searching only).</summary>
        private void BroadcastDiscoveryRequest()
        {
            if (_udp == null || _advertising) return;
            try { _udp.Send(Packet(_ => { }), new IPEndPoint(IPAddress.Broadcast, serverBroadcastListenPort)); }
            catch (SocketException e) { Debug.LogWarning($"Discovery request could not be sent: {e.Message}"); }
        }

        private void Answer(byte[] data, IPEndPoint from)
        {
            if (Read(data) == null) return;
            var response = ProcessRequest(new ServerRequest(), from);
            _udp.Send(Packet(w => { w.Write(response.serverId); w.Write(response.uri.ToString()); }), from);
        }

        private void Receive(byte[] data, IPEndPoint from)
        {
            var r = Read(data);
            if (r == null) return;
            ProcessResponse(new ServerResponse { serverId = r.ReadInt64(), uri = new Uri(r.ReadString()) }, from);
        }

        private static byte[] Packet(Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream)) { w.Write(Handshake); body(w); }
            return stream.ToArray();
        }

        /// <summary>A reader past the handshake, or null when the packet is not discovery's.</summary>
        private static BinaryReader Read(byte[] data) =>
            data.Length >= 8 && BitConverter.ToInt64(data, 0) == Handshake ? new BinaryReader(new MemoryStream(data, 8, data.Length - 8)) : null;
    }

    /// <summary>Mirror's discovery HUD; it draws nothing here. Discovery raises OnDiscoverServerAction for each server found.</summary>
    [DisallowMultipleComponent]
    public class NetworkDiscoveryHUD : MonoBehaviour
    {
        /// <summary>Raised by NetworkDiscovery whenever a server answers.</summary>
        public static Action<ServerResponse> OnDiscoverServerAction;
    }
}
