// Stand-in for UnityEngine.InputSystem.InputSystem: the devices, queued state events and the input update at each frame start (the host writes controls through InputHost).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.OnScreen;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDevice> Devices = new List<InputDevice>();
        private static readonly List<(InputControl control, object value)> Queue = new List<(InputControl, object)>();
        private static readonly List<InputControl> ToReset = new List<InputControl>();
        /// <summary>
        /// Only these six layout names resolve here, so AddDevice with any other layout name
        /// throws. Unity also registers layouts such as Pen, which it can add.
        /// </summary>
        private static readonly Dictionary<string, Type> Layouts = new[] { typeof(Keyboard), typeof(Mouse), typeof(Pointer), typeof(Touchscreen), typeof(Gamepad), typeof(Joystick) }
            .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        private static bool _inUpdate;

        /// <summary>The input update of the current frame (one per Engine.Step, at its start).</summary>
        internal static int s_Update;

        /// <summary>The update a change belongs to: input arriving between frames counts for the next one, as Unity's queued events do.</summary>
        internal static int Stamp => _inUpdate ? s_Update : s_Update + 1;

#pragma warning disable CA2255 // the engine's parts register their frame hooks when the assembly loads
        [ModuleInitializer]
        internal static void Register()
        {
            Engine.AddHook(Engine.Phase.FrameStart, -1000, Update);
            Engine.AddReset(Reset);
            AddDefaultDevices();
        }
