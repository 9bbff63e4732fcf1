// The account and economy jobs against the account service stand-in, through the game's own services: sign-in (guest,
// social, email), profile, matches, progression, wallet, shop, currency packs, friends, leaderboards, fees and coins.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// A test with its own account service stand-in, the loaded OnlineConfig pointed at it, and Nakama pointed at a
    /// port where nothing listens unless the test starts the Nakama stand-in.
    /// </summary>
    public abstract class AccountTest : EngineTest
    {
        private static readonly HttpClient Http = new HttpClient();
        protected readonly StandInServer Account = StandInServer.Account();
        private readonly int _closedPort = StandInServer.FreePort();
        private StandInServer _nakama;

        protected AccountTest() => PointConfig();

        /// <summary>
        /// The property is read again on each use, so after Restart it yields whatever config the
        /// rebooted game holds.
        /// </summary>
        protected static OnlineConfig Config => Player.Scenes.Config;

        private void PointConfig()
        {
            // The game's base url ends in /api, which is the same prefix Call adds to its own
            // requests.
            Config.laravelBaseUrl = Account.Url + "/api";
            // _nakama stays null until StartNakama runs, so until then the port falls back to the
            // closed one.
            Config.port = _nakama?.Port ?? _closedPort;
            // LaravelApi is handed the config only after both fields are set, and it is handed the
            // config again on every later PointConfig call.
            LaravelApi.Configure(Config);
        }

        /// <summary>Starts the Nakama stand-in, for the sign-ins that connect to it.</summary>
        protected void StartNakama()
        {
            _nakama = StandInServer.Nakama();
            // Until this call the config still names the closed port.
            PointConfig();
        }

        /// <summary>The player started again on the same device: same PlayerPrefs, same servers.</summary>
        protected void Restart()
        {
            // Setup gets the same DataFolder, so whatever the earlier run saved there is seen
            // again after Boot.
            Engine.Reset();
            Player.Program.Setup(false, DataFolder);
            Engine.Boot();
            PointConfig();
        }

        /// <summary>Runs frames until the game's call is done, and hands back its result.</summary>
        protected static T Await<T>(Task<T> task)
        {
            // The wait steps frames through RunUntil instead of blocking on the task. GetResult
            // then returns the value, or rethrows the task's own exception rather than an
            // AggregateException.
            RunUntil(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// This works like the generic Await, for calls that return no result.
        /// </summary>
        protected static void Await(Task task)
        {
            RunUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        /// <summary>The game signed in as the guest of <paramref name="device"/>, as a previous run left it.</summary>
        protected AuthResponse SignIn(string device = "this-device")
        {
            var auth = Await(LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = device }));
            LaravelSession.Save(auth);
            return auth;
        }

        /// <summary>A request to the stand-in from outside the game: another player, or the scene being set.</summary>
        protected JsonNode Call(string method, string path, object body = null, string token = null)
        {
            // The path gets the same /api prefix the game uses. The bearer header is set only when
            // a token is given; otherwise the request has no credentials.
            using var request = new HttpRequestMessage(new HttpMethod(method), Account.Url + "/api" + path);
            if (body != null) request.Content = JsonContent.Create(body);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // This uses the synchronous Send, and Result blocks while the body is read. The body
            // is parsed whatever the status code, so a refusal comes back as its JSON rather than
            // as an exception.
            using var response = Http.Send(request);
            return JsonNode.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Another player: a guest of <paramref name="device"/>, renamed when a name is given; its token.</summary>
        protected string OtherPlayer(string device, string name = null)
        {
            // The guest route answers with a token field, which later calls pass as the bearer.
            var token = (string)Call("POST", "/auth/guest", new { device_id = device })["token"];
            // The rename is sent with that player's token, so the name belongs to the other
            // player.
            if (name != null) Call("PATCH", "/me", new { username = name }, token);
            return token;
        }

        /// <summary>A ranked match of that player's, a win or a loss, as its game server's result reaches the account service.</summary>
        protected void Ranked(string token, bool win) =>
            Account.RecordMatch("lv_" + Call("GET", "/me", token: token)["user"]["id"], win);

        public override void Dispose()
        {
            base.Dispose();
            Account.Dispose();
            _nakama?.Dispose();
        }
    }

    public class AccountTests : AccountTest
    {
        [Fact]
        public void GuestSignInSavesTheSessionTakesTheServerWalletAndIsRestored()
        {
            StartNakama();
            Engine.LoadFirstScene("Home");
            var earlier = Call("POST", "/auth/guest", new { device_id = NakamaConnection.Instance.GetOrCreateDeviceId() });
            Call("POST", "/shop/purchase", new { sku = "GlueGloves", currency = "coins" }, (string)earlier["token"]);

            Await(AuthFlow.RunAsync(AuthFlow.GuestAsync));

            // Worked example: 9800 is the 10000 a fresh account holds (the packs test reads this
            // back) less the 200-coin GlueGloves price asserted in the shop test. It shows the
            // game took the server wallet rather than its own.
            long id = (long)earlier["user"]["id"];
            Assert.True(LaravelSession.IsGuest);
            Assert.Equal(id, LaravelSession.UserId);
            Assert.Equal(9800, Wallet.Coins);

            // No sign-in runs after Restart. Reaching StartGame with the same user id shows the
            // saved session was restored.
            Restart();
            Engine.LoadFirstScene("Home");
            RunUntil(() => HomeUI.Instance.Router?.Current != null);
            Assert.Equal("StartGame", HomeUI.Instance.Router.Current.ScreenName);
            Assert.Equal(id, LaravelSession.UserId);
        }

        [Fact]
        public void SocialSignInGoesThroughTheRegisteredProvider()
        {
            StartNakama();
            Engine.LoadFirstScene("Home");
            Assert.True(AuthFlow.IsProviderAvailable("apple"));

            Await(AuthFlow.RunAsync(() => AuthFlow.SocialAsync("apple")));
            long apple = LaravelSession.UserId;
            Assert.True(apple > 0);
            Assert.False(LaravelSession.IsGuest);

            // The same Apple account of this device signs in to the same runner; another service to another.
            LaravelSession.Clear();
            Await(AuthFlow.RunAsync(() => AuthFlow.SocialAsync("apple")));
            Assert.Equal(apple, LaravelSession.UserId);
            Await(AuthFlow.RunAsync(() => AuthFlow.SocialAsync("google_play")));
            Assert.NotEqual(apple, LaravelSession.UserId);
            // The realtime socket moved to the new account too: a party is made by the Google runner.
            PartyService.EnsureExists();
            // A party can only be created if the game's Nakama connection is working. Its Self
            // must carry the connection's current user, which after the google_play sign-in is
            // that account.
            Assert.True(Await(PartyService.Instance.CreateAsync(GameMode.TwoVsTwo)));
            Assert.Equal(NakamaConnection.Instance.UserId, PartyService.Instance.Current.Self.UserId);
        }

        [Fact]
        public void EmailAccountRegistersVerifiesAndSignsIn()
        {
            // The code is taken from the registration's DevCode, and the service also keeps it as
            // LastDevCode.
            var registered = Await(EmailAuthService.RegisterAsync("ana@example.com", "password1", "Ana_Climbs"));
            Assert.True(registered.Ok);
            string code = registered.Data.DevCode;
            Assert.Equal(code, EmailAuthService.LastDevCode);

            // This keeps the first five characters and replaces the sixth with a digit it is not:
            // 0 becomes 1, anything else becomes 0. The guess is therefore always wrong. It needs
            // a code of at least six characters.
            string wrong = code.Substring(0, 5) + (code[5] == '0' ? "1" : "0");
            Assert.Equal("That code is wrong or has expired.", Await(EmailAuthService.VerifyAsync("ana@example.com", wrong)).Message);
            Assert.True(Await(EmailAuthService.VerifyAsync("ana@example.com", code)).Data.User.IsVerified);

            // A wrong password is refused with this message, while the right one signs in under
            // the username given at registration.
            Assert.Equal("Those details don't match an account.", Await(EmailAuthService.LoginAsync("ana@example.com", "password2")).Message);
            var login = Await(EmailAuthService.LoginAsync("ana@example.com", "password1"));
            Assert.Equal("Ana_Climbs", login.Data.User.Username);
            // Registering the same email again is refused, even without a username.
            Assert.Equal("That email is already registered. Sign in with it instead.",
                Await(EmailAuthService.RegisterAsync("ana@example.com", "password3")).Message);
        }

        [Fact]
        public void ForgottenPasswordIsResetWithTheEmailedCode()
        {
            // The account is never verified, yet the reset and both logins still work on it.
            Await(EmailAuthService.RegisterAsync("bo@example.com", "password1"));

            var forgot = Await(EmailAuthService.ForgotAsync("bo@example.com"));
            // ForgotAsync hands back the reset code as DevCode, just as registration does.
            Assert.True(Await(EmailAuthService.ResetAsync("bo@example.com", forgot.Data.DevCode, "password2")).Ok);

            // After the reset, only the new password signs in.
            Assert.False(Await(EmailAuthService.LoginAsync("bo@example.com", "password1")).Ok);
            Assert.True(Await(EmailAuthService.LoginAsync("bo@example.com", "password2")).Ok);
        }

        [Fact]
        public void GuestAccountIsLinkedToAnEmail()
        {
            // With no session yet, LinkAsync refuses with CodeNotSignedIn.
            Assert.Equal(EmailAuthService.CodeNotSignedIn, Await(EmailAuthService.LinkAsync("cy@example.com", "password1")).Code);
            // This email is registered first so that linking the guest to it can be refused below.
            Await(EmailAuthService.RegisterAsync("taken@example.com", "password1"));
            var me = SignIn();
            UserDto upgraded = null;
            void OnUpgraded(UserDto user) => upgraded = user;
            // Upgraded is a static event. The handler is removed in finally, so a failing
            // assertion cannot leave it attached for later tests.
            EmailAuthService.Upgraded += OnUpgraded;
            try
            {
                Assert.Equal("That email is already registered. Sign in with it instead.",
                    Await(EmailAuthService.LinkAsync("taken@example.com", "password1")).Message);
                Assert.True(Await(EmailAuthService.LinkAsync("cy@example.com", "password1")).Ok);
            }
            finally { EmailAuthService.Upgraded -= OnUpgraded; }

            // The upgraded user keeps the guest's id, the session is no longer a guest, and the
            // email login reaches that same id. So the guest account itself was upgraded, not
            // replaced.
            Assert.Equal(me.User.Id, upgraded.Id);
            Assert.False(LaravelSession.IsGuest);
            Assert.Equal(me.User.Id, Await(EmailAuthService.LoginAsync("cy@example.com", "password1")).Data.User.Id);
        }

        [Fact]
        public void ProfileIsReadAndSavedWithTheServersRefusals()
        {
            Assert.Equal("Sign in to edit your profile.", Await(ProfileService.UpdateAsync("Some_Name")).Message);
            // Another player takes Taken_Name before this one signs in, so the rename below
            // collides with it.
            OtherPlayer("other", "Taken_Name");
            var me = SignIn();

            var read = Await(ProfileService.RefreshAsync());
            Assert.Equal(me.User.Username, read.Username);
            // RefreshAsync keeps the very profile it read as ProfileService.Last.
            Assert.Same(read, ProfileService.Last);

            Assert.Equal("That name is taken.", Await(ProfileService.UpdateAsync("Taken_Name")).Message);
            var saved = Await(ProfileService.UpdateAsync("New_Name", "jp"));
            // The country comes back upper-cased (jp becomes JP) with its region APAC filled in,
            // and the session's username follows the save.
            Assert.Equal(("New_Name", "JP", "APAC"), (saved.Data.Username, saved.Data.Country, saved.Data.Region));
            Assert.Equal("New_Name", LaravelSession.Username);
            Assert.Same(saved.Data, ProfileService.Last);
        }

        [Fact]
        public void RecentMatchesComeNewestFirstInPages()
        {
            Assert.Equal("Sign in to see your matches.", Await(RecentMatchesService.FetchAsync(1, 2)).Message);
            var me = SignIn();
            // Three matches are recorded as their game server's results: a loss, then two wins.
            Ranked(me.Token, win: false);
            Ranked(me.Token, win: true);
            Ranked(me.Token, win: true);

            var first = Await(RecentMatchesService.FetchAsync(1, 2)).Data;
            var second = Await(RecentMatchesService.FetchAsync(2, 2)).Data;

            // Worked example: three matches at two per page gives two on page one with more to
            // come, and one on page two. Newest first, so page one opens with the last win and
            // page two holds the first match, the loss.
            Assert.Equal((2, true, 3), (first.Matches.Count, first.HasMore, first.Total));
            Assert.True(first.Matches[0].Won);
            Assert.Equal((1, false), (second.Matches.Count, second.HasMore));
            Assert.False(second.Matches[0].Won);
        }

        [Fact]
        public void ProgressionConfigNamesTheTiersAndLevels()
        {
            SignIn();
            Await(ProgressionConfig.EnsureLoadedAsync());

            // Per the loaded config, level 3 needs 300 XP and the cap is 30; titan ranks 3, legend
            // is labelled Legend, and pro starts at 500 points.
            Assert.Equal((300L, 30), (ProgressionConfig.XpForLevel(3), ProgressionConfig.MaxLevel));
            Assert.Equal((3, "Legend", 500L), (TierPresentation.RankOf("titan"), TierPresentation.LabelFor("legend"), TierPresentation.MinPointsFor("pro")));
        }

        [Fact]
        public void WalletMirrorsTheServerWhileSignedIn()
        {
            // 500 coins is the device's own balance, set before any session exists.
            Wallet.Set(CurrencyType.Coins, 500);
            var me = SignIn();
            // The purchase is made outside the game, so only RefreshAsync brings the server's
            // balance into Wallet.
            Call("POST", "/shop/purchase", new { sku = "Dash", currency = "coins" }, me.Token);
            int refreshed = 0;
            void OnRefreshed() => refreshed++;
            // Refreshed is also static. The counter shows it fires once for one refresh, and the
            // handler comes off in finally.
            WalletService.Refreshed += OnRefreshed;
            try { Await(WalletService.RefreshAsync()); }
            finally { WalletService.Refreshed -= OnRefreshed; }

            Assert.Equal((9850, 24, 1), (Wallet.Coins, Wallet.Get(CurrencyType.Gems), refreshed));
            // Apply copies a server wallet as given, with its Diamonds field becoming the Gems
            // balance.
            WalletService.Apply(new WalletDto { Coins = 70, Diamonds = 3 });
            Assert.Equal((70, 3), (Wallet.Coins, Wallet.Get(CurrencyType.Gems)));

            // Signed out, the device's own balance is back.
            LaravelSession.Clear();
            // Signing out brings back the 500 set before sign-in.
            Assert.Equal(500, Wallet.Coins);
        }

        [Fact]
        public void ShopPurchaseDebitsTheServerWalletAndARefusalRereadsIt()
        {
            var me = SignIn();
            // The wallet is refreshed first, so the local balance starts from the server's coins
            // before the catalogue loads.
            Await(WalletService.RefreshAsync());
            Await(ShopService.EnsureLoadedAsync());
            Assert.Equal(5, ShopService.Items.Count());
            Assert.Equal((200L, 2L), (ShopService.CoinPrice("GlueGloves"), ShopService.DiamondPrice("GlueGloves")));

            // ConfirmPurchase is not awaited; RunUntil waits for 10000 less the 200-coin price,
            // which is 9800.
            WalletService.ConfirmPurchase("GlueGloves", CurrencyType.Coins);
            RunUntil(() => Wallet.Coins == 9800);

            // The server's diamonds are spent elsewhere; the stale local balance buys, the server refuses.
            for (int i = 0; i < 8; i++) Call("POST", "/shop/purchase", new { sku = "DoubleJumpShoes", currency = "diamonds" }, me.Token);
            // TrySpend succeeds on the stale local gems. After the server refuses Dash, the wallet
            // is read again, and the wait for 0 gems ends only when that re-read balance lands.
            Assert.True(Wallet.TrySpend(CurrencyType.Gems, 2));
            WalletService.ConfirmPurchase("Dash", CurrencyType.Gems);
            RunUntil(() => Wallet.Get(CurrencyType.Gems) == 0);
        }

        [Fact]
        public void CurrencyPacksAreListedAndAPurchaseIsRefused()
        {
            CurrencyPackService.Invalidate();
            Await(CurrencyPackService.EnsureLoadedAsync());
            // Loading before sign-in completes but leaves the catalogue unloaded.
            Assert.False(CurrencyPackService.IsLoaded);

            // The check before sign-in does not keep the catalogue empty afterwards.
            SignIn();
            // Loading is retried after sign-in, and this time the packs arrive.
            Await(CurrencyPackService.EnsureLoadedAsync());
            Assert.Equal(12, CurrencyPackService.Packs.Count());
            Assert.Equal(12000, CurrencyPackService.Find("coins_gold").Amount);

            // A listed pack is refused as payments_unavailable and an unlisted one with its own
            // message, and a grant is refused too. The refreshed wallet still holds 10000, so none
            // of them added coins.
            var bought = Await(CurrencyPackService.PurchaseAsync("coins_gold"));
            Assert.Equal(("payments_unavailable", "Purchases aren't available yet."), (bought.Code, bought.Message));
            Assert.Equal("That pack is no longer available.", Await(CurrencyPackService.PurchaseAsync("coins_mythic")).Message);
            Assert.Equal("Not available.", Await(CurrencyPackService.GrantAsync("coins", 100)).Message);
            Await(WalletService.RefreshAsync());
            Assert.Equal(10000, Wallet.Coins);
        }

        [Fact]
        public void FriendsAreFoundAddedAcceptedAndRemoved()
        {
            string pal = OtherPlayer("pal", "Pal_Two");
            OtherPlayer("third", "Third_One");
            var me = SignIn();

            // The short query fails without a request: the task is already complete although no
            // frame has run.
            var tooShort = FriendService.SearchAsync(" P ");
            Assert.True(tooShort.IsCompleted);   // refused without a request
            Assert.Equal("query_too_short", tooShort.Result.Code);
            // The lower-case query finds Pal_Two but not Third_One.
            Assert.Equal(new[] { "Pal_Two" }, Await(FriendService.SearchAsync("pal_")).Data.Results.Select(r => r.Username));

            var third = Await(FriendService.SearchAsync("Third")).Data.Results.Single();
            // Adding by account code leaves a pending request, and adding by an unknown name is
            // refused.
            Assert.Equal("pending", Await(FriendService.AddAsync(third.AccountCode)).Data.Status);
            Assert.Equal("No player with that code or name.", Await(FriendService.AddAsync(null, "Nobody_Here")).Message);

            // Pal sends this player a request from outside the game, so it appears as incoming.
            Call("POST", "/friends/requests", new { username = me.User.Username }, pal);
            var incoming = Await(FriendService.RequestsAsync()).Data.Incoming.Single();
            Assert.Equal("Pal_Two", incoming.User.Username);
            Assert.True(Await(FriendService.AcceptAsync(incoming.Id)).Ok);
            Assert.Equal(new[] { "Pal_Two" }, Await(FriendService.ListAsync()).Data.Friends.Select(f => f.Username));

            // The accepted request's id also removes the friendship, which leaves the list empty.
            Assert.True(Await(FriendService.RemoveAsync(incoming.Id)).Ok);
            Assert.Empty(Await(FriendService.ListAsync()).Data.Friends);
        }

        [Fact]
        public void LeaderboardsByScopeAndPage()
        {
            // Worked example: 21 players with one win each, while this player has none. Page one
            // shows 20 with more to come, page two shows the 21st, and Me is unranked.
            string[] players = Enumerable.Range(0, 21).Select(i => OtherPlayer("p" + i)).ToArray();
            foreach (var p in players) Ranked(p, win: true);
            // Only players[0] gets a country, so it is the one ranked player the regional board
            // can show once this player sets SA.
            Call("PATCH", "/me", new { country = "AE" }, players[0]);
            var me = SignIn();

            var first = Await(LeaderboardService.FetchAsync()).Data;
            var second = Await(LeaderboardService.FetchAsync(page: 2)).Data;
            Assert.Equal((20, true, 1, false), (first.Entries.Count, first.HasMore, second.Entries.Count, second.HasMore));
            Assert.False(first.Me.Ranked);

            var region = Await(LeaderboardService.FetchAsync(LeaderboardService.ScopeRegion));
            Assert.Equal((LeaderboardService.CodeRegionUnknown, "Set your country in your profile to see the regional board."), (region.Code, region.Message));
            Await(ProfileService.SetCountryAsync("SA"));
            Assert.Single(Await(LeaderboardService.FetchAsync(LeaderboardService.ScopeRegion)).Data.Entries);

            // With no friends the board is empty. Then players[1] and this player each send the
            // other a request, after which players[1] is the single entry.
            Assert.Empty(Await(LeaderboardService.FetchAsync(LeaderboardService.ScopeFriends)).Data.Entries);
            Call("POST", "/friends/requests", new { username = me.User.Username }, players[1]);
            Call("POST", "/friends/requests", new { username = (string)Call("GET", "/me", null, players[1])["user"]["username"] }, me.Token);
            Assert.Single(Await(LeaderboardService.FetchAsync(LeaderboardService.ScopeFriends)).Data.Entries);
        }

        [Fact]
        public void MatchFeeIsCheckedAgainstTheCoins()
        {
            // When signed out, the check charges nothing and allows queueing.
            var signedOut = Await(MatchFees.CheckAsync(GameMode.OneVsOne));
            Assert.Equal((0L, true), (signedOut.Fee, signedOut.CanQueue));

            SignIn();
            Await(WalletService.RefreshAsync());
            var enough = Await(MatchFees.CheckAsync(GameMode.OneVsOne));
            // With the server's 10000 coins, 1v1 costs 100 and can queue; at 40 coins it cannot,
            // and the message names both amounts.
            Assert.Equal((100L, true), (enough.Fee, enough.CanQueue));

            Wallet.Set(CurrencyType.Coins, 40);
            var poor = Await(MatchFees.CheckAsync(GameMode.OneVsOne));
            Assert.False(poor.CanQueue);
            Assert.Equal("You need 100 coins to play 1v1. You have 40.", poor.Message);
        }

        [Fact]
        public void MatchCoinsAreBankedForASoloRunAndAnOnlineMatchWhoseRowIsItsServersResult()
        {
            var me = SignIn();
            // CoinTracker holds this run's 7 coins, and MatchCoinsService starts with nothing
            // banked.
            CoinTracker.Reset();
            CoinTracker.Add(7);
            MatchCoinsService.Reset();

            Assert.True(Await(MatchCoinsService.BankAsync()));
            // Worked example: the first bank adds 7 to a fresh 10000, giving 10007, and banking
            // the same run again returns false until Reset.
            Assert.False(Await(MatchCoinsService.BankAsync()));   // reported once
            Assert.Equal((7, 10007), (MatchCoinsService.LastAwarded, Wallet.Coins));

            var matchmaking = Player.Scenes.BuildNetworkManager().GetComponent<MatchmakingService>();
            // Assignment is set through reflection, so the next bank is tied to match-1.
            typeof(MatchmakingService).GetProperty("Assignment").SetValue(matchmaking, new MatchAssignment { matchId = "match-1" });
            MatchCoinsService.Reset();
            // After Reset, the same 7 coins are banked again, this time for match-1.
            Assert.True(Await(MatchCoinsService.BankAsync()));
            Assert.Single(Await(RecentMatchesService.FetchAsync(1, 5)).Data.Matches);   // the coins alone add no row
            // The row appears only once the server's result for match-1 is recorded under this
            // player's NakamaCustomId.
            Account.RecordMatch(me.NakamaCustomId, true, "match-1");

            var matches = Await(RecentMatchesService.FetchAsync(1, 5)).Data.Matches;
            // Newest first: the 1v1 row for match-1, then the Solo row from the first bank. The
            // coins are 10007 plus the second 7, which is 10014.
            Assert.Equal(new[] { "1v1", "Solo" }, matches.Select(m => m.Mode));
            Assert.Equal("match-1", matches[0].MatchId);
            Assert.Equal(10014, Wallet.Coins);
        }
    }
}
