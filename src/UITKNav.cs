using System;
using UnityEngine.UIElements;

/// <summary>
/// The page-to-page wiring every UI Toolkit screen script repeated: find each
/// <see cref="NavButton"/>, listen for its click, then follow it.
/// </summary>
public static class UITKNav
{
    const string WiredClass = "nav-wired";

    public static void Wire(VisualElement root, Action<NavButton> follow)
    {
        if (root == null || follow == null) return;

        // Each button wired here is marked, so a second Wire on the same root adds no handler.
        root.Query<NavButton>().ForEach((NavButton nav) =>
        {
            // Double-wiring would follow a single click twice.
            if (nav.ClassListContains(WiredClass)) return;
            nav.AddToClassList(WiredClass);
            nav.clicked += () => follow(nav);
        });
    }
}
