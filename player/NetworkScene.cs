// The host's part: the NetworkManager object of the Home scene (Mirror's manager, the transport, the ticket
// authenticator, matchmaking with the game's OnlineConfig, the game-server launcher, the dedicated server's match
// lifecycle) and the networked player prefab the server spawns.
using kcp2k;
using Mirror;
using UnityEngine;
using VelvoDor.Customization;

namespace Player
{
    public static partial class Scenes
    {
        public static GameObject BuildNetworkManager()
        {
            var go = Make("NetworkManager");
            var manager = AddNetworkManager(go);
            manager.authenticator = go.AddComponent<MirrorTicketAuthenticator>();
            manager.offlineScene = "Home";
            manager.onlineScene = "Map_2";
            // JDNetworkManager asks for the player itself once the match scene is loaded.
            manager.autoCreatePlayer = false;
            go.AddComponent<MatchmakingService>().Set("config", Config);
            go.AddComponent<GameServerLauncher>();
            // The server's half of a match outlives the map reloads, so it rides the manager's DontDestroyOnLoad object.
            go.AddComponent<MatchLifecycle>();
            return go;
        }

        /// <summary>JDNetworkManager on <paramref name="go"/> with the online match's transport and network player.</summary>
        private static JDNetworkManager AddNetworkManager(GameObject go)
        {
            var transport = go.AddComponent<KcpTransport>();
            var manager = go.AddComponent<JDNetworkManager>();
            manager.transport = transport;
            manager.playerPrefab = Resources.Load<GameObject>(NetworkPlayerPrefab) ?? Engine.RegisterPrefab(NetworkPlayerPrefab, BuildNetworkPlayer);
            return manager;
        }

        public const string NetworkPlayerPrefab = "Player";

        /// <summary>
        /// The player prefab JDNetworkManager spawns: the match's player (as in Map_2) with the network parts (identity,
        /// avatar and team sync with the team plate, animation and power-up sync, local-player events, Mirror's NetworkTransform:
        /// the owner sends its place).
        /// </summary>
        private static void BuildNetworkPlayer(GameObject root)
        {
            root.AddComponent<NetworkIdentity>();
            AddMatchPlayer(root);
            root.GetComponent<AvatarApplier>().Set("applyPrefsOnStart", false);
            // The team plate above the runner, in Team A's or Team B's colour.
            var header = Make("Header", root.transform);
            header.transform.localPosition = new Vector3(0f, 2.6f, 0f);
            root.AddComponent<PlayerAvatarSync>().Set("teamHeader", header.AddComponent<MeshRenderer>()).Set("teamMaterials", new[]
            {
                new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "TeamA" },
                new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "TeamB" },
            });
            root.AddComponent<LocalPlayerJoinedEvents>();
            root.AddComponent<PlayerAnimationSync>();
            root.AddComponent<PlayerPowerUpSync>();
            root.AddComponent<PlayerNetworkEvents>();
            root.AddComponent<NetworkTransform>();
        }
    }
}
