using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.UIElements;

/// <summary>
/// A thumbstick drawn in UI Toolkit. It answers the touches that land inside its own
/// element. See <see cref="UITKOnScreenControl"/>.
///
/// The element it follows holds a 'MoveBase', which moves to the thumb, holding a
/// 'MoveKnob' that the thumb drags. The value is the knob's offset from the centre of
/// the base, scaled by the movement range. Sideways and towards the top of the screen
/// are positive.
///
/// The control path is limited to a 'Vector2' control.
/// </summary>
public class UITKOnScreenStick : UITKOnScreenControl
{
    [InputControl(layout = "Vector2")]
    [SerializeField] string m_ControlPath = "<Joystick>/stick";

    [Tooltip("The ring that moves to the thumb. A direct child of the touch zone.")]
    [SerializeField] string baseName = "MoveBase";

    [Tooltip("The part that follows the thumb. A child of the base.")]
    [SerializeField] string knobName = "MoveKnob";

    [Tooltip("How far the knob travels from the centre for full deflection, in design pixels.")]
    [SerializeField] float movementRange = 70f;

    [SerializeField] bool floating = true;

    VisualElement _zone;
    VisualElement _base;
    VisualElement _knob;

    /// <summary>Where the thumb went down, which is the centre of the deflection while floating.</summary>
    Vector2 _centre;

    /// <summary>
    /// The Input System reads and writes the bound control path through this property.
    /// </summary>
    protected override string controlPathInternal
    {
        get => m_ControlPath;
        set => m_ControlPath = value;
    }

    protected override void OnBound(VisualElement element)
    {
        _zone = element;
        _base = element.Q(baseName);
        _knob = element.Q(knobName);
    }

    protected override void Press(Vector2 local)
    {
        // Without the base there is nothing to centre around, so the touch itself is
        // the centre.
        if (_base == null)
        {
            _centre = local;
        }
        else
        {
            // The base's laid-out centre, where it sits with no translate. The press moves it by
            // the difference from there.
            Vector2 resting = _base.layout.center;

            if (floating)
            {
                Vector2 half = _base.layout.size * 0.5f;
                Vector2 bounds = _zone.layout.size;
                // Keeps the whole base inside the zone. With a 100 wide base in a 400 wide zone, x
                // is held to 50..350. When the zone is narrower than the base, Max pins the centre
                // at half the base.
                _centre = new Vector2(
                    Mathf.Clamp(local.x, half.x, Mathf.Max(half.x, bounds.x - half.x)),
                    Mathf.Clamp(local.y, half.y, Mathf.Max(half.y, bounds.y - half.y)));
                _base.style.translate = new Translate(_centre.x - resting.x, _centre.y - resting.y);
            }
            else
            {
                _centre = resting;
            }
        }

        // Applies the first offset at once, so a touch away from the centre deflects the stick on
        // the press without waiting for a move.
        Drag(local);
    }

    protected override void Drag(Vector2 local)
    {
        // Caps the offset at movementRange. A thumb 140 px right of centre with range 70 gives a
        // knob at 70 and a value of 1. movementRange must not be zero, or the value divides by
        // zero.
        Vector2 offset = Vector2.ClampMagnitude(local - _centre, movementRange);

        if (_knob != null)
            _knob.style.translate = new Translate(offset.x, offset.y);

        // UI Toolkit measures y down from the top of the element, the rest of the game
        // measures it up from the bottom, so the sign is the one thing flipped here.
        SendValueToControl(new Vector2(offset.x, -offset.y) / movementRange);
    }

    protected override void Released()
    {
        // Both parts are allowed to have gone. A zone taken away from under a held
        // gesture takes them with it.
        if (_knob != null && _knob.panel != null)
            _knob.style.translate = new Translate(0f, 0f);

        if (_base != null && _base.panel != null)
            _base.style.translate = new Translate(0f, 0f);

        SendValueToControl(Vector2.zero);
    }
}
