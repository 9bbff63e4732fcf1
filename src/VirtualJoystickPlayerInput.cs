/*
 * Turns pointer presses and drags on a UI element into left-stick input on a virtual Gamepad
 * device, which it adds on enable and removes on disable. Each pointer position is mapped into the
 * base rect's local space, clamped to movementRange pixels, scaled to a unit-radius vector and
 * passed through a radial dead zone. The result is stored in Value and also queued on the device's
 * stick. The device is paired with the PlayerInput's user from OnEnable or SetPlayerInput,
 * whichever runs once both exist.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Users;

public class VirtualJoystickPlayerInput : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [SerializeField] PlayerInput playerInput;
    [SerializeField] RectTransform knob;
       
    [Tooltip("How far (in pixels) the knob can move from center.")]
    [SerializeField] float movementRange = 75f;
    
    [Range(0f, 1f)]
    [SerializeField] float deadZone = 0.1f;
    
    public Vector2 Value { get; private set; }
    
    RectTransform baseRect;
    
    Vector2 knobStartPos;
    
    Gamepad virtualGamepad;
    
    
 #region MonoBehaviour Callbacks
 
    void Awake()
    {
        baseRect = (RectTransform)transform;
        
        if (knob != null)
            knobStartPos = knob.anchoredPosition;
    }

    void OnEnable()
    {
        virtualGamepad = InputSystem.AddDevice<Gamepad>("OnScreenJoystickGamepad");
        // Does nothing until a PlayerInput is known; SetPlayerInput repeats the pairing later.
        PairWithPlayer();
    }

    void OnDisable()
    {
        // Zeroing before removal also clears Value.
        Send(Vector2.zero);
        
        if (virtualGamepad != null)
        {
            InputSystem.RemoveDevice(virtualGamepad);
            virtualGamepad = null;
        }
    }
    #endregion
    
    
    
    /// <summary>Called once the owned player's PlayerInput exists.</summary>
    public void SetPlayerInput(PlayerInput input)
    {
        playerInput = input;
        PairWithPlayer();
    }

    void PairWithPlayer()
    {
        if (playerInput == null || virtualGamepad == null) return;

        InputUser.PerformPairingWithDevice(virtualGamepad, playerInput.user);

        // Without a current control scheme, the method stops after pairing.
        if (!string.IsNullOrEmpty(playerInput.currentControlScheme))
        {
            foreach (var scheme in playerInput.actions.controlSchemes)
            {
                if (!scheme.SupportsDevice(virtualGamepad)) continue;

                try
                {
                    playerInput.SwitchCurrentControlScheme(scheme.name, virtualGamepad);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"{name}: Could not switch control scheme: {e.Message}", this);
                }

                // Returns after the first matching scheme even if the switch threw, so the warning
                // below means only that no scheme matched.
                return;
            }

            Debug.LogWarning(
                $"{name}: No control scheme in '{playerInput.actions.name}' supports a Gamepad. " +
                $"Add Gamepad to your mobile/touch scheme (optional device is fine), or remove control schemes entirely.",
                this);
        }
    }

    #region Event Handlers

    public void OnPointerDown(PointerEventData eventData)
    {
        HandleInput(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        HandleInput(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (knob != null)
            knob.anchoredPosition = knobStartPos;

        Send(Vector2.zero);
    }
    #endregion

    void HandleInput(PointerEventData eventData)
    {
            
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            baseRect,
            eventData.position,
            eventData.pressEventCamera,
            out Vector2 localTouch
        );

        // With range 75, a local point of (150, 0) becomes (75, 0).
        Vector2 clampedTouch = Vector2.ClampMagnitude(localTouch, movementRange);

        if (knob != null)
            knob.anchoredPosition = knobStartPos + clampedTouch;

        // (75, 0) gives (1, 0); (30, 40) gives (0.4, 0.53).
        Vector2 normalized = clampedTouch / movementRange;

        // With deadZone 0.1, a 5-pixel offset (0.067) sends zero, while 7.5 pixels or more passes
        // through unscaled.
        if (normalized.magnitude < deadZone)
            normalized = Vector2.zero;

        Send(normalized);
    }

    void Send(Vector2 value)
    {
        Value = value;

        if (virtualGamepad == null) return;

        // Updates only the left stick's state; the input system applies it on its next update.
        InputSystem.QueueDeltaStateEvent(virtualGamepad.leftStick, value);
    }
}
