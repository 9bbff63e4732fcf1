// The online client's jobs against the Nakama stand-in (and the account stand-in for a guest): sign-in and the stored session,
// the profile's skin, queueing from Play to the assignment, Cancel, parties, and a match with no game server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mirror;
using Nakama;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Scenes = Player.Scenes;

namespace Game.Tests
{
    /// <summary>
    /// Tests run against their own StandInServer, which Home reaches through Scenes.Config. Unity
    /// log messages gather in _log. Dispose undoes the per-test settings in an order that lets the
    /// server still see the socket close.
    /// </summary>
    public class OnlineTests : EngineTest
    {
        /// <summary>
        /// Not readonly because some tests dispose it and start another StandInServer with extra
        /// arguments (--account-url, --token-expiry-sec). Dispose then disposes whichever one is
        /// current.
        /// </summary>
        private StandInServer _nakama = StandInServer.Nakama();
        /// <summary>
        /// Filled only once LoadHome has subscribed. It serves as the failure text of the sign-in
        /// assert and as the source for log assertions.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// The order matters. The socket is closed while the engine still runs, so DrainPosted can
        /// run what the close posts. The server is disposed last, so it still exists when the close
        /// arrives.
        /// </summary>
        public override void Dispose()
        {
            // Clears the device suffix, so a later test builds the unsuffixed device id and
            // PlayerPrefs keys.
            Environment.SetEnvironmentVariable("JD_DEVICE_SUFFIX", null);
            CloseNakamaSocket();
            base.Dispose();
            _nakama.Dispose();
        }

        /// <summary>The Home scene as the player builds it, pointed at this test's stand-ins.</summary>
        private MatchmakingService LoadHome(StandInServer account = null)
        {
            // Set before the scene loads, so the Home scene connects to this test's server.
            // laravelBaseUrl is changed only when an account server is given.
            Scenes.Config.port = _nakama.Port;
            if (account != null) Scenes.Config.laravelBaseUrl = account.Url + "/api";
            Engine.LoadFirstScene("Home");
            // Subscribed after the load, so messages logged during the scene load are not in _log.
            Application.logMessageReceived += (message, _, _) => _log.Add(message);
            return NetworkManager.singleton.GetComponent<MatchmakingService>();
        }

        /// <summary>
        /// Drives the engine through RunUntil until the task completes, with 20f as the limit. It
        /// then reads Result, which rethrows a faulted task's exception inside an
        /// AggregateException.
        /// </summary>
        private static T Await<T>(Task<T> task)
        {
            RunUntil(() => task.IsCompleted, 20f);
            return task.Result;
        }

        /// <summary>Home with a guest signed in, the Nakama stand-in taking entry fees through <paramref name="account"/>.</summary>
        private MatchmakingService LoadHomeAsGuest(StandInServer account)
        {
            // The replacement server is started with --account-url at the account's /api, so entry
            // fees at match time go through that account. LoadHome then points the client's
            // laravelBaseUrl at the same account.
            _nakama.Dispose();
            _nakama = StandInServer.Nakama("--account-url", account.Url + "/api");
            var matchmaking = LoadHome(account);
            SignInAsGuest();
            return matchmaking;
        }

        private void SignInAsGuest()
        {
            // ConfigureApi comes before the guest flow runs. ContinueWith turns the flow's task
            // into a Task<bool> that completes even if the flow faults. Success is therefore
            // judged only by IsOnline, whose failure message is the gathered log.
            AuthFlow.ConfigureApi();
            Await(AuthFlow.RunAsync(AuthFlow.GuestAsync).ContinueWith(_ => true));
            Assert.True(NakamaConnection.Instance.IsOnline, string.Join("\n", _log));
        }

        [Fact]
        public void GuestSignsInWithTheAccountsCustomIdAndARestartRestoresTheSession()
        {
            using var account = StandInServer.Account();
            LoadHome(account);
            SignInAsGuest();
            var session = NakamaConnection.Instance.Session;
            var nakamaAccount = Await(NakamaConnection.Instance.Client.GetAccountAsync(session));
            // The Nakama account was created by custom id, and that id is the one LaravelSession
            // holds for the guest.
            Assert.Equal(LaravelSession.NakamaCustomId, nakamaAccount.CustomId);

            // A restart: a fresh engine over the same PlayerPrefs, then the connect that Play makes first.
            CloseNakamaSocket();
            // Reset, Setup over the same DataFolder, Boot and LoadHome rebuild the game. Nothing
            // signs in again, so a session can only come from what PlayerPrefs kept.
            Engine.Reset();
            Player.Program.Setup(false, DataFolder);
            Engine.Boot();
            LoadHome(account);
            Assert.True(Await(NakamaConnection.Instance.ConnectAsync(Scenes.Config)));
            // An identical AuthToken shows the stored session was reused rather than a new
            // authentication made.
            Assert.Equal(session.AuthToken, NakamaConnection.Instance.Session.AuthToken);
        }

