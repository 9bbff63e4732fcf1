/*
 * Lists shop items in a tab grid of fixed-size card slots and sells single power-up charges for
 * coins or gems. Once shown, the screen subscribes to wallet events and rebuilds the whole grid
 * whenever the selected tab, the wallet or the fetched price list changes; hiding it drops those
 * subscriptions. Each gear card reads its price from ShopService at build time, so cards built
 * before the catalog arrives show a loading or unavailable state until LoadAsync triggers a
 * rebuild. Buying re-checks the balance, spends it, confirms the purchase and adds one charge,
 * then reports the result in a status line that hides itself after a delay.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class ShopScreen : UITKScreen
{
    /// <summary>
    /// Only the first tab (index 0) shows these; the sku is the ShopService lookup key, the art
    /// class styles the card, and the power-up is what a purchase credits.
    /// </summary>
    static readonly Gear[] Gears =
    {
        new Gear("GlueGloves",      "Sticky Gloves",      "st-card--sticky",     PowerUp.Sticky),
        new Gear("DoubleJumpShoes", "Double Jump",        "st-card--double-jump", PowerUp.DoubleJump),
        new Gear("InvisibleCloak",  "Invisibility Cloak", "st-card--cloak",      PowerUp.Cloak),
        new Gear("Dash",            "Dash",               "st-card--dash",       PowerUp.Dash),
        new Gear("StaminaJuice",    "Stamina Juice",      "st-card--juice",      PowerUp.Juice),
    };

    static readonly string[] TabNames =
    {
        "TabGear", "TabHats", "TabClothing", "TabSkins", "TabEmotes", "TabEvent",
    };

    /// <summary>
    /// Every tab shows exactly this many cards: the five gear cards plus three placeholders on the
    /// first tab, and eight placeholders on every other tab.
    /// </summary>
    const int SlotsPerTab = 8;
    /// <summary>
    /// How long, in milliseconds, a status message stays visible before the scheduled hide runs.
    /// </summary>
    const long StatusMillis = 3500;

    const string SelectedClass = "is-selected";
    const string SoonClass = "st-card--soon";
    const string UnpricedClass = "st-card--unpriced";
    const string ShortClass = "st-card--short";
    const string CoinClass = "st-card__currency--coin";
    const string GemClass = "st-card__currency--gem";

    [SerializeField] VisualTreeAsset cardTemplate;

    readonly List<Button> _tabs = new List<Button>();
    VisualElement _grid;
    Label _status;
    IVisualElementScheduledItem _clearStatus;
    /// <summary>
    /// Index of the selected tab; it survives hiding, so OnShown reopens the same tab.
    /// </summary>
    int _tab;
    /// <summary>
    /// True only while the catalog request is pending, so unpriced cards read "..." instead of
    /// "UNAVAILABLE".
    /// </summary>
    bool _fetching;

    protected override void OnBind(VisualElement root)
    {
        _grid = root.Q<VisualElement>("Grid");
        _status = root.Q<Label>("Status");

        _tabs.Clear();
        for (int i = 0; i < TabNames.Length; i++)
        {
            Button tab = root.Q<Button>(TabNames[i]);
            // The button is added even when missing so list positions keep matching TabNames
            // indices, which Select relies on when toggling the selected class.
            _tabs.Add(tab);
            if (tab == null) continue;
            // A per-iteration copy, because a for loop shares one variable and every handler would
            // otherwise see its final value.
            int index = i;
            tab.clicked += () => Select(index);
        }
    }

    public override void OnShown()
    {
        WalletService.Refreshed += Rebuild;
        Wallet.Changed += HandleWalletChanged;
        // Builds the grid right away from whatever prices are already cached, before the request
        // below finishes.
        Select(_tab);
        LoadAsync();
    }

    public override void OnHidden()
    {
        WalletService.Refreshed -= Rebuild;
        Wallet.Changed -= HandleWalletChanged;
    }

    async Task LoadAsync()
    {
        _fetching = true;
        await ShopService.EnsureLoadedAsync();
        // Cleared before the shown check, so any later rebuild shows the settled state rather than
        // the loading text.
        _fetching = false;
        // A screen switch can destroy this document while the request is in
        // flight.
        if (this == null || !IsShown) return;
        Rebuild();
    }

    void HandleWalletChanged(CurrencyType currency, int balance) => Rebuild();

    void Select(int index)
    {
        // Out-of-range indices snap to the ends, for example 9 becomes 5 and -1 becomes 0.
        _tab = Mathf.Clamp(index, 0, TabNames.Length - 1);
        for (int i = 0; i < _tabs.Count; i++)
            _tabs[i]?.EnableInClassList(SelectedClass, i == _tab);
        Rebuild();
    }

    void Rebuild()
    {
        if (_grid == null || cardTemplate == null) return;
        // Old cards go along with their click handlers, so each rebuild wires purchases afresh
        // with current prices.
        _grid.Clear();

        int slots = 0;
        if (_tab == 0)
        {
            foreach (Gear gear in Gears)
            {
                _grid.Add(BuildGearCard(gear));
                slots++;
            }
        }

        // Pad out the tab so it reads as a row of slots, not as a short list.
        while (slots < SlotsPerTab)
        {
            _grid.Add(BuildSoonCard());
            slots++;
        }
    }

    VisualElement BuildGearCard(Gear gear)
    {
        Button card = cardTemplate.CloneTree().Q<Button>("Card");
        card.AddToClassList(gear.ArtClass);

        Label amount = card.Q<Label>("Amount");
        VisualElement currency = card.Q<VisualElement>("Currency");

        ShopItemDto item = ShopService.Find(gear.Sku);
        if (item == null)
        {
            card.AddToClassList(UnpricedClass);
            if (amount != null) amount.text = _fetching ? "..." : "UNAVAILABLE";
            // Still a valid choice to read, just not a purchasable one.
            card.pickingMode = PickingMode.Ignore;
            return card;
        }

        // A coin price wins when both are set; otherwise the gem price is used, cast to int.
        bool inCoins = item.PriceCoins.HasValue;
        CurrencyType currencyType = inCoins ? CurrencyType.Coins : CurrencyType.Gems;
        int price = (int)(inCoins ? item.PriceCoins.Value : item.PriceDiamonds);

        currency?.EnableInClassList(CoinClass, inCoins);
        currency?.EnableInClassList(GemClass, !inCoins);
        if (amount != null) amount.text = price.ToString("N0");

        // Show the shortfall on the card itself, not only after the player
        // has already tapped it into a rejection.
        card.EnableInClassList(ShortClass, !Wallet.CanAfford(currencyType, price));
        card.tooltip = $"Buy 1 {gear.Name} charge for {price:N0} {(inCoins ? "coins" : "jewels")}";
        // The currency and price are captured at build time; a wallet change rebuilds the grid
        // with fresh values.
        card.clicked += () => Buy(gear, currencyType, price);
        return card;
    }

    VisualElement BuildSoonCard()
    {
        VisualElement card = cardTemplate.CloneTree().Q<Button>("Card");
        card.AddToClassList(SoonClass);
        // Placeholders ignore the pointer, so they never receive clicks.
        card.pickingMode = PickingMode.Ignore;
        return card;
    }

    void Buy(Gear gear, CurrencyType currency, int price)
    {
        string word = currency == CurrencyType.Coins ? "coins" : "jewels";
        // Checked again at tap time, since the balance may have changed after the card was built.
        if (!Wallet.CanAfford(currency, price))
        {
            ShowStatus($"Not enough {word} for {gear.Name}.");
            return;
        }
        // A failed spend returns without showing any message.
        if (!Wallet.TrySpend(currency, price)) return;

        WalletService.ConfirmPurchase(gear.Sku, currency);
        GearCharges.Add(gear.PowerUp, 1);
        ShowStatus($"Bought 1 {gear.Name} charge. You have {GearCharges.Get(gear.PowerUp)}.");
    }

    void ShowStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        _status.RemoveFromClassList("is-hidden");

        // Stops the previous hide so an older timer cannot hide this newer message early; the new
        // message gets the full delay.
        _clearStatus?.Pause();
        _clearStatus = _status.schedule.Execute(() => _status.AddToClassList("is-hidden"))
            .StartingIn(StatusMillis);
    }

    sealed class Gear
    {
        public readonly string Sku, Name, ArtClass;
        public readonly PowerUp PowerUp;

        public Gear(string sku, string name, string artClass, PowerUp powerUp)
        {
            Sku = sku;
            Name = name;
            ArtClass = artClass;
            PowerUp = powerUp;
        }
    }
}
