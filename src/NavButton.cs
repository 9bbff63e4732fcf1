using UnityEngine.UIElements;

/// <summary>
/// One of the tabs - and, because a leaf is just a Button with a target, a
/// full-screen button with a target too (PLAY on home).
///
/// The variant is an enum on the element, not a bare string.
/// </summary>
[UxmlElement]
public partial class NavButton : Button
{
    /// <summary>
    /// The screen name this button routes to. Empty by default.
    /// </summary>
    [UxmlAttribute] public string target { get; set; } = string.Empty;
    [UxmlAttribute] public NavKind kind { get; set; }

    public NavButton()
    {
        // Every NavButton carries the shared base button class.
        AddToClassList("btn");
    }
}
