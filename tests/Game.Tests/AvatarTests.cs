// Avatar customization: the Customize screen in the menu and in its own scene, the look's packing and its apply at
// runtime, the Home stage's customizer mode, and the three uGUI customizers and the drag area in their scene.
using System.Linq;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using VelvoDor.Customization;
using Xunit;

namespace Game.Tests
{
    public class AvatarTests : EngineTest
    {
        /// <summary>
        /// PlayerPrefs keys for the saved look are this prefix plus a slot name, as "Shoes" and
        /// "Torso", or plus "__skin" for the skin.
        /// </summary>
        private const string Prefix = "VelvoDor.Avatar.";

        /// <summary>Home's menu as BuildHome holds it: the document with HomeUI, the StartGame screen and the stage customizer.</summary>
        private static HomeStage BuildMenu()
        {
            HomeStage stage = null;
            // The callback assigns stage, which the method returns only after a second of frames
            // has run.
            Engine.Build(() =>
            {
                var menu = Scenes.Make("Menu");
                Scenes.Make("StartGame", menu.transform, typeof(StartGameScreen));
                menu.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Home");
                menu.AddComponent<HomeUI>();
                // The returned stage is where tests reach the AvatarCustomizerMode, as a component
                // among its children.
                stage = Scenes.BuildHomeCustomizer(menu);
            });
            // A second of frames lets the menu settle, so OpenCustomizer finds StartGame as the
            // current screen.
            Run(1f);
            return stage;
        }

        private static void OpenCustomizer()
        {
            // Precondition: the Customize button is looked up on StartGame, so the router must be
            // showing that screen first.
            Assert.Equal("StartGame", HomeUI.Instance.Router.Current.ScreenName);
            Click("Customize");
            Run(1f);
        }

        /// <summary>Clicks the element of that name on the current screen.</summary>
        private static void Click(string name)
        {
            // Single() fails unless exactly one IUITKHost exists, so this one helper serves both
            // the Home menu and the standalone customizer scene.
            var host = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IUITKHost>().Single();
            Assert.True(UIToolkitHost.Click(host.Router.Current.Root.Q(name)));
        }

        /// <summary>
        /// Looked up on every use, so after a scene reload it returns the new scene's manager and
        /// not a destroyed one.
        /// </summary>
        private static AvatarCustomManager Look => Object.FindAnyObjectByType<AvatarCustomManager>();

        /// <summary>
        /// One entry per slot, in slot order; the assertions here expect six slots.
        /// </summary>
        private static int[] Variants(AvatarCustomManager look) => Enumerable.Range(0, look.SlotCount).Select(look.GetVariantIndex).ToArray();

        private static string Part(Component avatar, string renderer)
        {
            var r = avatar.transform.Find(renderer).GetComponent<SkinnedMeshRenderer>();
            // Gives "mesh material", as "Shoes_Kai01 Shoes_Kai01_Sand"; with no shared material
            // the null concatenates as empty and leaves a trailing space.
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

            // BodyFemale sets every slot to variant 2, which the saved value below shows.
            Click("BodyFemale");
            Click("SaveLook");
            Run(1f);

            Assert.Equal("StartGame", router.Current.ScreenName);
            // Reads the look back from PlayerPrefs through the catalog in Resources, so this
            // checks what was stored and not the live manager.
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
            // The set buttons in the order they appear in the Sets container; sets[1] is the
            // second set.
            var sets = CustomizeUI.Instance.Router.Current.Root.Q("Sets").Query<UnityEngine.UIElements.Button>().ToList();
            Assert.True(UIToolkitHost.Click(sets[1]));
            // The second shoe set changes slots 4 and 5 together, so one set can cover two slots.
            Assert.Equal(new[] { 0, 0, 0, 0, 1, 1 }, Variants(look));
            Assert.Equal("Shoes_Kai02 Shoes_Kai02_Sand", Part(look, "mesh_005"));

            Click("BodyFemale");
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, Variants(look));

            // Back discards the edits: every slot goes back to 0 and the shoes go back to Kai01.
            Click("Back");
            Assert.Equal(new int[6], Variants(look));
            // The default of -1 tells a missing key apart from a stored 0.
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
            // Saving in this scene goes on to Home, so the wait ends on Home becoming the active
            // scene.
            RunUntil(() => SceneManager.GetActiveScene().name == "Home");

