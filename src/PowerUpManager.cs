/// <summary>Takes the power-ups the player picks up on the map: each adds a charge of its power-up.</summary>
public class PowerUpManager : Singleton<PowerUpManager>
{
    public void Add(CustomizablePowerUp powerUp)
    {
        if (powerUp != null) GearCharges.Add(powerUp.powerUp, 1);
    }
}
