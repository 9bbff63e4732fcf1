// The host's part: the scene "HomeUGUI", the older uGUI menu around HomeManager (login and email panels, the home with
// its top bar's tabs, mode selection, the lobby and the four matchmaking panels, the leaderboard, the store, the
// profile and sound settings) with the Home scene's network objects; and the uGUI helpers the uGUI scenes share.
using System;
using TELVOVIO.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>
        /// The network manager and party service are built first. Then come the canvas and
        /// HomeManager, and HomeManager's fields are filled last, once every panel exists. Each Set
        /// call is given a field by name and returns the object it was called on, so the calls
        /// chain.
        /// </summary>
        private static void BuildHomeUGui()
        {
            BuildNetworkManager();
            PartyService.EnsureExists();

            var canvas = UGuiCanvas("HomeCanvas");
            canvas.gameObject.AddComponent<UIAudioAutoHook>();
            var manager = Make("HomeManager").AddComponent<HomeManager>();
            // Both an online match and solo practice load "Map_2".
            manager.gameSceneName = manager.soloSceneName = "Map_2";
            manager.avatarSceneName = "AvatarCustomizationUGUI";

            // The home: the intro's buttons and logo, and the top bar whose tabs show the stats, profile, store and social screens.
            var home = Ui("HomePanel", canvas);
            // The buttons and logo start at alpha 0, and the buttons can't be clicked. Both are
            // handed to HomeManager at the end, together with a duration of 0.5.
            var buttons = Ui("Buttons", home.transform, typeof(CanvasGroup)).GetComponent<CanvasGroup>();
            buttons.alpha = 0f;
            buttons.interactable = false;
            var logo = Ui("Logo", home.transform, typeof(CanvasGroup), typeof(Image)).GetComponent<CanvasGroup>();
            logo.alpha = 0f;
            // The logo takes no raycasts, so it never blocks clicks on the intro buttons.
            logo.GetComponent<Image>().raycastTarget = false;
            ButtonTo("Solo", buttons.transform, manager.SoloPracticeButton);
            ButtonTo("Play", buttons.transform, manager.PlayButton);
            ButtonTo("Leaderboard", buttons.transform, manager.LeaderboardButton);
            ButtonTo("Avatar", buttons.transform, manager.AvatarButton);
            // Lobby gets no listener here: it is wired further down, once the lobby panel exists.
            var lobbyButton = ButtonTo("Lobby", buttons.transform, null);

            var topBar = Ui("TopBar", home.transform, typeof(ToggleGroup));
            var placeholder = Ui("ComingSoon", home.transform);
            Text("Label", placeholder.transform, "Coming soon");
            // The profile and store screens are built before TopBarNavigation, so the tabs can
            // point at them.
            var profile = BuildProfileScreen(home.transform);
            var store = BuildStoreScreen(home.transform);
            // All three start hidden.
            foreach (var screen in new[] { placeholder, profile, store }) screen.SetActive(false);   // the top bar shows one
            // Each tab's toggle is made inside the top bar, so the Toggle helper puts it in the
            // top bar's ToggleGroup. Stats and Social are given no screen of their own, while the
            // placeholder screen is set on TopBarNavigation.
            TopBarNavigation.Tab Tab(string label, GameObject screen) =>
                new TopBarNavigation.Tab { toggle = Toggle(label + "Tab", topBar.transform), screen = screen, label = label };
            topBar.AddComponent<TopBarNavigation>().Set("placeholderScreen", placeholder)
                .Set("tabs", new[] { Tab("Stats", null), Tab("Profile", profile), Tab("Store", store), Tab("Social", null) });

            // Mode selection: a toggle per mode, then Start opens that mode's matchmaking panel.
            var modes = Ui("ModeSelection", canvas, typeof(ToggleGroup));
            var selection = modes.AddComponent<ModeSelection>().Set("homeManager", manager);
            // Each tuple holds a ModeSelection field name, the toggle's object name and its
            // handler. The handler runs on every change, on or off, because the listener ignores
            // the bool.
            foreach (var (field, name, picked) in new (string, string, Action)[] { ("oneVsOne", "Mode1v1", selection.OneVsOneToggle),
                         ("twoVsTwo", "Mode2v2", selection.TwoVsTwoToggle), ("fiveVsFive", "Mode5v5", selection.FiveVsFiveToggle), ("ffa", "ModeFfa", selection.FreeForAllToggle) })
            {
                var toggle = Toggle(name, modes.transform);
                toggle.onValueChanged.AddListener(_ => picked());
                // The toggle is stored in the named field, so ModeSelection holds the very toggles
                // made here.
                selection.Set(field, toggle);
            }
            ButtonTo("StartMatchmaking", modes.transform, selection.StartMatchmaking);
            ButtonTo("CloseModes", modes.transform, () => modes.SetActive(false));

            // LobbyManager's two player rows are the label objects themselves, and its status and
            // fee labels start empty.
            var lobby = Ui("LobbyPanel", canvas);
            var lobbyManager = lobby.AddComponent<LobbyManager>();
            lobbyManager.player1 = Text("Player1", lobby.transform, "You").gameObject;
            lobbyManager.player2 = Text("Player2", lobby.transform, "Rival").gameObject;
            lobbyManager.statusText = Text("LobbyStatus", lobby.transform);
            lobbyManager.entryFeeText = Text("LobbyFee", lobby.transform);
            ButtonTo("Quit", lobby.transform, lobbyManager.QuitButton);
            // This listener only shows the lobby panel. Quit is handled by
            // LobbyManager.QuitButton.
            lobbyButton.onClick.AddListener(() => lobby.SetActive(true));

            var leaderboard = BuildLeaderboardPanel(canvas);
            var login = BuildLoginPanels(canvas);
            // These four start hidden, and only the home panel stays active. The matchmaking
            // panels hide themselves as they are built.
            foreach (var panel in new[] { modes, lobby, leaderboard, login }) panel.SetActive(false);

            // The seat count is per team column in the team modes (1, 2, 5) and the whole flat
            // column in free-for-all (4).
            manager.Set("homePanel", home).Set("lobbyPanel", lobby).Set("modeSelectionPanel", modes).Set("leaderboardPanel", leaderboard)
                .Set("matchmaking1v1Panel", MatchmakingPanel(canvas, GameMode.OneVsOne, 1))
                .Set("matchmaking2v2Panel", MatchmakingPanel(canvas, GameMode.TwoVsTwo, 2))
                .Set("matchmaking5v5Panel", MatchmakingPanel(canvas, GameMode.FiveVsFive, 5))
                .Set("matchmakingFfaPanel", MatchmakingPanel(canvas, GameMode.FreeForAll, 4))
                .Set("loginPanel", login).Set("buttonsAlpha", buttons).Set("logo", logo).Set("topBar", (RectTransform)topBar.transform)
                .Set("duration", 0.5f);
        }

        /// <summary>Guest, the platform sign-ins and Email; the email panel (sign in, register), the code step and its verified note.</summary>
        private static GameObject BuildLoginPanels(Transform canvas)
        {
            // All four panels are children of the canvas and siblings of one another, so hiding
            // the login panel doesn't hide the email or code steps.
            var login = Ui("LoginPanel", canvas);
            var email = Ui("EmailPanel", canvas);
            var code = Ui("CodePanel", canvas);
            var verified = Ui("EmailVerifiedPanel", canvas);
            var screen = login.AddComponent<LoginScreen>();
            // The platform, guest and email buttons get no listener here. ButtonTo is passed null
            // because LoginScreen is handed the buttons.
            screen.Set("googlePlayButton", ButtonTo("GooglePlay", login.transform, null)).Set("appleButton", ButtonTo("Apple", login.transform, null))
                .Set("facebookButton", ButtonTo("Facebook", login.transform, null)).Set("socialSeparator", Text("SocialSeparator", login.transform, "or").gameObject)
                .Set("guestButton", ButtonTo("Guest", login.transform, null)).Set("emailButton", ButtonTo("Email", login.transform, null))
                .Set("statusText", Text("LoginStatus", login.transform)).Set("emailPanel", email).Set("panelsToCloseOnSuccess", new[] { email, code });

            // The email and code panels each get their own EmailLoginForm. Each form is given only
            // the fields of its step: the email form points on to the code panel, and the code
            // form points on to the verified note.
            email.AddComponent<EmailLoginForm>().Set("loginScreen", screen).Set("statusText", Text("EmailStatus", email.transform))
                .Set("emailInput", Field("EmailAddress", email.transform)).Set("passwordInput", Field("Password", email.transform))
                .Set("usernameInput", Field("Username", email.transform))
                .Set("signInButton", ButtonTo("SignIn", email.transform, null)).Set("registerButton", ButtonTo("Register", email.transform, null))
                .Set("codeStepPanel", code);
            // Back hides the email panel and shows the login panel again.
            ButtonTo("EmailBack", email.transform, () => { email.SetActive(false); login.SetActive(true); });
            code.AddComponent<EmailLoginForm>().Set("loginScreen", screen).Set("statusText", Text("CodeStatus", code.transform))
                .Set("codeInput", Field("Code", code.transform)).Set("verifyButton", ButtonTo("Verify", code.transform, null))
                .Set("resendButton", ButtonTo("Resend", code.transform, null)).Set("nextPanelOnSuccess", verified);
            Text("Note", verified.transform, "Your email is verified.");
            ButtonTo("Continue", verified.transform, () => verified.SetActive(false));
            // Only the login panel is returned. The caller hides it along with the other top-level
            // panels.
            foreach (var panel in new[] { email, code, verified }) panel.SetActive(false);
            return login;
        }

        /// <summary>The profile tab: the country picker, the guest's upgrade prompt and the sound settings.</summary>
        private static GameObject BuildProfileScreen(Transform parent)
        {
            var screen = Ui("ProfileScreen", parent);
            var picker = Ui("CountryPicker", screen.transform);
            // The dropdown's caption is set to a label made for it, so the chosen option has a
            // text to show in.
            var dropdown = Spot(Ui("Country", picker.transform, typeof(Image), typeof(TMP_Dropdown))).GetComponent<TMP_Dropdown>();
            dropdown.captionText = Text("Caption", dropdown.transform);
            picker.AddComponent<CountryPicker>().Set("dropdown", dropdown).Set("saveButton", ButtonTo("SaveCountry", picker.transform, null))
                .Set("regionLabel", Text("Region", picker.transform)).Set("statusText", Text("CountryStatus", picker.transform));

            var prompt = Ui("UpgradePrompt", screen.transform);
            // The prompt is given its own object as root.
            prompt.AddComponent<AccountUpgradePrompt>().Set("root", prompt).Set("statusText", Text("UpgradeStatus", prompt.transform))
                .Set("emailInput", Field("UpgradeEmail", prompt.transform)).Set("passwordInput", Field("UpgradePassword", prompt.transform))
                .Set("saveWithEmailButton", ButtonTo("SaveWithEmail", prompt.transform, null));

            var sound = Ui("SoundSettings", screen.transform).AddComponent<AudioSettingsPanel>();
            Slider Slider(string name) => Spot(Ui(name, sound.transform, typeof(Image), typeof(Slider))).GetComponent<Slider>();
            // The three sliders and two toggles each take a spot of their own. The SoundSettings
            // object has no ToggleGroup, so the Toggle helper leaves both toggles ungrouped and
            // both can be on.
            sound.master = Slider("MasterVolume");
            sound.music = Slider("MusicVolume");
            sound.sfx = Slider("SfxVolume");
            sound.musicOn = Toggle("Music", sound.transform);
            sound.sfxOn = Toggle("Sfx", sound.transform);
            return screen;
        }

        /// <summary>The store tab: Gear sells the power-up charges of the StoreCatalog asset; Hats is still to come.</summary>
        private static GameObject BuildStoreScreen(Transform parent)
        {
            // The ToggleGroup on the screen makes the Gear and Hats tab toggles exclusive.
            var screen = Ui("StoreScreen", parent, typeof(ToggleGroup));
            // Builds one tab panel with a button cell per name. Each cell holds amount and
            // in-inventory labels, a coin image that takes no raycasts, and a StoreItemView.
            CanvasGroup Panel(string name, params string[] cells)
            {
                var panel = Ui(name, screen.transform, typeof(CanvasGroup));
                foreach (var cell in cells)
                {
                    var go = Spot(Ui(cell, panel.transform, typeof(Image), typeof(Button)));
                    Text("[Text] Amount", go.transform);
                    Text("[Text] InInventory", go.transform);
                    Ui("coin", go.transform, typeof(Image)).GetComponent<Image>().raycastTarget = false;
                    go.AddComponent<StoreItemView>();
                }
                return panel.GetComponent<CanvasGroup>();
            }
            // The three arrays line up by index. Tab 0 is the Gear toggle, GearPanel with its six
            // cells and the StoreCatalog asset from Resources. Tab 1 is Hats, with no catalog.
            screen.AddComponent<StoreScreen>().Set("tabToggles", new[] { Toggle("GearTab", screen.transform), Toggle("HatsTab", screen.transform) })
                .Set("tabPanels", new[] { Panel("GearPanel", "StickyGloves", "DoubleJumpShoes", "InvisibleCloak", "Dash", "StaminaJuice", "GearSoon"), Panel("HatsPanel", "Hat1", "Hat2") })
                .Set("tabCatalogs", new[] { Resources.Load<StoreCatalog>("StoreCatalog"), null });
            return screen;
        }

        /// <summary>The leaderboard: Global/Region/Friends tabs over the scrolled rows, the player's rank bar and Load more.</summary>
        private static GameObject BuildLeaderboardPanel(Transform canvas)
        {
            var panel = Ui("LeaderboardPanel", canvas, typeof(ToggleGroup));
            var tabs = new[] { Toggle("GlobalTab", panel.transform), Toggle("RegionTab", panel.transform), Toggle("FriendsTab", panel.transform) };
            // The Global tab starts selected.
            tabs[0].isOn = true;
            var scroll = Ui("Scroll", panel.transform);
            var viewport = Ui("Viewport", scroll.transform);
            var content = (RectTransform)Ui("Content", viewport.transform).transform;
            // The ScrollRect's viewport and content are set through their serialized field names.
            scroll.AddComponent<ScrollRect>().Set("m_Viewport", viewport.transform).Set("m_Content", content);
            var bar = Ui("MyRank", panel.transform).AddComponent<MyRankBar>();
            bar.Set("root", bar.gameObject).Set("rankText", Text("MyRankNumber", bar.transform)).Set("nameText", Text("MyName", bar.transform))
                .Set("pointsText", Text("MyPoints", bar.transform)).Set("tierLabel", Text("MyTier", bar.transform));
            // Uses the row prefab from Resources when one exists. Otherwise the function given
            // here builds one through Engine.RegisterPrefab, with rank, name, points and tier
            // labels and a "YOU" label as the highlight.
            var row = Resources.Load<GameObject>(LeaderboardRowPrefab) ?? Engine.RegisterPrefab(LeaderboardRowPrefab, root =>
                root.AddComponent<LeaderboardItem>().Set("rankText", Text("Rank", root.transform)).Set("nameText", Text("Name", root.transform))
                    .Set("pointsText", Text("Points", root.transform)).Set("tierLabel", Text("Tier", root.transform))
                    .Set("selfHighlight", Text("You", root.transform, "YOU").gameObject));
            panel.AddComponent<LeaderboardPanel>().Set("scopeToggles", tabs).Set("rowPrefab", row.GetComponent<LeaderboardItem>())
                .Set("content", content).Set("scrollRect", scroll.GetComponent<ScrollRect>()).Set("myRankBar", bar)
                .Set("statusText", Text("LeaderboardStatus", panel.transform)).Set("loadingIndicator", Text("Loading", panel.transform, "Loading...").gameObject)
                .Set("loadMoreButton", ButtonTo("LoadMore", panel.transform, null));
            ButtonTo("CloseLeaderboard", panel.transform, () => panel.SetActive(false));
            return panel;
        }

        public const string LeaderboardRowPrefab = "UI/LeaderboardRow";

        /// <summary>A mode's matchmaking panel: two team columns of <paramref name="seats"/> each (one flat column team-less), the status, the fee and Cancel.</summary>
        private static GameObject MatchmakingPanel(Transform canvas, GameMode mode, int seats)
        {
            // The panel is named after mode.ToModeKey(), for example "Matchmaking" followed by the
            // 1v1 key.
            var panel = Ui("Matchmaking" + mode.ToModeKey(), canvas);
            var screen = panel.AddComponent<MatchmakingScreen>();
            // Makes a column of seat labels named Seat1 to SeatN, with N taken from seats. Labels
            // take no clicks, so they aren't given spots.
            MatchmakingScreen.MatchmakingPlayerScreenReferences[] Column(string name)
            {
                var column = Ui(name, panel.transform);
                var slots = new MatchmakingScreen.MatchmakingPlayerScreenReferences[seats];
                for (int i = 0; i < seats; i++) slots[i] = new MatchmakingScreen.MatchmakingPlayerScreenReferences { name = Text("Seat" + (i + 1), column.transform) };
                return slots;
            }
            // Team modes get a heading row and two columns of seats. Other modes get one column
            // named Seats.
            if (mode.IsTeamMode())
            {
                var headings = Ui("TeamHeadings", panel.transform);
                screen.teamAName = Text("TeamA", headings.transform, "Team A");
                screen.teamBName = Text("TeamB", headings.transform, "Team B");
                screen.Set("teamHeadings", headings).Set("playersTeamA", Column("TeamASeats")).Set("playersTeamB", Column("TeamBSeats"));
            }
            else screen.Set("playersNoTeam", Column("Seats"));
            screen.Set("mode", mode).Set("statusText", Text("Status", panel.transform)).Set("entryFeeText", Text("Fee", panel.transform));
            // Cancel calls the screen's QuitButton.
            ButtonTo("Cancel", panel.transform, screen.QuitButton);
            panel.SetActive(false);
            return panel;
        }

        // ── uGUI helpers ──

        /// <summary>Where the next clickable goes: spots of their own on a grid over the screen, so none lies over another.</summary>
        private static int _spot;

        /// <summary>What a uGUI scene holds for clicks: an enabled EventSystem and an overlay canvas with its raycaster.</summary>
        private static Transform UGuiCanvas(string name)
        {
            // Resets the grid, so every uGUI scene starts placing clickables at the first spot.
            _spot = 0;
            Make("EventSystem").AddComponent<EventSystem>();
            // A null parent puts the canvas at the scene root.
            return Ui(name, null, typeof(Canvas), typeof(GraphicRaycaster)).transform;
        }

        /// <summary>A UI object (RectTransform) under <paramref name="parent"/>, at its parent's centre.</summary>
        private static GameObject Ui(string name, Transform parent, params Type[] components)
        {
            var go = Make(name, parent, typeof(RectTransform));
            foreach (var c in components) go.AddComponent(c);
            return go;
        }

        /// <summary>Places <paramref name="go"/> at the next free spot of the screen.</summary>
        private static GameObject Spot(GameObject go)
        {
            // Fourteen spots per row, 130 apart. Spot 0 is at (-860, 460), spot 13 at (830, 460),
            // and spot 14 wraps to (-860, 330) because integer division gives the row.
            var at = new Vector2(_spot % 14 * 130f - 860f, 460f - _spot / 14 * 130f);
            _spot++;
            // Subtracts each ancestor's anchoredPosition, up to the first one with a Canvas, so
            // the spot lands at the same place on the canvas. For example, under a parent at (100,
            // 0), spot 0 is set to (-960, 460).
            for (var p = go.transform.parent as RectTransform; p != null && p.GetComponent<Canvas>() == null; p = p.parent as RectTransform) at -= p.anchoredPosition;
            ((RectTransform)go.transform).anchoredPosition = at;
            return go;
        }

        /// <summary>A button at a spot of its own, its click wired to <paramref name="onClick"/> (none when the component wires it itself).</summary>
        private static Button ButtonTo(string name, Transform parent, UnityAction onClick)
        {
            var button = Spot(Ui(name, parent, typeof(Image), typeof(Button))).GetComponent<Button>();
            // A null onClick leaves the button with no listener, for components that wire their
            // own.
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>A toggle at a spot of its own, in the toggle group of its parent when it has one.</summary>
        private static Toggle Toggle(string name, Transform parent)
        {
            var toggle = Spot(Ui(name, parent, typeof(Image), typeof(Toggle))).GetComponent<Toggle>();
            // When the parent has no ToggleGroup, the group is null and the toggle stands alone.
            toggle.group = parent.GetComponent<ToggleGroup>();
            return toggle;
        }

        private static TMP_InputField Field(string name, Transform parent) => Spot(Ui(name, parent, typeof(Image), typeof(TMP_InputField))).GetComponent<TMP_InputField>();

        /// <summary>A label: it takes no clicks, so it may lie anywhere.</summary>
        private static TextMeshProUGUI Text(string name, Transform parent, string text = "")
        {
            var label = Ui(name, parent).AddComponent<TextMeshProUGUI>();
            // Labels take no raycasts, so they never cover a clickable and need no spot of their
            // own.
            label.raycastTarget = false;
            label.text = text;
            return label;
        }
    }
}
