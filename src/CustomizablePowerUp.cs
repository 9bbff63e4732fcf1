using UnityEngine;

/// <summary>A power-up pickup placed on the map; its <see cref="TakeablePowerUp"/> child carries the trigger.</summary>
public class CustomizablePowerUp : MonoBehaviour
{
    [Tooltip("The power-up a pickup adds a charge of.")]
    public PowerUp powerUp;

    [Tooltip("Played where the pickup was taken.")]
    public AudioClip pickUpSound;
}
