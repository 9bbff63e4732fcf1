using UnityEngine.UIElements;

/// <summary>
/// A screen that is deliberately not finished. Name and header come from the UXML, so
/// one instance of this script serves every placeholder.
/// </summary>
public class PlaceholderScreen : UITKScreen
{
    /// <summary>
    /// Nothing to bind; all content lives in the UXML.
    /// </summary>
    protected override void OnBind(VisualElement root)
    {
    }
}
