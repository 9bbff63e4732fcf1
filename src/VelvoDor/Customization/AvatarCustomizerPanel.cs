/*
 * Builds a gear customizer UI at runtime and keeps it in step with an AvatarCustomManager. Each
 * enable or rebuild first resolves categories to slot indices, then regenerates the tab buttons,
 * the item tiles for the active tab and the skin swatches as children of the configured
 * containers. Tab 0 is the body tab; tab n shows categories[n - 1]. A tile stands for a position
 * in the current gender's variant pool, and clicking it sets that variant on every slot of the
 * category and then repaints. Selection lives in _activeCategory, _gender and the manager, and the
 * Refresh methods only recolour buttons that a Build method has already put in the button lists.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Gear-grid customizer panel: a body tab plus category tabs, an item grid and a
    /// skin swatch row, all generated in code under the configured containers.
    /// Tiles map to variant indices filtered by the current gender.
    /// </summary>
    public class AvatarCustomizerPanel : MonoBehaviour
    {
        /// <summary>
        /// One tab of the customizer: displayName labels the tab and slotNames name
        /// the AvatarCustomManager slots the tab drives together.
        /// </summary>
        [Serializable]
        public class CategoryDef
        {
            public string displayName = "Category";

            /// <summary>
            /// Matched case-insensitively against manager slot names in ResolveCategories. Names
            /// with no match are dropped, and a category left with no indices has a variant count
            /// of 0, so it shows no tiles.
            /// </summary>
            [Tooltip("Slot names from AvatarCustomManager driven together by this category.")]
            public List<string> slotNames = new List<string>();

            // Resolved every build from slotNames.
            [NonSerialized]
            public List<int> slotIndices = new List<int>();
        }

        /// <summary>
        /// When unassigned, it is looked up by FindAnyObjectByType in Awake and again in BuildAll.
        /// Without a manager, BuildAll does nothing.
        /// </summary>
        [Header("Manager")]
        [SerializeField] AvatarCustomManager manager;

        /// <summary>
        /// Every build destroys and recreates each container's children. A null container makes its
        /// Build method return early and leaves that part empty.
        /// </summary>
        [Header("Containers (children are generated)")]
        [SerializeField] RectTransform tabBar;
        [SerializeField] RectTransform itemGrid;
        [SerializeField] RectTransform skinRow;

        /// <summary>
        /// Both labels are optional, and each write is skipped when its label is null.
        /// </summary>
        [Header("Labels")]
        [SerializeField] TextMeshProUGUI categoryTitle;
        [SerializeField] TextMeshProUGUI selectionLabel;

        /// <summary>
        /// Listeners are wired once in Awake. The done button calls modeController.Exit only if
        /// both were present then.
        /// </summary>
        [Header("Actions")]
        [SerializeField] Button randomizeButton;
        [SerializeField] Button doneButton;
        [SerializeField] AvatarCustomizerMode modeController;

        /// <summary>
        /// When empty, ResolveCategories fills this list from the manager's slots. Because it is
        /// then non-empty, later builds reuse those entries rather than regenerating them.
        /// </summary>
        [Header("Categories")]
        [Tooltip("Leave empty to auto-build: one per slot, Torso + Arms merged into Upper Body.")]
        [SerializeField] List<CategoryDef> categories = new List<CategoryDef>();

        [Header("Style")]
        [SerializeField] Color accent = new Color(1f, 0.72f, 0.2f);
        [SerializeField] Color tabIdle = new Color(1f, 1f, 1f, 0.1f);
        [SerializeField] Color tileIdle = new Color(1f, 1f, 1f, 0.07f);
        [SerializeField] Color textIdle = new Color(1f, 1f, 1f, 0.65f);
        [SerializeField] Color textActive = new Color(0.05f, 0.05f, 0.06f, 1f);
        /// <summary>
        /// Used as both the min and the preferred height of each tab's LayoutElement.
        /// </summary>
        [SerializeField] float tabHeight = 56f;
        /// <summary>
        /// Tabs that carry an icon draw their label 3 points smaller, so 20 becomes 17.
        /// </summary>
        [SerializeField] int tabFontSize = 20;
        /// <summary>
        /// Tiles that carry an icon shrink their label to fontSize - 6 with a floor of 12, so 22
        /// becomes 16.
        /// </summary>
        [SerializeField] int tileFontSize = 22;

        /// <summary>
        /// Buttons are kept in creation order, so list position i is the tab, tile or skin index
        /// that Paint compares against.
        /// </summary>
        readonly List<Button> _tabButtons = new List<Button>();
        readonly List<Button> _tileButtons = new List<Button>();
        readonly List<Button> _skinButtons = new List<Button>();
        /// <summary>
        /// A tab index, not a categories index: 0 is the body tab.
        /// </summary>
        int _activeCategory;

        public int ActiveCategory { get { return _activeCategory; } }

        /// <summary>
        /// Counts the categories plus the body tab, so 5 categories give 6 tabs.
        /// </summary>
        int TabCount { get { return categories.Count + 1; } }
        bool IsBodyTab(int tab) { return tab == 0; }
        /// <summary>
        /// Requires tab &gt;= 1; tab 0 would read categories[-1] and throw.
        /// </summary>
        CategoryDef CategoryForTab(int tab) { return categories[tab - 1]; }

        /// <summary>
        /// Tile i on a category tab applies the variant at position i of the active pool, so by
        /// default the male pool shows variants 0 and 1 and the female pool shows variant 2.
        /// </summary>
        [Header("Body / Gender")]
        [Tooltip("Variant indices that belong to the male body, in tile order.")]
        [SerializeField] List<int> maleVariants = new List<int> { 0, 1 };
        [Tooltip("Variant indices that belong to the female body, in tile order.")]
        [SerializeField] List<int> femaleVariants = new List<int> { 2 };
        [SerializeField] string bodyTabLabel = "Body";
        /// <summary>
        /// Each entry becomes a body tile, but SelectBody clamps to 0 or 1, so only the first two
        /// map to distinct pools.
        /// </summary>
        [SerializeField] List<string> bodyNames = new List<string> { "Male", "Female" };
        /// <summary>
        /// Starts at male and is changed only by SelectBody.
        /// </summary>
        int _gender; // 0 = male, 1 = female

        [Header("Icons (baked by Tools > VelvoDor > Bake Avatar Icons)")]
        [Tooltip("Per-category icons, in tab order after the Body tab: Head, Upper Body, Legs, Bandages, Shoes.")]
        [SerializeField] List<Sprite> categoryIcons = new List<Sprite>();
        /// <summary>
        /// Read by variant value, not tile position, so female tile 0 with pool {2} uses
        /// setIcons[2].
        /// </summary>
        [Tooltip("One icon per outfit set, indexed by VARIANT index.")]
        [SerializeField] List<Sprite> setIcons = new List<Sprite>();
        [Tooltip("One icon per skin, indexed by skin index.")]
        [SerializeField] List<Sprite> skinIcons = new List<Sprite>();
        /// <summary>
        /// Read at the same index as bodyNames.
        /// </summary>
        [SerializeField] List<Sprite> bodyIcons = new List<Sprite>();

        [Header("Theme")]
        [Tooltip("Rounded sprite used for tiles and tabs (UI/Skin/UISprite works well).")]
        [SerializeField] Sprite panelSprite;
        [SerializeField] Color tileSelectedTint = new Color(1f, 0.72f, 0.2f);
        [SerializeField] Color tabSelected = new Color(1f, 0.72f, 0.2f);
        /// <summary>
        /// The icon square is 78% of this value, so 104 gives about 81 pixels.
        /// </summary>
        [SerializeField] float iconTileHeight = 104f;

        /// <summary>
        /// Returns the serialized list itself, and callers here only read it.
        /// </summary>
        List<int> GenderVariants() { return _gender == 0 ? maleVariants : femaleVariants; }

        /// <summary>
        /// Button listeners are added here rather than in OnEnable, so disabling and re-enabling
        /// the panel does not stack duplicate handlers.
        /// </summary>
        void Awake()
        {
            if (manager == null) manager = FindAnyObjectByType<AvatarCustomManager>();
            if (modeController == null) modeController = FindAnyObjectByType<AvatarCustomizerMode>();

            if (randomizeButton != null)
                randomizeButton.onClick.AddListener(OnRandomize);
            if (doneButton != null && modeController != null)
                doneButton.onClick.AddListener(modeController.Exit);
        }

        /// <summary>
        /// A full rebuild on each enable picks up any slot, variant or skin changes made while the
        /// panel was hidden.
        /// </summary>
        void OnEnable()
        {
            BuildAll();
        }

        // ---------- Public API ----------

        public void SelectVariant(int tileIndex)
        {
            // Body tiles route to SelectBody instead, so a variant index is never applied while
            // tab 0 is active.
            if (manager == null || IsBodyTab(_activeCategory)) return;
            List<int> genderVariants = GenderVariants();
            if (tileIndex < 0 || tileIndex >= genderVariants.Count) return;
            // Maps tile position to variant. For example, with the female pool {2}, tile 0 sets
            // variant 2 on every slot of the category, such as both Torso and Arms for Upper Body.
            int variantIndex = genderVariants[tileIndex];
            CategoryDef def = CategoryForTab(_activeCategory);
            for (int i = 0; i < def.slotIndices.Count; i++)
                manager.SetVariant(def.slotIndices[i], variantIndex);
            RefreshTiles();
        }

        public void SelectCategory(int categoryIndex)
        {
            // Out-of-range requests are pulled into the tab range: with 6 tabs, 9 becomes 5 and -1
            // becomes 0.
            _activeCategory = Mathf.Clamp(categoryIndex, 0, Mathf.Max(0, TabCount - 1));
            // The grid is rebuilt rather than repainted because the tile set differs between body
            // and category tabs and between categories.
            BuildItems();
            RefreshTabs();
        }

        public void SelectSkin(int skinIndex)
        {
            if (manager == null) return;
            // The index is passed through unchecked. The highlight then follows manager.SkinIndex
            // rather than skinIndex.
            manager.SetSkin(skinIndex);
            RefreshSkins();
        }

        public void OnRandomize()
        {
            if (manager == null) return;
            manager.Randomize();
            // Stay inside the current gender's variant pool.
            List<int> genderVariants = GenderVariants();
            if (genderVariants.Count > 0)
            {
                for (int i = 0; i < manager.SlotCount; i++)
                {
                    int current = manager.GetVariantIndex(i);
                    if (!genderVariants.Contains(current))
                        manager.SetVariant(i, genderVariants[0]);
                }
            }
            BuildItems();
        }

        [ContextMenu("Rebuild UI")]
        public void BuildAll()
        {
            if (manager == null) manager = FindAnyObjectByType<AvatarCustomManager>();
            if (manager == null) return;
            // Must run before BuildTabs and BuildItems, because TabCount and every category's
            // slotIndices come from it.
            ResolveCategories();
            BuildTabs();
            BuildItems();
            BuildSkins();
        }

        // ---------- Construction ----------

        void ResolveCategories()
        {
            if (manager == null) return;
            if (categories == null) categories = new List<CategoryDef>();
            // Auto-build example: slots Head, Torso, Arms and Legs yield Head, Upper Body (Torso,
            // Arms) and Legs. Upper Body takes the place of the first upper-body slot.
            if (categories.Count == 0)
            {
                CategoryDef upperBody = null;
                for (int i = 0; i < manager.SlotCount; i++)
                {
                    string slotName = manager.GetSlotName(i);
                    bool isUpperBody = slotName.Equals("Torso", StringComparison.OrdinalIgnoreCase)
                        || slotName.Equals("Arms", StringComparison.OrdinalIgnoreCase)
                        || slotName.Equals("Arm", StringComparison.OrdinalIgnoreCase);
                    if (isUpperBody)
                    {
                        if (upperBody == null)
                        {
                            upperBody = new CategoryDef();
                            upperBody.displayName = "Upper Body";
                            categories.Add(upperBody);
                        }
                        upperBody.slotNames.Add(slotName);
                    }
                    else
                    {
                        CategoryDef def = new CategoryDef();
                        def.displayName = slotName;
                        def.slotNames.Add(slotName);
                        categories.Add(def);
                    }
                }
            }
            // Indices are rebuilt in manager slot order, not slotNames order. The inner break adds
            // each slot at most once even if a name is listed twice.
            for (int i = 0; i < categories.Count; i++)
            {
                CategoryDef def = categories[i];
                if (def.slotIndices == null) def.slotIndices = new List<int>();
                def.slotIndices.Clear();
                for (int s = 0; s < manager.SlotCount; s++)
                {
                    string slotName = manager.GetSlotName(s);
                    for (int n = 0; n < def.slotNames.Count; n++)
                    {
                        if (slotName.Equals(def.slotNames[n], StringComparison.OrdinalIgnoreCase))
                        {
                            def.slotIndices.Add(s);
                            break;
                        }
                    }
                }
            }
            // Keeps the active tab valid if the category list has shrunk since the last build.
            _activeCategory = Mathf.Clamp(_activeCategory, 0, Mathf.Max(0, TabCount - 1));
        }

        /// <summary>
        /// Takes the minimum over the category's slots, so every tile's variant exists in all of
        /// them. With Torso at 3 variants and Arms at 2, the result is 2. A category with no slots,
        /// the body tab or an out-of-range tab gives 0.
        /// </summary>
        int CategoryVariantCount(int categoryIndex)
        {
            if (categoryIndex <= 0 || categoryIndex >= TabCount) return 0;
            CategoryDef def = CategoryForTab(categoryIndex);
            int min = int.MaxValue;
            for (int i = 0; i < def.slotIndices.Count; i++)
                min = Mathf.Min(min, manager.GetVariantCount(def.slotIndices[i]));
            return min == int.MaxValue ? 0 : min;
        }

        /// <summary>
        /// Reads only the first slot and treats it as representative, since SelectVariant sets all
        /// of the category's slots together.
        /// </summary>
        int CategoryVariantIndex(int categoryIndex)
        {
            if (categoryIndex <= 0 || categoryIndex >= TabCount) return 0;
            CategoryDef def = CategoryForTab(categoryIndex);
            return def.slotIndices.Count > 0 ? manager.GetVariantIndex(def.slotIndices[0]) : 0;
        }

        /// <summary>
        /// Only the currently applied variant gets the manager's name. Every other variant is
        /// labelled by its 1-based number, so variant 2 shows "Set 03".
        /// </summary>
        string CategoryVariantName(int categoryIndex, int variantIndex)
        {
            if (categoryIndex <= 0 || categoryIndex >= TabCount) return "Set " + (variantIndex + 1).ToString("00");
            CategoryDef def = CategoryForTab(categoryIndex);
            if (def.slotIndices.Count == 0) return "Set " + (variantIndex + 1).ToString("00");
            int slot = def.slotIndices[0];
            return manager.GetVariantIndex(slot) == variantIndex
                ? manager.GetVariantName(slot)
                : "Set " + (variantIndex + 1).ToString("00");
        }

        void BuildTabs()
        {
            if (tabBar == null) return;
            ClearChildren(tabBar);
            _tabButtons.Clear();

            for (int i = 0; i < TabCount; i++)
            {
                // The for-loop variable is shared by every lambda, so without this copy each tab
                // would select the final value of i.
                int captured = i;
                string label = IsBodyTab(i) ? bodyTabLabel : CategoryForTab(i).displayName;
                // The body tab never gets an icon, and category tab i uses categoryIcons[i - 1].
                Sprite icon = IsBodyTab(i) ? null
                    : ((i - 1) < categoryIcons.Count ? categoryIcons[i - 1] : null);
                Button button = CreateTabButton(tabBar, "Tab_" + label, label.ToUpperInvariant(), icon);
                button.onClick.AddListener(() => SelectCategory(captured));
                LayoutElement le = button.gameObject.AddComponent<LayoutElement>();
                le.minHeight = tabHeight;
                le.preferredHeight = tabHeight;
                le.flexibleWidth = 1f;
                _tabButtons.Add(button);
            }
            RefreshTabs();
        }

        /// <summary>
        /// The icon sits as a 34-pixel square 8 pixels from the left edge, and the label is inset
        /// 46 pixels so the two do not overlap.
        /// </summary>
        Button CreateTabButton(RectTransform parent, string name, string label, Sprite icon)
        {
            Button button = CreateButton(parent, name, label, tabFontSize);
            if (icon == null) return button;
            RectTransform content = (RectTransform)button.transform;
            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.layer = button.gameObject.layer;
            RectTransform iconRt = (RectTransform)iconGo.transform;
            iconRt.SetParent(content, false);
            iconRt.anchorMin = new Vector2(0f, 0.5f);
            iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = new Vector2(8f, 0f);
            iconRt.sizeDelta = new Vector2(34f, 34f);
            Image image = iconGo.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
            // Shift the label right so icon and text do not collide.
            TextMeshProUGUI label2 = button.GetComponentInChildren<TextMeshProUGUI>();
            if (label2 != null)
            {
                RectTransform labelRt = (RectTransform)label2.transform;
                labelRt.offsetMin = new Vector2(46f, 4f);
                labelRt.offsetMax = new Vector2(-6f, -4f);
                label2.alignment = TextAlignmentOptions.Left;
                label2.fontSize = tabFontSize - 3;
            }
            return button;
        }

        void BuildItems()
        {
            if (itemGrid == null) return;
            ClearChildren(itemGrid);
            _tileButtons.Clear();

            // The body tab lists bodyNames regardless of gender, and its highlight follows
            // _gender.
            if (IsBodyTab(_activeCategory))
            {
                for (int i = 0; i < bodyNames.Count; i++)
                {
                    int captured = i;
                    Sprite icon = i < bodyIcons.Count ? bodyIcons[i] : null;
                    Button button = CreateIconButton(itemGrid, "Body_" + i, bodyNames[i], icon, tileFontSize);
                    button.onClick.AddListener(() => SelectBody(captured));
                    _tileButtons.Add(button);
                }
                if (categoryTitle != null) categoryTitle.text = bodyTabLabel.ToUpperInvariant();
                RefreshTiles();
                return;
            }

            List<int> genderVariants = GenderVariants();
            // Tiles follow the gender pool in order and stop at the first variant the category's
            // slots do not have. A pool of 0, 1 with a category count of 1 shows one tile.
            int available = CategoryVariantCount(_activeCategory);
            for (int i = 0; i < genderVariants.Count; i++)
            {
                // A later valid entry is dropped too: pool {0, 3, 1} with a count of 2 shows only
                // the tile for 0.
                if (genderVariants[i] < 0 || genderVariants[i] >= available) break;
                // The captured value is the tile position, which SelectVariant maps back through
                // the pool.
                int captured = i;
                Sprite icon = (genderVariants[i] < setIcons.Count) ? setIcons[genderVariants[i]] : null;
                Button button = CreateIconButton(itemGrid, "Item_" + i, CategoryVariantName(_activeCategory, genderVariants[i]), icon, tileFontSize);
                button.onClick.AddListener(() => SelectVariant(captured));
                _tileButtons.Add(button);
            }
            if (categoryTitle != null) categoryTitle.text = CategoryForTab(_activeCategory).displayName.ToUpperInvariant();
            RefreshTiles();
        }

        public void SelectBody(int bodyIndex)
        {
            if (manager == null) return;
            // Changing the body resets every manager slot, not just one category, to the pool's
            // first variant.
            _gender = Mathf.Clamp(bodyIndex, 0, 1);
            // Pick the gender's first set so the preview snaps to a valid look.
            List<int> genderVariants = GenderVariants();
            if (genderVariants.Count == 0) return;
            for (int i = 0; i < manager.SlotCount; i++)
                manager.SetVariant(i, genderVariants[0]);
            BuildItems();
        }

        void BuildSkins()
        {
            if (skinRow == null) return;
            ClearChildren(skinRow);
            _skinButtons.Clear();

            // Labels are 1-based with two digits, so skin 0 reads "01".
            for (int i = 0; i < manager.SkinCount; i++)
            {
                int captured = i;
                Sprite icon = (i < skinIcons.Count) ? skinIcons[i] : null;
                Button button = CreateIconButton(skinRow, "Skin_" + i, (i + 1).ToString("00"), icon, tileFontSize);
                button.onClick.AddListener(() => SelectSkin(captured));
                LayoutElement le = button.gameObject.AddComponent<LayoutElement>();
                le.minHeight = 56f;
                le.preferredHeight = 56f;
                le.flexibleWidth = 1f;
                _skinButtons.Add(button);
            }
            RefreshSkins();
        }

        // ---------- Selection styling ----------

        void RefreshTabs()
        {
            // Tab i is highlighted exactly when it equals _activeCategory.
            for (int i = 0; i < _tabButtons.Count; i++)
                Paint(_tabButtons[i], i == _activeCategory, tabIdle);
        }

        void RefreshTiles()
        {
            if (IsBodyTab(_activeCategory))
            {
                for (int i = 0; i < _tileButtons.Count; i++)
                    Paint(_tileButtons[i], i == _gender, tileIdle);
                if (selectionLabel != null && _gender < bodyNames.Count)
                    selectionLabel.text = bodyNames[_gender];
                return;
            }
            // A tile is highlighted when its pool entry equals the first slot's variant. If the
            // applied variant is outside the pool, no tile is lit.
            int variant = CategoryVariantIndex(_activeCategory);
            List<int> genderVariants = GenderVariants();
            for (int i = 0; i < _tileButtons.Count; i++)
                Paint(_tileButtons[i], i < genderVariants.Count && genderVariants[i] == variant, tileIdle);
            if (selectionLabel != null)
                selectionLabel.text = _tileButtons.Count > 0 ? CategoryVariantName(_activeCategory, variant) : "No options";
        }

        void RefreshSkins()
        {
            for (int i = 0; i < _skinButtons.Count; i++)
                Paint(_skinButtons[i], i == manager.SkinIndex, tileIdle);
        }

        void Paint(Button b, bool selected, Color idle)
        {
            if (b == null) return;
            // Colours are written directly. CreateButton disables Button transitions, so no Button
            // tint is applied on top of these values.
            Image img = b.GetComponent<Image>();
            if (img != null) img.color = selected ? accent : idle;
            TextMeshProUGUI label = b.GetComponentInChildren<TextMeshProUGUI>();
            if (label != null) label.color = selected ? textActive : textIdle;
        }

        Button CreateIconButton(RectTransform parent, string name, string label, Sprite icon, int fontSize)
        {
            Button button = CreateButton(parent, name, label, fontSize);
            if (icon == null) return button;

            RectTransform content = (RectTransform)button.transform;
            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.layer = button.gameObject.layer;
            RectTransform iconRt = (RectTransform)iconGo.transform;
            iconRt.SetParent(content, false);
            // Icon on top half, label on the bottom half.
            iconRt.anchorMin = new Vector2(0.5f, 1f);
            iconRt.anchorMax = new Vector2(0.5f, 1f);
            iconRt.pivot = new Vector2(0.5f, 1f);
            iconRt.anchoredPosition = new Vector2(0f, -6f);
            iconRt.sizeDelta = new Vector2(iconTileHeight * 0.78f, iconTileHeight * 0.78f);
            Image image = iconGo.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
            // UI draws siblings in order, so moving the icon first puts it behind the label.
            iconGo.transform.SetAsFirstSibling();

            TextMeshProUGUI label2 = button.GetComponentInChildren<TextMeshProUGUI>();
            if (label2 != null)
            {
                RectTransform labelRt = (RectTransform)label2.transform;
                labelRt.anchorMin = new Vector2(0f, 0f);
                labelRt.anchorMax = new Vector2(1f, 0f);
                labelRt.pivot = new Vector2(0.5f, 0f);
                labelRt.anchoredPosition = new Vector2(0f, 4f);
                labelRt.sizeDelta = new Vector2(-8f, 22f);
                label2.fontSize = Mathf.Max(12, fontSize - 6);
            }
            return button;
        }

        /// <summary>
        /// Every generated button shares its parent's layer and starts in idle colours. Its label
        /// fills the button inside 6 and 4 pixel insets on a single line, with an ellipsis for
        /// overflow.
        /// </summary>
        Button CreateButton(RectTransform parent, string name, string label, int fontSize)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = parent.gameObject.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);

            Image image = go.GetComponent<Image>();
            image.color = tileIdle;
            if (panelSprite != null)
            {
                image.sprite = panelSprite;
                image.type = Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = 2.2f;
            }

            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // No transition, so Paint alone controls the button's look.
            button.transition = Selectable.Transition.None;

            GameObject lblGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            lblGo.layer = go.layer;
            RectTransform lblRt = (RectTransform)lblGo.transform;
            lblRt.SetParent(rt, false);
            lblRt.anchorMin = Vector2.zero;
            lblRt.anchorMax = Vector2.one;
            lblRt.offsetMin = new Vector2(6f, 4f);
            lblRt.offsetMax = new Vector2(-6f, -4f);

            TextMeshProUGUI text = lblGo.GetComponent<TextMeshProUGUI>();
            text.text = label;
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.color = textIdle;

            return button;
        }

        static void ClearChildren(RectTransform parent)
        {
            // Iterating backwards keeps the remaining indices valid when DestroyImmediate removes
            // a child at once. Play mode uses deferred Destroy, while edit mode, reached through
            // the Rebuild UI context menu, needs DestroyImmediate.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                if (Application.isPlaying) Destroy(child);
                else DestroyImmediate(child);
            }
        }
    }
}
