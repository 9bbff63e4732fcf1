// The uGUI pieces: the kit's preview scene (UIKit) and the older uGUI menu (HomeUGUI: the login and email panels, the mode
// panels, the profile's account pieces, the store and the leaderboard), and LAN play (Lan). The match's uGUI HUD is Map_2's (MatchCanvasTests).
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Mirror;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class UguiTests : EngineTest
    {
        /// <summary>What a uGUI scene holds for clicks: an enabled EventSystem and an overlay canvas with its raycaster.</summary>
        private static Transform Canvas()
        {
            // LoadingOverlayShownAgainWhileFadingOutGivesUGuiInputBack reads EventSystem.current
            // straight after building this, so this is the EventSystem it expects the overlay to
            // disable and later enable again.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            return new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster)).transform;
        }

        /// <summary>
        /// Transform.Find takes a child path, so a missing child gives null and then a
        /// NullReferenceException, not an assertion message.
        /// </summary>
        private static void Text(Component under, string child, string expected) =>
            Assert.Equal(expected, under.transform.Find(child).GetComponent<TMP_Text>().text);

        /// <summary>
        /// UGuiHost.Click returns false when the click is refused, for example by a fading screen
        /// or a dim over it; the message names the object so a refusal is easy to tell apart from a
        /// wrong result.
        /// </summary>
        private static void Click(Component c) => Assert.True(UGuiHost.Click(c.gameObject), "click on " + c.name + " refused");

        /// <summary>The player's `click NAME` and `type NAME TEXT`.</summary>
        private static void Click(string name) => Assert.True(UGuiHost.Click(UGuiHost.Find(name)), "click on " + name + " refused");

        /// <summary>
        /// Like Click by name, this fails the test when UGuiHost.Type returns false for the named
        /// field.
        /// </summary>
        private static void Type(string name, string text) => Assert.True(UGuiHost.Type(UGuiHost.Find(name), text), "typing into " + name + " refused");

        /// <summary>The account stand-in, with the game's OnlineConfig pointed at it.</summary>
        private static StandInServer AccountServer()
        {
            var server = StandInServer.Account();
            Scenes.Config.laravelBaseUrl = server.Url + "/api";
            return server;
        }

        /// <summary>The Nakama stand-in, with the game's OnlineConfig pointed at it.</summary>
        private static StandInServer NakamaServer()
        {
            var server = StandInServer.Nakama();
            // Only the port changes here; every other Nakama setting stays as Scenes.Config
            // already has it.
            Scenes.Config.port = server.Port;
            return server;
        }

        /// <summary>A guest session, taken the way the login panel takes one (POST /auth/guest, then saved).</summary>
        private static void SignInGuest()
        {
            LaravelApi.Configure(Scenes.Config);
            // LeaderboardSwitchesScopeAndLoadsMore seeds this same device id under JP before
            // signing in, so the player signed in there is counted on the boards it checks.
            var auth = LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "ugui-test-device" });
            // RunUntil advances the engine until the task finishes, so reading auth.Result on the
            // next line does not wait.
            RunUntil(() => auth.IsCompleted);
            LaravelSession.Save(auth.Result);
        }

        // ---------------------------------------------------------------- the kit's preview scene

        [Fact]
        public void UIKitScreensFadeGoBackOpenThePopupAndFlipWithTheBracketKeys()
        {
            Engine.LoadFirstScene("UIKit");
            // One second lets the preview's cards finish dropping in before their scale is
            // checked.
            Run(1f);
            var router = UnityEngine.Object.FindAnyObjectByType<UIScreenRouter>();
            var popups = UnityEngine.Object.FindAnyObjectByType<UIPopupRouter>();
            Assert.Equal("Home", router.Current.name);
            Assert.Equal(Vector3.one, Panel("Card3").transform.localScale);   // the cards dropped in
            Assert.Equal("1/4  Home", Label("Page").text);

            Click("ToShop");
            Run(0.25f);
            // Checked 0.25 s into the switch, when the router is still switching and the blocker
            // is up.
            Assert.True(router.IsSwitching && Panel("Blocker").activeSelf);
            Assert.InRange(router.Current.Group.alpha, 0.05f, 0.95f);
            Assert.False(UGuiHost.Click(UGuiHost.Find("ToShop")));   // the fading screen takes no clicks
            // 0.25 s plus 0.4 s takes the switch to its end; after that the old screen and the
            // blocker are both hidden.
            Run(0.4f);
            Assert.Equal("Shop", router.Current.name);
            Assert.False(Panel("Home").activeSelf || Panel("Blocker").activeSelf);

            Click("ShopBack");
            Run(0.7f);
            Assert.Equal("Home", router.Current.name);

            Click("OpenSettings");
            Run(0.6f);
            Assert.True(popups.Current.IsShown);
            Assert.False(UGuiHost.Click(UGuiHost.Find("ToShop")));   // the dim lies over the screen that came back
            // The third argument compares to 3 decimal places, so the dim's alpha must round to
            // 0.600.
            Assert.Equal(0.6f, Panel("Dim").GetComponent<Image>().color.a, 3);
            // A click on the dim itself is taken and closes the popup, while a click on the screen
            // under it is refused.
            Assert.True(UGuiHost.Click(Panel("Dim")));
            Run(0.5f);
            Assert.Null(popups.Current);
            Assert.False(Panel("Settings").activeSelf);

            // The key is held for 0.05 s and then released. From Home this moves one screen
            // forward, to Shop, which the page label shows as 2 of 4.
            InputHost.PressKey(Key.RightBracket);
            Run(0.05f);
            InputHost.ReleaseKey(Key.RightBracket);
            Run(0.7f);
            Assert.Equal("Shop", router.Current.name);
            Assert.Equal("2/4  Shop", Label("Page").text);
        }

        // ---------------------------------------------------------------- the older uGUI menu (scene HomeUGUI)

        /// <summary>A uGUI object of the loaded scene by name, shown or not.</summary>
        private static GameObject Panel(string name) =>
            UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsInactive.Include).First(t => t.name == name).gameObject;

        /// <summary>
        /// Panel uses First, so a name with no object throws InvalidOperationException; Label
        /// returns null when the object has no TMP_Text.
        /// </summary>
        private static TMP_Text Label(string name) => Panel(name).GetComponent<TMP_Text>();

        /// <summary>The player's start into the older uGUI menu.</summary>
        private static void LoadHomeUGui()
        {
            Engine.LoadFirstScene("HomeUGUI");
            Run(0.6f);   // the home's buttons fade in before they take clicks
        }

        [Fact]
        public void HomeUGuiAsksSignedOutPlayersToSignInThenFacebookOpensTheHomeTheCustomizerAndSolo()
        {
            using var account = AccountServer();
            using var nakama = NakamaServer();
            LoadHomeUGui();
            Assert.True(Panel("LoginPanel").activeSelf);
            Assert.False(Panel("HomePanel").activeSelf);
            Assert.False(Panel("GooglePlay").activeSelf || Panel("Apple").activeSelf);

            Click("Facebook");
            // Up to 30 s for the Facebook sign-in and the Nakama connection to finish and open the
            // home.
            RunUntil(() => Panel("HomePanel").activeSelf, 30f);
            Assert.False(Panel("LoginPanel").activeSelf);
            Assert.True(LaravelSession.IsLoggedIn && !LaravelSession.IsGuest);
            Assert.True(NakamaConnection.Instance.IsOnline);
            // The same 0.6 s that LoadHomeUGui waits, so the home's buttons take clicks again.
            Run(0.6f);

            // Avatar opens the uGUI customizer, whose Back returns here.
            Click("Avatar");
            RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "AvatarCustomizationUGUI"
                           && UnityEngine.EventSystems.EventSystem.current != null);   // once the loading overlay lets input through
            Click("Back");
            // The home has to be back and its Buttons group interactable before Solo can be
            // clicked.
            RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "HomeUGUI"
                           && Panel("Buttons").GetComponent<CanvasGroup>().interactable);
            Click("Solo");
            // The mode is already set when the click returns, before the scene change to Map_2
            // starts.
            Assert.Equal(GameMode.Solo, GlobalScript.CurrentGameMode);
            RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Map_2");
        }

        [Fact]
        public void EmailPanelRefusesWrongDetailsThenRegistersAndVerifiesTheCode()
        {
            using var account = AccountServer();
            using var nakama = NakamaServer();
            LoadHomeUGui();

            Click("Email");
            Assert.True(Panel("EmailPanel").activeSelf && !Panel("LoginPanel").activeSelf);
            Type("EmailAddress", "ana@example.com");
            Type("Password", "secret123");
            Click("SignIn");
            RunUntil(() => Label("EmailStatus").text == "Those details don't match an account.");
            Assert.False(LaravelSession.IsLoggedIn);

            Click("Register");
            RunUntil(() => Panel("CodePanel").activeSelf, 30f);
            Assert.True(LaravelSession.IsLoggedIn && !LaravelSession.IsGuest);
            Assert.True(Panel("HomePanel").activeSelf && !Panel("EmailPanel").activeSelf);
            Assert.Equal("Code filled in for you (local server, no mail sent).", Label("CodeStatus").text);
            Assert.Matches("^[0-9]{6}$", UGuiHost.Find("Code").GetComponent<TMP_InputField>().text);

            Click("Verify");
            RunUntil(() => Panel("EmailVerifiedPanel").activeSelf);
            Assert.Equal("Email verified.", Label("CodeStatus").text);
            Assert.False(Panel("CodePanel").activeSelf);
        }

        /// <summary>
        /// Covers a full search followed by a cancel, then a second cancel given while the search
        /// is still connecting.
        /// </summary>
        [Fact]
        public void ModeTogglesStartMatchmakingForTheTickedModeAndCancelLeaves()
        {
            using var nakama = NakamaServer();
            Scenes.Config.enableLaravel = false;   // no account needed: the home comes up at once
            LoadHomeUGui();
            Assert.True(Panel("HomePanel").activeSelf);

            Click("Play");
            // 1v1 is ticked when the mode panel opens, and ticking 2v2 unticks it, so only one
            // mode is queued.
            Assert.True(UGuiHost.Find("Mode1v1").GetComponent<Toggle>().isOn);
            Click("Mode2v2");
            Assert.False(UGuiHost.Find("Mode1v1").GetComponent<Toggle>().isOn);
            Click("StartMatchmaking");
            Assert.True(Panel("Matchmaking2v2").activeSelf);
            Assert.False(Panel("ModeSelection").activeSelf);
            // The matchmaking service sits on the Mirror NetworkManager's singleton object.
            var matchmaker = Mirror.NetworkManager.singleton.GetComponent<MatchmakingService>();
            // The search first connects and then reaches Searching; 20 s is the limit for that.
            RunUntil(() => matchmaker.Current == MatchmakingService.State.Searching, 20f);
            Assert.Equal(GameMode.TwoVsTwo, matchmaker.QueuedMode);
            Assert.Equal(GameMode.TwoVsTwo, GlobalScript.CurrentGameMode);
            Assert.Equal("Searching for a 2v2 match...", Panel("Matchmaking2v2").transform.Find("Status").GetComponent<TMP_Text>().text);

            Click("Cancel");
            RunUntil(() => !Panel("Matchmaking2v2").activeSelf, 20f);

            // A cancel while the search is still connecting stays a cancel: no ticket goes in after it.
            Click("Play");
            Click("StartMatchmaking");
            // Right after Start the service is still Connecting, so this Cancel arrives before any
            // ticket would.
            Assert.Equal(MatchmakingService.State.Connecting, matchmaker.Current);
            Click("Cancel");
            RunUntil(() => !Panel("Matchmaking2v2").activeSelf, 20f);
            // One more second gives a ticket that might be sent late the time to show up before
            // the Idle check.
            Run(1f);
            Assert.Equal(MatchmakingService.State.Idle, matchmaker.Current);
        }

        [Fact]
        public void MatchmakingPanelShowsTheFeeItRefusesAndCancelStillClosesIt()
        {
            using var account = AccountServer();
            SignInGuest();
            LoadHomeUGui();
            RunUntil(() => ProfileService.Last != null);   // the session check's profile brings the wallet first
            // Set after the profile arrives, so the profile's wallet does not overwrite these 40
            // coins, which are under the 100-coin 1v1 fee in the status text.
            Wallet.Set(CurrencyType.Coins, 40);

            Click("Play");
            Click("StartMatchmaking");
            var panel = Panel("Matchmaking1v1");
            RunUntil(() => panel.transform.Find("Status").GetComponent<TMP_Text>().text == "You need 100 coins to play 1v1. You have 40.");
            Click("Cancel");
            RunUntil(() => !panel.activeSelf);
        }

        [Fact]
        public void UpgradePromptLinksAnEmailAndSaysToCheckIt()
        {
            using var account = AccountServer();
            SignInGuest();
            LoadHomeUGui();
            Click("ProfileTab");

            // The first click, with the fields still empty, only asks for an email.
            Click("SaveWithEmail");
            Assert.Equal("Enter your email.", Label("UpgradeStatus").text);
            Type("UpgradeEmail", "guest@example.com");
            Type("UpgradePassword", "secret123");
            Click("SaveWithEmail");
            // This status is set as soon as the click is handled, while the request is still
            // running.
            Assert.Equal("Saving your account...", Label("UpgradeStatus").text);
            RunUntil(() => !LaravelSession.IsGuest);
            // The session stops being a guest before the status text changes, so 0.1 s more lets
            // the panel show its final message.
            Run(0.1f);
            Assert.Equal("Saved. Check your email to verify the address.", Label("UpgradeStatus").text);
            Assert.True(UGuiHost.Find("SaveWithEmail").GetComponent<Button>().interactable);
        }

        [Fact]
        public void CountryPickerSavesJapanShowsItsRegionAndOpensOnItAgain()
        {
            using var account = AccountServer();
            SignInGuest();
            LoadHomeUGui();
            RunUntil(() => ProfileService.Last != null);   // the session check's profile comes first, so it is not taken for the answer to the save
            Click("ProfileTab");

            Type("Country", "Japan");
            // Typing updates the caption at once, but the region reads "-" until the save is
            // answered.
            Assert.Equal("Japan", Label("Caption").text);
            Assert.Equal("-", Label("Region").text);
            Click("SaveCountry");
            RunUntil(() => Label("CountryStatus").text == "Saved.");
            Assert.Equal("Asia-Pacific", Label("Region").text);
            Assert.Equal("JP", ProfileService.Last.Country);

            // Clearing ProfileService and reloading the scene means the caption can only come from
            // the profile the server sends back.
            ProfileService.Clear();   // a cold start into the menu: it opens on the saved country
            UnityEngine.SceneManagement.SceneManager.LoadScene("HomeUGUI");
            Run(0.6f);
            Click("ProfileTab");
            RunUntil(() => Label("Caption").text == "Japan");
            Assert.Equal("Asia-Pacific", Label("Region").text);

            // A save the player leaves the tab during does not lock the picker for the next one.
            Type("Country", "Thailand");
            Click("SaveCountry");
            // Leaving for the store straight after the click means the Thailand save finishes
            // while the profile tab is not shown; the Japan save that follows must still reach
            // "Saved.".
            Click("StoreTab");
            RunUntil(() => ProfileService.Last.Country == "TH");
            Click("ProfileTab");
            Type("Country", "Japan");
            Click("SaveCountry");
            RunUntil(() => Label("CountryStatus").text == "Saved.");
        }

        [Fact]
        public void StoreBuysAChargeWithCoinsAndRefusesWhenShort()
        {
            // With the account service off, the wallet and charges come only from what this test
            // sets.
            Scenes.Config.enableLaravel = false;
            Wallet.Set(CurrencyType.Coins, 400);
            LoadHomeUGui();
            Click("StoreTab");
            var cloak = Panel("InvisibleCloak").transform;
            Text(cloak, "[Text] Amount", "300");
            Text(Panel("GearSoon").transform, "[Text] Amount", "COMING SOON");

            Click("InvisibleCloak");
            // 400 coins minus the price of 300 shown on the card leaves 100.
            Assert.Equal(100, Wallet.Coins);
            Assert.Equal(11, GearCharges.Get(PowerUp.Cloak));
            Text(cloak, "[Text] InInventory", "x11");

            // 100 coins is short of the 300 price, so the second click changes neither the wallet
            // nor the charge count.
            Click("InvisibleCloak");
            Assert.Equal(100, Wallet.Coins);
            Text(cloak, "[Text] InInventory", "x11");
        }

        [Fact]
        public void LeaderboardSwitchesScopeAndLoadsMore()
        {
            using var account = AccountServer();
            // The boards hold 23 seeded players: 20 in JP, 2 in US, and the test's own device in
            // JP, seeded last.
            var japan = new string[20];
            for (int i = 0; i < japan.Length; i++) japan[i] = "jp-" + i;
            SeedRankedPlayers(account, "JP", japan);
            SeedRankedPlayers(account, "US", "us-0", "us-1");
            SeedRankedPlayers(account, "JP", "ugui-test-device");
            SignInGuest();
            LoadHomeUGui();
            var content = Panel("Content").transform;

            Click("Leaderboard");
            // The first page shows 20 rows. The test's player is ranked 23rd globally and, as the
            // 21st JP player, 21st in the region.
            RunUntil(() => content.childCount == 20);
            Assert.Equal("23", Label("MyRankNumber").text);

            Click("LoadMore");
            // Load More adds the last 3 of the 23 and then hides itself, since nothing is left to
            // load.
            RunUntil(() => content.childCount == 23);
            Assert.False(Panel("LoadMore").activeSelf);

            Click("RegionTab");
            RunUntil(() => Label("MyRankNumber").text == "21");
            // The JP board has 21 players, so its first page is again full at 20 rows, starting at
            // rank 1, and Load More shows again.
            Assert.Equal(20, content.childCount);
            Assert.Equal("1", content.GetChild(0).Find("Rank").GetComponent<TMP_Text>().text);
            Assert.True(Panel("LoadMore").activeSelf);

            // A tab picked while the last one still loads is the board that shows.
            Click("FriendsTab");
            // Global is picked straight after Friends, before Friends has loaded, and the rank and
            // rows that show must be the global ones.
            Click("GlobalTab");
            RunUntil(() => Label("MyRankNumber").text == "23");
            Assert.Equal(20, content.childCount);
        }

        [Fact]
        public void LoadingOverlayShownAgainWhileFadingOutGivesUGuiInputBack()
        {
            LoadingOverlay overlay = null;
            Engine.Build(() =>
            {
                Canvas();
                // The overlay is added next to a PanelRenderer on the same object, inside the
                // scene that Engine.Build creates.
                overlay = new GameObject("LoadingOverlay", typeof(UnityEngine.UIElements.PanelRenderer)).AddComponent<LoadingOverlay>();
            });
            var input = EventSystem.current;

            overlay.Show(LoadingOverlay.Reason.Match);
            // Show turns off the EventSystem, so uGUI takes no input while the overlay is up.
            Assert.False(input.enabled);
            RunUntil(() => overlay.Current == LoadingOverlay.Phase.Waiting);
            overlay.Dismiss("matchmaking error");
            Run(0.1f);
            // Only 0.1 s after Dismiss, while the overlay is still fading out, it is shown again.
            overlay.Show(LoadingOverlay.Reason.Match);   // the next match is found before the plate is gone
            RunUntil(() => overlay.Current == LoadingOverlay.Phase.Waiting);
            overlay.Dismiss("matchmaking error");
            RunUntil(() => overlay.Current == LoadingOverlay.Phase.Hidden);
            // After the second Dismiss has fully hidden the overlay, the same EventSystem must be
            // enabled and current again.
            Assert.True(input.enabled);
            Assert.Same(input, EventSystem.current);
        }

        [Fact]
        public void LanCopiesFindEachOtherAndTheQuickMatchHostTakesBothToMap2()
        {
            // The other copy's quick match finds nobody, so it hosts and advertises; this copy finds it with the buttons and joins.
            var home = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(DataFolder, "host")).FullName;
            // A second copy of the game runs from its own data folder with a script: it clicks
            // QuickMatch, waits 7 s and shows what is on screen.
            using var host = StandInServer.LanCopy(home, "click QuickMatch", "wait 7", "show");
            // The host's output line tells when it is hosting and advertising, and only then does
            // this copy start looking.
            RunUntil(() => host.Output.Contains("  Hosting - waiting for an opponent..."), 30f);
            Engine.LoadFirstScene("Lan");
            Click("FindServers");
            // Found servers appear as clones of ServerButton, so the first clone found is the host
            // that is advertising.
            RunUntil(() => UGuiHost.Find("ServerButton(Clone)") != null);
            Click("ServerButton(Clone)");

            // Both players' PlayerController objects have to be spawned on this client, which
            // means the host took both copies into Map_2.
            RunUntil(() => NetworkClient.spawned.Values.Count(i => i.GetComponent<PlayerController>() != null) == 2, 20f);
            Assert.Equal("Map_2", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.True(NetworkClient.localPlayer.isOwned);
        }
        /// <summary>Ranked players on the account stand-in: each the guest of its own device, with a country and one online match recorded.</summary>
        private static void SeedRankedPlayers(StandInServer server, string country, params string[] devices)
        {
            // The trailing slash on BaseAddress makes relative paths such as "auth/guest" add to
            // "/api/" instead of replacing its last part.
            using var http = new HttpClient { BaseAddress = new Uri(server.Url + "/api/") };
            // Each request runs synchronously, and any non-success status throws, which fails the
            // test while it is still seeding.
            JsonNode Send(HttpMethod method, string path, object body, string token = null)
            {
                using var request = new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) };
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = http.Send(request);
                response.EnsureSuccessStatusCode();
                return JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            foreach (var device in devices)
            {
                // Each device gets its own guest account. Its token sets the country, and its
                // nakama_custom_id records one match with false as the second argument.
                var auth = Send(HttpMethod.Post, "auth/guest", new { device_id = device });
                Send(HttpMethod.Patch, "me", new { country }, (string)auth["token"]);
                server.RecordMatch((string)auth["nakama_custom_id"], false);
            }
        }
    }
}
