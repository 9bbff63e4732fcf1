// Stand-in for the Input System's actions (InputAction, InputBinding, InputActionMap, InputActionAsset with FromJson, InputControlScheme, InputActionReference): bound controls or the host drive them, raising started/performed/canceled.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    [Serializable]
    public struct InputBinding
    {
        public string name;
        public string path;
        public string action;
        public string groups;
        public string interactions;
        public string processors;
        public bool isComposite;
        public bool isPartOfComposite;

        public override string ToString() => isComposite ? $"{name}:{path}" : path;
    }

    [Serializable]
    public sealed class InputAction
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal InputActionType m_Type;
        [SerializeField] internal string m_ExpectedControlType;
        [SerializeField] internal string m_Id = Guid.NewGuid().ToString();
        [SerializeField] internal List<InputBinding> m_Bindings = new List<InputBinding>();

        [NonSerialized] internal InputActionMap m_ActionMap;
        [NonSerialized] private bool m_Enabled;
        [NonSerialized] private InputActionPhase m_Phase;
        [NonSerialized] private object m_Value;
        [NonSerialized] private float m_Magnitude;
        [NonSerialized] private InputControl m_ActiveControl;
        [NonSerialized] private int m_ActiveBinding = -1;

        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        private static readonly List<InputAction> PendingChecks = new List<InputAction>();

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Name = name;
            m_Type = type;
            m_ExpectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding, interactions, processors);
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public string name => m_Name;
        public InputActionType type => m_Type;
        public string expectedControlType { get => m_ExpectedControlType; set => m_ExpectedControlType = value; }
        public InputActionMap actionMap => m_ActionMap;
        public bool enabled => m_Enabled;
        /// <summary>The control driving the action while it is in progress (null when the host drives it by name).</summary>
        public InputControl activeControl => m_ActiveControl;

        public void Enable()
        {
            if (m_Enabled) return;
            m_Enabled = true;
            m_Phase = InputActionPhase.Waiting;
            Enabled.Add(this);
            // Value actions pick up controls (or host holds) already actuated, at the next input update.
            if (m_Type == InputActionType.Value && !PendingChecks.Contains(this)) PendingChecks.Add(this);
        }

        /// <summary>Disables the action; one in progress is canceled first.</summary>
        public void Disable()
        {
            if (!m_Enabled) return;
            if (m_Phase is InputActionPhase.Started or InputActionPhase.Performed) Cancel();
            m_Enabled = false;
            m_Phase = InputActionPhase.Disabled;
            m_Value = null; m_Magnitude = 0f; m_ActiveControl = null;
            Enabled.Remove(this);
            PendingChecks.Remove(this);
        }

        public TValue ReadValue<TValue>() where TValue : struct => InputSystem.ReadAs<TValue>(m_Value, this);
        public bool IsInProgress() => m_Phase is InputActionPhase.Started or InputActionPhase.Performed;

        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            m_Bindings.Add(new InputBinding { path = path, interactions = interactions, processors = processors, groups = groups, action = m_Name });
            return new BindingSyntax(this, m_Bindings.Count - 1);
        }

        public override string ToString() => m_ActionMap != null ? $"{m_ActionMap.name}/{m_Name}" : m_Name ?? "<Unnamed>";

        // ── Driving ──

        /// <summary>Sets the action's value: the phase moves and started/performed/canceled fire as Unity's default interaction does per type.</summary>
        internal void Drive(object value, float magnitude, InputControl control)
        {
            // A binding's interactions and processors are stored but never applied on this path,
            // while the Input System runs them, for example a hold or tap interaction or a
            // normalize or invert processor, before the action's phase changes; here only the raw
            // value and its magnitude move the phase.
            if (!m_Enabled) return;
            PendingChecks.Remove(this);
            bool pressed = magnitude >= ButtonControl.DefaultPressPoint;
            m_Value = value;
            m_Magnitude = magnitude;

            if (m_Type == InputActionType.PassThrough)
            {
                m_ActiveControl = control;
                Perform();
                return;
            }
            if (magnitude <= 0f)
            {
                if (IsInProgress()) Cancel();
                else { m_Value = null; m_ActiveControl = null; }
                return;
            }
            m_ActiveControl = control;
            if (m_Phase == InputActionPhase.Waiting)
            {
                m_Phase = InputActionPhase.Started;
                Fire(started, InputActionPhase.Started);
            }
            if (!m_Enabled) return;
            if (m_Type == InputActionType.Value || (pressed && m_Phase == InputActionPhase.Started)) Perform();
            else if (m_Type == InputActionType.Button && m_Phase == InputActionPhase.Performed && magnitude < ButtonControl.DefaultPressPoint * 0.75f) Cancel();
        }

        /// <summary>The device driving the action was removed: an action in progress is canceled.</summary>
        internal void ControlLost()
        {
            if (IsInProgress()) Cancel();
            m_Value = null; m_Magnitude = 0f; m_ActiveControl = null;
        }

        private void Perform()
        {
            m_Phase = InputActionPhase.Performed;
            Fire(performed, InputActionPhase.Performed);
        }

        private void Cancel()
        {
            var control = m_ActiveControl;
            m_Value = null; m_Magnitude = 0f; m_ActiveControl = null;
            m_Phase = InputActionPhase.Canceled;
            Fire(canceled, InputActionPhase.Canceled, control);
            if (m_Enabled && m_Phase == InputActionPhase.Canceled) m_Phase = InputActionPhase.Waiting;
        }

        private static double Now => Time.realtimeSinceStartupAsDouble;

        private void Fire(Action<CallbackContext> handlers, InputActionPhase phase, InputControl control = null)
        {
            var ctx = new CallbackContext
            {
                m_Action = this, m_Phase = phase, m_Value = m_Value, m_Control = control ?? m_ActiveControl, m_Time = Now,
            };
            Invoke(handlers, ctx, phase);
            m_ActionMap?.RaiseTriggered(ctx);
        }

        /// <summary>Runs each callback on its own, logging what it throws, as the Input System does.</summary>
        internal static void Invoke(Action<CallbackContext> handlers, CallbackContext ctx, InputActionPhase phase)
        {
            if (handlers == null) return;
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(ctx); }
                catch (Exception e)
                {
                    Debug.LogError($"{e.GetType().Name} while executing '{phase.ToString().ToLowerInvariant()}' callbacks of '{ctx.action}'");
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>Some controls changed: each binding that names one of them gives the action its value.</summary>
        internal void ControlsChanged(List<InputControl> changed)
        {
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                var b = m_Bindings[i];
                if (b.isPartOfComposite) continue;
                if (b.isComposite)
                {
                    var parts = CompositeParts(i);
                    var hit = changed.FirstOrDefault(c => parts.Any(p => InputSystem.Matches(p.path, c)));
                    if (hit != null) DriveFromControl(CompositeValue(b.path, parts), hit, i);
                    continue;
                }
                var control = changed.FirstOrDefault(c => InputSystem.Matches(b.path, c));
                if (control != null) DriveFromControl(control.ReadValueAsObject(), control, i);
            }
        }

        private void DriveFromControl(object value, InputControl control, int binding)
        {
            float mag = InputSystem.MagnitudeOf(value);
            if (control is TouchControl tc) mag = tc.press.ReadValue();
            // Several bindings on one action: the most actuated one drives it (Unity's conflict resolution).
            if (m_ActiveControl != null && m_ActiveBinding != binding && m_ActiveControl.device != null && m_ActiveControl.device.added
                && m_Type != InputActionType.PassThrough && m_Magnitude > mag) return;
            Drive(value, mag, control);
            m_ActiveBinding = m_ActiveControl != null ? binding : -1;
        }

        private List<InputBinding> CompositeParts(int compositeIndex)
        {
            var parts = new List<InputBinding>();
            for (int j = compositeIndex + 1; j < m_Bindings.Count && m_Bindings[j].isPartOfComposite; j++) parts.Add(m_Bindings[j]);
            return parts;
        }

        /// <summary>2DVector/Dpad: (right - left, up - down), normalized unless mode=2 (analog); 1DAxis/Axis: positive - negative.</summary>
        private static object CompositeValue(string composite, List<InputBinding> parts)
        {
            // Only the mode=2 parameter is read. Mode 1 (digital, not normalized in the Input
            // System) is normalized here like mode 0, and the axis composite's minValue, maxValue
            // and whichSideWins parameters are ignored, so opposite parts always subtract, for
            // example positive 1 and negative 1 give 0.
            string kind = composite.Split('(')[0].Trim();
            bool analog = composite.Replace(" ", "").Contains("mode=2");
            float Part(string partName)
            {
                float best = 0f;
                foreach (var p in parts.Where(p => string.Equals(p.name, partName, StringComparison.OrdinalIgnoreCase)))
                    foreach (var c in InputSystem.FindControls(p.path))
                        best = Mathf.Max(best, c.EvaluateMagnitude());
                return kind.Equals("1DAxis", StringComparison.OrdinalIgnoreCase) || kind.Equals("Axis", StringComparison.OrdinalIgnoreCase) || analog
                    ? best : best >= ButtonControl.DefaultPressPoint ? 1f : 0f;
            }
            if (kind.Equals("1DAxis", StringComparison.OrdinalIgnoreCase) || kind.Equals("Axis", StringComparison.OrdinalIgnoreCase))
                return Part("positive") - Part("negative");
            var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
            return analog ? v : v.normalized;
        }

        /// <summary>Whether the action's value is a Vector2 (by its expected control type, else by what its bindings name).</summary>
        internal bool IsVector2()
        {
            if (!string.IsNullOrEmpty(m_ExpectedControlType))
                return m_ExpectedControlType is "Vector2" or "Stick" or "Dpad" or "Delta";
            foreach (var b in m_Bindings)
            {
                if (b.isComposite) return !b.path.StartsWith("1DAxis") && !b.path.StartsWith("Axis");
                if (b.isPartOfComposite) continue;
                var type = InputSystem.LayoutType(InputSystem.DeviceLayoutOf(b.path));
                if (type == null) continue;
                var c = InputSystem.FindControl((InputDevice)Activator.CreateInstance(type), b.path);
                if (c != null) return c.valueType == typeof(Vector2);
            }
            return false;
        }

        /// <summary>Value actions enabled since the last update read the controls (and host holds) that are already actuated.</summary>
        internal static void RunInitialStateChecks()
        {
            foreach (var a in PendingChecks.ToArray())
            {
                PendingChecks.Remove(a);
                if (!a.m_Enabled || a.m_Phase != InputActionPhase.Waiting) continue;
                var actuated = InputSystem.devices.SelectMany(d => d.Descendants()).Where(c => c.EvaluateMagnitude() > 0f).ToList();
                if (actuated.Count > 0) a.ControlsChanged(actuated);
                if (a.m_Phase == InputActionPhase.Waiting && InputHost.TryGetHeld(a, out var held)) a.Drive(held, InputSystem.MagnitudeOf(held), null);
            }
        }

        /// <summary>Engine.Reset: every action is disabled without callbacks.</summary>
        internal static void ResetAll()
        {
            foreach (var a in Enabled)
            {
                a.m_Enabled = false; a.m_Phase = InputActionPhase.Disabled;
                a.m_Value = null; a.m_Magnitude = 0f; a.m_ActiveControl = null;
            }
            Enabled.Clear();
            PendingChecks.Clear();
        }

        public struct CallbackContext
        {
            internal InputAction m_Action;
            internal InputActionPhase m_Phase;
            internal object m_Value;
            internal InputControl m_Control;
            internal double m_Time;

            public InputAction action => m_Action;
            public InputActionPhase phase => m_Phase;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => InputSystem.ReadAs<TValue>(m_Value, m_Action);
            public override string ToString() => $"{{ action={m_Action} phase={m_Phase} time={m_Time} control={m_Control} value={m_Value} }}";
        }

        /// <summary>
        /// This struct holds only the action and the binding index, while the Input System's
        /// BindingSyntax also has methods such as WithPath and WithInteraction for editing the
        /// binding after AddBinding.
        /// </summary>
        public readonly struct BindingSyntax
        {
            private readonly InputAction _action;
            private readonly int _index;
            internal BindingSyntax(InputAction action, int index) { _action = action; _index = index; }
        }
    }

    [Serializable]
    public sealed class InputActionMap
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal string m_Id = Guid.NewGuid().ToString();
        [SerializeField] internal List<InputAction> m_Actions = new List<InputAction>();
        [NonSerialized] internal InputActionAsset m_Asset;

        public InputActionMap(string name = null) { m_Name = name; }

        /// <summary>Raised for the started, performed and canceled of every action in the map.</summary>
        public event Action<InputAction.CallbackContext> actionTriggered;

        public string name => m_Name;

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.m_Name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || string.Equals(x.m_Id, actionNameOrId?.Trim('{', '}'), StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return a;
        }

        /// <summary>
        /// An empty name and a map whose actions are enabled are both accepted here, while the
        /// Input System throws for each; an action added this way starts disabled even when the
        /// rest of the map is enabled.
        /// </summary>
        public InputAction AddAction(string name, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlType = null)
        {
            if (FindAction(name) != null) throw new InvalidOperationException($"Cannot add action with duplicate name '{name}' to set '{m_Name}'");
            var a = new InputAction(name, type, expectedControlType: expectedControlType) { m_ActionMap = this };
            if (!string.IsNullOrEmpty(binding)) a.AddBinding(binding, interactions, processors, groups);
            m_Actions.Add(a);
            return a;
        }

        internal void RaiseTriggered(InputAction.CallbackContext ctx) => InputAction.Invoke(actionTriggered, ctx, ctx.phase);

        public override string ToString() => m_Asset != null ? $"{m_Asset.name}:{m_Name}" : m_Name ?? "<Unnamed Action Map>";
    }

    /// <summary>A control scheme of an asset: which devices it takes.</summary>
    [Serializable]
    public struct InputControlScheme
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal string m_BindingGroup;
        [SerializeField] internal DeviceRequirement[] m_DeviceRequirements;

        public InputControlScheme(string name, IEnumerable<DeviceRequirement> devices = null, string bindingGroup = null)
        {
            m_Name = name;
            m_BindingGroup = bindingGroup ?? name;
            m_DeviceRequirements = devices?.ToArray() ?? Array.Empty<DeviceRequirement>();
        }

        public string name => m_Name;

        /// <summary>Whether one of the scheme's device requirements names this device ("&lt;Gamepad&gt;" takes any gamepad).</summary>
        public bool SupportsDevice(InputDevice device) => device != null && (m_DeviceRequirements ?? Array.Empty<DeviceRequirement>()).Any(r => r.Accepts(device));

        [Serializable]
        public struct DeviceRequirement
        {
            public string controlPath;
            public bool isOptional;
            public bool isOR;

            internal bool Accepts(InputDevice device)
            {
                string layout = InputSystem.DeviceLayoutOf(controlPath);
                if (layout == null) return string.Equals(controlPath?.TrimStart('/'), device.name, StringComparison.OrdinalIgnoreCase);
                for (var t = device.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                    if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }
    }

    /// <summary>A set of action maps (and control schemes), built in code or read from an .inputactions JSON text.</summary>
    public class InputActionAsset : ScriptableObject
    {
        [SerializeField] internal List<InputActionMap> m_ActionMaps = new List<InputActionMap>();
        [SerializeField] internal List<InputControlScheme> m_ControlSchemes = new List<InputControlScheme>();

        public ReadOnlyArray<InputControlScheme> controlSchemes => m_ControlSchemes.ToArray();

        public void Enable() { foreach (var m in m_ActionMaps) m.Enable(); }
        public void Disable() { foreach (var m in m_ActionMaps) m.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = m_ActionMaps.FirstOrDefault(x => string.Equals(x.m_Name, nameOrId, StringComparison.OrdinalIgnoreCase) || string.Equals(x.m_Id, nameOrId?.Trim('{', '}'), StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this}'", nameof(nameOrId));
            return m;
        }

        public InputActionMap AddActionMap(string name)
        {
            if (FindActionMap(name) != null) throw new InvalidOperationException($"An action map called '{name}' already exists in the asset");
            var m = new InputActionMap(name) { m_Asset = this };
            m_ActionMaps.Add(m);
            return m;
        }

        /// <summary>Reads the .inputactions JSON format: name, maps (actions, bindings with composites) and controlSchemes.</summary>
        public static InputActionAsset FromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            var root = JObject.Parse(json);
            var asset = CreateInstance<InputActionAsset>();
            asset.name = (string)root["name"] ?? "";
            foreach (JObject jm in root["maps"] ?? new JArray())
            {
                var map = asset.AddActionMap((string)jm["name"]);
                if (jm["id"] != null) map.m_Id = (string)jm["id"];
                foreach (JObject ja in jm["actions"] ?? new JArray())
                {
                    var type = Enum.TryParse<InputActionType>((string)ja["type"] ?? "Value", true, out var t) ? t : InputActionType.Value;
                    var a = map.AddAction((string)ja["name"], type, expectedControlType: (string)ja["expectedControlType"]);
                    if (ja["id"] != null) a.m_Id = (string)ja["id"];
                }
                foreach (JObject jb in jm["bindings"] ?? new JArray())
                {
                    var a = map.FindAction((string)jb["action"]);
                    if (a == null) continue;
                    a.m_Bindings.Add(new InputBinding
                    {
                        name = (string)jb["name"], path = (string)jb["path"], action = a.m_Name, groups = (string)jb["groups"],
                        interactions = (string)jb["interactions"], processors = (string)jb["processors"],
                        isComposite = (bool?)jb["isComposite"] ?? false, isPartOfComposite = (bool?)jb["isPartOfComposite"] ?? false,
                    });
                }
            }
            foreach (JObject js in root["controlSchemes"] ?? new JArray())
                asset.m_ControlSchemes.Add(new InputControlScheme((string)js["name"],
                    (js["devices"] ?? new JArray()).Select(d => new InputControlScheme.DeviceRequirement
                        { controlPath = (string)d["devicePath"], isOptional = (bool?)d["isOptional"] ?? false, isOR = (bool?)d["isOR"] ?? false }),
                    (string)js["bindingGroup"]));
            return asset;
        }

        internal override void OnEngineDestroy()
        {
            Disable();
            base.OnEngineDestroy();
        }
    }

    /// <summary>An asset that points at one action (here it holds the action itself).</summary>
    public class InputActionReference : ScriptableObject
    {
        [NonSerialized] private InputAction m_Action;

        public InputAction action => m_Action;

        /// <summary>
        /// Any action is accepted, even one with no map or asset, while the Input System throws
        /// InvalidOperationException unless the action belongs to an InputActionAsset.
        /// </summary>
        public void Set(InputAction action)
        {
            m_Action = action;
            name = action == null ? "" : action.actionMap != null ? $"{action.actionMap.name}/{action.name}" : action.name;
        }

        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.Set(action);
            return r;
        }

        public override string ToString() => m_Action != null ? $"{name} ({m_Action})" : base.ToString();
    }
}
