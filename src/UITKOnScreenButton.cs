using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

/// <summary>
/// Sends 1 to an input-system button control while a UITK element is pressed,
/// and 0 when it is released.
/// </summary>
public class UITKOnScreenButton : UITKOnScreenControl
{
    [InputControl(layout = "Button")]
    [SerializeField] private string m_ControlPath;

    protected override string controlPathInternal
    {
        get => m_ControlPath;
        set => m_ControlPath = value;
    }

    /// <summary>
    /// The press position is ignored; a button only reports pressed.
    /// </summary>
    protected override void Press(Vector2 local) => SendValueToControl(1f);

    protected override void Released() => SendValueToControl(0f);
}
