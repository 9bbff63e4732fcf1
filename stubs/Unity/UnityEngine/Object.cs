// Stand-in for UnityEngine.Object: identity, Unity's fake null, Destroy, Instantiate, DontDestroyOnLoad and the Find* lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
        private string _name = "";

        /// <summary>Set once the object is destroyed: from then on it compares equal to null.</summary>
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool destroyQueued;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public int GetInstanceID() => _instanceId;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        // ── Destroy ──

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, so assets are destroyed
        /// without it. Unity refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        /// <summary>Called by the engine when the object is destroyed (after OnDestroy for components).</summary>
        internal virtual void OnEngineDestroy() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            // For a child object, this stub moves its root. Unity keeps only root objects across
            // loads and just warns for a child.
            Engine.MoveToDontDestroy(go.transform.root.gameObject);
        }

        // ── Instantiate ──

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);

        // ── Find ──

        internal static IEnumerable<Object> LiveObjects(bool includeInactive)
        {
            foreach (var go in Engine.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                yield return go;
                foreach (var c in go.ComponentList)
                    if (!IsNull(c)) yield return c;
            }
            foreach (var so in Engine.LiveScriptableObjects())
                yield return so;
        }

        private static IEnumerable<T> Live<T>(bool includeInactive)
        {
            foreach (var o in LiveObjects(includeInactive))
                if (o is T t) yield return t;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Live<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>() where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => Live<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => Live<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Live<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
    }
}
