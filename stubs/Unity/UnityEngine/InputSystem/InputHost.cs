// Stand-in host API (a stand-in name, not Unity's): the host presses and releases actions by name, presses keys and puts fingers down. Nothing is pressed unless the host presses it.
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
    /// during the call. A press is remembered until its release, so an action enabled later (or re-enabled) picks it up,
    /// as it would a held stick. Device calls write the control now; actions bound to its path follow.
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

        /// <summary>Gives a Vector2 action (a stick) that value, held until the release. Returns how many actions it reached.</summary>
        public static int Press(string action, Vector2 value)
        {
            Held[action] = value;
            return ForEach(action, a => a.Drive(value, value.magnitude, null));
        }

        /// <summary>Back to rest: Button and Value actions are canceled. Returns how many actions it reached.</summary>
        public static int Release(string action)
        {
            Held.Remove(action);
            return ForEach(action, a => a.Drive(a.IsVector2() ? Vector2.zero : 0f, 0f, null));
        }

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

        public static void PressKey(Key key) => InputSystem.Write(KeyboardNow[key], 1f);
        public static void ReleaseKey(Key key) => InputSystem.Write(KeyboardNow[key], 0f);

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