        [Fact]
        public void WithoutAnAccountSessionTheDeviceIdCarriesTheSuffixAndItsOwnKeys()
        {
            // With the suffix "7", the device id is expected to end in "#7" and its keys to gain a
            // ".7" suffix.
            Environment.SetEnvironmentVariable("JD_DEVICE_SUFFIX", "7");
            LoadHome();
            Assert.True(Await(NakamaConnection.Instance.ConnectAsync(Scenes.Config)));
            var deviceId = PlayerPrefs.GetString("nakama.deviceId.7");
            Assert.EndsWith("#7", deviceId);
            // The server's own output confirms it authenticated by device with exactly the stored
            // id.
            RunUntil(() => _nakama.Output.Any(l => l.Contains($"auth device '{deviceId}'")));
            Assert.Equal(NakamaConnection.Instance.Session.AuthToken, PlayerPrefs.GetString("nakama.authToken.7"));
            // The unsuffixed token key stays unset, so a suffixed run and a plain run keep
            // separate sessions.
            Assert.False(PlayerPrefs.HasKey("nakama.authToken"));
        }

        [Fact]
        public void WithQuietLoggingAShortSessionIsRefreshedWithoutANewLogin()
        {
            _nakama.Dispose();
            // Tokens from this server expire after 60 seconds, so the session counts as short.
            _nakama = StandInServer.Nakama("--token-expiry-sec", "60");
            Scenes.Config.verboseLogging = false;
            LoadHome();
            Assert.True(Await(NakamaConnection.Instance.ConnectAsync(Scenes.Config)));
            var first = NakamaConnection.Instance.Session.AuthToken;
            // EnsureFreshSessionAsync must come back true with a different token. The log must
            // lack the refresh failure text even with verboseLogging off.
            Assert.True(Await(NakamaConnection.Instance.EnsureFreshSessionAsync()));
            Assert.NotEqual(first, NakamaConnection.Instance.Session.AuthToken);
            Assert.DoesNotContain(_log, l => l.Contains("could not refresh session"));
        }

        [Fact]
        public void ProfileReadsAndSetsTheSkin()
        {
            LoadHome();
            Assert.True(Await(NakamaConnection.Instance.ConnectAsync(Scenes.Config)));
            // A fresh account reads "default" as its skin.
            Assert.Equal("default", Await(NakamaProfileService.RefreshAsync()).loadout.skin);
            // SetSkinAsync updates Current at once. The later RefreshAsync shows the server kept
            // "robe_3" too.
            Assert.True(Await(NakamaProfileService.SetSkinAsync("robe_3")));
            Assert.Equal("robe_3", NakamaProfileService.Current.loadout.skin);
            Assert.Equal("robe_3", Await(NakamaProfileService.RefreshAsync()).loadout.skin);
        }

