// The dedicated game server's jobs against the Nakama stand-in: configuration, registration and heartbeat, ticket admission
// and spawning, the match's start and end, chat, and voice with the comms keys. Most run the server in this process with a
// second network rig of the Home scene as its client (GameServerLauncher would stop the in-process server first): the client
// shares the server's objects, and its Commands cross the socket and arrive with their sender. The first test runs the
// dedicated server as its own process and this process as the player, from the queue through GameServerLauncher.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using kcp2k;
using Mirror;
using Player;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class ServerTests : EngineTest
    {
        private const int GamePort = 7777;
        private const string HttpKey = "defaulthttpkey", Secret = "jd_dev_gs_secret_change_me";
        private static readonly string[] Settings = { "GS_PUBLIC_HOST", "GS_PORT", "GS_NAKAMA_URL", "NAKAMA_HTTP_KEY", "GS_SHARED_SECRET" };

        private StandInServer _nakama;
        private JDNetworkManager _rig;
        private readonly List<PlainPlayer> _players = new List<PlainPlayer>();
        private readonly List<string> _log = new List<string>();

        public ServerTests()
        {
            foreach (var name in Settings) Environment.SetEnvironmentVariable(name, null);
            Application.logMessageReceived += (message, _, _) => _log.Add(message);
        }

        public override void Dispose()
        {
            foreach (var name in Settings) Environment.SetEnvironmentVariable(name, null);
            OnlineTests.CloseNakamaSocket();
            base.Dispose();
            foreach (var player in _players) player.Dispose();
            _nakama?.Dispose();
        }

        private bool Logged(string text) => _log.Any(l => l.Contains(text));

        /// <summary>What AutoBoot does in a player started with -batchmode.</summary>
        private void Boot()
        {
            var go = new GameObject("[GameServerBootstrap]");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<GameServerBootstrap>();
        }

        private void StartServer(params string[] nakamaArgs)
        {
            _nakama = StandInServer.Nakama(nakamaArgs);
            Environment.SetEnvironmentVariable("GS_PUBLIC_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("GS_PORT", GamePort.ToString());
            Environment.SetEnvironmentVariable("GS_NAKAMA_URL", _nakama.Url);
            Environment.SetEnvironmentVariable("NAKAMA_HTTP_KEY", HttpKey);
            Environment.SetEnvironmentVariable("GS_SHARED_SECRET", Secret);
            Boot();
            RunUntil(() => Logged("GameServer: registered with Nakama"));
        }

        /// <summary>Two plain players queue 1v1 and are handed this server; the one on team 1 first.</summary>
        private (PlainPlayer team1, PlainPlayer team0) MatchTwo(string first = "p1", string second = "p2") =>
            MatchTwo(PlainPlayer.Connect(_nakama, first), PlainPlayer.Connect(_nakama, second));

        private (PlainPlayer team1, PlainPlayer team0) MatchTwo(PlainPlayer a, PlainPlayer b)
        {
            _players.Add(a);
            _players.Add(b);
            a.Queue("1v1", "random");
            b.Queue("1v1", "random");
            RunUntil(() => a.Assignment != null && b.Assignment != null);
            return a.Assignment.team == 1 ? (a, b) : (b, a);
        }

        /// <summary>
        /// The Home scene's network rig as a client of this process (made again when a scene load took it), then
        /// GameServerLauncher.Connect's steps: the ticket to the authenticator, the assigned port and host, StartClient.
        /// </summary>
        private void Connect(PlainPlayer player)
        {
            if (_rig == null)
                Engine.Build(() =>
                {
                    _rig = Player.Scenes.BuildNetworkManager().GetComponent<JDNetworkManager>();
                    _rig.dontDestroyOnLoad = false;
                    // This process is the game server too, so JDNetworkManager leaves the player's request to Mirror's own.
                    _rig.autoCreatePlayer = true;
                });
            Object.DontDestroyOnLoad(_rig.gameObject);
            var assignment = player.Assignment;
            _rig.GetComponent<MirrorTicketAuthenticator>().SetClientCredentials(assignment.ticket, player.Session.UserId);
            ((KcpTransport)_rig.transport).port = (ushort)assignment.port;
            _rig.networkAddress = assignment.host;
            _rig.StartClient();
        }

        private void Leave()
        {
            _rig.StopClient();
            RunUntil(() => NetworkServer.connections.Count == 0);
        }

        [Fact]
        public void AQueuedPlayerPaysTheFeeJoinsTheDedicatedServerThroughTheLauncherAndItsGoalWins()
        {
            using var account = StandInServer.Account();
            _nakama = StandInServer.Nakama("--account-url", account.Url + "/api");
            var serverData = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(DataFolder, "server")).FullName;
            using var server = StandInServer.GameServer(_nakama, serverData);
            RunUntil(() => server.Output.Any(l => l.Contains("GameServer: registered with Nakama")), 30f);

            Player.Scenes.Config.port = _nakama.Port;
            Player.Scenes.Config.laravelBaseUrl = account.Url + "/api";
            Engine.LoadFirstScene("Home");
            var matchmaking = NetworkManager.singleton.GetComponent<MatchmakingService>();
            AuthFlow.ConfigureApi();
            var signIn = AuthFlow.RunAsync(AuthFlow.GuestAsync);
            RunUntil(() => signIn.IsCompleted, 20f);
            matchmaking.Queue(GameMode.OneVsOne);
            RunUntil(() => matchmaking.Current == MatchmakingService.State.Searching);
            _players.Add(PlainPlayer.Connect(_nakama, "second-player"));
            _players[0].Queue("1v1", "random");

            // The assignment, the intro, GameServerLauncher's connect, the ticket, Map_2 from the server, the spawn.
            RunUntil(() => NetworkClient.localPlayer != null, 30f);
            Assert.Contains(_nakama.Output, l => l.Contains("entry fee 100 taken from lv_"));
            Assert.Equal("Map_2", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

            int team = matchmaking.Assignment.team;
            var wins = new List<int>();
            GameManager.OnMatchWon += wins.Add;
            try
            {
                GameManager.ReportLocalPlayerReachedGoal();
                RunUntil(() => wins.Count > 0);
            }
            finally { GameManager.OnMatchWon -= wins.Add; }
            Assert.Equal(new[] { team }, wins);
            Assert.Contains(server.Output, l => l.Contains($"MatchGoalArbiter: team {team} reached the summit; ending match."));
        }

        [Fact]
        public void MissingConfigurationIsLoggedAndTheServerQuitsWithOne()
        {
            Boot();
            Run(0.1f);
            Assert.True(Engine.QuitRequested);
            Assert.Equal(1, Engine.ExitCode);
            Assert.Contains("GameServer: missing required configuration: GS_PUBLIC_HOST/-public-host GS_NAKAMA_URL/-nakama-url " +
                            "NAKAMA_HTTP_KEY/-http-key GS_SHARED_SECRET/-gs-secret. Shutting down.", _log);
        }

        [Fact]
        public void RegistersHeartbeatsAtTheAnsweredIntervalAndReregistersWhenAsked()
        {
            using var restarted = StandInServer.Nakama();
            StartServer("--heartbeat-sec", "2");
            Assert.Contains("GameServer: registered with Nakama (heartbeat every 2s)", _log);

            // Nakama comes back without its registry: the next heartbeat, 2 s on, is told to register again. Frames run at
            // the player's pace here, so that game time keeps step with the stand-in's answers.
            NakamaServerApi.Instance.Configure(restarted.Url, HttpKey, Secret);
            float from = Time.time;
            while (!Logged("GameServer: Nakama asked us to re-register.") && Time.time - from < 20f)
            {
                Engine.Step(Player.Program.FrameTime);
                Thread.Sleep(16);
            }
            Assert.InRange(Time.time - from, 2f, 8f);
            RunUntil(() => restarted.Output.Any(l => l.Contains("game server 127.0.0.1:7777 registered at 127.0.0.1:7777")));
            Assert.Contains(_nakama.Output, l => l.Contains("game server 127.0.0.1:7777 registered at 127.0.0.1:7777"));
        }

        [Fact]
        public void AValidTicketSpawnsOnItsTeamsMarkerAndAUsedOneIsRefused()
        {
            StartServer();
            var (team1, _) = MatchTwo();
            PlayerPrefs.SetInt("VelvoDor.Avatar.Head", 2);   // the look saved in the customizer
            Connect(team1);
            RunUntil(() => NetworkClient.localPlayer != null);
            var player = NetworkClient.localPlayer.gameObject;
            Assert.Equal("Player [T1:0]", player.name);
            Assert.True(Vector3.Distance(TeamSpawnPoint.Find(1, 0).position, player.transform.position) < 0.01f);
            var head = player.transform.Find("mesh_000").GetComponent<SkinnedMeshRenderer>();
            RunUntil(() => head.sharedMesh.name == "Head_Asha01");
            Assert.False(player.transform.Find("Header").GetComponent<MeshRenderer>().enabled);   // 1v1 has no teammates to tell apart

            Leave();
            Connect(team1);
            RunUntil(() => Logged("TicketAuth: server rejected us - invalid ticket"));
            RunUntil(() => _nakama.Output.Any(l => l.Contains("ticket refused (ticket already used)")));
            RunUntil(() => !NetworkClient.active);
        }

        [Fact]
        public void WhenTheModesPlayersAreInTheMatchRunsInMap2AndIsReportedReady()
        {
            StartServer();
            var (team1, team0) = MatchTwo();
            Connect(team1);
            RunUntil(() => NetworkClient.localPlayer != null);
            Assert.Equal(MatchLifecycle.Phase.Filling, MatchLifecycle.Instance.Current);

            Leave();
            Connect(team0);
            RunUntil(() => MatchLifecycle.Instance.Current == MatchLifecycle.Phase.Running);
            Assert.Contains("MatchLifecycle: all 2 players present; already in Map_2.", _log);
            RunUntil(() => _nakama.Output.Any(l => l.Contains("running on 127.0.0.1:7777 with 2 players")));
        }

        [Fact]
        public void TheFirstGoalWinsForItsTeamIsReportedToEachPlayersAccountAndTheServerIdlesAfterItsHold()
        {
            using var account = StandInServer.Account();
            StartServer("--account-url", account.Url + "/api");
            // Two guests of the account service, signed in to Nakama with their accounts' custom ids.
            var tokens = new Dictionary<PlainPlayer, string>();
            PlainPlayer Guest(string device)
            {
                using var http = new System.Net.Http.HttpClient();
                var auth = System.Text.Json.Nodes.JsonNode.Parse(http.PostAsync(account.Url + "/api/auth/guest", System.Net.Http.Json.JsonContent.Create(new { device_id = device }))
                    .Result.Content.ReadAsStringAsync().Result);
                var player = PlainPlayer.Connect(_nakama, device, (string)auth["nakama_custom_id"]);
                tokens[player] = (string)auth["token"];
                return player;
            }
            var (team1, team0) = MatchTwo(Guest("p1"), Guest("p2"));
            Connect(team0);
            RunUntil(() => NetworkClient.localPlayer != null);
            Leave();
            Connect(team1);
            RunUntil(() => MatchLifecycle.Instance.Current == MatchLifecycle.Phase.Running && NetworkClient.localPlayer != null);

            var wins = new List<int>();
            GameManager.OnMatchWon += wins.Add;
            float reported = Time.unscaledTime;
            try
            {
                MatchGoalArbiter.Instance.CmdReportGoal();
                MatchGoalArbiter.Instance.CmdReportGoal();
                RunUntil(() => wins.Count > 0);
                Run(0.5f);
            }
            finally { GameManager.OnMatchWon -= wins.Add; }
            Assert.Equal(new[] { 1 }, wins);

            RunUntil(() => MatchLifecycle.Instance.IsIdle, 30f);
            Assert.True(Time.unscaledTime - reported >= 20f);
            RunUntil(() => _nakama.Output.Any(l => l.Contains("ended on 127.0.0.1:7777, winning team 1")));

            // Each player's match history holds the match once: the winner's a win, the loser's a loss, with its XP.
            RunUntil(() => _nakama.Output.Any(l => l.Contains("result recorded")));
            string Matches(PlainPlayer p)
            {
                using var http = new System.Net.Http.HttpClient();
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens[p]);
                var page = System.Text.Json.Nodes.JsonNode.Parse(http.GetStringAsync(account.Url + "/api/me/matches").Result)["matches"].AsArray();
                return string.Join(";", page.Select(m => $"{m["mode"]} {m["outcome"]} {m["xp_delta"]}"));
            }
            Assert.Equal(("1v1 win 100", "1v1 loss 40"), (Matches(team1), Matches(team0)));
        }

        [Fact]
        public void AFillTimeoutAndEveryoneLeavingEndWithNoWinner()
        {
            StartServer();
            var (team1, _) = MatchTwo();
            Connect(team1);
            RunUntil(() => MatchLifecycle.Instance.Current == MatchLifecycle.Phase.Filling);
            Run(60f);
            RunUntil(() => MatchLifecycle.Instance.IsIdle);
            Assert.Contains("MatchLifecycle: only 1/2 players arrived; abandoning match.", _log);
            RunUntil(() => _nakama.Output.Count(l => l.Contains("winning team none")) == 1);

            var (p3, p4) = MatchTwo("p3", "p4");
            Connect(p3);
            RunUntil(() => NetworkClient.localPlayer != null);
            Leave();
            Connect(p4);
            RunUntil(() => MatchLifecycle.Instance.Current == MatchLifecycle.Phase.Running && NetworkClient.localPlayer != null);
            Leave();
            RunUntil(() => MatchLifecycle.Instance.IsIdle);
            Assert.Contains("MatchLifecycle: everyone left; reporting and resetting.", _log);
            RunUntil(() => _nakama.Output.Count(l => l.Contains("winning team none")) == 2);
        }

        [Fact]
        public void ChatIsTrimmedRateLimitedAndSentToAllOrToTheTeam()
        {
            StartServer();
            var (team1, _) = MatchTwo();
            Connect(team1);
            RunUntil(() => NetworkClient.localPlayer != null);
            // Another player of team 0 is in the match too.
            var other = new NetworkConnectionToClient(99) { isReady = true };
            NetworkServer.AddConnection(other);
            MirrorTicketAuthenticator.Authed[99] = new MirrorTicketAuthenticator.AuthedPlayer { UserId = "u99", Username = "other", Team = 0 };

            var received = new List<(string name, int team, string text, bool teamOnly)>();
            void OnMessage(string id, string name, int team, int avatar, string text, bool teamOnly) => received.Add((name, team, text, teamOnly));
            MatchChat.OnMessage += OnMessage;
            try
            {
                Assert.True(MatchChat.Send("  hello\nthere  ", false));
                Assert.True(MatchChat.Send("too soon", false));
                RunUntil(() => received.Count == 1);   // the rate limit counts from the server's receipt, so the wait starts there
                Run(1.1f);
                Assert.True(MatchChat.Send(new string('x', 300), true));
                RunUntil(() => received.Count == 2);
                Run(0.5f);
            }
            finally { MatchChat.OnMessage -= OnMessage; }

            var name = team1.Session.Username;
            Assert.Equal(new[] { (name, 1, "hello there", false), (name, 1, new string('x', MatchChat.MaxLength), true) }, received);
        }

        [Fact]
        public void ChatPanelShowsAReceivedLineWithTheUnreadBadgeAndSendsOne()
        {
            StartServer();
            var (team1, _) = MatchTwo();
            Connect(team1);
            // The HUD canvas is back once the intro is over.
            RunUntil(() => MatchIntroCutscene.IsPlaying);
            RunUntil(() => !MatchIntroCutscene.IsPlaying, 30f);
            var chat = GameObject.Find("HUDCanvas").transform.Find("Chat");
            // A client loads Map_2 once connected; here the server of the same process loaded it first, so the chat
            // comes up again as the client's own load would bring it.
            chat.gameObject.SetActive(false);
            chat.gameObject.SetActive(true);
            var content = chat.Find("ChatPanel/Scroll View/Viewport/Content");
            var badge = chat.Find("UnreadBadge").gameObject;
            Assert.Equal(0, content.childCount);   // the layout's example rows are gone
            Assert.False(badge.activeSelf);

            // A line reaches the server as its sender's command and comes back, named from the sender's ticket.
            Assert.True(MatchChat.Send("see you at the top", false));
            RunUntil(() => content.childCount == 1);
            Assert.Equal($"<noparse>{team1.Session.Username}</noparse>", content.GetChild(0).Find("[Text] Player Name").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(badge.activeSelf);
            Assert.Equal("1", badge.GetComponentInChildren<TMPro.TMP_Text>(false).text);

            Assert.True(UGuiHost.Click(UGuiHost.Find("ChatButton")));
            Assert.True(chat.Find("ChatPanel").gameObject.activeSelf);
            Assert.False(badge.activeSelf);
            Assert.True(UGuiHost.Type(UGuiHost.Find("ChatInput"), "gg"));
            Assert.Equal("", UGuiHost.Find("ChatInput").GetComponent<TMPro.TMP_InputField>().text);   // MatchChat took the line
        }

        [Fact]
        public void VoiceJoinsScopesAndMutesThroughTheCommsKeys()
        {
            Engine.LoadFirstScene("Map_2");
            VoiceChatService.EnsureExists();
            var voice = VoiceChatService.Instance;
            // A mic button on its Button's own object, root left as that object: it stays up and follows the join.
            var mic = new GameObject("Mic", typeof(Image), typeof(Button));
            mic.AddComponent<VoiceMuteButton>().Set("button", mic.GetComponent<Button>())
                .Set("icon", mic.GetComponent<Image>()).Set("mutedSprite", new Sprite { name = "mic_off" });
            voice.JoinForMatchAsync("m1", 1);
            Run(0.1f);
            Assert.True(voice.IsAvailable && voice.IsConnected && voice.IsMuted);
            Assert.True(mic.activeSelf);
            Assert.Equal("mic_off", mic.GetComponent<Image>().sprite.name);
            Assert.Equal("jd-m1", voice.ChannelName);

            voice.SetScopeAsync(true);
            Assert.Equal("jd-m1-t1", voice.ChannelName);

            // F11 is MatchCommsDebug's mute key; the state change reaches what shows the voice state.
            InputHost.PressKey(Key.F11);
            Run(0.1f);
            InputHost.ReleaseKey(Key.F11);
            Assert.False(voice.IsMuted);
            Assert.Contains("[Comms] VOICE available=True connected=True muted=False", _log);

            voice.LeaveAsync();
            Assert.False(voice.IsConnected);
            Assert.Contains("[Comms] VOICE available=True connected=False muted=False", _log);

            // The next match starts muted again.
            voice.JoinForMatchAsync("m2", 0);
            Run(0.1f);
            Assert.True(voice.IsConnected && voice.IsMuted);
        }
    }
}
