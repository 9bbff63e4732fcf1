// The host's part: the scene "Lan", LAN play between two copies. A NetworkManager object with the online match's transport
// and network player but no ticket authenticator, LAN discovery and FakeMatchmaker (its quick match: home "Lan", game
// "Map_2"); a uGUI canvas with NetworkDiscoveryButtons' entry points and its server list, and the quick match's buttons and status.
using Mirror;
using Mirror.Discovery;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        private static void BuildLan()
        {
            var go = Make("NetworkManager");
            go.AddComponent<NetworkDiscovery>().transport = AddNetworkManager(go).transport;
            var matchmaker = go.AddComponent<FakeMatchmaker>();
            matchmaker.homeSceneName = "Lan";
            matchmaker.gameSceneName = "Map_2";

            var canvas = UGuiCanvas("LanCanvas");
            // Its NetworkDiscovery is found through the NetworkManager, as its Awake does.
            var buttons = Ui("Discovery", canvas).AddComponent<NetworkDiscoveryButtons>();
            ButtonTo("FindServers", buttons.transform, buttons.FindServers);
            ButtonTo("StartHost", buttons.transform, buttons.StartHost);
            ButtonTo("StartServer", buttons.transform, buttons.StartServer);
            ButtonTo("StopHost", buttons.transform, buttons.StopHost);
            ButtonTo("StopServer", buttons.transform, buttons.StopServer);
            ButtonTo("StopClient", buttons.transform, buttons.StopClient);
            ButtonTo("Stop", buttons.transform, buttons.Stop);
            ButtonTo("ConnectToFirstDiscovered", buttons.transform, buttons.ConnectToFirstDiscovered);
            ButtonTo("ClearDiscoveredServers", buttons.transform, buttons.ClearDiscoveredServers);
            buttons.serverListContent = Spot(Ui("ServerList", buttons.transform)).transform;
            buttons.serverButtonPrefab = Resources.Load<GameObject>(ServerButtonPrefab) ?? Engine.RegisterPrefab(ServerButtonPrefab, root =>
            {
                root.AddComponent<RectTransform>();
                root.AddComponent<Image>();
                root.AddComponent<Button>();
                Ui("Text", root.transform).AddComponent<Text>().raycastTarget = false;
            });

            // A manager kept from an earlier visit (DontDestroyOnLoad) stays and this scene's is destroyed: the buttons reach the live one.
            ButtonTo("QuickMatch", canvas, () => NetworkManager.singleton.GetComponent<FakeMatchmaker>().BeginSearch());
            ButtonTo("Cancel", canvas, () => NetworkManager.singleton.GetComponent<FakeMatchmaker>().QuitToHome());
            var status = Text("Status", canvas);
            System.Action<string> show = null;
            show = line => { if (status == null) FakeMatchmaker.OnStatus -= show; else status.text = line; };
            FakeMatchmaker.OnStatus += show;
        }

        public const string ServerButtonPrefab = "UI/ServerButton";
    }
}
