/*
 * Drives the avatar customizer's UI Toolkit screen: OnBind wires the rails and buttons once, and
 * the highlights then follow the live AvatarCustomManager, re-reading the model when the screen is
 * shown and whenever a slot changes. Each pick calls RememberArrival first, so the first change of
 * a visit snapshots every slot variant and the skin. BACK replays that snapshot, while SAVE LOOK
 * calls the manager's Save instead, and both then leave through Leave. The set grid is rebuilt
 * only when the list of variants allowed for the active category's lead slot under the active body
 * changes; otherwise it is just re-highlighted. Stage pointer events capture one pointer at a time
 * and turn the runner by that pointer's horizontal movement.
 */
using System.Collections.Generic;
using VelvoDor.Customization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The customizer's UI Toolkit chrome, as a screen.
///
/// Left rail: the categories, each changing a group of catalog slots together;
/// a category without slots reports COMING SOON. Top rail: MALE/FEMALE and a
/// switch that flips to the other runner. Middle: a grid of set tiles for the
/// active category's lead slot, and a row of skin tiles. Coins and trophies
/// show the wallet and the profile.
///
/// Picking a set writes every slot of the category; picking a body sets every
/// slot to that body's first variant; a skin is set on its own. Picks touch
/// only the live model: SAVE LOOK saves, BACK restores what the visit arrived
/// with. Dragging on the stage spins the runner.
/// </summary>
public class CustomizeScreen : UITKScreen
{
    const string SelectedClass = "is-selected";
    const string HiddenClass = "is-hidden";
    const string PortraitKaiClass = "cz-switch__portrait--kai";
    const string PortraitAshaClass = "cz-switch__portrait--asha";

    [Header("Model")]
    [SerializeField] AvatarCustomManager manager;
    [SerializeField] AvatarCustomizerMode mode;
    /// <summary>
    /// Each category lists slot indices, and slots[0] is the lead slot whose variants fill the set
    /// grid. With these defaults Upper Body leads with slot 1 and also drives slot 2, while Trail
    /// FX has no slots and shows COMING SOON.
    /// </summary>
    [SerializeField] Category[] categories =
    {
        new Category { label = "Upper Body", element = "CatUpperBody", slots = new[] { 1, 2 } },
        new Category { label = "Lower Body", element = "CatLowerBody", slots = new[] { 3 } },
        new Category { label = "Hood", element = "CatHood", slots = new[] { 0 } },
        new Category { label = "Shoes", element = "CatShoes", slots = new[] { 5, 4 } },
        new Category { label = "Trail FX", element = "CatTrailFx", slots = System.Array.Empty<int>() }
    };

    [Header("Bodies")]
    [Tooltip("Variant indices that belong to the male body, in catalog order.")]
    [SerializeField] int[] maleVariants = { 0, 1 };
    [Tooltip("Variant indices that belong to the female body.")]
    [SerializeField] int[] femaleVariants = { 2 };
    [Tooltip("The runner each body is, as the switch names them: male first.")]
    [SerializeField] string[] runnerNames = { "KAI", "ASHA" };

    [Header("Icons (Assets/_Game/UI/AvatarIcons)")]
    [Tooltip("One per design, indexed by VARIANT.")]
    [SerializeField] Sprite[] setIcons = System.Array.Empty<Sprite>();
    [Tooltip("One per colour, indexed by SKIN.")]
    [SerializeField] Sprite[] skinIcons = System.Array.Empty<Sprite>();

    [Header("Leaving")]
    [Tooltip("Scene BACK and SAVE LOOK return to. Empty goes back a screen instead - the customizer is then a screen in the menu, over the menu's own stage.")]
    [SerializeField] string backSceneName = "Home";
    [Tooltip("Screen BACK and SAVE LOOK fall back to when there is nothing to go back to.")]
    [SerializeField] string homeScreen = "StartGame";
    [Tooltip("Degrees the runner turns per design pixel dragged across the stage.")]
    [SerializeField] float spinPerPixel = 0.4f;

    /// <summary>
    /// _setTiles and _setVariants are parallel: tile i selects _setVariants[i]. RefreshSets
    /// compares the allowed variants against _setVariants to decide whether to rebuild the grid.
    /// </summary>
    readonly List<Button> _categoryButtons = new List<Button>();
    readonly List<Button> _setTiles = new List<Button>();
    readonly List<int> _setVariants = new List<int>();
    readonly List<Button> _skinTiles = new List<Button>();

