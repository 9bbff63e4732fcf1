/// <summary>Something with a stamina pool.</summary>
public interface IStamina
{
    float CurrentStamina { get; }
    void SetStamina(float currentStamina);
}
