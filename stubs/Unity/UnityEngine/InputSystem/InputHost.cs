// Stand-in host API (a stand-in name, not Unity's): the host presses and releases actions by name, writes device controls, moves the mouse and puts fingers down. Nothing is pressed unless the host presses it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Host-facing input. Action calls act at once on every enabled action of that name ("Jump" or "Map/Jump", any case),
    /// wherever it was made (in code, in an InputActionReference or an InputActionAsset): started/performed/canceled fire
    /// during the call, and the per-frame answers (WasPressedThisFrame, triggered, ...) hold during the next frame.
    /// A held value is remembered, so a Value action enabled later (or re-enabled) picks it up, as it would a held stick.
    /// Device calls write the control now; actions bound to its path follow.
    /// </summary>
    public static class InputHost
    {
        private static readonly Dictionary<string, object> Held = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // ── Actions by name ──

        /// <summary>Actuates fully: 1 for a button or axis, (0, 1) for a Vector2 action (a stick pushed forward). Returns how many actions it reached.</summary>
        public static int Press(string action)
        {
            Held[action] = null;
            return ForEach(action, a => a.Drive(FullValue(a), 1f, null));
        }

        /// <summary>Back to rest: Button and Value actions are canceled. Returns how many actions it reached.</summary>
        public static int Release(string action)
        {
            Held.Remove(action);
            return ForEach(action, a => a.Drive(a.IsVector2() ? Vector2.zero : 0f, 0f, null));
        }

        /// <summary>Gives the actions a value (a float, an int, a bool or a Vector2); a zero value releases them.</summary>
        public static int SetValue(string action, object value)
        {
            if (value is int or double or long) value = Convert.ToSingle(value);
            if (value is bool b) value = b ? 1f : 0f;
            float magnitude = InputSystem.MagnitudeOf(value);
            if (magnitude > 0f) Held[action] = value; else Held.Remove(action);
            return ForEach(action, a => a.Drive(value, magnitude, null));
        }

        /// <summary>The names of the enabled actions (as "Map/Action" when in a map).</summary>
        public static string[] EnabledActions() => InputAction.Enabled.Select(a => a.ToString()).Distinct().ToArray();

        private static int ForEach(string name, Action<InputAction> drive)
        {
            var targets = InputAction.Enabled.Where(a => Named(a, name)).ToList();
            foreach (var a in targets) drive(a);
            return targets.Count;
        }

        private static bool Named(InputAction a, string name) =>
            string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(a.ToString(), name, StringComparison.OrdinalIgnoreCase);

        private static object FullValue(InputAction a) => a.IsVector2() ? (object)Vector2.up : 1f;

        internal static bool TryGetHeld(InputAction a, out object value)
        {
            value = null;
            foreach (var kv in Held)
                if (Named(a, kv.Key)) { value = kv.Value ?? FullValue(a); return true; }
            return false;
        }

        internal static void ResetState()
        {
            Held.Clear();
            PrimaryFinger.Clear();
        }

        // ── Device controls ──

        /// <summary>
        /// Writes a control by path ("&lt;Gamepad&gt;/leftStick", "&lt;Mouse&gt;/scroll", "&lt;Keyboard&gt;/f9", "/Gamepad1/buttonSouth") on the
        /// most recently added device that has it; a device of the named layout is added first if there is none (plugged in).
        /// </summary>
        public static InputControl SetControl(string path, object value)
        {
            var control = InputSystem.FindControls(path).FirstOrDefault();
            if (control == null)
            {
                var layout = InputSystem.DeviceLayoutOf(path);
                if (InputSystem.LayoutType(layout) == null) throw new ArgumentException($"No device has a control at '{path}'", nameof(path));
                control = InputSystem.FindControl(InputSystem.AddDevice(layout), path) ?? throw new ArgumentException($"A {layout} has no control at '{path}'", nameof(path));
            }
            if (value is int or double or long) value = Convert.ToSingle(value);
            InputSystem.Write(control, value);
            return control;
        }

        public static void PressKey(Key key) => InputSystem.Write(KeyboardNow[key], 1f);
        public static void ReleaseKey(Key key) => InputSystem.Write(KeyboardNow[key], 0f);

        /// <summary>Moves the mouse to a screen position; its delta for the next frame grows by the move.</summary>
        public static void MoveMouse(Vector2 position)
        {
            var m = Mouse.current ?? InputSystem.AddDevice<Mouse>();
            InputSystem.Write(m.delta, m.delta.ReadValue() + (position - m.position.ReadValue()));
            InputSystem.Write(m.position, position);
        }

        /// <summary>Scrolls the wheel (y: 120 is one notch up on most platforms); it is back to zero after the next frame.</summary>
        public static void Scroll(Vector2 delta)
        {
            var m = Mouse.current ?? InputSystem.AddDevice<Mouse>();
            InputSystem.Write(m.scroll, m.scroll.ReadValue() + delta);
        }

        // ── Touch ──

        /// <summary>Puts a finger (0..9) down at a screen position; a touchscreen is added if there is none.</summary>
        public static void TouchDown(int finger, Vector2 position)
        {
            var ts = TouchscreenNow;
            int id = EnhancedTouch.Touch.Begin(ts, finger, position);
            WriteTouch(ts, finger, new TouchState { touchId = id, position = position, startPosition = position, phase = TouchPhase.Began });
        }

        public static void TouchMove(int finger, Vector2 position)
        {
            var ts = TouchscreenNow;
            var t = ts.touches[finger];
            if (!t.isInProgress) return;
            EnhancedTouch.Touch.Move(ts, finger, position);
            var s = t.ReadValue();
            s.delta += position - s.position;
            s.position = position;
            s.phase = TouchPhase.Moved;
            WriteTouch(ts, finger, s);
        }

        public static void TouchUp(int finger)
        {
            var ts = TouchscreenNow;
            var t = ts.touches[finger];
            if (!t.isInProgress) return;
            EnhancedTouch.Touch.End(ts, finger);
            var s = t.ReadValue();
            s.phase = TouchPhase.Ended;
            WriteTouch(ts, finger, s);
        }

        private static readonly Dictionary<Touchscreen, int> PrimaryFinger = new Dictionary<Touchscreen, int>();

        /// <summary>Writes the finger's touch, and the primary touch while it is the first finger down.</summary>
        private static void WriteTouch(Touchscreen ts, int finger, TouchState s)
        {
            InputSystem.Write(ts.touches[finger], s);
            if (!PrimaryFinger.TryGetValue(ts, out int primary) || !ts.primaryTouch.isInProgress) primary = s.phase == TouchPhase.Began ? finger : -1;
            if (primary != finger) return;
            PrimaryFinger[ts] = finger;
            InputSystem.Write(ts.primaryTouch, s);
        }

        private static Keyboard KeyboardNow => Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
        private static Touchscreen TouchscreenNow => Touchscreen.current ?? InputSystem.AddDevice<Touchscreen>();
    }
}
