/// <summary>What a <see cref="NavButton"/> does with its target when clicked.</summary>
public enum NavKind
{
    Screen,
    Tab,
    Popup,
    ClosePopup,
    Back,
    Scene,
}
