// Stand-in for UnityEngine.SceneManagement: scenes are built by the code the host registered per scene name.
using System;
using System.Linq;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly Engine.SceneData _data;
        internal Scene(Engine.SceneData data) { _data = data; }

        public string name => _data?.name;
        public int handle => _data?.handle ?? 0;
        /// <summary>
        /// The path is always built as Assets/Scenes/&lt;name&gt;.unity here, while Unity gives the
        /// scene asset's real location in the project.
        /// </summary>
        public string path => _data == null ? null : "Assets/Scenes/" + _data.name + ".unity";
        public bool IsValid() => _data != null;
        internal Engine.SceneData Data => _data;

        public bool Equals(Scene o) => _data == o._data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        public static Scene GetSceneByName(string name) => new Scene(Engine.LoadedScenes.FirstOrDefault(s => s.name == name));

        /// <summary>As in Unity, the load happens at the start of the next frame.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.QueueSceneLoad(sceneName, mode, null);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Engine.IsSceneRegistered(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            Engine.QueueSceneLoad(sceneName, mode, op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            // The unload runs at once and the returned operation is already done, unlike Unity,
            // whose unload finishes over later frames; an invalid scene still gets a completed
            // operation here.
            if (scene.IsValid()) Engine.UnloadScene(scene.Data);
            op.Complete();
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A child object or an invalid scene is silently ignored here, while Unity reports an
            // error for both.
            if (go.transform.parent == null && scene.IsValid()) go.sceneData = scene.Data;
        }

        internal static void RaiseLoaded(Scene s, LoadSceneMode mode)
        {
            Time.MarkLevelLoad();
            var handler = sceneLoaded;
            if (handler != null)
                foreach (Action<Scene, LoadSceneMode> h in handler.GetInvocationList()) Engine.Guard(() => h(s, mode));
        }

        internal static void RaiseUnloaded(Scene s)
        {
            var handler = sceneUnloaded;
            if (handler != null)
                foreach (Action<Scene> h in handler.GetInvocationList()) Engine.Guard(() => h(s));
        }

        internal static void RaiseActiveChanged(Scene a, Scene b)
        {
            var handler = activeSceneChanged;
            if (handler != null)
                foreach (Action<Scene, Scene> h in handler.GetInvocationList()) Engine.Guard(() => h(a, b));
        }

        internal static void ClearEvents() { sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;
        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Fires when done; a handler added after that runs at once, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove { _completed -= value; }
        }

        internal void SetProgress(float p) => progress = p;

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            progress = 1f;
            var c = _completed;
            _completed = null;
            c?.Invoke(this);
        }
    }
}
