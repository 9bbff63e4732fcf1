/// <summary>Entrance plays from the offset state to the rest state; ToTarget tweens to a target value.</summary>
public enum UITweenMode
{
    Entrance,
    ToTarget,
}
