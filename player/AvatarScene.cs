// The host's part: the AvatarCustomization scene (CustomizeUI with the Customize screen over the customizer avatar),
// the AvatarCustomizationUGUI scene (the three uGUI customizers over the same avatar), Home's stage customizer (the
// runner the menu's Customize screen dresses) and the avatar they use: one renderer per slot of the AvatarCatalog
// asset, named as the catalog names it, with the look's model over the same slots.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using VelvoDor.Customization;

namespace Player
{
    public static partial class Scenes
    {
        private static void BuildAvatarCustomization()
        {
            BuildAvatar("Avatar").Set("enterOnStart", true);
            var ui = Make("CustomizeUI");
            Make("Customize", ui.transform, typeof(CustomizeScreen));
            ui.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Customize");
            ui.AddComponent<CustomizeUI>();
        }

        /// <summary>
        /// The older uGUI menu's customizer (HomeUGUI's Avatar button): the avatar in customizer mode and, on a panel fitted to
        /// the safe area, the three customizers apart: the Binder's category, body, set and skin toggles with its arrows, Save
        /// and Back (to HomeUGUI); the gear panel (its generated tabs, tiles and skins in rows; Done leaves customizer mode,
        /// which hides that panel as the mode's UI root); the per-slot arrow customizer with its labels and its Toggle button;
        /// and a drag area that turns the avatar.
        /// </summary>
        private static void BuildAvatarCustomizationUGui()
        {
            var mode = BuildAvatar("Avatar").Set("enterOnStart", true);
            var look = mode.GetComponent<AvatarCustomManager>();
            var canvas = UGuiCanvas("CustomizerCanvas");
            var panel = Ui("CustomizerPanel", canvas, typeof(AvatarSafeArea)).transform;

            var binder = Ui("Binder", panel).AddComponent<AvatarCustomizerBinder>();
            var categories = Ui("Categories", binder.transform, typeof(ToggleGroup)).transform;
            AvatarCustomizerBinder.Category Category(string label, params int[] slots) =>
                new AvatarCustomizerBinder.Category { label = label, toggle = Toggle("Cat" + label.Replace(" ", ""), categories), slots = slots };
            var bodies = Ui("Bodies", binder.transform, typeof(ToggleGroup)).transform;
            var sets = Ui("Sets", binder.transform, typeof(ToggleGroup)).transform;
            var skins = Ui("Skins", binder.transform, typeof(ToggleGroup)).transform;
            binder.Set("categories", new[] { Category("Head", 0), Category("Upper Body", 1, 2), Category("Legs", 3), Category("Bandages", 4), Category("Shoes", 5) })
                .Set("maleToggle", Toggle("Male", bodies)).Set("femaleToggle", Toggle("Female", bodies))
                .Set("setToggles", Enumerable.Range(0, 3).Select(i => Toggle("Set" + i, sets)).ToArray())
                .Set("skinToggles", Enumerable.Range(0, look.SkinCount).Select(i => Toggle("Skin" + i, skins)).ToArray())
                .Set("saveButton", ButtonTo("Save", binder.transform, null)).Set("backButton", ButtonTo("Back", binder.transform, null))
                .Set("backSceneName", "HomeUGUI");
            // The scene keeps a toggle of each group on, so no group turns one on (and calls the binder) as it starts.
            foreach (var group in new[] { categories, bodies, sets, skins }) group.GetChild(0).GetComponent<UnityEngine.UI.Toggle>().isOn = true;
            // The scene's UnityEvents on the arrows.
            ButtonTo("Previous", binder.transform, binder.PreviousVariant);
            ButtonTo("Next", binder.transform, binder.NextVariant);

            var gear = Ui("GearPanel", panel);
            RectTransform Row(string name, float y)
            {
                var row = (RectTransform)Ui(name, gear.transform, typeof(HorizontalLayoutGroup)).transform;
                row.GetComponent<HorizontalLayoutGroup>().spacing = 10f;
                row.sizeDelta = new Vector2(1000f, 100f);
                row.anchoredPosition = new Vector2(-400f, y);
                return row;
            }
            gear.AddComponent<AvatarCustomizerPanel>().Set("tabBar", Row("TabBar", -100f)).Set("itemGrid", Row("ItemGrid", -230f)).Set("skinRow", Row("SkinRow", -360f))
                .Set("categoryTitle", Text("CategoryTitle", gear.transform)).Set("selectionLabel", Text("Selection", gear.transform))
                .Set("randomizeButton", ButtonTo("Randomize", gear.transform, null)).Set("doneButton", ButtonTo("Done", gear.transform, null));
            mode.Set("customizerUIRoot", gear);

            var arrows = Ui("ArrowCustomizer", panel).AddComponent<AvatarCustomizerUI>();
            var slotPanel = Ui("SlotPanel", arrows.transform);
            arrows.Set("previousButton", ButtonTo("SlotPrevious", slotPanel.transform, null)).Set("nextButton", ButtonTo("SlotNext", slotPanel.transform, null))
                .Set("slotLabel", Text("SlotName", slotPanel.transform)).Set("variantLabel", Text("VariantName", slotPanel.transform))
                .Set("counterLabel", Text("Counter", slotPanel.transform))
                .Set("skinButton", ButtonTo("NextSkin", slotPanel.transform, null)).Set("skinLabel", Text("SkinName", slotPanel.transform))
                .Set("randomizeButton", ButtonTo("RandomizeLook", slotPanel.transform, null)).Set("panelRoot", slotPanel)
                .Set("slotButtons", Enumerable.Range(0, look.SlotCount).Select(i => ButtonTo("Slot" + look.GetSlotName(i), slotPanel.transform, null)).ToList());
            ButtonTo("ToggleSlots", arrows.transform, arrows.Toggle);

            var preview = (RectTransform)Ui("PreviewArea", panel, typeof(Image)).transform;
            preview.sizeDelta = new Vector2(500f, 400f);
            preview.anchoredPosition = new Vector2(550f, -250f);
            preview.gameObject.AddComponent<AvatarPreviewRotator>().SetTarget(mode.transform);
        }

