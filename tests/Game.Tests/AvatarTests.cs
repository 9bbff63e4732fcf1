// Avatar customization: the Customize screen in the menu and in its own scene, the look's packing and its apply at
// runtime, the Home stage's customizer mode and the three uGUI customizers.
using System.Linq;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using VelvoDor.Customization;
using Xunit;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Toggle = UnityEngine.UI.Toggle;

namespace Game.Tests
{
    public class AvatarTests : EngineTest
    {
        private const string Prefix = "VelvoDor.Avatar.";

        /// <summary>Home's menu as BuildHome holds it: the document with HomeUI, the StartGame screen and the stage customizer.</summary>
        private static HomeStage BuildMenu()
        {
            HomeStage stage = null;
            Engine.Build(() =>
            {
                var menu = Scenes.Make("Menu");
                Scenes.Make("StartGame", menu.transform, typeof(StartGameScreen));
                menu.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Home");
                menu.AddComponent<HomeUI>();
                stage = Scenes.BuildHomeCustomizer(menu);
            });
            Run(1f);
            return stage;
        }

        private static void OpenCustomizer()
        {
            Assert.Equal("StartGame", HomeUI.Instance.Router.Current.ScreenName);
            Click("Customize");
            Run(1f);
        }

        /// <summary>Clicks the element of that name on the current screen.</summary>
        private static void Click(string name)
        {
            var host = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IUITKHost>().Single();
            Assert.True(UIToolkitHost.Click(host.Router.Current.Root.Q(name)));
        }

        private static AvatarCustomManager Look => Object.FindAnyObjectByType<AvatarCustomManager>();

        private static int[] Variants(AvatarCustomManager look) => Enumerable.Range(0, look.SlotCount).Select(look.GetVariantIndex).ToArray();

        private static string Part(Component avatar, string renderer)
        {
            var r = avatar.transform.Find(renderer).GetComponent<SkinnedMeshRenderer>();
            return r.sharedMesh.name + " " + r.sharedMaterial?.name;
        }

        [Fact]
        public void CustomizeOnStartGameOpensTheCustomizeScreenAndSaveLookReturns()
        {
            BuildMenu();
            OpenCustomizer();

            var router = HomeUI.Instance.Router;
            Assert.Equal("Customize", router.Current.ScreenName);
            Assert.True(UIToolkitHost.IsShown(router.Current.Root));

            Click("BodyFemale");
            Click("SaveLook");
            Run(1f);

            Assert.Equal("StartGame", router.Current.ScreenName);
            var saved = AvatarLoadout.FromPrefs(Resources.Load<AvatarCatalog>("AvatarCatalog"));
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, saved.variants);
        }

        [Fact]
        public void PickingASetChangesItsSlotsAndBackRestoresTheLook()
        {
            Engine.LoadFirstScene("AvatarCustomization");
            Run(0.5f);
            var look = Look;

            Click("CatShoes");
            var sets = CustomizeUI.Instance.Router.Current.Root.Q("Sets").Query<UnityEngine.UIElements.Button>().ToList();
            Assert.True(UIToolkitHost.Click(sets[1]));
            Assert.Equal(new[] { 0, 0, 0, 0, 1, 1 }, Variants(look));
            Assert.Equal("Shoes_Kai02 Shoes_Kai02_Sand", Part(look, "mesh_005"));

            Click("BodyFemale");
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, Variants(look));

