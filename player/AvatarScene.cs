// The host's part: the AvatarCustomization scene (CustomizeUI with the Customize screen over the customizer avatar),
// Home's stage customizer (the runner the menu's Customize screen dresses) and the avatar both use: one renderer per
// slot of the AvatarCatalog asset, named as the catalog names it, with the look's model over the same slots.
using System.Collections.Generic;
using UnityEngine;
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
