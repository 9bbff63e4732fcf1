// Stand-in for Cinemachine's Input System reader: a controller's axis reads its input action (the X or Y of a Vector2 action).
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.Cinemachine
{
    public partial class CinemachineInputAxisController
    {
        public partial class Reader
        {
            public InputActionReference InputAction;

            partial void ReadInput(AxisHint hint, ref float value)
            {
                var action = InputAction != null ? InputAction.action : null;
                if (action == null) return;
                // The controller enables the actions it reads, as Cinemachine's AutoEnableInputs does.
                if (!action.enabled) action.Enable();
                if (action.expectedControlType == "Vector2")
                {
                    var v = action.ReadValue<Vector2>();
                    value = hint == AxisHint.Y ? v.y : v.x;
                }
                else value = action.ReadValue<float>();
            }
        }
    }
}
