// Stand-in for Cinemachine 3's CinemachineInputAxisController: one controller per axis of the camera's OrbitalFollow ("Look Orbit X",
// "Look Orbit Y", "Orbit Scale"), each with a reader whose input (times Gain) drives the axis every Update. The reader's input source
// (an Input System action) belongs to the input stand-in, which supplies it through the partial ReadInput hook; with none, the input is 0.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class InputAxisControllerBase<T> : MonoBehaviour where T : class, new()
    {
        [Serializable]
        public class Controller
        {
            public string Name;
            public bool Enabled = true;
            public T Input = new T();
            /// <summary>The last value read, after gain.</summary>
            public float InputValue;
            [NonSerialized] internal CinemachineOrbitalFollow.AxisGetter Axis;
            [NonSerialized] internal CinemachineInputAxisController.AxisHint Hint;
        }

        public List<Controller> Controllers = new List<Controller>();

        protected virtual void OnEnable() => SynchronizeControllers();

        /// <summary>Matches controllers to the axes of the camera's components by name, adding any missing ones with default settings.</summary>
        internal void SynchronizeControllers()
        {
            foreach (var orbital in GetComponents<CinemachineOrbitalFollow>())
                foreach (var (axisName, hint, axis) in orbital.Axes())
                {
                    var c = Controllers.Find(x => x != null && x.Name == axisName);
                    if (c == null)
                    {
                        c = new Controller { Name = axisName };
                        SetControlDefaults(c, hint);
                        Controllers.Add(c);
                    }
                    c.Axis = axis;
                    c.Hint = hint;
                }
        }

        internal virtual void SetControlDefaults(Controller c, CinemachineInputAxisController.AxisHint hint) { }
    }

    public partial class CinemachineInputAxisController : InputAxisControllerBase<CinemachineInputAxisController.Reader>
    {
        internal enum AxisHint { Default, X, Y }

        [Serializable]
        public partial class Reader
        {
            public float Gain = 1f;
            /// <summary>The input is per frame (a mouse delta): divided by deltaTime so the axis moves by the raw amount.</summary>
            public bool CancelDeltaTime;

            /// <summary>Filled by the input stand-in (the Reader's input action); 0 when nothing supplies input.</summary>
            partial void ReadInput(AxisHint hint, ref float value);

            internal float GetValue(AxisHint hint)
            {
                float v = 0f;
                ReadInput(hint, ref v);
                v *= Gain;
                if (CancelDeltaTime && Time.deltaTime > 0f) v /= Time.deltaTime;
                return v;
            }
        }

        /// <summary>Look Y is inverted by default, as in Cinemachine.</summary>
        internal override void SetControlDefaults(Controller c, AxisHint hint)
        {
            if (c.Name.Contains("Look") && hint == AxisHint.Y) c.Input.Gain = -1f;
        }

        /// <summary>Each enabled controller's input is a speed: the axis moves by it times deltaTime, clamped or wrapped to its range.</summary>
        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (var c in Controllers)
            {
                if (c == null || c.Axis == null) continue;
                c.InputValue = c.Enabled && c.Input != null ? c.Input.GetValue(c.Hint) : 0f;
                if (c.InputValue == 0f) continue;
                ref var axis = ref c.Axis();
                axis.Value = axis.ClampValue(axis.Value + c.InputValue * dt);
            }
        }
    }
}
