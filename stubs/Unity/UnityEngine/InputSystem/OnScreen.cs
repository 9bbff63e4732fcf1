// Stand-in for UnityEngine.InputSystem.OnScreen.OnScreenControl and Layouts.InputControlAttribute: an on-screen control feeds a control of its own device (one per layout), so actions bound to that path fire.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Layouts
{
    /// <summary>Marks a field or property as naming a control of the given layout.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class InputControlAttribute : PropertyAttribute
    {
        public string layout { get; set; }
    }
}

namespace UnityEngine.InputSystem.OnScreen
{
    public abstract class OnScreenControl : MonoBehaviour
    {
        /// <summary>The on-screen devices, one per layout, with the controls that use each (the last one to go removes it).</summary>
        private static readonly List<(InputDevice device, List<OnScreenControl> users)> Devices = new List<(InputDevice, List<OnScreenControl>)>();

        [NonSerialized] private InputControl m_Control;

        /// <summary>The path of the control fed, e.g. "&lt;Gamepad&gt;/leftStick"; changing it while enabled moves to the new control.</summary>
        public string controlPath
        {
            get => controlPathInternal;
            set
            {
                controlPathInternal = value;
                if (!enabledSent) return;
                TeardownInputControl();
                SetupInputControl();
            }
        }

        protected abstract string controlPathInternal { get; set; }

        protected virtual void OnEnable() => SetupInputControl();

        protected virtual void OnDisable() => TeardownInputControl();

        private void TeardownInputControl()
        {
            if (m_Control == null) return;
            int i = Devices.FindIndex(d => d.device == m_Control.device);
            if (i >= 0)
            {
                var (device, users) = Devices[i];
                users.Remove(this);
                if (users.Count == 0)
                {
                    Devices.RemoveAt(i);
                    InputSystem.RemoveDevice(device);
                }
                else if (!Equals(m_Control.ReadValueAsObject(), m_Control.DefaultValue)) SentDefaultValueToControl();
            }
            m_Control = null;
        }

        private void SetupInputControl()
        {
            var path = controlPathInternal;
            if (string.IsNullOrEmpty(path) || m_Control != null) return;
            var layout = InputSystem.DeviceLayoutOf(path);
            if (layout == null)
            {
                Debug.LogError($"Cannot determine device layout to use based on control path '{path}' used in {GetType().Name} component", this);
                return;
            }
            int i = Devices.FindIndex(d => string.Equals(d.device.layout, layout, StringComparison.OrdinalIgnoreCase));
            InputDevice device;
            if (i >= 0) device = Devices[i].device;
            else
            {
                try { device = InputSystem.AddDevice(layout); }
                catch (Exception e)
                {
                    Debug.LogError($"Could not create device with layout '{layout}' used in '{GetType().Name}' component");
                    Debug.LogException(e);
                    return;
                }
            }
            m_Control = InputSystem.FindControl(device, path);
            if (m_Control == null)
            {
                Debug.LogError($"Cannot find control with path '{path}' on device of type '{layout}' referenced by component '{GetType().Name}'", this);
                if (i < 0) InputSystem.RemoveDevice(device);
                return;
            }
            if (i >= 0) Devices[i].users.Add(this);
            else Devices.Add((device, new List<OnScreenControl> { this }));
        }

        /// <summary>Queues the value for the control; it lands at the next input update (frame start), as Unity's queued event does.</summary>
        protected void SendValueToControl<TValue>(TValue value) where TValue : struct
        {
            if (m_Control == null) return;
            if (!(m_Control is InputControl<TValue>))
                throw new ArgumentException($"The control path {controlPath} yields a control of type {m_Control.GetType().Name} which is not an InputControl with value type {typeof(TValue).Name}", nameof(value));
            InputSystem.QueueWrite(m_Control, value);
        }

        protected void SentDefaultValueToControl()
        {
            if (m_Control != null) InputSystem.QueueWrite(m_Control, m_Control.DefaultValue);
        }

        internal static void ResetDevices() => Devices.Clear();
    }
}
