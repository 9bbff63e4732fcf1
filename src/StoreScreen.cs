using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls the category toggles and the full-width panel each shows.
///
/// Panels are always instantiated whether or not their category has data, so the
/// Gear/Hat/Clothing/Skins/Emote/Event choice is just an index here. Nothing is created per
/// category at runtime, which is what makes a new category opt-in rather than automatic.
///
/// The active tab is not persisted. It opens on <see cref="defaultTab"/> unless a toggle
/// is already on.
/// </summary>
public class StoreScreen : MonoBehaviour
{
    [Tooltip("Category toggles, in display order (Gear, Hats, Clothing, Skins, Emotes, Event).")]
    [SerializeField] private Toggle[] tabToggles;

    [Tooltip("Panel per toggle, SAME ORDER as tabToggles.")]
    [SerializeField] private CanvasGroup[] tabPanels;

    [Tooltip("Catalog per toggle, SAME ORDER. Leave an element empty for a coming-soon tab.")]
    [SerializeField] private StoreCatalog[] tabCatalogs;

    [Tooltip("Tab shown when the store opens.")]
    [SerializeField] private int defaultTab;

    /// <summary>Fired with the entry when a purchase succeeds, so a label elsewhere in the
    /// game can react.</summary>
    public static event Action<StoreCatalog.Entry> OnPurchased;

    /// <summary>
    /// Fired when a purchase is attempted but was rejected because the player can't afford
    /// the price. Lets a popup show an "Insufficient Funds" message. Raised only from
    /// <see cref="TryPurchase"/>.
    /// </summary>
    public static event Action<StoreCatalog.Entry> OnPurchaseFailed;

    private void Awake()
    {
        if (tabToggles == null)
        {
            return;
        }

        for (int i = 0; i < tabToggles.Length; i++)
        {
            if (tabToggles[i] == null)
            {
                continue;
            }

            int index = i;
            // Only the toggle turning on triggers Show; the toggle turned off by the group raises
            // false and is ignored.
            tabToggles[i].onValueChanged.AddListener((bool on) =>
            {
                if (on)
                {
                    Show(index);
                }
            });
        }

        // PopulateAll runs once on Awake; later catalog changes show only if PopulateAll or
        // Populate is called again.
        PopulateAll();
    }

    private void OnEnable()
    {
        int tab = defaultTab;

        // This assumes tabToggles is assigned; Awake tolerates it being null, but this loop does
        // not.
        for (int i = 0; i < tabToggles.Length; i++)
        {
            if (tabToggles[i] != null && tabToggles[i].isOn)
            {
                tab = i;
                break;
            }
        }

        // Counts are refreshed before the tab is shown, so the first visible frame already holds
        // current values.
        RefreshOwnedCounts();
        Show(tab);

        // An out-of-range defaultTab leaves no panel visible and no toggle on, because Show hides
        // every panel whose index differs.
        if (tab < tabToggles.Length && tabToggles[tab] != null)
        {
            tabToggles[tab].SetIsOnWithoutNotify(true);
        }
    }

    /// <summary>
    /// Populates every tab from its catalog. Safe to call again whenever the catalogs
    /// change at runtime or in edit mode, since it overwrites rather than appends.
    /// </summary>
    public void PopulateAll()
    {
        if (tabPanels == null)
        {
            return;
        }

        for (int i = 0; i < tabPanels.Length; i++)
        {
            Populate(i);
        }
    }

    /// <summary>
    /// Fills one tab's cells from its catalog. Cells beyond the end of the catalog are
    /// bound to null, which is what renders as an empty "Coming Soon" slot. This is how a
    /// grid always shows all of its positions even before that many items exist.
    /// </summary>
    public void Populate(int index)
    {
        if (tabPanels == null || index < 0 || index >= tabPanels.Length)
        {
            return;
        }

        CanvasGroup panel = tabPanels[index];
        if (panel == null)
        {
            return;
        }

        StoreCatalog catalog = (tabCatalogs != null && index < tabCatalogs.Length)
            ? tabCatalogs[index]
            : null;

        // Cells are matched to entries in hierarchy order, including inactive ones, so the child
        // order in the panel is the display order.
        StoreItemView[] cells = panel.GetComponentsInChildren<StoreItemView>(true);

        for (int c = 0; c < cells.Length; c++)
        {
            StoreCatalog.Entry entry = null;
            if (catalog != null && catalog.entries != null && c < catalog.entries.Count)
            {
                entry = catalog.entries[c];
            }

            cells[c].Bind(entry);

            // Unsubscribe before subscribing so an OnEnable/PopulateAll cycle doesn't
            // stack duplicate handlers and fire a purchase twice per tap.
            cells[c].Clicked -= HandleItemClicked;
            cells[c].Clicked += HandleItemClicked;
        }
    }

