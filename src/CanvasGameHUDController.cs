/// <summary>The in-game HUD's gem counter: gems picked up on the map go to the wallet's Gems balance.</summary>
public class CanvasGameHUDController
{
    public static CanvasGameHUDController Instance { get; } = new CanvasGameHUDController();

    public void AddGem(int amount) => Wallet.Add(CurrencyType.Gems, amount);
}
