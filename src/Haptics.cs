using UnityEngine;

/// <summary>How strongly a haptic pulse is felt; the settings screen's segments in order, from off.</summary>
public enum HapticIntensity
{
    Off,
    Low,
    High,
}

/// <summary>The kinds of haptic pulse the UI asks for.</summary>
public enum HapticImpact
{
    Selection,
    Medium,
}

/// <summary>Plays a haptic pulse on the device unless the player turned haptics off.</summary>
public static class Haptics
{
    public static void Play(HapticImpact impact)
    {
        if (GameSettings.HapticIntensity == HapticIntensity.Off) return;
        Handheld.Vibrate();
    }
}
