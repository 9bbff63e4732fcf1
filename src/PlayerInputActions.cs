//------------------------------------------------------------------------------
// The class the Input System generates from the game's input actions asset: the CameraControls map
// (MouseZoom, the mouse wheel; GamepadZoom, the triggers as one axis) and typed access to it.
//------------------------------------------------------------------------------
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class @PlayerInputActions : IDisposable
{
    /// <summary>
    /// The asset is created by the constructor and owned by this instance; Dispose destroys it.
    /// </summary>
    public InputActionAsset asset { get; }

    public @PlayerInputActions()
    {
        // MouseZoom passes the mouse scroll through as a Vector2. GamepadZoom reads one axis from
        // a 1DAxis composite: the left trigger pulls it toward -1 and the right trigger toward +1.
        asset = InputActionAsset.FromJson(@"{
    ""name"": ""PlayerInputActions"",
    ""maps"": [
        {
            ""name"": ""CameraControls"",
            ""actions"": [
                { ""name"": ""MouseZoom"", ""type"": ""PassThrough"", ""expectedControlType"": ""Vector2"" },
                { ""name"": ""GamepadZoom"", ""type"": ""Value"", ""expectedControlType"": ""Axis"" }
            ],
            ""bindings"": [
                { ""path"": ""<Mouse>/scroll"", ""action"": ""MouseZoom"" },
                { ""name"": ""Triggers"", ""path"": ""1DAxis"", ""action"": ""GamepadZoom"", ""isComposite"": true },
                { ""name"": ""negative"", ""path"": ""<Gamepad>/leftTrigger"", ""action"": ""GamepadZoom"", ""isPartOfComposite"": true },
                { ""name"": ""positive"", ""path"": ""<Gamepad>/rightTrigger"", ""action"": ""GamepadZoom"", ""isPartOfComposite"": true }
            ]
        }
    ]
}");
        // throwIfNotFound makes a name that doesn't match the JSON fail here at construction,
        // rather than leaving a null action to fail later.
        m_CameraControls = asset.FindActionMap("CameraControls", throwIfNotFound: true);
        m_CameraControls_MouseZoom = m_CameraControls.FindAction("MouseZoom", throwIfNotFound: true);
        m_CameraControls_GamepadZoom = m_CameraControls.FindAction("GamepadZoom", throwIfNotFound: true);
    }

    public void Dispose()
    {
        // Destroys the asset, so no action of this instance may be used afterwards.
        UnityEngine.Object.Destroy(asset);
    }

    /// <summary>
    /// Enabling the asset enables every map in it. The actions report nothing until this is called.
    /// </summary>
    public void Enable() => asset.Enable();
    public void Disable() => asset.Disable();

    // CameraControls
    private readonly InputActionMap m_CameraControls;
    private readonly InputAction m_CameraControls_MouseZoom;
    private readonly InputAction m_CameraControls_GamepadZoom;

    /// <summary>
    /// Holds only a reference to the wrapper and reads its actions from it. A new copy is made on
    /// every access of CameraControls.
    /// </summary>
    public struct CameraControlsActions
    {
        private @PlayerInputActions m_Wrapper;
        public CameraControlsActions(@PlayerInputActions wrapper) { m_Wrapper = wrapper; }
        public InputAction @MouseZoom => m_Wrapper.m_CameraControls_MouseZoom;
        public InputAction @GamepadZoom => m_Wrapper.m_CameraControls_GamepadZoom;
    }

    public CameraControlsActions @CameraControls => new CameraControlsActions(this);
}
