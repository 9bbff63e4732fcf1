/// <summary>A moving platform the player can ride; the ride camera reads whether the player is aboard.</summary>
public interface IRideablePlatform
{
    bool IsPlayerAboard { get; }
}