    private void HandleItemClicked(StoreItemView view)
    {
        if (view == null || view.Entry == null || view.Entry.IsPlaceholder)
        {
            return;
        }

        TryPurchase(view);
    }

    /// <summary>
    /// Attempts to buy the cell's item. Checks funds itself rather than trusting the caller,
    /// because this is the only place that can also raise <see cref="OnPurchaseFailed"/>.
    ///
    /// Grants a power-up charge (<see cref="GearCharges"/>) rather than equipping anything:
    /// this is the "Buy, doesn't equip" model.
    /// </summary>
    public bool TryPurchase(StoreItemView view)
    {
        StoreCatalog.Entry entry = view.Entry;

        // The affordability check comes before the mapping check, so an unmapped item the player
        // cannot afford still reports OnPurchaseFailed.
        if (!Wallet.CanAfford(entry.price))
        {
            Debug.Log(string.Format(
                "Store: cannot afford '{0}' ({1} coins, have {2}).",
                entry.itemId, entry.price, Wallet.Coins));
            OnPurchaseFailed?.Invoke(entry);
            return false;
        }

        PowerUp powerUp;
        if (!TryResolvePowerUp(entry.itemId, out powerUp))
        {
            Debug.LogWarning(
                "Store: '" + entry.itemId + "' has no PowerUp mapping, so nothing would be granted.");
            return false;
        }

        // Spending is re-checked here, so a balance that changed after CanAfford cannot go
        // negative; this failure raises no event.
        if (!Wallet.TrySpend(entry.price))
        {
            return false;
        }

        // Fire-and-forget reconciliation with the server (see WalletService).
        WalletService.ConfirmPurchase(entry.itemId, CurrencyType.Coins);

        // Coins are deducted before the charge is granted. The reverse order would let a failed
        // spend still hand out a charge.
        GearCharges.Add(powerUp, 1);
        view.RefreshOwned();

        Debug.Log(string.Format(
            "Store: bought 1x {0} for {1}. ",
            entry.itemId, entry.price) +
            string.Format("Charges now {0}, coins {1}.",
                GearCharges.Get(powerUp), Wallet.Coins));

        OnPurchased?.Invoke(entry);
        return true;
    }

    /// <summary>
    /// Maps a store catalog "itemId" to its <see cref="PowerUp"/>. Keyed on itemId rather
    /// than the display name, because the name may be renamed without changing what the
    /// item is.
    /// </summary>
    private static bool TryResolvePowerUp(string itemId, out PowerUp powerUp)
    {
        switch (itemId)
        {
            case "GlueGloves":
                powerUp = PowerUp.Sticky;
                return true;
            case "DoubleJumpShoes":
                powerUp = PowerUp.DoubleJump;
                return true;
            case "Dash":
                powerUp = PowerUp.Dash;
                return true;
            case "InvisibleCloak":
                powerUp = PowerUp.Cloak;
                return true;
            case "StaminaJuice":
                powerUp = PowerUp.Juice;
                return true;
            // The out value on failure is only a placeholder required by the out parameter;
            // callers must check the return value.
            default:
                powerUp = PowerUp.Dash;
                return false;
        }
    }

    /// <summary>
    /// Re-reads every cell's owned count from PlayerPrefs. Called whenever the store screen
    /// opens, so a count never goes stale while the player is away from the tab: a cell
    /// otherwise only refreshes right after a purchase made on that same cell.
    /// </summary>
    public void RefreshOwnedCounts()
    {
        if (tabPanels == null)
        {
            return;
        }

        foreach (CanvasGroup panel in tabPanels)
        {
            if (panel == null)
            {
                continue;
            }

            StoreItemView[] cells = panel.GetComponentsInChildren<StoreItemView>(true);
            for (int c = 0; c < cells.Length; c++)
            {
                cells[c].RefreshOwned();
            }
        }
    }

    /// <summary>
    /// Shows one tab's panel and hides the rest. Index, not toggle, is the unit here
    /// because a call site that needs a specific tab shouldn't have to know whether one
    /// happens to be a toggle, a button, or anything else.
    /// </summary>
    public void Show(int index)
    {
        if (tabPanels == null)
        {
            return;
        }

        // ActiveTab is set even when the index is out of range, in which case every panel is
        // hidden.
        ActiveTab = index;

        for (int i = 0; i < tabPanels.Length; i++)
        {
            CanvasGroup panel = tabPanels[i];
            if (panel == null)
            {
                continue;
            }

            bool visible = i == index;
            panel.alpha = visible ? 1f : 0f;
            panel.interactable = visible;
            panel.blocksRaycasts = visible;
        }
    }

    /// <summary>
    /// Index of the visible tab, or -1 before any tab has been shown.
    /// </summary>
    public int ActiveTab{ get; private set;} = -1;
}