    Button _male, _female;
    VisualElement _switchPortrait;
    Label _switchName;
    VisualElement _variants, _sets, _skins;
    Label _soon, _coins, _trophies;
    VisualElement _stage;

    /// <summary>
    /// Starts at 0, the first category. ActiveCategory returns null for an index outside
    /// categories, and Refresh treats that as coming soon.
    /// </summary>
    int _activeCategory;
    int _activeBody;
    bool _leaving;
    /// <summary>
    /// -1 means no pointer is dragging; only one pointer at a time turns the runner.
    /// </summary>
    int _dragPointer = -1;

    UserDto _user;

    /// <summary>
    /// Null until the first pick of a visit. OnShown clears it, so each visit takes a fresh
    /// snapshot.
    /// </summary>
    int[] _arrivedVariants;
    int _arrivedSkin;

    Category ActiveCategory =>
        _activeCategory >= 0 && _activeCategory < categories.Length ? categories[_activeCategory] : null;

    protected override void OnBind(VisualElement root)
    {
        // Either reference may be left unset in the inspector, in which case the first instance
        // found in the loaded scenes is used. Later uses check for null in case none exists.
        if (manager == null)
            manager = FindAnyObjectByType<AvatarCustomManager>();
        if (mode == null)
            mode = FindAnyObjectByType<AvatarCustomizerMode>();

        // Left rail.
        _categoryButtons.Clear();
        for (int i = 0; i < categories.Length; i++)
        {
            var button = root.Q<Button>(categories[i].element);
            // The button is added even when null, so _categoryButtons[i] stays aligned with
            // categories[i]; Refresh skips null entries with ?.
            _categoryButtons.Add(button);
            if (button == null)
            {
                Debug.LogWarning("CustomizeScreen: no button called '" + categories[i].element
                                 + "' for category '" + categories[i].label + "'.", this);
                continue;
            }

            // Copies i so each closure selects its own category rather than the value the loop
            // ends on.
            int index = i;
            button.clicked += () => SelectCategory(index);
        }

        // Top rail.
        _male = root.Q<Button>("BodyMale");
        _female = root.Q<Button>("BodyFemale");
        if (_male != null)
            _male.clicked += () => SelectBody(0);
        if (_female != null)
            _female.clicked += () => SelectBody(1);

        var switchBody = root.Q<Button>("SwitchBody");
        if (switchBody != null)
            switchBody.clicked += () => SelectBody(1 - _activeBody);
        _switchPortrait = root.Q<VisualElement>("SwitchPortrait");
        _switchName = root.Q<Label>("SwitchName");

        _variants = root.Q<VisualElement>("Variants");
        _sets = root.Q<VisualElement>("Sets");
        _skins = root.Q<VisualElement>("Skins");
        _soon = root.Q<Label>("ComingSoon");
        _coins = root.Q<Label>("Coins");
        _trophies = root.Q<Label>("Trophies");

        var back = root.Q<Button>("Back");
        if (back != null)
            back.clicked += Back;
        var save = root.Q<Button>("SaveLook");
        if (save != null)
            save.clicked += SaveLook;

        // The body turns only when dragged on the stage.
        _stage = root.Q<VisualElement>("Stage");
        if (_stage != null)
        {
            _stage.RegisterCallback<PointerDownEvent>(OnStageDown);
            _stage.RegisterCallback<PointerMoveEvent>(OnStageMove);
            _stage.RegisterCallback<PointerUpEvent>(OnStageUp);
            _stage.RegisterCallback<PointerCaptureOutEvent>(_ => _dragPointer = -1);
        }

        // Emptying the tile lists means the next RefreshSets rebuilds the grid whenever the lead
        // slot offers any variant.
        _setTiles.Clear();
        _setVariants.Clear();
        _dragPointer = -1;
        // Skin tiles are built once per bind from the manager's SkinCount; after that RefreshSkins
        // only re-highlights them.
        BuildSkins();
        SyncFromModel();
    }