            Click("Back");
            Assert.Equal(new int[6], Variants(look));
            Assert.Equal(0, PlayerPrefs.GetInt(Prefix + "Shoes", -1));
            Assert.Equal("Shoes_Kai01 Shoes_Kai01_Sand", Part(look, "mesh_005"));
        }

        [Fact]
        public void TheLookSavedInTheCustomizerIsOnTheRunnerInMap2()
        {
            Engine.LoadFirstScene("AvatarCustomization");
            Run(0.5f);
            Click("BodyFemale");
            Click("SaveLook");
            RunUntil(() => SceneManager.GetActiveScene().name == "Home");

            Engine.LoadFirstScene("Map_2");
            Run(1f);
            var runner = GameManager.Instance.MyPlayer;
            Assert.Equal("Head_Asha01 Head_Asha01_Sand", Part(runner, "mesh_000"));
            Assert.Equal("Shoes_Asha01 Shoes_Asha01_Sand", Part(runner, "mesh_005"));
        }

        [Fact]
        public void SavedLookPacksToOneIntAndAppliesTheCatalogParts()
        {
            var full = new AvatarLoadout { variants = new[] { 15, 0, 7, 3, 15, 1 }, skin = 15 };
            var back = AvatarLoadout.Unpack(full.Pack());
            Assert.Equal(full.variants, back.variants);
            Assert.Equal(15, back.skin);

            Engine.LoadFirstScene("AvatarCustomization");
            Run(0.2f);
            Look.SetVariant(3, 1);
            Look.SetSkin(2);
            Look.Save();

            AvatarApplier remote = null;
            Engine.Build(() => remote = Scenes.BuildAvatar("Remote").GetComponent<AvatarApplier>().Set("applyPrefsOnStart", false));
            int packed = AvatarLoadout.FromPrefs(remote.Catalog).Pack();
            remote.Apply(packed);

            Assert.Equal(new[] { 0, 0, 0, 1, 0, 0 }, remote.Current.variants);
            Assert.Equal(2, remote.Current.skin);
            Assert.Equal("Legs_Kai02 Legs_Kai02_Night", Part(remote, "mesh_003"));
            Assert.Equal("Head_Kai01 Head_Kai01_Night", Part(remote, "mesh_000"));
        }

        [Fact]
        public void HomeStageEntersSpinsAndLeavesCustomizerMode()
        {
            var mode = BuildMenu().GetComponentInChildren<AvatarCustomizerMode>();
            var runner = mode.transform;
            Assert.False(mode.IsActive);

            OpenCustomizer();
            Assert.True(mode.IsActive);

            var stage = HomeUI.Instance.Router.Current.Root.Q("Stage");
            var at = stage.worldBound.center;
            UIToolkitHost.PointerDown(stage, at);
            UIToolkitHost.PointerMove(stage, at + new Vector2(50f, 0f), new Vector2(50f, 0f));
            UIToolkitHost.PointerUp(stage, at + new Vector2(50f, 0f));
            Assert.Equal(340f, runner.eulerAngles.y, 2);

            Click("Back");
            Run(1f);
            Assert.Equal("StartGame", HomeUI.Instance.Router.Current.ScreenName);
            Assert.False(mode.IsActive);
            Assert.Equal(0f, runner.eulerAngles.y, 2);
        }

        // ── uGUI customizers, built as a scene holds them: a canvas with a raycaster, an EventSystem, Images on controls ──

        private static RectTransform Canvas()
        {
            Scenes.Make("EventSystem", null, typeof(EventSystem));
            return (RectTransform)Scenes.Make("Canvas", null, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster)).transform;
        }

        private static T Control<T>(string name, Transform parent, float x, float y) where T : Component
        {
            var go = Scenes.Make(name, parent, typeof(RectTransform), typeof(Image), typeof(T));
            ((RectTransform)go.transform).anchoredPosition = new Vector2(x, y);
            return go.GetComponent<T>();
        }

        private static void Tap(string name) => Assert.True(UGuiHost.Click(UGuiHost.Find(name)));

        [Fact]
        public void BinderPicksASetStepsSwitchesBodyAndSkinAndSaves()
        {
            AvatarCustomizerBinder binder = null;
            Engine.Build(() =>
            {
                Scenes.BuildAvatar("Avatar");
                var canvas = Canvas();
                Toggle T(string name, float x, float y) => Control<Toggle>(name, canvas, x, y);
                binder = Scenes.Make("Binder").AddComponent<AvatarCustomizerBinder>()
                    .Set("categories", new[] { new AvatarCustomizerBinder.Category { label = "Shoes", toggle = T("CatShoes", -600, 300), slots = new[] { 5, 4 } } })
                    .Set("maleToggle", T("Male", -400, 300)).Set("femaleToggle", T("Female", -200, 300))
                    .Set("setToggles", new[] { T("Set0", -600, 0), T("Set1", -400, 0), T("Set2", -200, 0) })
                    .Set("skinToggles", new[] { T("Skin0", -600, -300), T("Skin1", -400, -300), T("Skin2", -200, -300) })
                    .Set("saveButton", Control<Button>("Save", canvas, 400, -300));
                // The scene's UnityEvent on the arrow.
                Control<Button>("Next", canvas, 400, 0).onClick.AddListener(binder.NextVariant);
            });
            Run(0.2f);
            var look = Look;

            Tap("Set1");
            Assert.Equal(new[] { 0, 0, 0, 0, 1, 1 }, Variants(look));
            Tap("Next");
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Variants(look));
            Tap("Female");
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, Variants(look));
            Assert.Null(UGuiHost.Find("Set0"));
            Tap("Skin1");
            Assert.Equal("Shoes_Asha01 Shoes_Asha01_Ember", Part(look, "mesh_005"));

            Tap("Save");
            Run(0.2f);
            Assert.Equal("Home", SceneManager.GetActiveScene().name);
            Assert.Equal(2, PlayerPrefs.GetInt(Prefix + "Torso"));
            Assert.Equal(1, PlayerPrefs.GetInt(Prefix + "__skin"));
        }

        /// <summary>Lays the panel's generated tiles side by side, as the containers' layout groups do in the scene.</summary>
        private static void Spread(params RectTransform[] containers)
        {
            foreach (var c in containers)
                for (int i = 0; i < c.childCount; i++)
                    ((RectTransform)c.GetChild(i)).anchoredPosition = new Vector2(i * 120f, 0f);
        }

        [Fact]
        public void PanelStepsACategorySwitchesBodyAndSkinAndSaves()
        {
            RectTransform tabs = null, items = null, skins = null;
            AvatarCustomizerMode mode = null;
            Engine.Build(() =>
            {
                mode = Scenes.BuildAvatar("Avatar");
                var canvas = Canvas();
                RectTransform Row(string name, float y) { var r = (RectTransform)Scenes.Make(name, canvas, typeof(RectTransform)).transform; r.anchoredPosition = new Vector2(-800, y); return r; }
                tabs = Row("Tabs", 300); items = Row("Items", 0); skins = Row("Skins", -300);
                Scenes.Make("Panel").AddComponent<AvatarCustomizerPanel>()
                    .Set("tabBar", tabs).Set("itemGrid", items).Set("skinRow", skins)
                    .Set("doneButton", Control<Button>("Done", canvas, 600, -300));
            });
            Run(0.2f);
            mode.Enter();
            var look = Look;
            Spread(tabs, items, skins);

            Tap("Tab_Upper Body");
            Run(0.1f);
            Spread(items);
            Tap("Item_1");
            Assert.Equal(new[] { 0, 1, 1, 0, 0, 0 }, Variants(look));

            Tap("Tab_Body");
            Run(0.1f);
            Spread(items);
            Tap("Body_1");
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, Variants(look));
            Tap("Skin_2");
            Assert.Equal("Torso_Asha01 Torso_Asha01_Night", Part(look, "mesh_001"));
            Assert.Equal(2, PlayerPrefs.GetInt(Prefix + "Legs"));
            Assert.Equal(2, PlayerPrefs.GetInt(Prefix + "__skin"));

            Tap("Done");
            Assert.False(mode.IsActive);
        }

        [Fact]
        public void ArrowCustomizerStepsTheChosenSlotAndSkinAndSaves()
        {
            TextMeshProUGUI slot = null, variant = null, counter = null, skin = null;
            Engine.Build(() =>
            {
                Scenes.BuildAvatar("Avatar");
                var canvas = Canvas();
                TextMeshProUGUI Text(string name) => Scenes.Make(name, canvas, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                slot = Text("Slot"); variant = Text("Variant"); counter = Text("Counter"); skin = Text("SkinName");
                Scenes.Make("Customizer").AddComponent<AvatarCustomizerUI>()
                    .Set("previousButton", Control<Button>("Previous", canvas, -400, 0)).Set("nextButton", Control<Button>("Next", canvas, 400, 0))
                    .Set("skinButton", Control<Button>("Skin", canvas, 0, -300))
                    .Set("slotButtons", Enumerable.Range(0, 6).Select(i => Control<Button>("Slot" + i, canvas, -750 + i * 150, 300)).ToList())
                    .Set("slotLabel", slot).Set("variantLabel", variant).Set("counterLabel", counter).Set("skinLabel", skin);
            });
            Run(0.2f);
            var look = Look;

            Tap("Slot3");
            Tap("Previous");
            Assert.Equal(new[] { 0, 0, 0, 2, 0, 0 }, Variants(look));
            Assert.Equal(("LEGS", "Asha 01", "3 / 3"), (slot.text, variant.text, counter.text));
            Tap("Skin");
            Assert.Equal("Ember", skin.text);
            Assert.Equal("Legs_Asha01 Legs_Asha01_Ember", Part(look, "mesh_003"));
            Assert.Equal(2, PlayerPrefs.GetInt(Prefix + "Legs"));
            Assert.Equal(1, PlayerPrefs.GetInt(Prefix + "__skin"));
        }
    }
}
