using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// <b>Builds a screen's element by instantiating a <see cref="UITKScreen.Template"/></b>, so a
/// screen doesn't have to live in the document up front.
/// </summary>
public static class UITKTemplates
{
    /// <summary>
    /// Builds <paramref name="screen"/>'s <see cref="UITKScreen.Template"/> under
    /// <paramref name="layer"/> and hands screen over the element that will live on. No-ops on a
    /// screen with no template or one already built.
    /// </summary>
    public static VisualElement Materialise(UITKScreen screen, VisualElement layer)
    {
        if (screen == null) return null;
        // Already built: the existing Root is returned, so calling twice never clones twice.
        if (screen.Root != null) return screen.Root;
        if (screen.Template == null || layer == null) return null;

        var live = Instantiate(screen.Template, layer, screen.ScreenName);
        if (live == null) return null;

        // The element carries the screen's name and the class the kit stacks its pages with.
        live.name = screen.ScreenName;
        live.AddToClassList("screen");

        // Attach hands the element to the screen, so later Build calls see a Root.
        screen.Attach(live);
        return live;
    }

    /// <summary>
    /// Instantiates a kit template under <paramref name="parent"/> and hands back its root
    /// element. <c>null</c> when the template or the element's missing, so a missing template
    /// degrades to a blank page rather than an exception.
    /// </summary>
    public static VisualElement Instantiate(VisualTreeAsset template, VisualElement parent, string elementName)
    {
        if (template == null || parent == null) return null;

        var clone = template.CloneTree();
        // The clone's first child is the content root; a clone without children is searched
        // for <paramref name="elementName"/> instead.
        var live = clone.childCount > 0 ? clone[0] : clone.Q<VisualElement>(elementName);
        if (live == null)
        {
            Debug.LogWarning($"UITKTemplates: '{template.name}' contains no element called '{elementName}'.");
            return null;
        }

        // The clone's own style sheets travel with the element into the document.
        for (int i = 0; i < clone.styleSheets.count; i++) live.styleSheets.Add(clone.styleSheets[i]);

        // The element is detached from the clone's container before joining parent, so the
        // container itself is discarded.
        live.RemoveFromHierarchy();
        parent.Add(live);
        return live;
    }
}
