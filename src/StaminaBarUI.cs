using System;
using UnityEngine;

/// <summary>The stamina bar's feed: PlayerController reports the current stamina through it.</summary>
public class StaminaBarUI : MonoBehaviour
{
    public static Action<float> OnStaminaUIChange;
}
