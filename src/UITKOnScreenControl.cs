using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.OnScreen;
using UnityEngine.UIElements;

/// <summary>
/// Turns a <see cref="VisualElement"/> of the HUD into an on-screen control. It answers
/// the touches that land on the element, captures the pointer for the length of the
/// gesture and marks the element pressed while it is held.
///
/// Derived classes turn the gesture into a value for their control.
///
/// The element is found by name when the control is bound, so two controls should not
/// share a name.
/// </summary>
public abstract class UITKOnScreenControl : OnScreenControl
{
    public const string PressedClass = "is-pressed";

    const int NoPointer = -1;

    [Tooltip("Name of the element in the HUD that takes the touches.")]
    [SerializeField] string elementName;

    /// <summary>
    /// Holds the id of the one pointer that owns the gesture, or NoPointer when nothing is held.
    /// IsHeld and every pointer handler key off it.
    /// </summary>
    int _pointerId = NoPointer;

    /// <summary>The element, once bound, so derived classes can move the parts inside it.</summary>
    protected VisualElement Element { get; private set; }

    protected bool IsHeld => _pointerId != NoPointer;

    /// <summary>Points the control at a different element of the given tree.</summary>
    public void Bind(VisualElement root)
    {
        // Unbinding first releases any held gesture and drops the old callbacks, so binding twice
        // never registers the handlers twice.
        Unbind();

        Element = root?.Q(elementName);
        if (Element == null)
        {
            Debug.LogWarning($"{GetType().Name}: no element called '{elementName}' in the HUD.", this);
            return;
        }

        Element.RegisterCallback<PointerDownEvent>(OnPointerDown);
        Element.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        Element.RegisterCallback<PointerUpEvent>(OnPointerUp);
        Element.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
        Element.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        OnBound(Element);
    }

    /// <summary>Stops answering on the current element, so the same script can be rebound.</summary>
    public void Unbind()
    {
        Release();
        if (Element == null)
            return;

        Element.UnregisterCallback<PointerDownEvent>(OnPointerDown);
        Element.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
        Element.UnregisterCallback<PointerUpEvent>(OnPointerUp);
        Element.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
        Element.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        Element = null;
    }

    protected override void OnDisable()
    {
        // Losing the gesture without a press-up is how a switched-off control snaps
        // a stick back and drops a button.
        Release();
        base.OnDisable();
    }

    /// <summary>Hook for a derived class to find the parts of the element it will drive.</summary>
    protected virtual void OnBound(VisualElement element) { }

    /// <summary>The gesture has started and the pointer is captured.</summary>
    protected abstract void Press(Vector2 local);

    /// <summary>Moves while the pointer is held. Ignored by controls that do not follow one.</summary>
    protected virtual void Drag(Vector2 local) { }

    /// <summary>The gesture no longer exists: the thumb went up, or control was taken away.</summary>
    protected abstract void Released();

    void OnPointerDown(PointerDownEvent evt)
    {
        // A second finger does nothing here, and leaves the first one alone.
        if (!isActiveAndEnabled || IsHeld)
            return;

        _pointerId = evt.pointerId;
        // Capturing keeps move and up events arriving at this element after the thumb slides off
        // it, so a drag past the edge still steers.
        PointerCaptureHelper.CapturePointer(Element, evt.pointerId);
        Element.AddToClassList(PressedClass);

        Press(Element.WorldToLocal(evt.position));
        // Stops the touch reaching elements behind the control.
        evt.StopPropagation();
    }

    void OnPointerMove(PointerMoveEvent evt)
    {
        // Moves from other fingers, or any move while nothing is held (NoPointer never matches a
        // real id), are dropped.
        if (evt.pointerId != _pointerId)
            return;

        Drag(Element.WorldToLocal(evt.position));
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        if (evt.pointerId == _pointerId)
            Release();
    }

    void OnPointerCancel(PointerCancelEvent evt)
    {
        if (evt.pointerId == _pointerId)
            Release();
    }

    // Anything else that takes the capture away ends the gesture.
    void OnCaptureOut(PointerCaptureOutEvent evt) => Release();

    void Release()
    {
        if (!IsHeld)
            return;

        // The id is cleared before the capture is released, so the capture-out event this raises
        // re-enters Release and finds nothing held.
        int pointer = _pointerId;
        _pointerId = NoPointer;

        // A detached element has no panel to release the capture from or restyle, but Released
        // still runs so the value is reset.
        if (Element != null && Element.panel != null)
        {
            Element.RemoveFromClassList(PressedClass);
            if (PointerCaptureHelper.HasPointerCapture(Element, pointer))
                PointerCaptureHelper.ReleasePointer(Element, pointer);
        }

        Released();
    }
}
