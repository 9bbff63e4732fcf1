/// <summary>
/// The climbing gear granted by <see cref="GearPickup"/> and used from the gear HUD's buttons.
/// Each gear is one of the player's power-ups: a grant adds a charge of it (<see cref="GearCharges"/>)
/// and a use activates it on the player, which spends the charge.
/// </summary>
public class ClimbingGearSystem
{
    public static ClimbingGearSystem Instance { get; } = new ClimbingGearSystem();

    public bool hasGlueGloves => GearCharges.Has(PowerUp.Sticky);
    public bool hasDoubleJumpShoes => GearCharges.Has(PowerUp.DoubleJump);
    public bool hasDash => GearCharges.Has(PowerUp.Dash);
    public bool hasInvisibleCloak => GearCharges.Has(PowerUp.Cloak);
    public bool hasStaminaJuice => GearCharges.Has(PowerUp.Juice);
    public int doubleJumpUsesLeft => GearCharges.Get(PowerUp.DoubleJump);

    /// <summary>Adds one charge of the named gear ("GlueGloves", "DoubleJump", "Dash", "InvisibleCloak", "StaminaJuice").</summary>
    public void GrantGear(string gear)
    {
        switch (gear)
        {
            case "GlueGloves": GearCharges.Add(PowerUp.Sticky, 1); break;
            case "DoubleJump": GearCharges.Add(PowerUp.DoubleJump, 1); break;
            case "Dash": GearCharges.Add(PowerUp.Dash, 1); break;
            case "InvisibleCloak": GearCharges.Add(PowerUp.Cloak, 1); break;
            case "StaminaJuice": GearCharges.Add(PowerUp.Juice, 1); break;
        }
    }

    public void UseGlueGloves() => Use(PowerUp.Sticky);
    public void UseDoubleJumpShoes() => Use(PowerUp.DoubleJump);
    public void UseDash() => Use(PowerUp.Dash);
    public void UseInvisibleCloak() => Use(PowerUp.Cloak);
    public void UseStaminaJuice() => Use(PowerUp.Juice);

    private static void Use(PowerUp powerUp)
    {
        var player = GameManager.Instance != null ? GameManager.Instance.MyPlayer : PlayerController.Local;
        if (player != null) player.ActivatePowerUp(powerUp);
    }
}