#pragma warning restore CA2255

        /// <summary>A desktop player: a keyboard and a mouse are plugged in; gamepads and touchscreens only when added.</summary>
        private static void AddDefaultDevices()
        {
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        private static void Reset()
        {
            var old = Devices.ToArray();
            Devices.Clear(); Queue.Clear(); ToReset.Clear();
            foreach (var d in old) { d.m_Added = false; d.OnRemoved(); }
            s_Update = 0; _inUpdate = false;
            InputAction.ResetAll();
            OnScreenControl.ResetDevices();
            Touch.ResetAll();
            InputUser.ResetAll();
            InputHost.ResetState();
            AddDefaultDevices();
        }

        // ── Devices ──

        public static ReadOnlyArray<InputDevice> devices => Devices.ToArray();

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice => (TDevice)AddDevice(typeof(TDevice), name);

        public static InputDevice AddDevice(string layout, string name = null)
        {
            if (layout == null || !Layouts.TryGetValue(layout, out var type)) throw new ArgumentException($"Cannot find layout '{layout}'", nameof(layout));
            return AddDevice(type, name);
        }

        private static InputDevice AddDevice(Type type, string name)
        {
            var device = (InputDevice)Activator.CreateInstance(type);
            string baseName = string.IsNullOrEmpty(name) ? type.Name : name;
            string unique = baseName;
            for (int i = 1; Devices.Any(d => string.Equals(d.name, unique, StringComparison.OrdinalIgnoreCase)); i++) unique = baseName + i;
            device.m_Name = unique;
            device.displayName = unique;
            device.m_Added = true;
            Devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        /// <summary>Removes the device: actions it drives are canceled, its queued events dropped, users unpaired from it.</summary>
        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!Devices.Remove(device)) return;
            device.m_Added = false;
            Queue.RemoveAll(e => e.control.device == device);
            ToReset.RemoveAll(c => c.device == device);
            foreach (var a in InputAction.Enabled.ToArray())
                if (a.activeControl?.device == device) a.ControlLost();
            InputUser.DeviceRemoved(device);
            device.OnRemoved();
        }

        internal static T LastDevice<T>() where T : InputDevice => Devices.OfType<T>().LastOrDefault();

        /// <summary>Writes a part of a device's state; it is applied at the next input update (the next frame start).</summary>
        public static void QueueDeltaStateEvent<TDelta>(InputControl control, TDelta delta, double time = -1) where TDelta : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            if (control.device == null || !control.device.added) throw new InvalidOperationException($"Cannot queue state event for control '{control}' on device that has not been added");
            // The delta is taken as a value and converted to the control's value type, and a type
            // that does not fit throws. Unity instead copies the delta's raw bytes into the
            // control's state. The time argument is ignored in this stub, whereas Unity timestamps
            // the queued event with it.
            ConvertValue<object>(delta, control, check: true);
            Queue.Add((control, delta));
        }

        internal static void QueueWrite(InputControl control, object value)
        {
            if (control.device != null && control.device.added) Queue.Add((control, value));
        }

        // ── The update (frame start) ──

        private static void Update()
        {
            s_Update++;
            _inUpdate = true;
            try
            {
                foreach (var c in ToReset.ToArray())
                    if (c.writeStamp < s_Update) { ToReset.Remove(c); Write(c, c.DefaultValue); }
                var queued = Queue.ToArray();
                Queue.Clear();
                foreach (var (control, value) in queued)
                    if (control.device.added) Engine.Guard(() => Write(control, value));
                InputAction.RunInitialStateChecks();
                Touch.BuildFrame();
            }
            finally { _inUpdate = false; }
        }

        // ── Writing controls ──

        /// <summary>Sets a control's value now; its parents follow, and the enabled actions bound to it are told.</summary>
        internal static void Write(InputControl control, object value)
        {
            var before = control.ReadValueAsObject();
            control.Store(value);
            if (Equals(before, control.ReadValueAsObject())) return;
            foreach (var c in control.Descendants().Prepend(control))
                if (c.resetsEachUpdate && !Equals(c.ReadValueAsObject(), c.DefaultValue))
                {
                    c.writeStamp = Stamp;
                    if (!ToReset.Contains(c)) ToReset.Add(c);
                }
            for (var c = control; c.m_Parent != null; c = c.m_Parent) c.m_Parent.ChildWritten(c);
            if (control.Magnitude > 0f && control.device != null && control.device.added) control.device.MakeCurrent();

            var changed = new List<InputControl> { control };
            for (var p = control.m_Parent; p != null && !(p is InputDevice); p = p.m_Parent) changed.Add(p);
            changed.AddRange(control.Descendants());
            foreach (var a in InputAction.Enabled.ToArray()) a.ControlsChanged(changed);
        }

        // ── Paths ──

        /// <summary>"&lt;Gamepad&gt;/leftStick" gives "Gamepad"; null when the path names no layout.</summary>
        internal static string DeviceLayoutOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var first = path.TrimStart('/').Split('/')[0];
            if (!first.StartsWith("<")) return null;
            int end = first.IndexOf('>');
            return end > 1 ? first.Substring(1, end - 1) : null;
        }

        internal static Type LayoutType(string layout) => layout != null && Layouts.TryGetValue(layout, out var t) ? t : null;

        /// <summary>Whether a binding path ("&lt;Gamepad&gt;/leftStick", "*/space", "/Keyboard/f9") names this control.</summary>
        internal static bool Matches(string bindingPath, InputControl control)
        {
            if (string.IsNullOrEmpty(bindingPath) || control?.device == null || control is InputDevice) return false;
            var parts = bindingPath.TrimStart('/').Split('/');
            var chain = new List<string>();
            for (var c = control; c != null && !(c is InputDevice); c = c.m_Parent) chain.Insert(0, c.m_Name);
            if (parts.Length != chain.Count + 1) return false;
            string first = parts[0];
            bool deviceOk;
            if (first == "*") deviceOk = true;
            else if (first.StartsWith("<"))
            {
                string layout = DeviceLayoutOf(first);
                deviceOk = false;
                for (var t = control.device.GetType(); t != null && t != typeof(InputDevice); t = t.BaseType)
                    if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) deviceOk = true;
            }
            else deviceOk = string.Equals(first, control.device.name, StringComparison.OrdinalIgnoreCase);
            if (!deviceOk) return false;
            for (int i = 0; i < chain.Count; i++)
                if (parts[i + 1] != "*" && !string.Equals(parts[i + 1], chain[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>Every control of the added devices that the path names, the most recently added device first.</summary>
        internal static IEnumerable<InputControl> FindControls(string path)
        {
            for (int i = Devices.Count - 1; i >= 0; i--)
                foreach (var c in Devices[i].Descendants())
                    if (Matches(path, c)) yield return c;
        }

        internal static InputControl FindControl(InputDevice device, string path) => device.Descendants().FirstOrDefault(c => Matches(path, c));

        // ── Values ──

        /// <summary>Converts a value for a control or action of type <typeparamref name="T"/> (numbers to float, bool to 0/1).</summary>
        internal static T ConvertValue<T>(object v, InputControl control, bool check = false)
        {
            var target = check ? control.valueType : typeof(T);
            object r = v;
            if (v != null && !target.IsInstanceOfType(v))
            {
                if (target == typeof(float) && v is bool b) r = b ? 1f : 0f;
                else if ((target == typeof(float) || target == typeof(int) || target == typeof(double)) && v is IConvertible && !(v is string)) r = Convert.ChangeType(v, target);
                else throw new ArgumentException($"Cannot write a value of type '{v.GetType().Name}' to control '{control.path}' ({control.GetType().Name} with value type '{control.valueType.Name}')");
            }
            return check ? default : r == null ? default : (T)r;
        }

        /// <summary>Reads an action's value as <typeparamref name="T"/>: default when there is none, an error when the type does not fit.</summary>
        internal static T ReadAs<T>(object v, InputAction action) where T : struct
        {
            switch (v)
            {
                case null: return default;
                case T t: return t;
                case float or int or double when typeof(T) == typeof(float) || typeof(T) == typeof(double) || typeof(T) == typeof(int):
                    return (T)Convert.ChangeType(v, typeof(T));
            }
            throw new InvalidOperationException($"Cannot read value of type '{typeof(T).Name}' from action '{action}' (its value is a '{v.GetType().Name}')");
        }

        internal static float MagnitudeOf(object v) => v switch
        {
            null => 0f,
            float f => Mathf.Abs(f),
            Vector2 v2 => v2.magnitude,
            bool b => b ? 1f : 0f,
            IConvertible c when !(v is string) => Mathf.Abs(Convert.ToSingle(c)),
            _ => 1f,
        };
    }
}
