// The host's part: the NetworkManager object of the Home scene (Mirror's manager, the transport, the ticket
// authenticator, matchmaking with the game's OnlineConfig, the game-server launcher).
using kcp2k;
using Mirror;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        public static GameObject BuildNetworkManager()
        {
            var go = Make("NetworkManager");
            var transport = go.AddComponent<KcpTransport>();
            var authenticator = go.AddComponent<MirrorTicketAuthenticator>();
            var manager = go.AddComponent<JDNetworkManager>();
            manager.transport = transport;
            manager.authenticator = authenticator;
            manager.offlineScene = "Home";
            manager.onlineScene = "Map_2";
            go.AddComponent<MatchmakingService>().Set("config", Config);
            go.AddComponent<GameServerLauncher>();
            return go;
        }
    }
}
