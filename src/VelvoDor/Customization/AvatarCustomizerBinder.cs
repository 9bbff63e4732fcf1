using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Wires the customizer's UI to <see cref="AvatarCustomManager"/> and <see cref="AvatarCustomizerMode"/>.
    ///
    /// Kept separate from both on purpose: the manager must work without any UI, and the
    /// mode script is also wired in by hand in scenes that already work, so it must not
    /// start demanding sibling components.
    ///
    /// Each category drives one or more catalog slots by their index in the manager's
    /// list, and stepping through outfits wraps at both ends.
    /// </summary>
    public class AvatarCustomizerBinder : MonoBehaviour
    {
        [Header("Model")]
        [SerializeField] AvatarCustomManager manager;
        [SerializeField] AvatarCustomizerMode mode;

        [Header("Categories")]
        [SerializeField] Category[] categories;

        /// <summary>
        /// Which body the catalog is currently showing. 0 = male, 1 = female.
        ///
        /// The binder owns this rather than asking the avatar; every slot's variants are
        /// filtered by the same index lists below.
        /// </summary>
        public int ActiveBody { get; private set; }

        [Tooltip("Variant indices that belong to the male body, in catalog order.")]
        [SerializeField] int[] maleVariants = new int[] { 0, 1 };

        [Tooltip("Variant indices that belong to the female body.")]
        [SerializeField] int[] femaleVariants = new int[] { 2 };

        [Header("Gender")]
        [SerializeField] Toggle maleToggle;
        [SerializeField] Toggle femaleToggle;

        [Header("Sets")]
        [Tooltip("One toggle per SET (variant), in variant order. Its 'Image' child is swapped to the set icon.")]
        [SerializeField] Toggle[] setToggles;

        [Tooltip("Child of a set toggle whose Image shows the icon.")]
        [SerializeField] string setIconChildName = "Image";

        [Tooltip("Icon per variant index, same order as setToggles.")]
        [SerializeField] Sprite[] setIcons;

        [Header("Skins")]
        [Tooltip("One toggle per skin, in skin order.")]
        [SerializeField] Toggle[] skinToggles;

        [Header("Actions")]
        [SerializeField] Button saveButton;
        [SerializeField] Button backButton;

        [Tooltip("Scene loaded by Back. Leave empty to just exit customizer mode.")]
        [SerializeField] string backSceneName = "Home";

        /// <summary>Which category row is open. -1 until a category is first selected.</summary>
        public int ActiveCategory { get; private set; } = -1;

        void Reset()
        {
            // Editor-time default only; Awake repeats the lookup for objects added without Reset.
            manager = FindAnyObjectByType<AvatarCustomManager>();
            mode = FindAnyObjectByType<AvatarCustomizerMode>();
        }

        void Awake()
        {
            if (manager == null) manager = FindAnyObjectByType<AvatarCustomManager>();
            if (mode == null) mode = FindAnyObjectByType<AvatarCustomizerMode>();

            if (categories != null)
            {
                for (int i = 0; i < categories.Length; i++)
                {
                    if (categories[i] == null || categories[i].toggle == null) continue;

                    // Copied into a local so each listener keeps its own index rather than the
                    // loop variable's final value.
                    int index = i;
                    categories[i].toggle.onValueChanged.AddListener(on =>
                    {
                        // Only the toggle turning on acts; the one switching off in the same group
                        // is ignored.
                        if (on) SelectCategory(index);
                    });
                }
            }

            if (maleToggle != null)
                maleToggle.onValueChanged.AddListener(on => { if (on) SelectBody(0); });
            if (femaleToggle != null)
                femaleToggle.onValueChanged.AddListener(on => { if (on) SelectBody(1); });

            if (skinToggles != null)
            {
                for (int i = 0; i < skinToggles.Length; i++)
                {
                    if (skinToggles[i] == null) continue;

                    int index = i;
                    skinToggles[i].onValueChanged.AddListener(on => { if (on) SelectSkin(index); });
                }
            }

            if (setToggles != null)
            {
                for (int i = 0; i < setToggles.Length; i++)
                {
                    if (setToggles[i] == null) continue;

                    int variant = i;
                    setToggles[i].onValueChanged.AddListener(on => { if (on) SelectSet(variant); });
                }
            }

            if (saveButton != null) saveButton.onClick.AddListener(SaveLook);
            if (backButton != null) backButton.onClick.AddListener(Back);
        }

        void Start()
        {
            SyncFromModel();
        }

        // ------------------------------------------------------------------ public api (buttons)

        /// <summary>
        /// Pull the toggles to match the model. Run at Start, and again whenever the
        /// customizer is opened from somewhere that may have left a different look on the
        /// avatar - otherwise the panel shows a category that does not match what is being
        /// browsed. Only selects a category, so it cannot loop.
        /// </summary>
        public void SyncFromModel()
        {
            if (manager == null) return;

            // Body first, from slot 0's current variant: the binder owns ActiveBody, so a
            // saved look must pull the toggles with it.
            int firstVariant = manager.GetVariantIndex(0);
            // Body is inferred from slot 0 alone: any variant not in the female list, including
            // one in neither list, reads as male.
            ActiveBody = Array.IndexOf(femaleVariants, firstVariant) >= 0 ? 1 : 0;

            // WithoutNotify stops these from firing SelectBody, which would reset every slot to
            // the body's first outfit.
            if (maleToggle != null) maleToggle.SetIsOnWithoutNotify(ActiveBody == 0);
            if (femaleToggle != null) femaleToggle.SetIsOnWithoutNotify(ActiveBody == 1);

            if (skinToggles != null)
            {
                for (int i = 0; i < skinToggles.Length; i++)
                {
                    if (skinToggles[i] != null)
                        skinToggles[i].SetIsOnWithoutNotify(i == manager.SkinIndex);
                }
            }

            // Whichever category's toggle is already on, else the first.
            int open = 0;
            if (categories != null)
            {
                for (int i = 0; i < categories.Length; i++)
                {
                    if (categories[i] != null && categories[i].toggle != null && categories[i].toggle.isOn)
                    {
                        open = i;
                        break;
                    }
                }
            }
            // SelectCategory writes toggles only without notify, so this cannot call back into
            // SyncFromModel.
            SelectCategory(open);
        }

        /// <summary>
        /// Switch the open category. Shows one row, hides the rest, and on coming-soon
        /// categories shows the stock message instead of an empty picker.
        /// </summary>
        public void SelectCategory(int index)
        {
            if (categories == null || index < 0 || index >= categories.Length) return;
            ActiveCategory = index;

            for (int i = 0; i < categories.Length; i++)
            {
                var category = categories[i];
                if (category == null) continue;

                bool active = i == index;

                if (category.itemPanel != null)
                    category.itemPanel.SetActive(active && !category.IsComingSoon);
                if (category.comingSoonPanel != null)
                    category.comingSoonPanel.SetActive(active && category.IsComingSoon);

                if (active && category.toggle != null && !category.toggle.isOn)
                    category.toggle.SetIsOnWithoutNotify(true);
            }

            RefreshSetToggles();
        }

        /// <summary>Step the open category one outfit forward or back.</summary>
        public void NextVariant() => StepVariant(+1);
        public void PreviousVariant() => StepVariant(-1);

        /// <summary>
        /// Step through WHOLE OUTFITS - sets - wrapping at both ends. Clicking left enough
        /// times comes back round.
        ///
        /// Reads the category's first slot to find the current outfit and sets every slot
        /// of the category to the next one.
        /// </summary>
        public void StepVariant(int direction)
        {
            if (manager == null || ActiveCategory < 0) return;

            var category = categories[ActiveCategory];
            if (category == null || category.IsComingSoon) return;

            // Only the first slot decides the current outfit; the others in the category follow
            // whatever it gives.
            int slot = category.slots[0];
            var allowed = AllowedVariants(slot);
            if (allowed.Count == 0) return;

            // Step within the active body's options, so the arrows never leave it.
            int current = manager.GetVariantIndex(slot);
            int pos = allowed.IndexOf(current);
            // A current variant outside the body's list restarts at its first allowed outfit.
            if (pos < 0) pos = 0;

            // Adding the count before the second modulo keeps the result non-negative, for example
            // (0 - 1) % 2 = -1, then (-1 + 2) % 2 = 1.
            int next = ((pos + direction) % allowed.Count + allowed.Count) % allowed.Count;
            int outfit = allowed[next];

            // Every slot in the category changes together.
            for (int i = 0; i < category.slots.Length; i++)
                SetSlotVariant(category.slots[i], outfit);
        }

        /// <summary>
        /// Which of a slot's variants belong to the ACTIVE body.
        ///
        /// The fallback of "all of them" is deliberate: an empty list would make the arrows
        /// dead buttons, which is worse than briefly showing the wrong body.
        /// </summary>
        List<int> AllowedVariants(int slotIndex)
        {
            var allowed = new List<int>();
            int count = manager.GetVariantCount(slotIndex);
            int[] filter = ActiveBody == 1 ? femaleVariants : maleVariants;

            for (int i = 0; i < count; i++)
            {
                // Filter values above the slot's variant count are dropped, so each slot gets only
                // the indices it really has.
                if (Array.IndexOf(filter, i) >= 0) allowed.Add(i);
            }

            if (allowed.Count == 0)
            {
                for (int i = 0; i < count; i++) allowed.Add(i);
            }

            return allowed;
        }

        /// <summary>Set one slot's variant, clamped so a wrong index number can't break it.</summary>
        void SetSlotVariant(int slotIndex, int variantIndex)
        {
            int count = manager.GetVariantCount(slotIndex);
            if (count == 0) return;

            // The manager clamps as well; this extra clamp plus the zero check keeps empty slots
            // from ever reaching SetVariant.
            manager.SetVariant(slotIndex, Mathf.Clamp(variantIndex, 0, count - 1));
        }

        // ------------------------------------------------------------------ body / gender

        /// <summary>
        /// Switch body, landing every slot on that body's first allowed outfit.
        /// </summary>
        public void SelectBody(int body)
        {
            if (manager == null) return;

            // Any value other than 1 after clamping means male, matching the 0/1 convention of
            // ActiveBody.
            ActiveBody = Mathf.Clamp(body, 0, 1);

            int[] filter = ActiveBody == 1 ? femaleVariants : maleVariants;
            // ActiveBody has already changed at this point even when there is no outfit to switch
            // to.
            if (filter == null || filter.Length == 0) return;

            // Every slot, not just the open category: a body swaps the whole set.
            // SetSlotVariant skips empty slots and clamps the rest, so this is safe per slot.
            for (int i = 0; i < manager.SlotCount; i++)
                SetSlotVariant(i, filter[0]);

            RefreshSetToggles();
        }

        /// <summary>Skins keep a toggle each - they are tones, not looks.</summary>
        public void SelectSkin(int index)
        {
            if (manager == null) return;
            manager.SetSkin(index);
        }

        /// <summary>
        /// Jump a whole category to a specific OUTFIT - a set is a set, so every slot of
        /// the category takes the same variant index.
        /// </summary>
        public void SelectSet(int variantIndex)
        {
            if (manager == null || ActiveCategory < 0) return;

            var category = categories[ActiveCategory];
            if (category == null || category.IsComingSoon) return;

            for (int i = 0; i < category.slots.Length; i++)
                SetSlotVariant(category.slots[i], variantIndex);

            RefreshSetToggles();
        }

        /// <summary>
        /// Show only this body's sets, put each set's icon on its toggle, and tick the
        /// one the open category is wearing.
        /// </summary>
        public void RefreshSetToggles()
        {
            if (setToggles == null || manager == null) return;

            bool comingSoon =
                ActiveCategory < 0 ||
                categories[ActiveCategory] == null ||
                categories[ActiveCategory].IsComingSoon;

            int probe = comingSoon ? -1 : categories[ActiveCategory].slots[0];
            // An empty list hides every set toggle while a coming-soon category is open.
            var allowed = comingSoon ? new System.Collections.Generic.List<int>() : AllowedVariants(probe);
            int current = probe >= 0 ? manager.GetVariantIndex(probe) : -1;

            for (int i = 0; i < setToggles.Length; i++)
            {
                var toggle = setToggles[i];
                if (toggle == null) continue;

                // A toggle stays shown only when its position is one of the active body's variants
                // for the probed slot.
                bool visible = allowed.Contains(i);
                toggle.gameObject.SetActive(visible);
                if (!visible) continue;

                if (setIcons != null && i < setIcons.Length && setIcons[i] != null)
                {
                    var image = toggle.transform.Find(setIconChildName);
                    if (image != null)
                    {
                        var ui = image.GetComponent<Image>();
                        if (ui != null) ui.sprite = setIcons[i];
                    }
                }

                // WithoutNotify keeps this refresh from firing SelectSet back into the model.
                toggle.SetIsOnWithoutNotify(i == current);
            }
        }

        /// <summary>
        /// Save and leave.
        /// </summary>
        public void SaveLook()
        {
            if (manager != null) manager.Save();
            // Saving happens before the scene changes, so the look is stored even though this
            // object is about to be unloaded.
            ExitToBackScene();
        }

        void ExitToBackScene()
        {
            if (!string.IsNullOrEmpty(backSceneName))
            {
                // Single load, replacing the customizer scene.
                SceneManager.LoadScene(backSceneName);
                // With a scene to load, customizer mode is never exited here; the new scene sets
                // its own state.
                return;
            }

            if (mode != null) mode.Exit();
        }

        public void Back()
        {
            // Reloading the saved look discards unsaved browsing; stored indices are clamped on
            // the way in.
            if (manager != null) manager.Load();
            ExitToBackScene();
        }

        [Serializable]
        public class Category
        {
            public string label = "Category";
            public Toggle toggle;

            [Tooltip("Catalog slot indices this category changes together. Empty = coming soon.")]
            public int[] slots;

            [Tooltip("Shown while this category is selected - a tile row, arrows, whatever the layout offers.")]
            public GameObject itemPanel;

            [Tooltip("Shown instead when the category has no content yet.")]
            public GameObject comingSoonPanel;

            /// <summary>
            /// A null or empty slot array both count as coming soon, so every slots[0] read
            /// elsewhere is only reached when a category has content.
            /// </summary>
            public bool IsComingSoon => slots == null || slots.Length == 0;
        }
    }
}