        [Fact]
        public void PlayQueuesWithTheTierWindowFillsTheRosterCountsDownAndConnectsToTheAssignedServer()
        {
            using var account = StandInServer.Account();
            var matchmaking = LoadHomeAsGuest(account);
            // A free port that nothing listens on. The assignment names it, so the final connect
            // fails and reaches the Failed state.
            int port = StandInServer.FreePort();
            RegisterGameServer(_nakama, "127.0.0.1", port);
            var rosters = new List<MatchRoster>();
            MatchAssignment ready = null;
            float countdown = 0f;
            void OnRoster(MatchRoster r) => rosters.Add(r);
            void OnReady(MatchAssignment a) { ready = a; countdown = matchmaking.LaunchAt - Time.realtimeSinceStartup; }
            // The events are static, so they are removed in finally; otherwise these handlers
            // would outlive the test.
            MatchmakingService.OnRosterChanged += OnRoster;
            MatchmakingService.OnMatchReady += OnReady;
            try
            {
                // Play, as the player does: the modes, then 1 vs 1.
                Run(0.6f);
                Click("ToModeSelection");
                Click("OneVsOne");
                RunUntil(() => matchmaking.Current == MatchmakingService.State.Searching);
                // The client's ticket query pins mode 1v1 and queue random. A tier window of >=0
                // and <=0 admits only tier_rank 0, and "count 2-2" asks for exactly two players.
                RunUntil(() => _nakama.Output.Any(l => l.Contains("'+properties.mode:1v1 +properties.queue:random +properties.tier_rank:>=0 +properties.tier_rank:<=0' count 2-2")));

                using var second = PlainPlayer.Connect(_nakama, "second-player");
                // PlainPlayer.Queue sends tier_rank 0 with mode 1v1 and queue random. That fits
                // the window above, so the matchmaker pairs the two.
                second.Queue("1v1", "random");
                RunUntil(() => ready != null);
            }
            finally
            {
                MatchmakingService.OnRosterChanged -= OnRoster;
                MatchmakingService.OnMatchReady -= OnReady;
            }

            // The last roster has both players with joined set, so both entered the session match
            // before the assignment.
            Assert.Equal(2, rosters.Last().Count);
            Assert.All(rosters.Last().players, p => Assert.True(p.joined));
            Assert.Equal(("127.0.0.1", port, "Map_2", "1v1"), (ready.host, ready.port, ready.scene, ready.mode));
            Assert.Equal(Scenes.Config.matchIntroSeconds, countdown, 2);
            Assert.Equal(MatchmakingService.State.Launching, matchmaking.Current);

            // The countdown runs out and the client connects to the assigned server: none listens on its port.
            RunUntil(() => matchmaking.Current != MatchmakingService.State.Launching);
            Assert.Contains($"GameServerLauncher: connecting to 127.0.0.1:{port}", _log);
            Assert.Equal(MatchmakingService.State.Failed, matchmaking.Current);
            Assert.Contains($"Matchmaking failed: Could not reach the game server at 127.0.0.1:{port}. Is a game server running?", _log);
        }

        [Fact]
        public void CancelLeavesTheQueue()
        {
            // This test never signs in or connects explicitly, so Queue alone brings the client to
            // Searching.
            var matchmaking = LoadHome();
            bool closed = false;
            void OnClosed() => closed = true;
            MatchmakingService.OnLobbyClosed += OnClosed;
            try
            {
                matchmaking.Queue(GameMode.TwoVsTwo);
                RunUntil(() => matchmaking.Current == MatchmakingService.State.Searching);
                matchmaking.Cancel();
                RunUntil(() => closed);
            }
            finally { MatchmakingService.OnLobbyClosed -= OnClosed; }
            Assert.Equal(MatchmakingService.State.Idle, matchmaking.Current);
            // A " removed" line in the server output shows the matchmaker ticket was taken off the
            // server, not just the local state reset.
            RunUntil(() => _nakama.Output.Any(l => l.Contains(" removed")));
        }

        [Fact]
        public void WithNoGameServerTheMatchIsCancelledWithTheFriendlyText()
        {
            // No game server is registered, so the two players match but no server can be
            // assigned.
            var matchmaking = LoadHome();
            Assert.Equal("No servers available right now. Try again shortly.", QueueWithAnotherUntilError(matchmaking));
            Assert.Equal(MatchmakingService.State.Failed, matchmaking.Current);
        }

        /// <summary>Queues 1v1 beside a second (plain) player until the matchmaking raises an error, which it returns after <paramref name="then"/> looks at the second.</summary>
        private string QueueWithAnotherUntilError(MatchmakingService matchmaking, Action<PlainPlayer> then = null)
        {
            // Runs then before returning, while the second player's socket is still open; the
            // using disposes it only afterwards.
            string error = null;
            void OnError(string e) => error = e;
            MatchmakingService.OnError += OnError;
            try
            {
                matchmaking.Queue(GameMode.OneVsOne);
                RunUntil(() => matchmaking.Current == MatchmakingService.State.Searching);
                // The second player queues only once the client is Searching, so both tickets are
                // live together.
                using var second = PlainPlayer.Connect(_nakama, "second-player");
                second.Queue("1v1", "random");
                RunUntil(() => error != null);
                then?.Invoke(second);
                return error;
            }
            finally { MatchmakingService.OnError -= OnError; }
        }

