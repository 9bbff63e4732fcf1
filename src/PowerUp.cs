/// <summary>The player's power-ups, in the order their timers and sync bits use.</summary>
public enum PowerUp
{
    Dash,
    Sticky,
    Cloak,
    Juice,
    DoubleJump,
}
