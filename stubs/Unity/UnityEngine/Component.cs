// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject: the script lifecycle runs through Engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject go;
        /// <summary>Lifecycle bookkeeping: Awake has run; OnEnable was sent and OnDisable not yet.</summary>
        [NonSerialized] internal bool awoken, enabledSent;

        /// <summary>Whether the component counts as enabled (Behaviour.enabled; the engine's own components may override).</summary>
        internal virtual bool EngineEnabled => true;

        /// <summary>Lifecycle points for the engine's own components (colliders, cameras, ...), which get no script messages.</summary>
        internal virtual void OnEngineAwake() { }
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
        internal virtual void OnEngineDestroyed() { }

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public override string name
        {
            get => go != null ? go.name : base.name;
            set { if (go != null) go.name = value; else base.name = value; }
        }

        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>(false);

        public void SendMessage(string methodName, object value, SendMessageOptions options) => go.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.BroadcastMessage(methodName, value, options);
    }

    public partial class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && go != null && go.activeInHierarchy && !destroyed;
        internal override bool EngineEnabled => m_Enabled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine, null);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);

        public static void print(object message) => Debug.Log(message);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            // For an abstract type, Activator throws here, while Unity's CreateInstance logs an
            // error and returns null.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Engine.AwakeScriptableObject(so);
            return so;
        }

        /// <summary>Creates the object and fills it before Awake, as Unity does when it loads an asset.</summary>
        internal static ScriptableObject CreateLoaded(Type type, Action<ScriptableObject> fill)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            fill(so);
            Engine.AwakeScriptableObject(so);
            return so;
        }
    }
}
