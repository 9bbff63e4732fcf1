/// <summary>
/// The coin store, as a sibling of <see cref="GemStoreScreen"/> rather than more rows bolted
/// onto a single store screen. <see cref="DefaultPacks"/> is the fallback pack list.
/// </summary>
public class CoinStoreScreen : CurrencyStoreScreen
{
    /// <summary>
    /// Class prefix for each pack's pile art, completed by the pack's style name.
    /// </summary>
    protected override string PileArtClassPrefix
    {
        // For example, the "gold" pack gets the class "cs-pile-art--gold".
        get { return "cs-pile-art--"; }
    }

    protected override Pack[] DefaultPacks()
    {
        // These amounts and prices are display strings only; nothing here parses them or credits
        // the wallet.
        return new Pack[]
        {
            new Pack { tier = "STARTER", amount = "1,000 COINS", price = "AED 20", style = "starter" },
            new Pack { tier = "BRONZE", amount = "2,500 COINS", price = "AED 45", style = "bronze" },
            new Pack { tier = "SILVER", amount = "5,500 COINS", price = "AED 85", style = "silver", popular = true },
            new Pack { tier = "GOLD", amount = "12,000 COINS", price = "AED 150", style = "gold", popular = true },
            new Pack { tier = "PLATINUM", amount = "25,000 COINS", price = "AED 300", style = "platinum", bonus = "+2,500 BONUS" },
            new Pack { tier = "TITAN", amount = "50,000 COINS", price = "AED 500", style = "titan", bonus = "+7,500 BONUS" },
        };
    }
}