            Engine.LoadFirstScene("Map_2");
            Run(1f);
            var runner = GameManager.Instance.MyPlayer;
            // The runner in Map_2 wears the parts of variant 2, read from what was saved.
            Assert.Equal("Head_Asha01 Head_Asha01_Sand", Part(runner, "mesh_000"));
            Assert.Equal("Shoes_Asha01 Shoes_Asha01_Sand", Part(runner, "mesh_005"));
        }

        [Fact]
        public void SavedLookPacksToOneIntAndAppliesTheCatalogParts()
        {
            // Every variant and the skin are set to 15 where possible, so the round trip through
            // Pack and Unpack is checked at these values.
            var full = new AvatarLoadout { variants = new[] { 15, 0, 7, 3, 15, 1 }, skin = 15 };
            var back = AvatarLoadout.Unpack(full.Pack());
            Assert.Equal(full.variants, back.variants);
            Assert.Equal(15, back.skin);

            Engine.LoadFirstScene("AvatarCustomization");
            Run(0.2f);
            Look.SetVariant(3, 1);
            Look.SetSkin(2);
            // Save writes the manager's look to PlayerPrefs, and FromPrefs reads it back below.
            Look.Save();

            AvatarApplier remote = null;
            // With applyPrefsOnStart off, the avatar does not take the look from prefs by itself,
            // so what it shows comes only from Apply(packed).
            Engine.Build(() => remote = Scenes.BuildAvatar("Remote").GetComponent<AvatarApplier>().Set("applyPrefsOnStart", false));
            int packed = AvatarLoadout.FromPrefs(remote.Catalog).Pack();
            remote.Apply(packed);

            // Only slot 3 moved to 1; skin 2 gives the Night material on every part, and the head
            // in slot 0 keeps Kai01 with that skin.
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
            // The mode stays off on StartGame and turns on only when the Customize screen opens.
            Assert.False(mode.IsActive);

            OpenCustomizer();
            Assert.True(mode.IsActive);

            var stage = HomeUI.Instance.Router.Current.Root.Q("Stage");
            var at = stage.worldBound.center;
            UIToolkitHost.PointerDown(stage, at);
            // PointerMove takes both the new position and the delta, here 50 px to the right.
            UIToolkitHost.PointerMove(stage, at + new Vector2(50f, 0f), new Vector2(50f, 0f));
            UIToolkitHost.PointerUp(stage, at + new Vector2(50f, 0f));
            // A 50-pixel drag to the right comes out at 340, a 20-degree turn the negative way
            // from the 0 that Back restores below.
            Assert.Equal(340f, runner.eulerAngles.y, 2);

            Click("Back");
            Run(1f);
            Assert.Equal("StartGame", HomeUI.Instance.Router.Current.ScreenName);
            Assert.False(mode.IsActive);
            // Leaving resets the runner's turn as well as switching the mode off.
            Assert.Equal(0f, runner.eulerAngles.y, 2);
        }

        // ── The three uGUI customizers and the drag area, in the scene that HomeUGUI's Avatar button opens ──

        private static AvatarCustomizerMode LoadUGuiCustomizer()
        {
            Engine.LoadFirstScene("AvatarCustomizationUGUI");
            Run(0.2f);
            // In this scene the mode is found directly, and the other tests show it is already
            // active when the scene loads.
            return Object.FindAnyObjectByType<AvatarCustomizerMode>();
        }

        private static void Tap(string name)
        {
            // The message names the element whose click was refused.
            Assert.True(UGuiHost.Click(UGuiHost.Find(name)), "click on " + name + " refused");
            Run(0.05f);   // generated tiles are laid out in a row by the next frame
        }

        private static string Label(string name) => GameObject.Find(name).GetComponent<TextMeshProUGUI>().text;

