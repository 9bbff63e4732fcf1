using UnityEngine;

/// <summary>Small RectTransform conveniences shared by the kit's scenes.</summary>
public static class UIRectUtil
{
    /// <summary>
    /// Moves a RectTransform's pivot to the centre without moving it on screen, so that scale
    /// and slide animations work around the middle. Run before anything snapshots its
    /// anchoredPosition.
    /// </summary>
    public static void CentrePivot(RectTransform rt)
    {
        if (rt == null) return;
        var centre = new Vector2(0.5f, 0.5f);
        // Already centred: nothing to do, and offsets stay untouched.
        if (rt.pivot == centre) return;

        // Pinning offsetMin/Max across the pivot change keeps the rect exactly where it was.
        var offsetMin = rt.offsetMin;
        var offsetMax = rt.offsetMax;
        rt.pivot = centre;
        // Setting the pivot shifts the rect; writing the saved offsets back moves it to its old
        // place.
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
    }
}