        /// <summary>
        /// Home's stage customizer: the menu's "Customize" screen (back a screen, in the menu) and the stage whose runner
        /// it dresses and spins while that screen is open. BuildHome calls it with the menu object (PanelRenderer(Home.uxml), HomeUI).
        /// </summary>
        public static HomeStage BuildHomeCustomizer(GameObject menu)
        {
            Make("Customize", menu.transform, typeof(CustomizeScreen)).GetComponent<CustomizeScreen>().Set("backSceneName", "");
            var stage = Make("HomeStage").AddComponent<HomeStage>();
            stage.Set("customizer", BuildAvatar("Runner", stage.transform));
            menu.GetComponent<HomeUI>().Set("stage", stage);
            return stage;
        }

        /// <summary>The avatar: a renderer per catalog slot, the look's model (AvatarCustomManager), the saved look's applier and the customizer mode.</summary>
        public static AvatarCustomizerMode BuildAvatar(string name, Transform parent = null)
        {
            var catalog = Resources.Load<AvatarCatalog>("AvatarCatalog");
            var avatar = Make(name, parent);
            var renderers = SlotRenderers(avatar, catalog);
            var slots = new List<AvatarSlot>();
            for (int i = 0; i < catalog.slots.Count; i++)
                slots.Add(new AvatarSlot
                {
                    target = renderers[i],
                    slotName = catalog.slots[i].slotName,
                    variants = catalog.slots[i].variants.ConvertAll(v => new AvatarVariant { displayName = v.displayName, mesh = v.mesh, skins = v.skins }),
                });
            avatar.AddComponent<AvatarCustomManager>().Set("slots", slots).Set("skinNames", catalog.skinNames);
            avatar.AddComponent<AvatarApplier>().Set("catalog", catalog);
            return avatar.AddComponent<AvatarCustomizerMode>().Set("player", avatar.transform);
        }

        /// <summary>The model's body: one renderer per catalog slot, named as the catalog names it, showing the slot's first part and skin.</summary>
        public static SkinnedMeshRenderer[] SlotRenderers(GameObject avatar, AvatarCatalog catalog) =>
            catalog.slots.ConvertAll(s =>
            {
                var r = Make(s.rendererName, avatar.transform).AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = s.variants[0].mesh;
                r.sharedMaterial = s.variants[0].GetSkin(0);
                return r;
            }).ToArray();
    }
}
