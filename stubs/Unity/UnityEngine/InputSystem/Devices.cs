// Stand-in for the Input System's devices (InputDevice, Keyboard, Key, Pointer, Mouse, Touchscreen, Gamepad, Joystick, TouchPhase): the controls each holds, and `.current`.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    /// <summary>A device: the root of its controls. Added and removed through InputSystem.</summary>
    public class InputDevice : InputControl
    {
        internal bool m_Added;

        public bool added => m_Added;
        /// <summary>The layout name: the device's type name (Mouse, Gamepad, ...).</summary>
        public string layout => GetType().Name;
        public override Type valueType => typeof(byte[]);
        public override object ReadValueAsObject() => null;
        /// <summary>
        /// This stub gives 0 for the device's magnitude; Unity gives -1 because a device has no
        /// magnitude.
        /// </summary>
        internal override float Magnitude => 0f;
        internal override object DefaultValue => null;
        internal override void Store(object value) => throw new NotSupportedException($"Cannot write a value to the device '{name}' itself");

        /// <summary>Makes the device the `.current` one of its kind (done when it is added or receives input).</summary>
        public virtual void MakeCurrent() { }

        /// <summary>Called when the device is removed: the current one of its kind becomes another device or null.</summary>
        internal virtual void OnRemoved() { }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }

        private readonly KeyControl[] _keys;

        public AnyKeyControl anyKey { get; }
        public KeyControl this[Key key] => key > Key.None && (int)key < _keys.Length ? _keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));

        public Keyboard()
        {
            anyKey = Add("anyKey", new AnyKeyControl(), "Any Key");
            var all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Max(k => (int)k) + 1];
            foreach (var k in all)
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                // Here the display name is the enum name; Unity reads it from the system's
                // keyboard layout.
                _keys[(int)k] = Add(n, new KeyControl { keyCode = k }, k.ToString());
            }
        }

        internal override void ChildWritten(InputControl child)
        {
            if (child is KeyControl) anyKey.Store(_keys.Any(k => k != null && k.isPressed) ? 1f : 0f);
        }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current != this) return;
            current = null;
            InputSystem.LastDevice<Keyboard>()?.MakeCurrent();
        }

        /// <summary>
        /// Only these keys have shortcut properties here, and the rest go through the indexer;
        /// Unity's Keyboard has a property for every key.
        /// </summary>
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
    }

    /// <summary>A device with a screen position and a press: the mouse or a touchscreen.</summary>
    public class Pointer : InputDevice
    {
        public static Pointer current { get; private set; }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control { resetsEachUpdate = true });
            press = Add("press", new ButtonControl());
        }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current != this) return;
            current = null;
            InputSystem.LastDevice<Pointer>()?.MakeCurrent();
        }
    }

    public class Mouse : Pointer
    {
        public new static Mouse current { get; private set; }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            scroll = Add("scroll", new Vector2Control { resetsEachUpdate = true });
            leftButton = Add("leftButton", new ButtonControl(), "Left Button");
            rightButton = Add("rightButton", new ButtonControl(), "Right Button");
            middleButton = Add("middleButton", new ButtonControl(), "Middle Button");
        }

        internal override void ChildWritten(InputControl child)
        {
            if (child == leftButton) press.Store(leftButton.m_Value);
        }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }

        internal override void OnRemoved()
        {
            base.OnRemoved();
            if (current != this) return;
            current = null;
            InputSystem.LastDevice<Mouse>()?.MakeCurrent();
        }
    }

    public class Touchscreen : Pointer
    {
        public new static Touchscreen current { get; private set; }

        private readonly TouchControl[] _touches = new TouchControl[10];

        /// <summary>The first finger down, until it lifts.</summary>
        public TouchControl primaryTouch { get; }
        public ReadOnlyArray<TouchControl> touches => _touches;

        public Touchscreen()
        {
            primaryTouch = Add("primaryTouch", new TouchControl(), "Primary Touch");
            for (int i = 0; i < _touches.Length; i++) _touches[i] = Add("touch" + i, new TouchControl(), "Touch #" + i);
        }

        internal override void ChildWritten(InputControl child)
        {
            // Only writes to primaryTouch reach the screen's position and press, and the screen's
            // delta is never copied from it. Writing touches[i] does not update primaryTouch.
            // Unity picks the primary touch from the touches itself and shares its position, delta
            // and press with the pointer.
            if (child != primaryTouch) return;
            position.Store(primaryTouch.position.ReadValue());
            press.Store(primaryTouch.press.m_Value);
        }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }

        internal override void OnRemoved()
        {
            base.OnRemoved();
            if (current != this) return;
            current = null;
            InputSystem.LastDevice<Touchscreen>()?.MakeCurrent();
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }

        public Gamepad()
        {
            leftStick = Add("leftStick", new StickControl(), "Left Stick");
            rightStick = Add("rightStick", new StickControl(), "Right Stick");
            dpad = Add("dpad", new DpadControl(), "D-Pad");
            // Unity's Gamepad also has aliases such as aButton and crossButton for the face
            // buttons; this stub has only the compass names.
            buttonSouth = Add("buttonSouth", new ButtonControl(), "Button South");
            buttonEast = Add("buttonEast", new ButtonControl(), "Button East");
            buttonWest = Add("buttonWest", new ButtonControl(), "Button West");
            buttonNorth = Add("buttonNorth", new ButtonControl(), "Button North");
            leftShoulder = Add("leftShoulder", new ButtonControl(), "Left Shoulder");
            rightShoulder = Add("rightShoulder", new ButtonControl(), "Right Shoulder");
            leftTrigger = Add("leftTrigger", new ButtonControl(), "Left Trigger");
            rightTrigger = Add("rightTrigger", new ButtonControl(), "Right Trigger");
            startButton = Add("start", new ButtonControl(), "Start");
            selectButton = Add("select", new ButtonControl(), "Select");
            leftStickButton = Add("leftStickPress", new ButtonControl(), "Left Stick Press");
            rightStickButton = Add("rightStickPress", new ButtonControl(), "Right Stick Press");
        }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current != this) return;
            current = null;
            InputSystem.LastDevice<Gamepad>()?.MakeCurrent();
        }
    }

    public class Joystick : InputDevice
    {
        public static Joystick current { get; private set; }

        public StickControl stick { get; }
        public ButtonControl trigger { get; }

        public Joystick()
        {
            stick = Add("stick", new StickControl(), "Stick");
            trigger = Add("trigger", new ButtonControl(), "Trigger");
        }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current != this) return;
            current = null;
            InputSystem.LastDevice<Joystick>()?.MakeCurrent();
        }
    }
}
