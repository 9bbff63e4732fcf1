using System;

/// <summary>
/// What a popup is told when it is shown: a callback for when it closes.
/// </summary>
public class UITKPopupData
{
    /// <summary>Invoked once when the popup has finished hiding.</summary>
    public Action OnClose;

    public UITKPopupData() { }
    /// <summary>
    /// onClose may be null; Finish checks before calling it.
    /// </summary>
    public UITKPopupData(Action onClose) { OnClose = onClose; }
}
