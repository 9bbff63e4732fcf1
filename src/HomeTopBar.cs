using UnityEngine.UIElements;

/// <summary>
/// The bar on every secondary screen: the coin and jewel balances, the player's level, and which
/// navigation tab is selected. Hidden on screens that do not ask for it.
/// </summary>
public class HomeTopBar
{
    const string HiddenClass = "topbar--hidden";
    const string SelectedClass = "is-selected";

    readonly UITKScreenRouter _router;

    VisualElement _root;

    Label _coins, _jewels, _level;

    UserDto _user;

    public HomeTopBar(UITKScreenRouter router)
    {
        _router = router;
        // The router subscription is never removed; a new top bar is made on each document build.
        if (_router != null) _router.CurrentChanged += HandleCurrentChanged;
    }

    public void Bind(VisualElement root)
    {
        _root = root;
        if (_root == null) return;

        _coins  = _root.Q<Label>("CoinBalance");
        _jewels = _root.Q<Label>("JewelBalance");
        _level  = _root.Q<Label>("Level");

        // Removing before adding keeps one subscription per handler however many times Bind runs.
        Wallet.Changed            -= HandleBalanceChanged;
        Wallet.Changed            += HandleBalanceChanged;
        WalletService.Refreshed   -= HandleWalletRefreshed;
        WalletService.Refreshed   += HandleWalletRefreshed;
        ProfileService.Updated    -= HandleProfile;
        ProfileService.Updated    += HandleProfile;

        // Fill everything once now, since the events only fire on later changes.
        HandleWalletRefreshed();
        HandleProfile(null);
        HandleCurrentChanged(_router?.Current);
    }

    /// <summary>
    /// Either currency changing redraws both labels from the wallet, so the changed balance passed
    /// in is not needed.
    /// </summary>
    void HandleBalanceChanged(CurrencyType currency, int balance) => HandleWalletRefreshed();

    void HandleWalletRefreshed()
    {
        if (_coins  != null) _coins.text  = Wallet.Coins.ToString("N0");
        if (_jewels != null) _jewels.text = Wallet.Get(CurrencyType.Gems).ToString("N0");
    }

    // The level shown is the one on the last profile received; it is not recomputed from xp.
    void HandleProfile(UserDto user)
    {
        // A null profile keeps the last one, which is how Bind redraws without a new profile.
        if (user != null) _user = user;
        // With no profile or progression yet the level shows as 1.
        int level = _user?.Progression != null ? _user.Progression.Level : 1;
        if (_level != null) _level.text = level.ToString();
    }

    void HandleCurrentChanged(UITKScreen screen)
    {
        if (_root == null) return;

        _root.EnableInClassList(HiddenClass,
            screen == null || !screen.ShowsTopBar);

        string current = screen != null ? screen.ScreenName : null;
        _root.Query<NavButton>().ForEach(tab =>
            tab.EnableInClassList(SelectedClass,
                tab.kind == NavKind.Tab && tab.target == current));
    }
}
