using System;
using UnityEngine;

/// <summary>
/// Remaining uses per gear, stored in PlayerPrefs on the device.
///
/// A gear with no stored value gets <see cref="DefaultCharges"/>.
/// </summary>
public static class GearCharges
{
    /// <summary>
    /// Stored per device, so every new install or cleared PlayerPrefs starts each gear at 10.
    /// </summary>
    public const int DefaultCharges = 10;
    const string KeyPrefix = "GearCharge_";

    /// <summary>Fired whenever a gear's count changes, with the gear and its new total.</summary>
    public static event Action<PowerUp, int> Changed;

    /// <summary>
    /// Key uses the enum name, so renaming a PowerUp member orphans its saved count and it falls
    /// back to the default.
    /// </summary>
    public static string Key(PowerUp powerUp) => KeyPrefix + powerUp;

    public static int Get(PowerUp powerUp)
    {
        string key = Key(powerUp);
        // Reading an unseen gear writes the default and saves, without raising Changed.
        if (!PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.SetInt(key, DefaultCharges);
            PlayerPrefs.Save();
        }
        return PlayerPrefs.GetInt(key, DefaultCharges);
    }

    /// <summary>Sets a count outright (clamped at 0) and saves.</summary>
    public static void Set(PowerUp powerUp, int value)
    {
        // Negative values are stored as 0, so Add with a large negative amount empties the gear
        // rather than going below zero.
        value = Mathf.Max(0, value);
        PlayerPrefs.SetInt(Key(powerUp), value);
        PlayerPrefs.Save();
        Changed?.Invoke(powerUp, value);
    }

    public static void Add(PowerUp powerUp, int amount) => Set(powerUp, Get(powerUp) + amount);

    public static bool Has(PowerUp powerUp) => Get(powerUp) > 0;

    /// <summary>Uses one charge. Returns false - and spends nothing - when there are none left.</summary>
    public static bool TrySpend(PowerUp powerUp)
    {
        int have = Get(powerUp);
        if (have <= 0) return false;
        Set(powerUp, have - 1);
        return true;
    }

    /// <summary>Refills every gear to the default.</summary>
    public static void ResetAll()
    {
        foreach (PowerUp powerUp in Enum.GetValues(typeof(PowerUp)))
            Set(powerUp, DefaultCharges);
    }
}
