// The uGUI pieces no registered scene holds: the kit's router, popups, tweens and press button, the store, the legacy home
// and its mode panels, the login panel and the account pieces against the account stand-in. (The match's uGUI HUD is in
// Map_2: MatchCanvasTests.)
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class UguiTests : EngineTest
    {
        private int _spot;

        /// <summary>What a uGUI scene holds for clicks: an enabled EventSystem and an overlay canvas with its raycaster.</summary>
        private static Transform Canvas()
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            return canvas.transform;
        }

        /// <summary>A UI object placed at a spot of its own on the canvas, so no graphic lies over another.</summary>
        private GameObject Ui(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            foreach (var c in components) go.AddComponent(c);
            var at = new Vector2(_spot % 14 * 130f - 860f, 460f - _spot / 14 * 130f);
            _spot++;
            for (var p = parent as RectTransform; p != null && p.GetComponent<Canvas>() == null; p = p.parent as RectTransform) at -= p.anchoredPosition;
            ((RectTransform)go.transform).anchoredPosition = at;
            return go;
        }

        private Button Button(string name, Transform parent) => Ui(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();

        private Toggle Toggle(string name, Transform parent) => Ui(name, parent, typeof(Image), typeof(Toggle)).GetComponent<Toggle>();

        private TMP_Text Text(string name, Transform parent)
        {
            var text = Ui(name, parent).AddComponent<TextMeshProUGUI>();
            text.raycastTarget = false;
            return text;
        }

        private static void Click(Component c) => Assert.True(UGuiHost.Click(c.gameObject), "click on " + c.name + " refused");

        /// <summary>The player's `click NAME` and `type NAME TEXT`.</summary>
        private static void Click(string name) => Assert.True(UGuiHost.Click(UGuiHost.Find(name)), "click on " + name + " refused");

        private static void Type(string name, string text) => Assert.True(UGuiHost.Type(UGuiHost.Find(name), text), "typing into " + name + " refused");

        private TMP_InputField Field(string name, Transform parent) => Ui(name, parent, typeof(Image), typeof(TMP_InputField)).GetComponent<TMP_InputField>();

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
            Scenes.Config.port = server.Port;
            return server;
        }

        /// <summary>A guest session, taken the way the login panel takes one (POST /auth/guest, then saved).</summary>
        private static void SignInGuest()
        {
            LaravelApi.Configure(Scenes.Config);
            var auth = LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "ugui-test-device" });
            RunUntil(() => auth.IsCompleted);
            LaravelSession.Save(auth.Result);
        }

        // ---------------------------------------------------------------- the kit: router, popups, tweens, press button

        [Fact]
        public void RouterFadesToTheLinkedScreenAndBackReturns()
        {
            UIScreenRouter router = null;
            UIScreen a = null, b = null;
            Button toB = null, back = null;
            GameObject blocker = null;
            Engine.Build(() =>
            {
                var canvas = Canvas();
                router = canvas.gameObject.AddComponent<UIScreenRouter>();
                a = Ui("Home", canvas, typeof(CanvasGroup), typeof(UIScreen)).GetComponent<UIScreen>();
                b = Ui("Shop", canvas, typeof(CanvasGroup), typeof(UIScreen)).GetComponent<UIScreen>();
                b.gameObject.SetActive(false);
                toB = Button("ToShop", a.transform);
                toB.gameObject.AddComponent<UINavLink>().Set("kind", UINavLink.Kind.Screen).Set("target", "Shop");
                back = Button("ShopClose", b.transform);
                b.Set("closeButton", back);
                blocker = Ui("Blocker", canvas, typeof(Image));
                var cover = (RectTransform)blocker.transform;
                cover.anchorMin = Vector2.zero;
                cover.anchorMax = Vector2.one;
                cover.sizeDelta = cover.anchoredPosition = Vector2.zero;
                router.Set("screens", new[] { a, b }).Set("blocker", blocker);
                var preview = new GameObject("Preview").AddComponent<UIKitPreview>();
                preview.Set("screens", new[] { a.gameObject, b.gameObject }).Set("router", router).Set("label", Text("Page", canvas));
            });
            Run(0.1f);
            Assert.Same(a, router.Current);

            Click(toB);
            Run(0.25f);
            Assert.True(router.IsSwitching && blocker.activeSelf);
            Assert.InRange(a.Group.alpha, 0.05f, 0.95f);
            Assert.False(UGuiHost.Click(toB.gameObject));   // the blocker takes clicks while the fade runs
            Run(0.4f);
            Assert.Same(b, router.Current);
            Assert.False(a.gameObject.activeSelf || blocker.activeSelf);

            Click(back);
            Run(0.7f);
            Assert.Same(a, router.Current);
            Assert.False(b.gameObject.activeSelf);
            Assert.Equal(1f, a.Group.alpha);
        }

        [Fact]
        public void PopupOpensFromItsLinkAndClosesOnItsDim()
        {
            UIPopupRouter popups = null;
            UIPopup popup = null;
            Button open = null;
            Image dim = null;
            RectTransform dialog = null;
            Engine.Build(() =>
            {
                var canvas = Canvas();
                popups = canvas.gameObject.AddComponent<UIPopupRouter>();
                open = Button("OpenSettings", canvas);
                open.gameObject.AddComponent<UINavLink>().Set("kind", UINavLink.Kind.Popup).Set("target", "Settings");
                popup = Ui("Settings", canvas).AddComponent<UIPopup>();
                dim = Ui("Dim", popup.transform, typeof(Image)).GetComponent<Image>();
                dim.color = new Color(0f, 0f, 0f, 0.6f);
                dialog = (RectTransform)Ui("Dialog", popup.transform, typeof(Image)).transform;
                popup.Set("panel", dialog).Set("overlay", dim);
                popup.gameObject.SetActive(false);
                popups.Set("popups", new[] { popup });
            });
            Run(0.1f);

            Click(open);
            Assert.Same(popup, popups.Current);
            Run(0.6f);
            Assert.True(popup.IsShown);
            Assert.Equal(Vector3.one, dialog.localScale);
            Assert.Equal(0.6f, dim.color.a, 3);

            Click(dim);
            Assert.False(popup.IsShown);
            Run(0.5f);
            Assert.False(popup.gameObject.activeSelf);
            Assert.Null(popups.Current);
        }

        [Fact]
        public void EntranceTweensRunFromTheirStartToTheAuthoredValues()
        {
            GameObject card = null;
            Image bar = null;
            Engine.Build(() =>
            {
                var canvas = Canvas();
                card = Ui("Card", canvas, typeof(CanvasGroup));
                card.AddComponent<UIMoveTween>().Set("fromOffset", new Vector2(0f, -200f));
                card.AddComponent<UIScaleTween>();
                card.AddComponent<UIFadeTween>();
                bar = Ui("Bar", canvas, typeof(Image)).GetComponent<Image>();
                bar.type = Image.Type.Filled;
                bar.fillAmount = 0f;
                bar.gameObject.AddComponent<UIFillTween>().Set("mode", UITweenMode.ToTarget).Set("targetFill", 0.75f);
            });
            var rect = (RectTransform)card.transform;
            var home = rect.anchoredPosition + new Vector2(0f, 200f);
            var group = card.GetComponent<CanvasGroup>();
            Assert.Equal(Vector3.zero, card.transform.localScale);
            Assert.Equal(0f, group.alpha);

            Run(0.15f);
            Assert.InRange(group.alpha, 0.2f, 0.8f);
            Assert.InRange(bar.fillAmount, 0.05f, 0.7f);
            Run(0.25f);
            Assert.Equal(home, rect.anchoredPosition);
            Assert.Equal(Vector3.one, card.transform.localScale);
            Assert.Equal(1f, group.alpha);
            Assert.Equal(0.75f, bar.fillAmount, 3);
            Assert.False(card.GetComponent<UIMoveTween>().IsPlaying);
        }

        [Fact]
        public void PressButtonScalesDownWhileHeldAndBackOnRelease()
        {
            UIPressButton button = null;
            int clicks = 0;
            Engine.Build(() =>
            {
                var canvas = Canvas();
                button = Ui("Play", canvas, typeof(Image), typeof(UIPressButton)).GetComponent<UIPressButton>();
                button.onClick.AddListener(() => clicks++);
            });
            var press = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };

            button.OnPointerDown(press);
            Run(0.15f);
            Assert.Equal(UIPressButton.PressScale, button.transform.localScale.x, 3);
            button.OnPointerExit(press);   // the finger slides off: it springs back without a click
            Run(0.15f);
            Assert.Equal(1f, button.transform.localScale.x, 3);
            Assert.Equal(0, clicks);

            Click(button);
            Run(0.15f);
            Assert.Equal(1, clicks);
            Assert.Equal(1f, button.transform.localScale.x, 3);
        }

        // ---------------------------------------------------------------- the store

        [Fact]
        public void StoreBuysAChargeWithCoinsAndRefusesWhenShort()
        {
            StoreItemView dash = null, soon = null;
            Engine.Build(() =>
            {
                var canvas = Canvas();
                var catalog = ScriptableObject.CreateInstance<StoreCatalog>();
                catalog.entries.Add(new StoreCatalog.Entry { itemId = "Dash", price = 6000, ownedPrefsKey = GearCharges.Key(PowerUp.Dash) });
                var store = Ui("Store", canvas);
                var tab = Toggle("GearTab", store.transform);
                var panel = Ui("GearPanel", store.transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
                StoreItemView Cell(string name)
                {
                    var cell = Ui(name, panel.transform, typeof(Image));
                    Text("[Text] Amount", cell.transform);
                    Text("[Text] InInventory", cell.transform);
                    Ui("coin", cell.transform, typeof(Image)).GetComponent<Image>().raycastTarget = false;
                    return cell.AddComponent<StoreItemView>();
                }
                dash = Cell("DashCell");
                soon = Cell("SoonCell");
                store.AddComponent<StoreScreen>().Set("tabToggles", new[] { tab }).Set("tabPanels", new[] { panel }).Set("tabCatalogs", new[] { catalog });
            });
            Text(dash, "[Text] Amount", "6000");
            Text(soon, "[Text] Amount", "COMING SOON");
            Click(soon);
            Assert.Equal(10000, Wallet.Coins);

            Click(dash);
            Assert.Equal(4000, Wallet.Coins);
            Assert.Equal(11, GearCharges.Get(PowerUp.Dash));
            Text(dash, "[Text] InInventory", "x11");

            Click(dash);
            Assert.Equal(4000, Wallet.Coins);
            Text(dash, "[Text] InInventory", "x11");
        }

        private static void Text(Component under, string child, string expected) =>
            Assert.Equal(expected, under.transform.Find(child).GetComponent<TMP_Text>().text);

        // ---------------------------------------------------------------- the legacy home, its login panel and mode panels

        private GameObject _homePanel, _loginPanel, _emailPanel, _codePanel, _verifiedPanel, _queue2v2;
        private CanvasGroup _homeButtons;
        private TMP_Text _loginStatus, _emailStatus, _codeStatus, _queueStatus;

        /// <summary>The legacy uGUI Home scene: the network rig, the home panel, the mode panels and the login panels.</summary>
        private void BuildLegacyHome()
        {
            Engine.Build(() =>
            {
                Scenes.BuildNetworkManager();
                var canvas = Canvas();
                var manager = new GameObject("HomeManager").AddComponent<HomeManager>();
                manager.soloSceneName = manager.gameSceneName = "Map_2";

                _homePanel = Ui("HomePanel", canvas);
                _homeButtons = Ui("Buttons", _homePanel.transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
                _homeButtons.alpha = 0f;
                _homeButtons.interactable = false;
                Button("Solo", _homeButtons.transform).onClick.AddListener(manager.SoloPracticeButton);
                Button("Play", _homeButtons.transform).onClick.AddListener(manager.PlayButton);
                var logo = Ui("Logo", _homePanel.transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
                logo.alpha = 0f;
                var topBar = (RectTransform)Ui("TopBar", _homePanel.transform).transform;

                var modes = Ui("ModeSelection", canvas, typeof(ToggleGroup));
                var selection = modes.AddComponent<ModeSelection>();
                Toggle ModeToggle(string name, Action picked)
                {
                    var t = Toggle(name, modes.transform);
                    t.group = modes.GetComponent<ToggleGroup>();
                    t.onValueChanged.AddListener(_ => picked());
                    return t;
                }
                selection.Set("homeManager", manager)
                    .Set("oneVsOne", ModeToggle("Mode1v1", selection.OneVsOneToggle))
                    .Set("twoVsTwo", ModeToggle("Mode2v2", selection.TwoVsTwoToggle))
                    .Set("fiveVsFive", ModeToggle("Mode5v5", selection.FiveVsFiveToggle))
                    .Set("ffa", ModeToggle("ModeFfa", selection.FreeForAllToggle));
                Button("StartMatchmaking", modes.transform).onClick.AddListener(selection.StartMatchmaking);
                _queue2v2 = Ui("Matchmaking2v2", canvas);
                _queueStatus = Text("Status", _queue2v2.transform);
                _queue2v2.AddComponent<MatchmakingScreen>().Set("mode", GameMode.TwoVsTwo).Set("statusText", _queueStatus);

                _loginPanel = Ui("LoginPanel", canvas);
                _loginStatus = Text("LoginStatus", _loginPanel.transform);
                var login = _loginPanel.AddComponent<LoginScreen>();
                _emailPanel = Ui("EmailPanel", canvas);
                _codePanel = Ui("CodePanel", canvas);
                _verifiedPanel = Ui("EmailVerifiedPanel", canvas);
                login.Set("guestButton", Button("Guest", _loginPanel.transform)).Set("emailButton", Button("Email", _loginPanel.transform))
                    .Set("statusText", _loginStatus).Set("emailPanel", _emailPanel).Set("panelsToCloseOnSuccess", new[] { _emailPanel, _codePanel });
                _emailStatus = Text("EmailStatus", _emailPanel.transform);
                _emailPanel.AddComponent<EmailLoginForm>().Set("loginScreen", login).Set("statusText", _emailStatus)
                    .Set("emailInput", Field("EmailAddress", _emailPanel.transform)).Set("passwordInput", Field("Password", _emailPanel.transform))
                    .Set("signInButton", Button("SignIn", _emailPanel.transform)).Set("registerButton", Button("Register", _emailPanel.transform))
                    .Set("codeStepPanel", _codePanel);
                _codeStatus = Text("CodeStatus", _codePanel.transform);
                _codePanel.AddComponent<EmailLoginForm>().Set("loginScreen", login).Set("statusText", _codeStatus)
                    .Set("codeInput", Field("Code", _codePanel.transform)).Set("verifyButton", Button("Verify", _codePanel.transform))
                    .Set("nextPanelOnSuccess", _verifiedPanel);
                foreach (var panel in new[] { modes, _queue2v2, _loginPanel, _emailPanel, _codePanel, _verifiedPanel }) panel.SetActive(false);

                manager.Set("homePanel", _homePanel).Set("loginPanel", _loginPanel).Set("modeSelectionPanel", modes)
                    .Set("matchmaking2v2Panel", _queue2v2)
                    .Set("buttonsAlpha", _homeButtons).Set("logo", logo).Set("topBar", topBar).Set("duration", 0.3f);
            });
            Run(0.1f);
        }

        [Fact]
        public void LegacyHomeAsksSignedOutPlayersToSignInThenGuestSignInOpensItAndSoloStarts()
        {
            using var account = AccountServer();
            using var nakama = NakamaServer();
            BuildLegacyHome();
            Engine.Build(() => new GameObject("LoadingOverlay", typeof(UnityEngine.UIElements.PanelRenderer), typeof(LoadingOverlay)));
            Assert.True(_loginPanel.activeSelf);
            Assert.False(_homePanel.activeSelf);

            Click("Guest");
            Assert.Equal("Signing you in...", _loginStatus.text);
            RunUntil(() => !_loginPanel.activeSelf, 30f);
            Assert.True(LaravelSession.IsGuest);
            Assert.True(NakamaConnection.Instance.IsOnline);
            Assert.True(_homePanel.activeSelf);
            Run(0.4f);
            Assert.True(_homeButtons.interactable);

            Click("Solo");
            Assert.Equal(GameMode.Solo, GlobalScript.CurrentGameMode);
            RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Map_2");
        }

        [Fact]
        public void EmailPanelRefusesWrongDetailsThenRegistersAndVerifiesTheCode()
        {
            using var account = AccountServer();
            using var nakama = NakamaServer();
            BuildLegacyHome();

            Click("Email");
            Assert.True(_emailPanel.activeSelf && !_loginPanel.activeSelf);
            Type("EmailAddress", "ana@example.com");
            Type("Password", "secret123");
            Click("SignIn");
            RunUntil(() => _emailStatus.text == "Those details don't match an account.");
            Assert.False(LaravelSession.IsLoggedIn);

            Click("Register");
            RunUntil(() => _codePanel.activeSelf, 30f);
            Assert.True(LaravelSession.IsLoggedIn && !LaravelSession.IsGuest);
            Assert.False(_emailPanel.activeSelf);
            Assert.Equal("Code filled in for you (local server, no mail sent).", _codeStatus.text);
            Assert.Matches("^[0-9]{6}$", UGuiHost.Find("Code").GetComponent<TMP_InputField>().text);

            Click("Verify");
            RunUntil(() => _verifiedPanel.activeSelf);
            Assert.Equal("Email verified.", _codeStatus.text);
            Assert.False(_codePanel.activeSelf);
        }

        [Fact]
        public void ModeTogglesStartMatchmakingForTheTickedMode()
        {
            using var nakama = NakamaServer();
            Scenes.Config.enableLaravel = false;   // no account needed: the home comes up at once
            BuildLegacyHome();
            Assert.True(_homePanel.activeSelf);
            Run(0.4f);   // the buttons take clicks once they have faded in

            Click("Play");
            Assert.True(UGuiHost.Find("Mode1v1").GetComponent<Toggle>().isOn);
            Click("Mode2v2");
            Assert.False(UGuiHost.Find("Mode1v1").GetComponent<Toggle>().isOn);
            Click("StartMatchmaking");
            Assert.True(_queue2v2.activeSelf);
            Assert.Null(UGuiHost.Find("Mode2v2"));   // the mode panel closed
            var matchmaker = Mirror.NetworkManager.singleton.GetComponent<MatchmakingService>();
            RunUntil(() => matchmaker.Current == MatchmakingService.State.Searching, 20f);
            Assert.Equal(GameMode.TwoVsTwo, matchmaker.QueuedMode);
            Assert.Equal(GameMode.TwoVsTwo, GlobalScript.CurrentGameMode);
            Assert.Equal("Searching for a 2v2 match...", _queueStatus.text);
        }
        // ---------------------------------------------------------------- the account pieces

        [Fact]
        public void UpgradePromptLinksAnEmailAndSaysToCheckIt()
        {
            using var account = AccountServer();
            SignInGuest();
            TMP_Text status = null;
            Engine.Build(() =>
            {
                var prompt = Ui("UpgradePrompt", Canvas());
                status = Text("Status", prompt.transform);
                prompt.AddComponent<AccountUpgradePrompt>().Set("statusText", status)
                    .Set("emailInput", Field("UpgradeEmail", prompt.transform)).Set("passwordInput", Field("UpgradePassword", prompt.transform))
                    .Set("saveWithEmailButton", Button("SaveWithEmail", prompt.transform));
            });

            Click("SaveWithEmail");
            Assert.Equal("Enter your email.", status.text);
            Type("UpgradeEmail", "guest@example.com");
            Type("UpgradePassword", "secret123");
            Click("SaveWithEmail");
            Assert.Equal("Saving your account...", status.text);
            RunUntil(() => !LaravelSession.IsGuest);
            Run(0.1f);
            Assert.Equal("Saved. Check your email to verify the address.", status.text);
            Assert.True(UGuiHost.Find("SaveWithEmail").GetComponent<Button>().interactable);
        }
        private TMP_Text _caption, _region, _pickerStatus;

        /// <summary>The profile panel's country picker: the dropdown with its caption, the save button and the labels.</summary>
        private void BuildCountryPicker()
        {
            Engine.Build(() =>
            {
                var panel = Ui("ProfilePanel", Canvas());
                _caption = Text("Caption", panel.transform);
                var dropdown = Ui("Country", panel.transform, typeof(Image), typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
                dropdown.captionText = _caption;
                _region = Text("Region", panel.transform);
                _pickerStatus = Text("Status", panel.transform);
                panel.AddComponent<CountryPicker>().Set("dropdown", dropdown).Set("saveButton", Button("SaveCountry", panel.transform))
                    .Set("regionLabel", _region).Set("statusText", _pickerStatus);
            });
        }

        [Fact]
        public void CountryPickerSavesJapanAndShowsItsRegion()
        {
            using var account = AccountServer();
            SignInGuest();
            BuildCountryPicker();

            Type("Country", "Japan");
            Assert.Equal("Japan", _caption.text);
            Assert.Equal("-", _region.text);
            Click("SaveCountry");
            RunUntil(() => _pickerStatus.text == "Saved.");
            Assert.Equal("Asia-Pacific", _region.text);
            Assert.Equal("JP", ProfileService.Last.Country);
        }

        [Fact]
        public void CountryPickerOpensOnTheSavedCountry()
        {
            ProfileService.Publish(new UserDto { Id = 3, Country = "JP", Region = "APAC" });
            BuildCountryPicker();
            Assert.Equal("Japan", _caption.text);
            Assert.Equal("Asia-Pacific", _region.text);
        }

        [Fact]
        public void LoadingOverlayShownAgainWhileFadingOutGivesUGuiInputBack()
        {
            LoadingOverlay overlay = null;
            Engine.Build(() =>
            {
                Canvas();
                overlay = new GameObject("LoadingOverlay", typeof(UnityEngine.UIElements.PanelRenderer)).AddComponent<LoadingOverlay>();
            });
            var input = EventSystem.current;

            overlay.Show(LoadingOverlay.Reason.Match);
            Assert.False(input.enabled);
            RunUntil(() => overlay.Current == LoadingOverlay.Phase.Waiting);
            overlay.Dismiss("matchmaking error");
            Run(0.1f);
            overlay.Show(LoadingOverlay.Reason.Match);   // the next match is found before the plate is gone
            RunUntil(() => overlay.Current == LoadingOverlay.Phase.Waiting);
            overlay.Dismiss("matchmaking error");
            RunUntil(() => overlay.Current == LoadingOverlay.Phase.Hidden);
            Assert.True(input.enabled);
            Assert.Same(input, EventSystem.current);
        }
        /// <summary>Ranked players on the account stand-in: each the guest of its own device, with a country and one online match banked.</summary>
        private static void SeedRankedPlayers(StandInServer server, string country, params string[] devices)
        {
            using var http = new HttpClient { BaseAddress = new Uri(server.Url + "/api/") };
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
                var token = (string)Send(HttpMethod.Post, "auth/guest", new { device_id = device })["token"];
                Send(HttpMethod.Patch, "me", new { country }, token);
                Send(HttpMethod.Post, "match/m-" + device + "/coins", new { coins = 1 }, token);
            }
        }

        [Fact]
        public void LeaderboardSwitchesScopeAndLoadsMore()
        {
            using var account = AccountServer();
            var japan = new string[20];
            for (int i = 0; i < japan.Length; i++) japan[i] = "jp-" + i;
            SeedRankedPlayers(account, "JP", japan);
            SeedRankedPlayers(account, "US", "us-0", "us-1");
            SeedRankedPlayers(account, "JP", "ugui-test-device");
            SignInGuest();

            RectTransform content = null;
            GameObject loadMore = null;
            TMP_Text myRank = null;
            Engine.Build(() =>
            {
                var row = Engine.RegisterPrefab("LeaderboardRow", root =>
                    root.AddComponent<LeaderboardItem>().Set("rankText", Text("Rank", root.transform)).Set("nameText", Text("Name", root.transform)));
                var panel = Ui("LeaderboardPanel", Canvas(), typeof(ToggleGroup));
                Toggle Tab(string name)
                {
                    var t = Toggle(name, panel.transform);
                    t.group = panel.GetComponent<ToggleGroup>();
                    return t;
                }
                var tabs = new[] { Tab("GlobalTab"), Tab("RegionTab"), Tab("FriendsTab") };
                tabs[0].isOn = true;
                content = (RectTransform)Ui("Content", panel.transform).transform;
                var bar = Ui("MyRank", panel.transform);
                myRank = Text("Rank", bar.transform);
                loadMore = Button("LoadMore", panel.transform).gameObject;
                panel.AddComponent<LeaderboardPanel>().Set("scopeToggles", tabs).Set("rowPrefab", row.GetComponent<LeaderboardItem>())
                    .Set("content", content).Set("myRankBar", bar.AddComponent<MyRankBar>().Set("rankText", myRank))
                    .Set("statusText", Text("Status", panel.transform)).Set("loadMoreButton", loadMore.GetComponent<Button>());
            });
            RunUntil(() => content.childCount == 20);
            Assert.Equal("23", myRank.text);
            Assert.True(loadMore.activeSelf);

            Click("LoadMore");
            RunUntil(() => content.childCount == 23);
            Assert.False(loadMore.activeSelf);

            Click("RegionTab");
            RunUntil(() => myRank.text == "21");
            Assert.Equal(20, content.childCount);
            Assert.Equal("1", content.GetChild(0).Find("Rank").GetComponent<TMP_Text>().text);
            Assert.True(loadMore.activeSelf);
        }
    }
}
