// Stand-in for UnityEngine.InputSystem.PlayerInput, InputValue and Users.InputUser: a player's actions, its current map and control scheme, and "On<Action>" messages to its GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum PlayerNotifications { SendMessages, BroadcastMessages, InvokeUnityEvents, InvokeCSharpEvents }

    /// <summary>The value handed with an "On&lt;Action&gt;" message; readable only inside the message.</summary>
    public class InputValue
    {
        internal InputAction.CallbackContext? m_Context;

        public TValue Get<TValue>() where TValue : struct => Context.ReadValue<TValue>();

        private InputAction.CallbackContext Context => m_Context ?? throw new InvalidOperationException("Values can only be retrieved while in message callbacks");
    }

    /// <summary>
    /// Enables its default (or current) action map while enabled, owns an InputUser paired with the devices, and with
    /// SendMessages/BroadcastMessages sends "On&lt;Action&gt;" with an InputValue when an action is performed (and when a
    /// Value action is canceled, so a released stick sends zero). Every device feeds the actions; pairing is recorded only.
    /// </summary>
    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] private InputActionAsset m_Actions;
        [SerializeField] private PlayerNotifications m_NotificationBehavior;
        [SerializeField] private string m_DefaultActionMap;
        [SerializeField] private string m_DefaultControlScheme;

        [NonSerialized] private InputActionMap m_CurrentActionMap;
        [NonSerialized] private InputUser m_User;
        [NonSerialized] private string m_CurrentControlScheme;
        [NonSerialized] private bool m_InputActive;
        [NonSerialized] private readonly InputValue m_InputValue = new InputValue();
        [NonSerialized] private readonly List<InputActionMap> m_Hooked = new List<InputActionMap>();

        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (m_Actions == value) return;
                bool live = enabledSent;
                if (live) OnDisable();
                m_Actions = value;
                m_CurrentActionMap = null;
                if (live) OnEnable();
            }
        }

        public InputUser user => m_User;
        public string currentControlScheme => m_CurrentControlScheme;

        public InputActionMap currentActionMap
        {
            get => m_CurrentActionMap;
            set
            {
                m_CurrentActionMap?.Disable();
                m_CurrentActionMap = value;
                if (m_InputActive) m_CurrentActionMap?.Enable();
            }
        }

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            if (m_Actions == null) { Debug.LogError($"Cannot switch to actions '{mapNameOrId}'; input is not enabled", this); return; }
            var map = m_Actions.FindActionMap(mapNameOrId);
            if (map == null) { Debug.LogError($"Cannot find action map '{mapNameOrId}' in actions '{m_Actions}'", this); return; }
            currentActionMap = map;
        }

        public void ActivateInput()
        {
            m_InputActive = true;
            if (m_CurrentActionMap == null && m_Actions != null && !string.IsNullOrEmpty(m_DefaultActionMap)) SwitchCurrentActionMap(m_DefaultActionMap);
            else m_CurrentActionMap?.Enable();
        }

        public void DeactivateInput()
        {
            m_CurrentActionMap?.Disable();
            m_InputActive = false;
        }

        /// <summary>Makes the named scheme current and pairs the user with exactly these devices.</summary>
        public void SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            if (string.IsNullOrEmpty(controlScheme)) throw new ArgumentNullException(nameof(controlScheme));
            if (m_Actions == null || !m_Actions.m_ControlSchemes.Any(s => s.name == controlScheme))
                throw new ArgumentException($"Cannot find control scheme '{controlScheme}' in actions '{m_Actions}'", nameof(controlScheme));
            if (!m_User.valid) m_User = InputUser.CreateUserWithoutPairedDevices();
            m_User.UnpairDevices();
            foreach (var d in devices ?? Array.Empty<InputDevice>()) InputUser.PerformPairingWithDevice(d, m_User);
            m_CurrentControlScheme = controlScheme;
        }

        private void OnEnable()
        {
            if (m_Actions == null) return;
            AssignUserAndDevices();
            foreach (var map in m_Actions.m_ActionMaps)
            {
                map.actionTriggered += OnActionTriggered;
                m_Hooked.Add(map);
            }
            ActivateInput();
        }

        private void OnDisable()
        {
            foreach (var map in m_Hooked) map.actionTriggered -= OnActionTriggered;
            m_Hooked.Clear();
            DeactivateInput();
            if (m_User.valid) m_User.UnpairDevicesAndRemoveUser();
            m_User = default;
            m_CurrentControlScheme = null;
        }

        /// <summary>With control schemes: the default one, else the first whose required devices are all present; without: every device.</summary>
        private void AssignUserAndDevices()
        {
            m_User = InputUser.CreateUserWithoutPairedDevices();
            var all = InputSystem.devices.ToArray();
            var schemes = m_Actions.m_ControlSchemes;
            if (schemes.Count == 0)
            {
                foreach (var d in all) InputUser.PerformPairingWithDevice(d, m_User);
                return;
            }
            bool Usable(InputControlScheme s) => (s.m_DeviceRequirements ?? Array.Empty<InputControlScheme.DeviceRequirement>())
                .All(r => r.isOptional || all.Any(r.Accepts));
            var scheme = schemes.FirstOrDefault(s => s.name == m_DefaultControlScheme && Usable(s));
            if (scheme.name == null) scheme = schemes.FirstOrDefault(Usable);
            if (scheme.name == null) return;
            m_CurrentControlScheme = scheme.name;
            foreach (var d in all.Where(scheme.SupportsDevice)) InputUser.PerformPairingWithDevice(d, m_User);
        }

        private void OnActionTriggered(InputAction.CallbackContext context)
        {
            if (!m_InputActive) return;
            // With InvokeUnityEvents or InvokeCSharpEvents this stub sends nothing at all, whereas
            // Unity's PlayerInput raises the action's UnityEvent or its onActionTriggered C# event
            // in those modes.
            if (m_NotificationBehavior != PlayerNotifications.SendMessages && m_NotificationBehavior != PlayerNotifications.BroadcastMessages) return;
            if (!(context.performed || (context.canceled && context.action.type == InputActionType.Value))) return;
            string message = MessageName(context.action.name);
            m_InputValue.m_Context = context;
            try
            {
                if (m_NotificationBehavior == PlayerNotifications.BroadcastMessages) BroadcastMessage(message, m_InputValue, SendMessageOptions.DontRequireReceiver);
                else SendMessage(message, m_InputValue, SendMessageOptions.DontRequireReceiver);
            }
            finally { m_InputValue.m_Context = null; }
        }

        /// <summary>"On" + the action name as a type name ("move" and "Move" give OnMove; spaces are dropped).</summary>
        private static string MessageName(string actionName)
        {
            var sb = new StringBuilder("On");
            bool upper = true;
            foreach (char c in actionName ?? "")
            {
                if (!char.IsLetterOrDigit(c) && c != '_') { upper = true; continue; }
                sb.Append(upper ? char.ToUpperInvariant(c) : c);
                upper = false;
            }
            return sb.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Users
{
    [Flags]
    public enum InputUserPairingOptions { None = 0, ForcePlatformUserAccountSelection = 1, ForceNoPlatformUserAccountSelection = 2, UnpairCurrentDevicesFromUser = 8 }

    /// <summary>A user of the input system and the devices paired with it.</summary>
    public struct InputUser : IEquatable<InputUser>
    {
        private static readonly Dictionary<uint, List<InputDevice>> Users = new Dictionary<uint, List<InputDevice>>();
        private static uint _nextId;

        private uint _id;

        public bool valid => _id != 0 && Users.ContainsKey(_id);

        public static InputUser CreateUserWithoutPairedDevices()
        {
            var u = new InputUser { _id = ++_nextId };
            Users[u._id] = new List<InputDevice>();
            return u;
        }

        /// <summary>Pairs the device with the user (a new user when <paramref name="user"/> is not valid) and returns the user.</summary>
        public static InputUser PerformPairingWithDevice(InputDevice device, InputUser user = default, InputUserPairingOptions options = InputUserPairingOptions.None)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!user.valid) user = CreateUserWithoutPairedDevices();
            var list = Users[user._id];
            // Only UnpairCurrentDevicesFromUser has an effect in this stub;
            // ForcePlatformUserAccountSelection and ForceNoPlatformUserAccountSelection are
            // ignored, while Unity uses them to decide whether a platform account picker is shown.
            if ((options & InputUserPairingOptions.UnpairCurrentDevicesFromUser) != 0) list.Clear();
            if (!list.Contains(device)) list.Add(device);
            return user;
        }

        public void UnpairDevices()
        {
            if (valid) Users[_id].Clear();
        }

        public void UnpairDevicesAndRemoveUser()
        {
            if (_id != 0) Users.Remove(_id);
        }

        internal static void DeviceRemoved(InputDevice device)
        {
            foreach (var list in Users.Values) list.Remove(device);
        }

        internal static void ResetAll()
        {
            Users.Clear();
            _nextId = 0;
        }

        public bool Equals(InputUser other) => _id == other._id;
        public override bool Equals(object obj) => obj is InputUser u && Equals(u);
        public override int GetHashCode() => (int)_id;
        public override string ToString() => valid ? $"User #{_id}" : "<Invalid>";
    }
}
