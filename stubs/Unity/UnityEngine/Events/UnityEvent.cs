// Stand-in for UnityEngine.Events: UnityEvent with runtime listeners, UnityAction delegates.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private List<UnityAction> _listeners = new List<UnityAction>();
        private List<UnityAction> Listeners => _listeners ??= new List<UnityAction>();
        public void AddListener(UnityAction call) => Listeners.Add(call);
        /// <summary>
        /// Removes only the first matching entry, while Unity removes every runtime listener with
        /// the same target and method; persistent Inspector calls do not exist in this stub.
        /// </summary>
        public void RemoveListener(UnityAction call) => Listeners.Remove(call);
        public void RemoveAllListeners() => Listeners.Clear();
        public void Invoke() { foreach (var l in Listeners.ToArray()) l(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        private List<UnityAction<T0>> Listeners => _listeners ??= new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Listeners.Remove(call);
        public void RemoveAllListeners() => Listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var l in Listeners.ToArray()) l(arg0); }
    }
}
