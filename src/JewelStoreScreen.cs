/*
 * Gives the shared currency store its jewel art class prefix and six default packs. HomeUI sees
 * the current screen is this type and prefixes each chosen pack's style with "diamonds_" to form
 * the purchase SKU.
 */
using UnityEngine.UIElements;

/// <summary>
/// The same store as the coin one, selling jewels instead of coins.
/// </summary>
public class JewelStoreScreen : CurrencyStoreScreen
{
    protected override string PileArtClassPrefix => "js-pile-art--";

    protected override Pack[] DefaultPacks()
    {
        // Only style reaches the purchase, e.g. "gold" becomes "diamonds_gold"; tier, amount and
        // price are display text, and amount also goes into the success message.
        return new[]
        {
            new Pack { tier = "STARTER",  amount = "10 JEWELS" ,  price = "AED 20", style = "starter"  },
            new Pack { tier = "BRONZE",  amount = "25 JEWELS" ,  price = "AED 45", style = "bronze"  },
            new Pack { tier = "SILVER" ,  amount = "50 JEWELS" ,  price = "AED 85", style = "silver",   popular = true },
            new Pack { tier = "GOLD", amount = "100 JEWELS" ,  price = "AED 150", style = "gold" , popular = true  },
            new Pack { tier = "PLATINUM",  amount = "250 JEWELS" ,  price = "AED 300", style = "platinum", bonus = "+15 BONUS"  },
            new Pack { tier = "TITAN",  amount = "500 JEWELS" ,  price = "AED 500", style = "titan", bonus = "+50 BONUS"  },
        };
    }
}