    public override void OnShown()
    {
        _leaving = false;
        _user = ProfileService.Last;
        _arrivedVariants = null;

        if (manager != null)
        {
            // Removing the handler before adding it keeps a single subscription if OnShown runs
            // twice without OnHidden in between.
            manager.SlotChanged -= OnSlotChanged;
            manager.SlotChanged += OnSlotChanged;
        }
        Wallet.Changed += OnBalanceChanged;
        WalletService.Refreshed += ShowBalances;
        ProfileService.Updated += OnProfile;

        ShowBalances();
        SyncFromModel();
        // Also queued on the root's scheduler, so the view re-reads the model once more on a later
        // UI update.
        Root?.schedule.Execute(SyncFromModel);
    }

    public override void OnHidden()
    {
        if (manager != null)
            manager.SlotChanged -= OnSlotChanged;
        Wallet.Changed -= OnBalanceChanged;
        WalletService.Refreshed -= ShowBalances;
        ProfileService.Updated -= OnProfile;
    }

    void OnBalanceChanged(CurrencyType currency, int balance)
    {
        ShowBalances();
    }

    void OnProfile(UserDto user)
    {
        if (user != null)
            _user = user;
        ShowBalances();
    }

    void ShowBalances()
    {
        if (_coins != null)
            _coins.text = Wallet.Coins.ToString("N0");
        // Shows the latest profile's progression points; a missing user or progression shows 0.
        if (_trophies != null)
            _trophies.text = (_user?.Progression?.Points ?? 0).ToString("N0");
    }

    /// <summary>A slot changed on the model.</summary>
    void OnSlotChanged(int slotIndex)
    {
        SyncFromModel();
    }

    /// <summary>Follows the model's state rather than assuming a body.</summary>
    void SyncFromModel()
    {
        if (manager == null || Root == null)
            return;

        // The variant on slot 0 decides which body tab is showing.
        _activeBody = System.Array.IndexOf(femaleVariants, manager.GetVariantIndex(0)) >= 0 ? 1 : 0;

        // Example: with femaleVariants {2}, slot 0 on variant 2 gives body 1, female; variant 0, 1
        // or any other gives body 0.
        Refresh();
    }

    void Refresh()
    {
        if (Root == null)
            return;

        // Left rail.
        for (int i = 0; i < _categoryButtons.Count; i++)
            _categoryButtons[i]?.EnableInClassList(SelectedClass, i == _activeCategory);

        // Top rail.
        _male?.EnableInClassList(SelectedClass, _activeBody == 0);
        _female?.EnableInClassList(SelectedClass, _activeBody == 1);

        // other is the body the switch offers, so the portrait and name show that runner rather
        // than the one currently showing.
        int other = 1 - _activeBody;
        _switchPortrait?.EnableInClassList(PortraitKaiClass, other == 0);
        _switchPortrait?.EnableInClassList(PortraitAshaClass, other == 1);

        if (_switchName != null && other < runnerNames.Length)
            _switchName.text = runnerNames[other];

        var active = ActiveCategory;
        bool comingSoon = active == null || active.IsComingSoon;

        _variants?.EnableInClassList(HiddenClass, comingSoon);
        _soon?.EnableInClassList(HiddenClass, !comingSoon);

        // Indexing slots[0] is safe here because comingSoon already covers null and empty slot
        // arrays; -1 tells RefreshSets to empty the grid.
        RefreshSets(comingSoon ? -1 : active.slots[0]);
        RefreshSkins();
    }

    /// <summary>
    /// The grid is the lead slot's variants offered under the active body,
    /// one tile each. Rebuilt when that list changes, just highlighted
    /// otherwise.
    /// </summary>
    void RefreshSets(int leadSlot)
    {
        if (_sets == null || manager == null)
            return;

        var variants = leadSlot >= 0 ? AllowedVariants(leadSlot) : new List<int>();
        if (!SameAs(_setVariants, variants))
            BuildSets(variants);

        // -1 matches no tile, so a coming-soon category highlights nothing.
        int current = leadSlot >= 0 ? manager.GetVariantIndex(leadSlot) : -1;
        for (int i = 0; i < _setTiles.Count; i++)
            _setTiles[i].EnableInClassList(SelectedClass, _setVariants[i] == current);
    }

