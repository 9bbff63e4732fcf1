// Stand-in for the Input System's controls (InputControl, UnityEngine.InputSystem.Controls, ReadOnlyArray, TouchState): each control keeps its value; a write tells the bound actions.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>A named control of a device (a key, a stick, a touch ...), with children reached by path.</summary>
    public abstract class InputControl
    {
        internal string m_Name;
        internal InputControl m_Parent;
        internal InputDevice m_Device;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        /// <summary>Deltas and scroll go back to their default at the frame start after the one they were written for.</summary>
        internal bool resetsEachUpdate;
        internal int writeStamp;

        public string name => m_Name;
        public string displayName { get; internal set; }
        public string path => m_Parent == null ? "/" + m_Name : m_Parent.path + "/" + m_Name;
        public InputDevice device => m_Device;
        public abstract Type valueType { get; }
        public abstract object ReadValueAsObject();
        public float EvaluateMagnitude() => Magnitude;

        internal abstract float Magnitude { get; }
        internal abstract object DefaultValue { get; }
        /// <summary>Stores a value without telling anyone (children follow; the parent is told by the writer).</summary>
        internal abstract void Store(object value);
        /// <summary>A child was written: derived values of this control follow it.</summary>
        internal virtual void ChildWritten(InputControl child) { }

        internal T Add<T>(string controlName, T control, string display = null) where T : InputControl
        {
            control.m_Name = controlName;
            control.displayName = display ?? controlName;
            control.m_Parent = this;
            control.SetDevice(this as InputDevice ?? m_Device);
            m_Children.Add(control);
            return control;
        }

        private void SetDevice(InputDevice d)
        {
            m_Device = d;
            foreach (var c in m_Children) c.SetDevice(d);
        }

        internal IEnumerable<InputControl> Descendants()
        {
            foreach (var c in m_Children)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }

        public override string ToString() => $"{GetType().Name}:{path}";
    }

    /// <summary>A control with a value of type <typeparamref name="TValue"/>.</summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override Type valueType => typeof(TValue);
        public override object ReadValueAsObject() => ReadValue();
        internal override object DefaultValue => default(TValue);
        internal override void Store(object v) => StoreValue(InputSystem.ConvertValue<TValue>(v, this));
        internal abstract void StoreValue(TValue v);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        public override float ReadValue() => m_Value;
        /// <summary>
        /// Stored as written: the clamp, invert, normalize and scale settings of Unity's
        /// AxisControl are not applied here.
        /// </summary>
        internal override void StoreValue(float v) => m_Value = v;
        internal override float Magnitude => Mathf.Abs(m_Value);
    }

    public class ButtonControl : AxisControl
    {
        public const float DefaultPressPoint = 0.5f;
        private int _pressStamp = -1;

        /// <summary>Negative means the default press point (0.5).</summary>
        public float pressPoint = -1f;
        /// <summary>
        /// A press point of zero or below falls back to the constant 0.5 here, where Unity falls
        /// back to InputSystem.settings.defaultButtonPressPoint.
        /// </summary>
        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : DefaultPressPoint;
        public bool isPressed => m_Value >= pressPointOrDefault;
        public bool wasPressedThisFrame => _pressStamp == InputSystem.s_Update;

        internal override void StoreValue(float v)
        {
            bool was = isPressed;
            m_Value = v;
            if (!was && isPressed) _pressStamp = InputSystem.Stamp;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any key of the keyboard is.</summary>
    public class AnyKeyControl : ButtonControl { }

    public class IntegerControl : InputControl<int>
    {
        private int _value;
        public override int ReadValue() => _value;
        internal override void StoreValue(int v) => _value = v;
        /// <summary>
        /// This stub gives 0 for a control that has no magnitude; Unity gives -1.
        /// </summary>
        internal override float Magnitude => 0f;
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        private TouchPhase _value;
        public override TouchPhase ReadValue() => _value;
        internal override void StoreValue(TouchPhase v) => _value = v;
        /// <summary>
        /// Also 0 here, where Unity gives -1.
        /// </summary>
        internal override float Magnitude => 0f;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private Vector2 _value;
        public AxisControl x { get; }
        public AxisControl y { get; }
        // Sticks and d-pads also have direction buttons.
        internal readonly ButtonControl m_Up, m_Down, m_Left, m_Right;

        public Vector2Control() : this(false) { }

        internal Vector2Control(bool directions)
        {
            x = Add("x", new AxisControl());
            y = Add("y", new AxisControl());
            if (!directions) return;
            // Unity has public up, down, left and right properties on StickControl and
            // DpadControl; here they are internal fields that Vector2Control creates.
            m_Up = Add("up", new ButtonControl());
            m_Down = Add("down", new ButtonControl());
            m_Left = Add("left", new ButtonControl());
            m_Right = Add("right", new ButtonControl());
        }

        public override Vector2 ReadValue() => _value;
        internal override float Magnitude => _value.magnitude;

        internal override void StoreValue(Vector2 v)
        {
            _value = v;
            x.Store(v.x);
            y.Store(v.y);
            if (m_Up == null) return;
            m_Up.Store(Mathf.Max(0f, v.y));
            m_Down.Store(Mathf.Max(0f, -v.y));
            m_Left.Store(Mathf.Max(0f, -v.x));
            m_Right.Store(Mathf.Max(0f, v.x));
        }

        internal override void ChildWritten(InputControl child)
        {
            if (child == x || child == y) StoreValue(new Vector2(x.m_Value, y.m_Value));
            else if (m_Up != null) StoreValue(new Vector2(m_Right.m_Value - m_Left.m_Value, m_Up.m_Value - m_Down.m_Value));
        }
    }

    public class StickControl : Vector2Control
    {
        /// <summary>
        /// The value is stored raw here; Unity's stick layout applies a stick deadzone processor by
        /// default.
        /// </summary>
        public StickControl() : base(true) { }
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl() : base(true) { }
    }

    /// <summary>One touch of a touchscreen; its value is the TouchState made of its children.</summary>
    public class TouchControl : InputControl<TouchState>
    {
        public ButtonControl press { get; }
        public IntegerControl touchId { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control startPosition { get; }
        public TouchPhaseControl phase { get; }

        public TouchControl()
        {
            press = Add("press", new ButtonControl());
            touchId = Add("touchId", new IntegerControl());
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control { resetsEachUpdate = true });
            startPosition = Add("startPosition", new Vector2Control());
            phase = Add("phase", new TouchPhaseControl());
        }

        public bool isInProgress => phase.ReadValue() is TouchPhase.Began or TouchPhase.Moved or TouchPhase.Stationary;

        public override TouchState ReadValue() => new TouchState
        {
            touchId = touchId.ReadValue(), position = position.ReadValue(), delta = delta.ReadValue(),
            startPosition = startPosition.ReadValue(), phase = phase.ReadValue(),
        };

        internal override float Magnitude => press.m_Value;

        internal override void StoreValue(TouchState s)
        {
            press.Store(s.phase is TouchPhase.Began or TouchPhase.Moved or TouchPhase.Stationary ? 1f : 0f);
            touchId.Store(s.touchId);
            position.Store(s.position);
            delta.Store(s.delta);
            startPosition.Store(s.startPosition);
            phase.Store(s.phase);
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>The state of one touch, as a touch control reads and writes it.</summary>
    public struct TouchState
    {
        public int touchId;
        public Vector2 position;
        public Vector2 delta;
        public Vector2 startPosition;
        public TouchPhase phase;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of an array.</summary>
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array) { _array = array; }

        public int Count => _array?.Length ?? 0;
        /// <summary>
        /// An index out of range on a non-null array throws IndexOutOfRangeException from the array
        /// here, where Unity throws ArgumentOutOfRangeException for any bad index.
        /// </summary>
        public TValue this[int index] => _array != null ? _array[index] : throw new ArgumentOutOfRangeException(nameof(index));
        public TValue[] ToArray() => _array == null ? Array.Empty<TValue>() : (TValue[])_array.Clone();

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}