        [Fact]
        public void BinderPicksASetStepsSwitchesBodyAndSkinAndSaves()
        {
            LoadUGuiCustomizer();
            var look = Look;

            Tap("CatUpperBody");
            Tap("Set1");
            // Upper-body set 1 changes slots 1 and 2 together.
            Assert.Equal(new[] { 0, 1, 1, 0, 0, 0 }, Variants(look));
            Tap("Next");
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Variants(look));
            Tap("Female");
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, Variants(look));
            // After the switch to the female body, the Set0 tile is no longer found.
            Assert.Null(UGuiHost.Find("Set0"));
            Tap("Skin1");
            // Skin1 gives the Ember material.
            Assert.Equal("Shoes_Asha01 Shoes_Asha01_Ember", Part(look, "mesh_005"));

            Tap("Save");
            // Save leaves for HomeUGUI without the extra frames the Home test needs.
            Assert.Equal("HomeUGUI", SceneManager.GetActiveScene().name);
            Assert.Equal(2, PlayerPrefs.GetInt(Prefix + "Torso"));
            Assert.Equal(1, PlayerPrefs.GetInt(Prefix + "__skin"));
            // Opened again, the customizer starts on the saved look.
            LoadUGuiCustomizer();
            // The reload reads the saved look back in, so the customizer starts at variant 2 on
            // every slot.
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, Variants(Look));
        }

        [Fact]
        public void PanelStepsACategorySwitchesBodyAndSkinAndDoneLeavesCustomizerMode()
        {
            var mode = LoadUGuiCustomizer();
            var look = Look;
            Assert.True(mode.IsActive);

            Tap("Tab_Upper Body");
            // Item_1 picks the same set as Set1 in the binder, labelled "Kai 02".
            Tap("Item_1");
            Assert.Equal(new[] { 0, 1, 1, 0, 0, 0 }, Variants(look));
            Assert.Equal(("UPPER BODY", "Kai 02"), (Label("CategoryTitle"), Label("Selection")));

            Tap("Tab_Body");
            Tap("Body_1");
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, Variants(look));
            Tap("Skin_2");
            Assert.Equal("Torso_Asha01 Torso_Asha01_Night", Part(look, "mesh_001"));

            Tap("Done");
            Assert.False(mode.IsActive);
            // Done both switches the mode off and removes its own button.
            Assert.Null(UGuiHost.Find("Done"));
        }

        [Fact]
        public void ArrowCustomizerStepsTheChosenSlotAndSkinAndItsPanelHidesAndShows()
        {
            LoadUGuiCustomizer();
            var look = Look;

            Tap("SlotLegs");
            Tap("SlotPrevious");
            // Previous from the first legs variant wraps to the last: from 0 to 2, shown as "3 /
            // 3".
            Assert.Equal(new[] { 0, 0, 0, 2, 0, 0 }, Variants(look));
            Assert.Equal(("LEGS", "Asha 01", "3 / 3"), (Label("SlotName"), Label("VariantName"), Label("Counter")));
            Tap("NextSkin");
            Assert.Equal("Ember", Label("SkinName"));
            Assert.Equal("Legs_Asha01 Legs_Asha01_Ember", Part(look, "mesh_003"));

            Tap("ToggleSlots");
            // While hidden, the slot arrows are not found at all, which is why the second toggle
            // brings SlotNext back.
            Assert.Null(UGuiHost.Find("SlotNext"));
            Tap("ToggleSlots");
            Assert.NotNull(UGuiHost.Find("SlotNext"));
        }

        [Fact]
        public void TheAvatarSpinsWhenIdleAndADragTurnsIt()
        {
            var avatar = LoadUGuiCustomizer().transform;
            float before = avatar.eulerAngles.y;
            Run(1f);
            // The idle spin turns 8 degrees in one second, checked to the nearest degree.
            Assert.Equal(before + 8f, avatar.eulerAngles.y, 0);

            before = avatar.eulerAngles.y;
            var drag = UGuiHost.Drag(UGuiHost.Find("PreviewArea"), new Vector2(100f, 0f), 4);
            // The drag is an enumerator, and looping MoveNext to the end plays all four steps
            // before the check.
            while (drag.MoveNext()) { }
            // A 100-pixel drag turns by -35, and Repeat wraps the expected value into 0 to 360, so
            // a start at 10 expects 335.
            Assert.Equal(Mathf.Repeat(before - 35f, 360f), avatar.eulerAngles.y, 2);
        }
    }
}