        [Fact]
        public void AGuestWhoseCoinsWereSpentElsewhereIsRefusedTheEntryFeeWhenTheMatchForms()
        {
            using var account = StandInServer.Account();
            var matchmaking = LoadHomeAsGuest(account);
            // A game server is registered, so the entry fee, not a missing server, is what stops
            // the match.
            RegisterGameServer(_nakama, "127.0.0.1", StandInServer.FreePort());
            // Another device of the same account spends its coins in the shop (10000 = 33 x 300 + 100).
            using (var http = new System.Net.Http.HttpClient())
            {
                // The purchases use the guest's own bearer token, so they spend the coins of the
                // same account the client signed into.
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", LaravelSession.Token);
                // 33 InvisibleCloak purchases and one StaminaJuice are posted. Each is awaited
                // through Result, and EnsureSuccessStatusCode throws if any is refused.
                foreach (var sku in Enumerable.Repeat("InvisibleCloak", 33).Append("StaminaJuice"))
                    http.PostAsync(account.Url + "/api/shop/purchase", new System.Net.Http.StringContent(
                        $"{{\"sku\":\"{sku}\",\"currency\":\"coins\"}}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }

            Assert.Equal("Not enough coins for the entry fee.", QueueWithAnotherUntilError(matchmaking,
                second => Assert.Contains(second.States, s => s.op == 2 && s.json.Contains("another player could not pay"))));
            // The server logged the refusal from the account side as 409 insufficient_funds.
            Assert.Contains(_nakama.Output, l => l.Contains("entry fee refused (409 insufficient_funds"));
        }

        [Fact]
        public void APartyOfTwoIsRefusedForOneVsOneAndMatchesAsOneSideInTwoVsTwo()
        {
            var matchmaking = LoadHome();
            Assert.True(Await(NakamaConnection.Instance.ConnectAsync(Scenes.Config)));
            // EnsureExists must run before Instance is read.
            PartyService.EnsureExists();
            var party = PartyService.Instance;
            var requests = new List<IUserPresence>();
            var errors = new List<string>();
            PartyService.JoinRequested += requests.Add;
            PartyService.Error += errors.Add;
            var rosters = new List<MatchRoster>();
            MatchmakingService.OnRosterChanged += rosters.Add;
            try
            {
                Assert.True(Await(party.CreateAsync(GameMode.TwoVsTwo)));
                using var member = PlainPlayer.Connect(_nakama, "member");
                // The member asks to join by id. The leader sees it as JoinRequested and accepts
                // it, after which Members holds two.
                member.Run(s => s.JoinPartyAsync(party.PartyId));
                RunUntil(() => requests.Count == 1);
                Await(party.AcceptAsync(requests[0]).ContinueWith(_ => true));
                RunUntil(() => party.Members.Count == 2);

                // A party of two is refused for 1v1 locally with the team-size text. Only one
                // error is raised.
                Assert.False(Await(party.QueueAsync(GameMode.OneVsOne)));
                Assert.Equal("1v1 has 1 per team - your party of 2 is too big.", errors.Single());

                Assert.True(Await(party.QueueAsync(GameMode.TwoVsTwo)));
                Assert.Equal(MatchmakingService.State.Searching, matchmaking.Current);
                // Queueing as leader sends party data op 1 with the mode key "2v2" to the member.
                RunUntil(() => member.PartyData.Contains((1L, "2v2")));
                // A cancel tells the members and ends the leader's own search; then the party queues again.
                Await(party.CancelQueueAsync().ContinueWith(_ => true));
                // The cancel sends op 2 with empty data and returns the leader's own matchmaking
                // to Idle.
                RunUntil(() => member.PartyData.Contains((2L, "")) && matchmaking.Current == MatchmakingService.State.Idle);
                Assert.True(Await(party.QueueAsync(GameMode.TwoVsTwo)));
                using var third = PlainPlayer.Connect(_nakama, "third");
                using var fourth = PlainPlayer.Connect(_nakama, "fourth");
                // Two solo players queue 2v2 in the "party" queue to fill the other side.
                third.Queue("2v2", "party");
                fourth.Queue("2v2", "party");
                RunUntil(() => rosters.Any(r => r.players.All(p => p.joined)));
            }
            finally
            {
                // Removing a new delegate for requests.Add works, because delegates with the same
                // target and method are equal.
                PartyService.JoinRequested -= requests.Add;
                PartyService.Error -= errors.Add;
                MatchmakingService.OnRosterChanged -= rosters.Add;
            }

            var roster = rosters.Last();
            // Team looks up one player's team index in the final roster; Single throws if the id
            // is absent or listed twice.
            int Team(string userId) => roster.players.Single(p => p.userId == userId).team;
            var ours = Team(NakamaConnection.Instance.UserId);
            Assert.Equal(ours, Team(roster.players.Single(p => p.username == "member").userId));
            // Teams are indexed 0 and 1, so 1 - ours is the other side. If ours is 0, team 1 must
            // hold the two solo players.
            Assert.Equal(2, roster.Team(1 - ours).Count);
        }

        [Fact]
        public void AMemberJoinsByTheIdFollowsTheLeadersQueueAndLeadsWhenTheLeaderLeaves()
        {
            var matchmaking = LoadHome();
            Assert.True(Await(NakamaConnection.Instance.ConnectAsync(Scenes.Config)));
            using var leader = PlainPlayer.Connect(_nakama, "leader");
            IParty party = null;
            leader.Run(async s => party = await s.CreatePartyAsync(false, false, 2, "2v2"));
            var member = PartyService.Instance;
            // The member joins by party id and waits for the leader's accept through
            // leader.JoinRequests.
            Assert.True(Await(member.JoinAsync(party.Id)));
            RunUntil(() => leader.JoinRequests.Count == 1);
            leader.Run(s => s.AcceptPartyMemberAsync(party.Id, leader.JoinRequests.Single().Presences.Single()));
            RunUntil(() => member.Members.Count == 2);
            Assert.False(member.IsLeader);

            // The op codes the client's PartyService sends as leader drive the member here. Op 1
            // "2v2" starts a TwoVsTwo search, and op 2 "" returns it to Idle.
            leader.Run(s => s.SendPartyDataAsync(party.Id, 1, "2v2"));
            RunUntil(() => matchmaking.Current == MatchmakingService.State.Searching);
            Assert.Equal(GameMode.TwoVsTwo, matchmaking.QueuedMode);
            leader.Run(s => s.SendPartyDataAsync(party.Id, 2, ""));
            RunUntil(() => matchmaking.Current == MatchmakingService.State.Idle);

            // The leader leaves: Nakama promotes the member, who accepts the next player and queues the party.
            leader.Run(s => s.LeavePartyAsync(party.Id));
            // After the leader leaves, the member becomes leader of a party of one. It can then
            // accept a third player itself and queue the party.
            RunUntil(() => member.IsLeader && member.Members.Count == 1);
            var requests = new List<IUserPresence>();
            PartyService.JoinRequested += requests.Add;
            using var third = PlainPlayer.Connect(_nakama, "third");
            third.Run(s => s.JoinPartyAsync(party.Id));
            RunUntil(() => requests.Count == 1);
            PartyService.JoinRequested -= requests.Add;
            Await(member.AcceptAsync(requests[0]).ContinueWith(_ => true));
            RunUntil(() => member.Members.Count == 2);
            Assert.True(Await(member.QueueAsync(GameMode.TwoVsTwo)));
            // The server output names a party-of-2 matchmaking request, so the member queued as
            // the new leader.
            RunUntil(() => _nakama.Output.Any(l => l.Contains("for a party of 2")));
        }

        /// <summary>The Nakama socket is closed before the stand-in goes, so its close lands in this test.</summary>
        internal static void CloseNakamaSocket()
        {
            // Looks up the scene's NakamaConnection, if any. Wait(2000) gives up after two seconds
            // without throwing, and DrainPosted then runs what the close posted.
            var socket = Object.FindAnyObjectByType<NakamaConnection>()?.Socket;
            if (socket != null) Task.Run(() => socket.CloseAsync()).Wait(2000);
            Engine.DrainPosted();
        }

        /// <summary>The test plays a dedicated game server's registration (the game's own NakamaServerApi).</summary>
        internal static void RegisterGameServer(StandInServer nakama, string host, int port)
        {
            // Configure points NakamaServerApi at the given server with its HTTP key and secret
            // before the RPC runs.
            var api = NakamaServerApi.Instance;
            api.Configure(nakama.Url, "defaulthttpkey", "jd_dev_gs_secret_change_me");
            bool registered = false;
            // The registration runs as a coroutine on the api object. The callback's ok flag
            // decides when the wait ends.
            api.StartCoroutine(api.Rpc("rpc_gs_register", $"{{\"server_id\":\"{host}:{port}\",\"public_host\":\"{host}\",\"port\":{port}}}",
                (ok, _) => registered = ok));
            RunUntil(() => registered);
        }
    }

    /// <summary>
    /// Another player on a plain NakamaClient (not the game): device login and socket, a queue ticket, and on a match it
    /// joins the session match and keeps the match state and party data it is sent.
    /// </summary>
    internal sealed class PlainPlayer : IDisposable
    {
        public readonly ISession Session;
        private readonly ISocket _socket;
        /// <summary>
        /// Each match state is kept with its op code and its data as UTF-8 text, in arrival order.
        /// </summary>
        public readonly ConcurrentQueue<(long op, string json)> States = new ConcurrentQueue<(long, string)>();
        /// <summary>
        /// A bag keeps no order, so tests only check whether an (op, data) pair is present.
        /// </summary>
        public readonly ConcurrentBag<(long op, string data)> PartyData = new ConcurrentBag<(long, string)>();
        public readonly ConcurrentQueue<IPartyJoinRequest> JoinRequests = new ConcurrentQueue<IPartyJoinRequest>();

        private PlainPlayer(StandInServer nakama, string deviceId, string customId)
        {
            var client = new Client("http", "127.0.0.1", nakama.Port, "jd_dev_serverkey_change_me");
            // The device id doubles as username, or is the username when a custom id is given.
            // That is why the party test finds the member by username.
            Session = Task.Run(() => customId == null ? client.AuthenticateDeviceAsync(deviceId, deviceId) : client.AuthenticateCustomAsync(customId, deviceId)).Result;
            _socket = Socket.From(client);
            // On a matchmaker match it joins the match in a task that is not awaited. Match state
            // then arrives through ReceivedMatchState.
            _socket.ReceivedMatchmakerMatched += m => Task.Run(() => _socket.JoinMatchAsync(m));
            _socket.ReceivedMatchState += s => States.Enqueue((s.OpCode, Encoding.UTF8.GetString(s.State)));
            _socket.ReceivedPartyData += d => PartyData.Add((d.OpCode, Encoding.UTF8.GetString(d.Data)));
            _socket.ReceivedPartyJoinRequest += JoinRequests.Enqueue;
            // Handlers are attached before the socket connects, so nothing arriving just after
            // connecting is missed.
            Task.Run(() => _socket.ConnectAsync(Session)).Wait();
        }

        /// <summary>Signed in by device, or with an account's custom id (lv_N) as the game signs an account in.</summary>
        public static PlainPlayer Connect(StandInServer nakama, string deviceId, string customId = null) => new PlainPlayer(nakama, deviceId, customId);

        /// <summary>
        /// Blocks until the socket call finishes. A failure surfaces as an AggregateException from
        /// Wait.
        /// </summary>
        public void Run(Func<ISocket, Task> call) => Task.Run(() => call(_socket)).Wait();

        /// <summary>
        /// Minimum and maximum count are both the mode's PlayerCount, for example 2 for "1v1" in
        /// the tests above. It sends string properties mode and queue and numeric tier_rank 0.
        /// </summary>
        public void Queue(string mode, string queue) => Run(s => s.AddMatchmakerAsync(
            $"+properties.mode:{mode} +properties.queue:{queue}", mode.FromModeKey().PlayerCount(), mode.FromModeKey().PlayerCount(),
            new Dictionary<string, string> { ["mode"] = mode, ["queue"] = queue }, new Dictionary<string, double> { ["tier_rank"] = 0 }));

        /// <summary>The assignment (match state op 1) this player was handed.</summary>
        public MatchAssignment Assignment =>
            States.Where(s => s.op == 1).Select(s => JsonUtility.FromJson<MatchAssignment>(s.json)).FirstOrDefault();

        /// <summary>
        /// Closes the socket, waiting at most two seconds.
        /// </summary>
        public void Dispose() => Task.Run(() => _socket.CloseAsync()).Wait(2000);
    }
}