    void BuildSets(List<int> variants)
    {
        _sets.Clear();
        _setTiles.Clear();
        _setVariants.Clear();

        for (int i = 0; i < variants.Count; i++)
        {
            int variant = variants[i];
            var tile = new Button(() => SelectSet(variant));
            tile.AddToClassList("btn");
            tile.AddToClassList("cz-set");

            // Icons are looked up by variant index; a variant with no sprite leaves only the class
            // styling.
            tile.Add(Icon("cz-set__icon", variant < setIcons.Length ? setIcons[variant] : null));
            tile.Add(Check());

            // Labels count tiles, not variants: for allowed variants {0, 1} the tiles read SET 01
            // and SET 02, and a lone variant 2 reads SET 01.
            var name = new Label($"SET {i + 1:00}") { pickingMode = PickingMode.Ignore };
            name.AddToClassList("cz-set__label");
            tile.Add(name);

            _sets.Add(tile);
            _setTiles.Add(tile);
            _setVariants.Add(variant);
        }
    }

    void BuildSkins()
    {
        _skinTiles.Clear();
        if (_skins == null)
            return;

        _skins.Clear();
        int count = manager != null ? manager.SkinCount : 0;
        for (int i = 0; i < count; i++)
        {
            int skin = i;
            var tile = new Button(() => SelectSkin(skin));
            tile.AddToClassList("btn");
            tile.AddToClassList("cz-skin");

            tile.Add(Icon("cz-skin__icon", i < skinIcons.Length ? skinIcons[i] : null));

            _skins.Add(tile);
            _skinTiles.Add(tile);
        }
    }

    void RefreshSkins()
    {
        int current = manager != null ? manager.SkinIndex : -1;
        for (int i = 0; i < _skinTiles.Count; i++)
            _skinTiles[i].EnableInClassList(SelectedClass, i == current);
    }

    static VisualElement Icon(string className, Sprite sprite)
    {
        // Icons and checks ignore picking, so clicks fall through to the tile button.
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList(className);
        if (sprite != null)
            icon.style.backgroundImage = new StyleBackground(Background.FromSprite(sprite));
        return icon;
    }

    static VisualElement Check()
    {
        var check = new VisualElement { pickingMode = PickingMode.Ignore };
        check.AddToClassList("cz-check");
        return check;
    }

    /// <summary>
    /// Order matters: the same elements in a different order count as different and trigger a
    /// rebuild.
    /// </summary>
    static bool SameAs(List<int> a, List<int> b)
    {
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }

    void SelectCategory(int index)
    {
        if (index < 0 || index >= categories.Length)
            return;

        _activeCategory = index;
        Refresh();
    }

    void SelectBody(int body)
    {
        if (manager == null)
            return;

        // Clamping keeps the body at 0 or 1, the only two bodies the arrays describe.
        body = Mathf.Clamp(body, 0, 1);
        if (body == _activeBody)
            return;

        var variants = body == 1 ? femaleVariants : maleVariants;
        if (variants == null || variants.Length == 0)
            return;

        // Snapshots the look before any slot changes, so BACK can restore what the visit arrived
        // with.
        RememberArrival();
        _activeBody = body;

        // Every slot moves to the new body's first variant, clamped to what
        // the slot offers.
        for (int slot = 0; slot < manager.SlotCount; slot++)
            SetSlotVariant(slot, variants[0]);

        Refresh();
    }

    void SelectSet(int variantIndex)
    {
        var category = ActiveCategory;
        if (manager == null || category == null || category.IsComingSoon)
            return;

        // Only the first call of a visit records anything; later calls return early.
        RememberArrival();

        // A set names the lead slot's design: the rest of the category's
        // slots follow it by number, so the wearer ends up in one matched
        // outfit.
        for (int i = 0; i < category.slots.Length; i++)
            SetSlotVariant(category.slots[i], variantIndex);

        // Example: for Upper Body, with slots 1 and 2, picking variant 1 sets both slots to 1,
        // each clamped by SetSlotVariant.
        Refresh();
    }

    void SelectSkin(int index)
    {
        if (manager == null)
            return;

        RememberArrival();
        manager.SetSkin(index);
        Refresh();
    }

