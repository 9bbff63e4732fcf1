/// <summary>The currencies a <see cref="Wallet"/> holds.</summary>
public enum CurrencyType
{
    Coins,
    Gems,
    Tickets,
}
