// The menu's jobs, on the Home scene as the player builds it, against the account service stand-in: sign-in, the
// home screen, profile, settings, shop, stores, friends, leaderboard, match history, queueing, maps, the top bar and
// the loading overlay; and the routers' rules they rest on.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// AccountTest's helpers (StartNakama, SignIn, OtherPlayer, Ranked, Call, Restart) prepare the
    /// server-side accounts; Open then loads Home, and the tests act only through shown elements.
    /// </summary>
    public class MenuTests : AccountTest
    {
        // The player's hand on the menu: what is shown, and clicks and typing on shown elements.

        private static UITKScreenRouter Router => HomeUI.Instance.Router;
        /// <summary>
        /// Null until the router has a current screen, so comparisons fail instead of throwing
        /// while Home loads.
        /// </summary>
        private static string Screen => Router.Current?.ScreenName;
        /// <summary>
        /// Null when no popup is shown, which tests use to wait for a popup to close.
        /// </summary>
        private static string Popup => HomeUI.Instance.Popups.Current?.PopupName;

        private static void Open()
        {
            Engine.LoadFirstScene("Home");
            // The null-conditionals cover the frames before HomeUI and its router exist.
            RunUntil(() => HomeUI.Instance?.Router?.Current != null);
        }

        /// <summary>
        /// A TextField of that name is preferred, then any element of that name, so a slider such
        /// as "Master" can take "0.3"; the message names the element when nothing takes text.
        /// </summary>
        private static void Type(string name, string text) =>
            Assert.True(UIToolkitHost.Type(UIToolkitHost.Find<TextField>(name) ?? UIToolkitHost.Find(name), text), $"nothing shown called '{name}' takes text");

        /// <summary>The text of the shown label of that name.</summary>
        private static string Text(string name) => UIToolkitHost.Find<Label>(name) is { } label && UIToolkitHost.IsShown(label) ? label.text : null;

        /// <summary>The texts shown on the current screen, tags stripped.</summary>
        private static List<string> Shown() => UIToolkitHost.Texts(Router.Current.Root);

        [Fact]
        public void SignedOutShowsSignInAndGuestShowsStartGameWithLevelAndRank()
        {
            // Nakama runs but there is no saved session, so Home opens on SignIn with the top bar
            // hidden.
            StartNakama();
            Open();
            Assert.Equal("SignIn", Screen);
            var topBar = UIToolkitHost.Find("TopBar");
            Assert.False(UIToolkitHost.IsShown(topBar));

            // This device's guest has a ranked win: level 2, tier noob.
            Ranked((string)Call("POST", "/auth/guest", new { device_id = NakamaConnection.Instance.GetOrCreateDeviceId() })["token"], win: true);
            // The Guest button uses this device's id, so it lands on the account that already
            // holds the win.
            Click("Guest");

            // Waiting on both the screen and the level, because the profile arrives after the
            // screen switch.
            RunUntil(() => Screen == "StartGame" && Text("Level") == "2");
            Assert.Equal(("RANK: NOOB", "- NEXT: LV 3", "100 XP earned"), (Text("Rank"), Text("NextRank"), Text("Earned")));
            Assert.True(UIToolkitHost.IsShown(topBar));
            Assert.Equal("2", topBar.Q<Label>("Level").text);
        }

        [Fact]
        public void RestoredSessionShowsTheProfileFromTheServer()
        {
            var me = SignIn();
            Ranked(me.Token, win: true);
            Open();

            // The saved session is restored without passing through SignIn.
            Assert.Equal("StartGame", Screen);
            RunUntil(() => Text("Level") == "2");
            Click("ToSeasonPass");
            // The season pass screen must show the season and the points the ranked win earned.
            Assert.Equal(("SEASON s1", "25 POINTS"), (Text("Season"), Text("Points")));
        }

        [Fact]
        public void RejectedSessionSignsAGuestBackInAndSendsAnAccountToSignIn()
        {
            // This device's guest has a ranked win: level 2.
            Ranked((string)Call("POST", "/auth/guest", new { device_id = NakamaConnection.Instance.GetOrCreateDeviceId() })["token"], win: true);
            // A saved guest session the server does not know: the menu replaces it with a new
            // token for this device's guest.
            LaravelSession.Save(new AuthResponse { Token = "9|gone", User = new UserDto { Id = 9, IsGuest = true } });
            Open();
            RunUntil(() => LaravelSession.Token != "9|gone");
            Assert.Equal(("StartGame", true), (Screen, LaravelSession.IsLoggedIn));
            RunUntil(() => Router.Current.Root.Q<Label>("Level").text == "2");   // the profile comes with the new session
            // The level is checked again on the leaderboard screen, so the new profile reaches
            // other screens too.
            Click("ToLeaderboard");
            Assert.Equal("2", Router.Current.Root.Q<Label>("Level").text);

            Restart();
            // After Restart, an unknown non-guest session has no device to fall back on, so the
            // menu signs out and shows SignIn.
            LaravelSession.Save(new AuthResponse { Token = "9|gone", User = new UserDto { Id = 9, IsGuest = false } });
            Open();
            RunUntil(() => Screen == "SignIn");
            Assert.False(LaravelSession.IsLoggedIn);
        }

        [Fact]
        public void EmailRegisterThenVerifyTheCodeSignsIn()
        {
            StartNakama();
            Open();
            Click("Email");
            Click("ToRegister");
            Type("Email", "dee@example.com");
            Type("Password", "password1");
            Type("Username", "Dee_Climbs");
            Click("Register");

            // Signed in, and the popup stays for the code, filled in from the server's answer.
            RunUntil(() => Screen == "StartGame" && Text("Title") == "CHECK YOUR EMAIL");
            // The email popup stays up after sign-in, and its code field is prefilled with the
            // code from the server's answer, so Verify needs no typing.
            Assert.Equal("EmailLogin", Popup);
            Assert.Equal(EmailAuthService.LastDevCode, UIToolkitHost.Find<TextField>("Code").value);
            Click("Verify");

            RunUntil(() => Popup == null);
            // The server must report the account as verified.
            Assert.True((bool)Call("GET", "/me", null, LaravelSession.Token)["user"]["is_verified"]);
        }

        [Fact]
        public void ProfileShowsTheRunnerAndEditRunnerSavesWhatTheServerTakes()
        {
            // Another player takes "Taken_Name" first, so the server refuses it later.
            OtherPlayer("other", "Taken_Name");
            var me = SignIn();
            Open();
            Click("ToProfile");
            RunUntil(() => Shown().Contains(me.User.Username.ToUpperInvariant()));

            Click("ProfileEditRunner");
            Type("NameField", "ab");
            Click("Save");
            // "ab" is refused at once, with no waiting, so that check runs before any server call.
            Assert.Equal("Names are 3-24 letters, numbers or _.", Text("Status"));
            Type("NameField", "Taken_Name");
            Click("Save");
            // The taken name is refused by the server, hence the wait.
            RunUntil(() => Text("Status") == "That name is taken.");

            Type("NameField", "Dee_Runner");
            // The lowercase country "ae" is expected back from /me as "AE".
            Type("CountryField", "ae");
            Click("Save");
            RunUntil(() => Popup == null);
            Assert.Contains("DEE_RUNNER", Shown());
            Assert.Equal("AE", (string)Call("GET", "/me", null, me.Token)["user"]["country"]);
        }

        [Fact]
        public void SettingsKeepTheSliderAnnounceTogglesAndSignOut()
        {
            SignIn();
            Open();
            Click("ToSetting");
            // Typing 0.3 into the Master slider shows 30%.
            Type("Master", "0.3");
            Assert.Equal("30%", Text("MasterValue"));
            // Counting Changed around a single toggle click proves it fires exactly once; the
            // finally block detaches the handler even if the click fails.
            int changes = 0;
            void OnChanged() => changes++;
            GameSettings.Changed += OnChanged;
            try { Click("MatchInvites"); }
            finally { GameSettings.Changed -= OnChanged; }
            Assert.Equal(1, changes);

            Click("SignOut");
            // Primary confirms the sign-out popup.
            Click("Primary");
            RunUntil(() => Screen == "SignIn");
            Assert.False(LaravelSession.IsLoggedIn);
            // The 0.6 s wait comes before the settings file is read back from the data folder.
            Run(0.6f);
            Application.persistentDataPath = DataFolder;   // what is on disk
            Assert.Equal(0.3f, PlayerPrefs.GetFloat("audio.master"));
        }

        [Fact]
        public void ShopCardBuysAGearChargeWithServerCoinsAndRefusesWhenShort()
        {
            var me = SignIn();
            Open();
            Click("ToShop");
            // The card's price is 200, taken from the server-side starting balance: 10,000 − 200 =
            // 9,800 on both server and client.
            RunUntil(() => Text("Amount") == "200");
            int charges = GearCharges.Get(PowerUp.Sticky);

            Click("Card");   // the first: Sticky Gloves
            Assert.Equal($"Bought 1 Sticky Gloves charge. You have {charges + 1}.", Text("Status"));
            RunUntil(() => (long)Call("GET", "/me/wallet", null, me.Token)["coins"] == 9800 && Wallet.Coins == 9800);

            // With 150 coins, under the 200 price, the next buy is refused and the charge count is
            // unchanged.
            Wallet.Set(CurrencyType.Coins, 150);
            Click("Card");
            Assert.Equal("Not enough coins for Sticky Gloves.", Text("Status"));
            Assert.Equal(charges + 1, GearCharges.Get(PowerUp.Sticky));
        }

        [Fact]
        public void CoinAndJewelStorePacksAreRefusedByBilling()
        {
            SignIn();
            Open();
            // Each tuple gives the navigation button, the balance label and its expected text; the
            // balance is awaited before the card is clicked.
            foreach (var (store, balance, shown) in new[] { ("ToCoinStore", "CoinBalance", "10,000"), ("ToJewelStore", "JewelBalance", "24") })
            {
                Click(store);
                RunUntil(() => Text(balance) == shown);
                Click("Card");
                RunUntil(() => Popup == "Message");
                Assert.Equal("Purchases aren't available yet.", Text("Body"));
                Click("Primary");
                // Back returns to StartGame each time, so both refused buys leave the coins at
                // 10,000.
                Click("Back");
            }
            Assert.Equal(("StartGame", 10000), (Screen, Wallet.Coins));
        }

        [Fact]
        public void FriendsAcceptARequestAndSendOneFromASearch()
        {
            string pal = OtherPlayer("pal", "Pal_Three");
            string fan = OtherPlayer("fan", "Fan_Four");
            var me = SignIn();
            // The request is sent before Open, so the Friends screen shows it on arrival.
            Call("POST", "/friends/requests", new { username = me.User.Username }, fan);
            Open();
            Click("ToFriends");
            RunUntil(() => Shown().Contains("Fan_Four"));

            // The first Action button belongs to the pending request.
            Click("Action");   // ACCEPT
            // Accepting removes the REQUESTS heading while Fan_Four stays listed as a friend.
            RunUntil(() => !Shown().Contains("REQUESTS") && Shown().Contains("Fan_Four"));

            Type("Search", "Pal");
            Click("Find");
            RunUntil(() => Shown().Contains("Pal_Three"));
            Click("Action");   // ADD
            RunUntil(() => Text("Status") == "Request sent to Pal_Three.");
            // The searched player must end up with exactly one incoming request.
            Assert.Single(Call("GET", "/friends/requests", null, pal)["incoming"].AsArray());
        }

        [Fact]
        public void LeaderboardScopesAndTheNextPageOnScroll()
        {
            // Twenty-one players with a win each is one more than the first page of 20 rows.
            foreach (var player in Enumerable.Range(0, 21).Select(i => OtherPlayer("p" + i))) Ranked(player, win: true);
            SignIn();
            Open();
            Click("ToLeaderboard");
            var list = UIToolkitHost.Find<ListView>("Rows");
            RunUntil(() => list.itemsSource.Count == 20);

            var scroller = list.Q<ScrollView>().verticalScroller;
            // Scrolling to the bottom fetches the next page, which holds the 21st row.
            scroller.value = scroller.highValue;
            RunUntil(() => list.itemsSource.Count == 21);

            // No country is set and there are no friends, so both scopes show a message.
            Click("ScopeRegion");
            RunUntil(() => Text("Status") == "Set your country in your profile to see the regional board.");
            Click("ScopeFriends");
            RunUntil(() => Text("Status") == "Add some friends to see how you compare.");
        }

        [Fact]
        public void MatchHistoryListsTheMatchesUnderTheTotals()
        {
            var me = SignIn();
            Ranked(me.Token, win: true);
            Ranked(me.Token, win: false);
            Open();
            Click("ToMatchHistory");

            // The wait covers both rows and the totals, since they load separately.
            RunUntil(() => Router.Current.Root.Query<Label>("Result").ToList().Count == 2 && Text("Wins") == "1");
            // The newest match is listed first: the loss was recorded after the win.
            Assert.Equal(new[] { "DEFEAT", "VICTORY" }, Router.Current.Root.Query<Label>("Result").ToList().Select(l => l.text));
            // The loss also resets the streak to 0.
            Assert.Equal(("1", "0"), (Text("Losses"), Text("Streak")));
        }

        [Fact]
        public void ModeSelectionQueuesAndWithoutNakamaSaysWhyAndCancelGoesBack()
        {
            SignIn();
            Open();
            Click("ToModeSelection");
            Click("OneVsOne");

            // Choosing a mode switches to Searching and records the mode before any server
            // contact.
            Assert.Equal(("Searching", GameMode.OneVsOne), (Screen, GlobalScript.CurrentGameMode));
            // Without StartNakama the search fails with a status line, given up to 30 s.
            RunUntil(() => Text("Status") == "Could not reach the server. Check your connection.", 30f);
            Assert.Equal(("1V1  ·  ENTRY 100 COINS", "Message"), (Text("Detail"), Popup));

            // Dismissing the message, then Cancel returns to ModeSelection.
            Click("Primary");
            Click("Cancel");
            Assert.Equal("ModeSelection", Screen);
        }

        [Fact]
        public void MapsPickTheSceneAndGoOnToModeSelection()
        {
            // The map is cleared first, so the value checked afterwards can only come from the
            // click.
            GlobalScript.CurrentMapScene = null;
            SignIn();
            Open();
            Click("ToMaps");
            Click("TabEvent");
            // The Event tab does not offer the Shanty map; only the Ranked tab does.
            Assert.False(UIToolkitHost.IsShown(UIToolkitHost.Find("ShantySelect")));
            Click("TabRanked");
            Click("ShantySelect");

            Assert.Equal(("ModeSelection", "Map_2"), (Screen, GlobalScript.CurrentMapScene));
        }

        [Fact]
        public void TopBarShowsTheBalancesAndLevelAndMarksTheTab()
        {
            var me = SignIn();
            Call("POST", "/match/m-1/coins", new { coins = 10, objective_bonus = 5 }, me.Token);
            Ranked(me.Token, win: true);
            Open();
            var bar = UIToolkitHost.Find("TopBar");
            // 10 coins plus the 5 bonus added to 10,000 gives 10,015, shown with a thousands
            // separator.
            RunUntil(() => bar.Q<Label>("CoinBalance").text == "10,015" && bar.Q<Label>("Level").text == "2");
            Assert.Equal("24", bar.Q<Label>("JewelBalance").text);

            Click("TopBarShop");
            Assert.Equal("Shop", Screen);
            // The top bar marks its tab with the is-selected class.
            Assert.True(bar.Q("TopBarShop").ClassListContains("is-selected"));
            // Applying a wallet updates the top bar at once, with no wait.
            WalletService.Apply(new WalletDto { Coins = 1234, Diamonds = 5 });
            Assert.Equal(("1,234", "5"), (bar.Q<Label>("CoinBalance").text, bar.Q<Label>("JewelBalance").text));
        }

        [Fact]
        public void SoloPracticeLoadsTheMapBehindTheLoadingOverlay()
        {
            // The map is cleared so that solo practice must pick Map_2 itself.
            GlobalScript.CurrentMapScene = null;
            SignIn();
            Open();
            UIToolkitHost.Click(UIToolkitHost.Find("SoloPractice"));
            Run(0.2f);

            var overlay = LoadingOverlay.Instance;
            // After 0.2 s the overlay is up and shows a percentage.
            Assert.True(overlay.IsUp);
            Assert.True(UIToolkitHost.IsShown(UIToolkitHost.Find("Percent")));
            // The overlay must stay up until Map_2 is the active scene, and then come down.
            RunUntil(() => SceneManager.GetActiveScene().name == "Map_2" && !overlay.IsUp);
            Assert.False(UIToolkitHost.IsShown(UIToolkitHost.Find("Percent")));
            Assert.Equal(GameMode.Solo, GlobalScript.CurrentGameMode);
        }

        [Fact]
        public void BackDuringAFadeKeepsTheHistory()
        {
            // With no session, Home opens on SignIn, which becomes the history Back returns to.
            Open();
            var router = Router;
            router.ChangeScreen(router.ScreenByName("StartGame"));
            // Back is refused while the fade runs, and the history is kept.
            Assert.False(router.Back());   // while the fade runs

            Run(0.6f);
            // Once the fade ends, Back works and returns to SignIn.
            Assert.True(router.Back());
            Run(0.6f);
            Assert.Equal("SignIn", Screen);
        }

        [Fact]
        public void PopupWithoutADocumentIsNotShownAsCurrent()
        {
            // A popup on a bare GameObject has no document; showing it must leave Current null.
            var loose = new GameObject("Loose").AddComponent<MessagePopup>();
            var router = new UITKPopupRouter(new UITKPopup[] { loose });
            router.Show(loose);
            Assert.Null(router.Current);
        }
    }
}
