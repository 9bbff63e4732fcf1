using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Coarse device tiering for the UITK menus: low-end devices get a USS class on the
/// document root so stylesheets can switch off expensive effects such as drop shadows.
/// </summary>
public static class UITKQuality
{
    /// <summary>USS class set on the root of a document on a low-end device.</summary>
    public const string LowClass = "q-low";

    /// <summary>
    /// Heuristic from graphics memory and core count, no vendor lists. Cheap and good
    /// enough for a styling decision - this is not a benchmark.
    /// </summary>
    public static bool IsLowEnd =>
        (SystemInfo.graphicsMemorySize > 0 && SystemInfo.graphicsMemorySize < 2048)
        || SystemInfo.processorCount <= 4;

    /// <summary>Toggles <see cref="LowClass"/> on a document's root.</summary>
    public static void Apply(VisualElement root)
    {
        if (root == null) return;
        // EnableInClassList also removes the class when false, so calling again is harmless.
        root.EnableInClassList(LowClass, IsLowEnd);
    }
}
