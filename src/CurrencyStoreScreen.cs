using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Top-up screen, UIToolkit.
///
/// Lists jewel packs and announces what was picked. The screen is
/// selection-only: it never touches a wallet, it only raises
/// <see cref="PackChosen"/> for whoever buys.
///
/// One card <b>Template</b> is stamped per pack; a pack's <b>style</b> names
/// its tier and is both the extra card class (js-card--titan glows gold) and
/// the extra class on its painted pile (the store's own pile class plus the
/// style), so the pile art is picked in the stylesheet, not in code.
/// </summary>
/// <remarks>
/// Abstract: each store supplies its own pack table and pile class. This base
/// owns what they share: a pack is a tier, the amount it buys and what it
/// costs; showing a pack; and the balances.
/// </remarks>
public abstract class CurrencyStoreScreen : UITKScreen
{
    [SerializeField] VisualTreeAsset cardTemplate;
    [Tooltip("Left to right, top to bottom. The ladder the piles illustrate.")]
    [SerializeField] Pack[] packs;

    VisualElement _grid;
    Label _jewelBalance;
    Label _coinBalance;

    /// <summary>
    /// Fired when a pack is chosen; subscribe to buy. Nothing here touches a
    /// wallet.
    /// </summary>
    public event Action<Pack> PackChosen;

    /// <summary>
    /// This store's starter pack table, used by Reset() and whenever no packs
    /// are set.
    /// </summary>
    protected abstract Pack[] DefaultPacks();

    /// <summary>
    /// The class every pile name is built from: the store's own pile class
    /// plus the pack's style.
    /// </summary>
    protected abstract string PileArtClassPrefix { get; }

    /// <summary>
    /// Unity calls this when the component is first added or reset in the Inspector, so a new store
    /// starts with its own ladder.
    /// </summary>
    void Reset()
    {
        packs = DefaultPacks();
    }

    protected override void OnBind(VisualElement root)
    {
        _grid = root.Q<VisualElement>("Grid");
        _jewelBalance = root.Q<Label>("JewelBalance");
        _coinBalance = root.Q<Label>("CoinBalance");

        var back = root.Q<Button>("Back");
        if (back != null)
        {
            back.clicked += () =>
            {
                if (Router != null && Router.CanClick)
                    Router.Back();
            };
        }

        // Without a grid or template there is nothing to stamp into, so the cards are skipped but
        // Back stays wired.
        if (_grid == null || cardTemplate == null)
            return;
        // Clearing first keeps a second bind from stacking a second set of cards on the first.
        _grid.Clear();
        foreach (var pack in packs ?? DefaultPacks())
            _grid.Add(BuildCard(pack));
    }

    public override void OnShown()
    {
        // Subscribed on show and removed on hide, so a hidden screen never redraws and the
        // handlers are added once per showing.
        Wallet.Changed += HandleBalanceChanged;
        WalletService.Refreshed += ShowBalances;
        // Drawn now as well, since neither event may fire while the screen is up.
        ShowBalances();
    }

    public override void OnHidden()
    {
        Wallet.Changed -= HandleBalanceChanged;
        WalletService.Refreshed -= ShowBalances;
    }

    /// <summary>
    /// The changed currency and its new balance are ignored; both labels are redrawn from the
    /// wallet.
    /// </summary>
    void HandleBalanceChanged(CurrencyType currency, int balance)
    {
        ShowBalances();
    }

    void ShowBalances()
    {
        if (_jewelBalance != null)
            _jewelBalance.text = Wallet.Get(CurrencyType.Gems).ToString("N0");
        if (_coinBalance != null)
            _coinBalance.text = Wallet.Coins.ToString("N0");
    }

    VisualElement BuildCard(Pack pack)
    {
        // The template's root is a TemplateContainer, so the card Button is queried out of it and
        // added on its own.
        var card = cardTemplate.CloneTree().Q<Button>("Card");
        // Card art comes from the style classes: js-card--<style> on the card,
        // the pile class plus the style on the pile.
        card.AddToClassList("js-card--" + pack.style);
        card.Q<VisualElement>("PileArt").AddToClassList(PileArtClassPrefix + pack.style);
        card.Q<Label>("Tier").text = pack.tier;
        card.Q<Label>("Amount").text = pack.amount;
        card.Q<Label>("Price").text = pack.price;

        var bonus = card.Q<Label>("Bonus");
        bonus.text = pack.bonus;
        // The text is set even when empty; the is-hidden class decides whether the pill shows.
        bonus.EnableInClassList("is-hidden", string.IsNullOrEmpty(pack.bonus));

        card.Q<Label>("Ribbon").EnableInClassList("is-hidden", !pack.popular);

        card.tooltip = "Buy " + pack.amount + " for " + pack.price;
        // The closure holds this pack, so each card reports its own row.
        card.clicked += () => PackChosen?.Invoke(pack);
        return card;
    }

    [Serializable]
    public class Pack
    {
        public bool popular;
        public string tier = "STARTER";
        public string amount = "10 JEWELS";
        public string price = "AED 20";
        [Tooltip("Empty hides the bonus pill.")]
        public string bonus = "";
        [Tooltip("Tier style: the card takes js-card--<style> (titan glows gold) and the pile takes the store's own pile class plus <style>.")]
        public string style = "starter";
    }
}