    /// <summary>
    /// Variants offered on a slot under the active body: the body's own, or
    /// every variant when none of them match. Catalog order.
    /// </summary>
    List<int> AllowedVariants(int slotIndex)
    {
        var result = new List<int>();
        int variantCount = manager.GetVariantCount(slotIndex);
        int[] bodyVariants = _activeBody == 1 ? femaleVariants : maleVariants;

        for (int i = 0; i < variantCount; i++)
            if (System.Array.IndexOf(bodyVariants, i) >= 0)
                result.Add(i);

        // Fallback: when none of the body's variants exist on the slot, every variant is offered.
        // For example, female {2} on a slot with 2 variants yields {0, 1}.
        if (result.Count == 0)
            for (int i = 0; i < variantCount; i++)
                result.Add(i);

        return result;
    }

    void SetSlotVariant(int slotIndex, int variantIndex)
    {
        int variantCount = manager.GetVariantCount(slotIndex);
        if (variantCount == 0)
            return;

        // Example: variant 2 on a slot with 2 variants clamps to 1, and a slot with no variants is
        // skipped entirely.
        variantIndex = Mathf.Clamp(variantIndex, 0, variantCount - 1);
        manager.SetVariant(slotIndex, variantIndex);
    }

    void RememberArrival()
    {
        if (_arrivedVariants != null || manager == null)
            return;

        // Sized by SlotCount at snapshot time; Back restores only the indices that are still below
        // the manager's SlotCount.
        _arrivedVariants = new int[manager.SlotCount];
        for (int i = 0; i < _arrivedVariants.Length; i++)
            _arrivedVariants[i] = manager.GetVariantIndex(i);
        _arrivedSkin = manager.SkinIndex;
    }

    void SaveLook()
    {
        if (manager != null)
            manager.Save();

        Leave();
    }

    void Back()
    {
        if (manager != null && _arrivedVariants != null)
        {
            for (int i = 0; i < _arrivedVariants.Length && i < manager.SlotCount; i++)
                manager.SetVariant(i, _arrivedVariants[i]);
            manager.SetSkin(_arrivedSkin);
        }

        Leave();
    }

    /// <summary>
    /// Loads the back scene; with no back scene set, goes back a screen, or
    /// to the home screen when there is nothing to go back to.
    /// </summary>
    void Leave()
    {
        if (string.IsNullOrEmpty(backSceneName))
        {
            // If Router.Back returns true the router went back and nothing more happens; with no
            // router this path does nothing. Otherwise the home screen tab is shown, if the router
            // knows it.
            if (Router == null || Router.Back())
                return;

            var screen = Router.ScreenByName(homeScreen);
            if (screen != null)
                Router.ShowTab(screen);
            return;
        }

        // Guards the scene load against repeated taps until OnShown resets the flag; the router
        // path above has no such guard.
        if (_leaving)
            return;

        _leaving = true;
        LoadingOverlay.Instance?.LoadScene(backSceneName, LoadingOverlay.Reason.ReturnHome);
    }

    // Body drag: the pointer's horizontal movement turns the wearer. Captured,
    // so the turn keeps following the finger off the stage.
    void OnStageDown(PointerDownEvent evt)
    {
        // A second pointer is ignored while another one is dragging.
        if (_dragPointer != -1)
            return;

        _dragPointer = evt.pointerId;
        _stage.CapturePointer(evt.pointerId);
    }

    void OnStageMove(PointerMoveEvent evt)
    {
        if (evt.pointerId != _dragPointer || mode == null)
            return;

        // Negated, so dragging right gives a negative turn: 10 pixels right at 0.4 calls Spin(-4).
        mode.Spin(-evt.deltaPosition.x * spinPerPixel);
    }

    void OnStageUp(PointerUpEvent evt)
    {
        if (evt.pointerId != _dragPointer)
            return;

        _stage.ReleasePointer(evt.pointerId);
        // Losing capture also resets _dragPointer, through the PointerCaptureOutEvent callback
        // registered in OnBind.
        _dragPointer = -1;
    }

    [System.Serializable]
    public class Category
    {
        public string label = "Category";
        [Tooltip("Name of the category's button in Customize.uxml.")]
        public string element = "";
        [Tooltip("Catalog slot indices this category changes together. Empty = coming soon.")]
        public int[] slots = System.Array.Empty<int>();

        /// <summary>
        /// Null or empty slots mean coming soon, so Refresh hides the variants and shows the COMING
        /// SOON label.
        /// </summary>
        public bool IsComingSoon => slots == null || slots.Length == 0;
    }
}
