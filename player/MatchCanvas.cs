// The host's part: Map_2's uGUI HUD canvas beside the UI Toolkit HUD (an overlay canvas with its raycaster and the scene's
// EventSystem): the power-up banner and quick buttons, the gear slots with their counts, the height bar, the coin count,
// the joystick, the quit button, the end panel, the mic button, the waypoint markers, and the match chat with its row
// prefabs. Each control has its own spot on the 1920x1080 screen, so no graphic lies over another.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>A UI object at <paramref name="at"/> (from its parent's centre) of the given size.</summary>
        private static GameObject Ui(string name, Transform parent, Vector2 at, Vector2 size, params Type[] components)
        {
            var go = Make(name, parent, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = at;
            rt.sizeDelta = size;
            foreach (var c in components) go.AddComponent(c);
            return go;
        }

        /// <summary>A label; it takes no taps, so it never covers a control.</summary>
        private static TextMeshProUGUI Label(string name, Transform parent, Vector2 at, string text = "")
        {
            var label = Ui(name, parent, at, new Vector2(200f, 40f)).AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A button: its image takes the tap, its label names it.</summary>
        private static Button UiButton(string name, Transform parent, Vector2 at, string text)
        {
            var button = Ui(name, parent, at, new Vector2(100f, 60f), typeof(Image), typeof(Button)).GetComponent<Button>();
            Label("Label", button.transform, Vector2.zero, text);
            return button;
        }

        private static Toggle UiToggle(string name, Transform parent, Vector2 at, bool on)
        {
            var toggle = Ui(name, parent, at, new Vector2(100f, 50f), typeof(Image), typeof(Toggle)).GetComponent<Toggle>();
            toggle.isOn = on;
            return toggle;
        }

        private static readonly PowerUp[] GearOrder = { PowerUp.Sticky, PowerUp.DoubleJump, PowerUp.Dash, PowerUp.Cloak, PowerUp.Juice };

        private static void BuildMatchCanvas()
        {
            Make("EventSystem", null, typeof(EventSystem));
            var canvas = Make("HUDCanvas", null, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)).transform;

            // Top: the active power-up's banner with its draining bar; the coin count; the quit button.
            var banner = Ui("PowerUpBanner", canvas, new Vector2(0f, 380f), new Vector2(600f, 120f));
            banner.transform.localScale = Vector3.zero;
            var fill = Ui("FillBar", banner.transform, new Vector2(0f, -40f), new Vector2(560f, 20f), typeof(Image)).GetComponent<Image>();
            fill.type = Image.Type.Filled;
            fill.raycastTarget = false;
            banner.AddComponent<PowerUpActiveDisplay>().Set("powerUpText", Label("PowerUpName", banner.transform, new Vector2(0f, 20f))).Set("fillBarPowerUp", fill);
            var coins = Ui("Coins", canvas, new Vector2(-760f, 480f), new Vector2(200f, 60f));
            coins.AddComponent<CoinCounterUI>().Set("countText", Label("CoinCount", coins.transform, Vector2.zero, "0")).Set("punchTarget", coins.transform);
            var quit = UiButton("QuitButton", canvas, new Vector2(860f, 480f), "Quit");
            quit.onClick.AddListener(quit.gameObject.AddComponent<MatchQuitButton>().Quit);

            // Left: the height bar and the joystick; above it, a quick button for each power-up, shown while it is on.
            var height = Ui("HeightBar", canvas, new Vector2(-900f, 100f), new Vector2(30f, 400f), typeof(Image)).GetComponent<Image>();
            height.type = Image.Type.Filled;
            height.raycastTarget = false;
            height.gameObject.AddComponent<HeightUI>().heightFillBar = height;
            var stick = Ui("Joystick", canvas, new Vector2(-650f, -330f), new Vector2(250f, 250f), typeof(Image));
            var knob = Ui("Knob", stick.transform, Vector2.zero, new Vector2(100f, 100f), typeof(Image));
            knob.GetComponent<Image>().raycastTarget = false;
            stick.AddComponent<VirtualJoystickPlayerInput>().Set("knob", knob.transform);
            for (int i = 0; i < GearOrder.Length; i++)
            {
                var quick = UiButton("Quick" + GearOrder[i], canvas, new Vector2(-860f + i * 110f, -120f), GearOrder[i].ToString());
                quick.gameObject.AddComponent<CanvasGroup>();
                quick.gameObject.AddComponent<PowerUpButtonUI>().Set("powerUp", GearOrder[i]);
            }

            // Bottom right: the gear slots, each with its count; a tap uses one.
            var gear = Make("GearSlots", canvas, typeof(RectTransform)).AddComponent<GearHUDManager>();
            var slots = new GameObject[GearOrder.Length];
            for (int i = 0; i < GearOrder.Length; i++)
            {
                slots[i] = Ui("Gear" + GearOrder[i], canvas, new Vector2(360f + i * 110f, -470f), new Vector2(90f, 90f), typeof(Image), typeof(Button));
                Label("Count", Ui("numberBar", slots[i].transform, new Vector2(0f, -30f), new Vector2(90f, 30f)).transform, Vector2.zero);
                slots[i].AddComponent<GearChargeCounter>().Set("powerUp", GearOrder[i]);
            }
            gear.glueGlovesIcon = slots[0];
            gear.doubleJumpIcon = slots[1];
            gear.dashIcon = slots[2];
            gear.cloakIcon = slots[3];
            gear.staminaJuiceIcon = slots[4];

            // The waypoint markers (checkpoint and guide) over the world.
            Make("Waypoints", canvas, typeof(RectTransform)).AddComponent<WaypointHUD>()
                .Set("checkpointSprite", new Sprite { name = "waypoint_checkpoint" }).Set("npcSprite", new Sprite { name = "waypoint_npc" })
                .Set("arrowSprite", new Sprite { name = "waypoint_arrow" }).Set("ringSprite", new Sprite { name = "waypoint_ring" })
                .Set("discSprite", new Sprite { name = "waypoint_disc" });

            // The end panel: the win or the loss with a way home, and the match's running coin total.
            var end = Ui("MatchEnd", canvas, new Vector2(0f, 100f), new Vector2(800f, 400f));
            var home = end.AddComponent<GameSceneManager>();
            home.homeSceneName = "Home";
            var win = Ui("MatchWin", end.transform, Vector2.zero, new Vector2(600f, 300f));
            Label("Title", win.transform, new Vector2(0f, 80f), "YOU WIN!");
            UiButton("Continue", win.transform, new Vector2(0f, -80f), "Continue").onClick.AddListener(home.LoadHomeScene);
            var loss = Ui("MatchLoss", end.transform, Vector2.zero, new Vector2(600f, 300f));
            Label("Title", loss.transform, new Vector2(0f, 80f), "YOU LOSE");
            UiButton("Continue", loss.transform, new Vector2(0f, -80f), "Continue").onClick.AddListener(home.LoadHomeScene);
            end.AddComponent<MatchEndScreen>().Set("matchWin", win).Set("matchLoss", loss)
                .Set("coinsText", Label("MatchCoins", end.transform, new Vector2(0f, -180f), "0")).Set("coinsFormat", "Coins: {0}");

            // The mic button, shown while voice is connected.
            var voice = Ui("Voice", canvas, new Vector2(860f, 380f), new Vector2(100f, 60f));
            var mic = UiButton("MicButton", voice.transform, Vector2.zero, "");
            voice.AddComponent<VoiceMuteButton>().Set("root", mic.gameObject).Set("button", mic).Set("icon", mic.GetComponent<Image>())
                .Set("mutedSprite", new Sprite { name = "mic_off" }).Set("unmutedSprite", new Sprite { name = "mic_on" })
                .Set("label", mic.GetComponentInChildren<TMP_Text>());

            BuildMatchChat(canvas);
        }

        /// <summary>The chat: its toggle and unread badge, and the panel with the message list, quick chats, the send box, scope and mic toggles.</summary>
        private static void BuildMatchChat(Transform canvas)
        {
            var chat = Ui("Chat", canvas, new Vector2(600f, 100f), new Vector2(500f, 600f));
            var toggle = UiButton("ChatButton", chat.transform, new Vector2(260f, 180f), "Chat");
            var badge = Ui("UnreadBadge", chat.transform, new Vector2(260f, 230f), new Vector2(40f, 40f));
            var unread = Label("UnreadCount", badge.transform, Vector2.zero);
            var panel = Ui("ChatPanel", chat.transform, Vector2.zero, new Vector2(500f, 600f));
            var scopeRow = Ui("ScopeToggles", panel.transform, new Vector2(-100f, 250f), new Vector2(220f, 50f));
            var team = UiToggle("TeamToggle", scopeRow.transform, new Vector2(-55f, 0f), true);
            var global = UiToggle("GlobalToggle", scopeRow.transform, new Vector2(55f, 0f), false);
            var scroll = Ui("Scroll View", panel.transform, new Vector2(0f, 30f), new Vector2(480f, 320f), typeof(ScrollRect));
            var viewport = Ui("Viewport", scroll.transform, Vector2.zero, new Vector2(480f, 320f));
            var content = (RectTransform)Ui("Content", viewport.transform, Vector2.zero, new Vector2(480f, 0f)).transform;
            scroll.GetComponent<ScrollRect>().Set("m_Content", content).Set("m_Viewport", viewport.transform);
            var theirs = ChatRow("UI/ChatMessageTheirs", true);
            var mine = ChatRow("UI/ChatMessageMine", false);
            // The two example rows laid out under Content; the chat clears them when it first opens.
            UnityEngine.Object.Instantiate(theirs, content);
            UnityEngine.Object.Instantiate(mine, content);
            var quick = Ui("QuickChats", panel.transform, new Vector2(0f, -170f), new Vector2(480f, 60f));
            foreach (var (n, line) in new[] { (0, "Good luck!"), (1, "Wait for me!"), (2, "GG") })
                UiButton("QuickChat" + n, quick.transform, new Vector2(-130f + n * 130f, 0f), line);
            var input = Ui("ChatInput", panel.transform, new Vector2(-60f, -250f), new Vector2(340f, 50f), typeof(Image), typeof(TMP_InputField));
            chat.AddComponent<MatchChatUI>()
                .Set("content", content).Set("scrollRect", scroll.GetComponent<ScrollRect>())
                .Set("theirMessagePrefab", theirs).Set("myMessagePrefab", mine)
                .Set("quickChatContainers", new System.Collections.Generic.List<Transform> { quick.transform })
                .Set("input", input.GetComponent<TMP_InputField>()).Set("sendButton", UiButton("Send", panel.transform, new Vector2(180f, -250f), "Send"))
                .Set("teamToggle", team).Set("globalToggle", global).Set("scopeToggleRoot", scopeRow)
                .Set("scopeTitle", Label("ScopeTitle", panel.transform, new Vector2(150f, 250f)))
                .Set("voiceToggle", UiToggle("VoiceToggle", panel.transform, new Vector2(190f, 200f), false))
                .Set("onlineStatus", Label("OnlineStatus", panel.transform, new Vector2(-150f, 200f)))
                .Set("panel", panel).Set("toggleButton", toggle).Set("unreadBadge", badge).Set("unreadText", unread)
                .Set("avatarIcons", new System.Collections.Generic.List<Sprite> { new Sprite { name = "set_0" }, new Sprite { name = "set_1" }, new Sprite { name = "set_2" } });
            panel.SetActive(false);
        }

        /// <summary>A chat row prefab: the sender's portrait, the message and its time, and (on others' rows) the sender's name.</summary>
        private static ChatMessageItemView ChatRow(string path, bool withName)
        {
            var prefab = Resources.Load<GameObject>(path) ?? Engine.RegisterPrefab(path, root =>
            {
                root.AddComponent<RectTransform>().sizeDelta = new Vector2(480f, 80f);
                var avatar = Ui("avatar", root.transform, new Vector2(-200f, 0f), new Vector2(60f, 60f), typeof(Image)).GetComponent<Image>();
                avatar.raycastTarget = false;
                var row = root.AddComponent<ChatMessageItemView>().Set("avatar", avatar)
                    .Set("messageText", Label("[Text] Message", root.transform, new Vector2(40f, -10f)))
                    .Set("timeStampText", Label("[Text] Time Stamp", root.transform, new Vector2(200f, 20f)));
                if (withName) row.Set("nameText", Label("[Text] Player Name", root.transform, new Vector2(0f, 20f)));
            });
            return prefab.GetComponent<ChatMessageItemView>();
        }
    }
}
