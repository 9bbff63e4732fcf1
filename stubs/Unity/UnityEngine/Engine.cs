// Stand-in for the Unity player loop (a host-facing name, not Unity's): the host boots it, loads the first scene and steps frames.
// One Step: FixedUpdate steps (with the hooks after them and the physics pass), Start, Update, coroutines, Invoke,
// posted continuations, the hooks after Update (UI, tweens, ...), LateUpdate, end of frame, then the queued destroys.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Engine
    {
        /// <summary>The points of a frame where the engine's other parts (physics, UI, tweens, ...) run.</summary>
        internal enum Phase { FrameStart, AfterFixedUpdate, PhysicsPass, AfterUpdate, AfterLateUpdate, FrameEnd }

        private static readonly Dictionary<Phase, List<(int order, Action step)>> Hooks = new Dictionary<Phase, List<(int, Action)>>();
        private static readonly List<Action> ResetHooks = new List<Action>();

        /// <summary>Registers a part of the engine to run at a phase of every frame (lower order first).</summary>
        internal static void AddHook(Phase phase, int order, Action step)
        {
            if (!Hooks.TryGetValue(phase, out var list)) Hooks[phase] = list = new List<(int, Action)>();
            list.Add((order, step));
            list.Sort((a, b) => a.order.CompareTo(b.order));
        }

        /// <summary>Registers what a part of the engine clears on <see cref="Reset"/>.</summary>
        internal static void AddReset(Action reset) => ResetHooks.Add(reset);

        private static void RunHooks(Phase phase)
        {
            if (!Hooks.TryGetValue(phase, out var list)) return;
            foreach (var (_, step) in list.ToArray()) Guard(step);
        }

        // ── State ──

        internal sealed class SceneData
        {
            public string name;
            public int buildIndex;
            public int handle;
            public bool isLoaded;
        }

        private static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        private static readonly List<ScriptableObject> ScriptableObjects = new List<ScriptableObject>();
        private static readonly List<(Object obj, float at)> DestroyQueue = new List<(Object, float)>();
        private static readonly List<Component> DeferredAwake = new List<Component>();
        private static int _deferDepth;
        private static int _prefabDepth;
        private static int _sceneHandles;

        private static readonly Dictionary<string, (int index, Action build)> SceneRegistry = new Dictionary<string, (int, Action)>();
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        internal static readonly List<SceneData> LoadedScenes = new List<SceneData>();
        internal static SceneData ActiveScene;
        internal static SceneData DontDestroyScene;

        private static EngineSynchronizationContext _context;
        private static int _mainThreadId;
        private static readonly ConcurrentQueue<(int session, Action action)> Posted = new ConcurrentQueue<(int, Action)>();

        /// <summary>
        /// The play session; each Reset starts a new one. What an earlier session posts late (a web reply, a socket event)
        /// is dropped, as leaving play mode drops Unity's pending continuations.
        /// </summary>
        internal static int Session { get; private set; }
        private static bool _booted;

        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        // ── Host-facing ──

        /// <summary>Installs the main-thread context and runs the RuntimeInitializeOnLoadMethod phases up to BeforeSceneLoad.</summary>
        public static void Boot()
        {
            _mainThreadId = Environment.CurrentManagedThreadId;
            _context = new EngineSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            _booted = true;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        /// <summary>Builds the named scene (registered by the host) and runs the AfterSceneLoad initializers.</summary>
        public static void LoadFirstScene(string sceneName)
        {
            if (!_booted) Boot();
            OnLoop();
            SwitchScene(sceneName, LoadSceneMode.Single);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>The host registers, per scene name, the code that creates the scene's objects.</summary>
        public static void RegisterScene(string sceneName, Action build)
        {
            SceneRegistry[sceneName] = (SceneRegistry.TryGetValue(sceneName, out var e) ? e.index : SceneRegistry.Count, build);
        }

        internal static bool IsSceneRegistered(string sceneName) => sceneName != null && SceneRegistry.ContainsKey(sceneName);

        /// <summary>
        /// The host registers a prefab under a Resources path: <paramref name="build"/> fills a template object
        /// that is never awake or updated; Instantiate and Resources.Load hand it out.
        /// </summary>
        public static GameObject RegisterPrefab(string path, Action<GameObject> build)
        {
            _prefabDepth++;
            try
            {
                var root = new GameObject(path.Contains('/') ? path.Substring(path.LastIndexOf('/') + 1) : path);
                build(root);
                Prefabs[path] = root;
                return root;
            }
            finally { _prefabDepth--; }
        }

        internal static GameObject FindPrefab(string path) => Prefabs.TryGetValue(path, out var p) ? p : null;

        /// <summary>
        /// Creates objects the way a scene load does: components added inside <paramref name="build"/> get
        /// Awake and OnEnable only once it returns, after their fields are set.
        /// </summary>
        public static void Build(Action build)
        {
            OnLoop();
            _deferDepth++;
            try { build(); }
            finally { EndDefer(); }
        }

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Step(float dt)
        {
            if (!_booted) Boot();
            OnLoop();
            Time.BeginFrame(dt);
            RunPendingSceneLoads();
            RunHooks(Phase.FrameStart);
            RunStarts();

            Time.fixedAccumulator += Time.deltaTime;
            int maxSteps = Mathf.Max(1, Mathf.CeilToInt(Time.maximumDeltaTime / Time.fixedDeltaTime));
            while (Time.fixedAccumulator >= Time.fixedDeltaTime - 1e-6f && maxSteps-- > 0)
            {
                Time.fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixed();
                ForEachBehaviour("FixedUpdate");
                RunHooks(Phase.AfterFixedUpdate);
                RunHooks(Phase.PhysicsPass);
                Time.EndFixed();
                ResumeCoroutines(Wait.FixedUpdate);
            }
            if (maxSteps <= 0) Time.fixedAccumulator = 0;

            RunStarts();
            ForEachBehaviour("Update");
            ResumeCoroutines(Wait.Frame);
            RunInvokes();
            DrainPosted();
            RunHooks(Phase.AfterUpdate);
            ForEachBehaviour("LateUpdate");
            RunHooks(Phase.AfterLateUpdate);
            ResumeCoroutines(Wait.EndOfFrame);
            RunHooks(Phase.FrameEnd);
            RunDestroys();
        }

        /// <summary>Runs what other threads posted to the main thread (web replies, socket events) without a frame.</summary>
        public static void DrainPosted()
        {
            int n = Posted.Count + 64;
            while (n-- > 0 && Posted.TryDequeue(out var p))
                if (p.session == Session) Guard(p.action);
        }

        /// <summary>
        /// Fresh state, as leaving play mode gives: every object is destroyed (OnDisable and OnDestroy run, so the game's
        /// static subscriptions are undone), then every scene, registration, queue and clock is cleared.
        /// </summary>
        public static void Reset()
        {
            foreach (var go in GameObjects.ToArray())
                if (go.transform.parent == null) DestroyHierarchy(go, true);
            foreach (var p in Prefabs.Values) DestroyHierarchy(p, false);
            GameObjects.Clear(); Behaviours.Clear(); PendingStart.Clear(); ScriptableObjects.Clear();
            DestroyQueue.Clear(); DeferredAwake.Clear(); Coroutines.Clear(); Invokes.Clear();
            SceneRegistry.Clear(); Prefabs.Clear(); LoadedScenes.Clear(); PendingLoads.Clear();
            while (Posted.TryDequeue(out _)) { }
            Session++;
            _deferDepth = 0; _prefabDepth = 0;
            ActiveScene = null; DontDestroyScene = null;
            QuitRequested = false; ExitCode = 0;
            Time.ResetClock();
            SceneManager.ClearEvents();
            Application.ResetState();
            PlayerPrefs.Reload();
            Resources.ClearCache();
            foreach (var r in ResetHooks) Guard(r);
            ReloadDomain();
            _booted = false;
        }

        // ── Main thread ──

        public static bool IsMainThread => Environment.CurrentManagedThreadId == _mainThreadId;

        /// <summary>The caller is the loop: its awaits resume on the loop, as a script's do in Unity.</summary>
        private static void OnLoop()
        {
            if (_context != null && IsMainThread && SynchronizationContext.Current != _context)
                SynchronizationContext.SetSynchronizationContext(_context);
        }

        /// <summary>Queues work of the given play session; it is dropped if that session has ended.</summary>
        internal static void Post(int session, Action action) => Posted.Enqueue((session, action));

        private sealed class EngineSynchronizationContext : SynchronizationContext
        {
            private readonly int _session = Session;

            public override void Post(SendOrPostCallback d, object state) => Engine.Post(_session, () => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Engine.Post(_session, () => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        // ── Initializers ──

        private static void RunInitializers(RuntimeInitializeLoadType phase)
        {
            foreach (var m in InitializerMethods())
            {
                var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (a.loadType == phase) Guard(() => m.Invoke(null, null));
            }
        }

        private static List<MethodInfo> _initializers;

        private static List<MethodInfo> InitializerMethods()
        {
            if (_initializers != null) return _initializers;
            try { Assembly.Load("Game"); } catch (Exception) { /* a host without the game */ }
            var own = typeof(Engine).Assembly;
            _initializers = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == own || a.GetReferencedAssemblies().Any(r => r.Name == own.GetName().Name))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                .ToList();
            return _initializers;
        }

        // ── Objects ──

        internal static IEnumerable<GameObject> AllGameObjects() => GameObjects.Where(g => !g.destroyed).ToArray();
        internal static IEnumerable<ScriptableObject> LiveScriptableObjects() => ScriptableObjects.Where(s => !s.destroyed).ToArray();

        internal static void RegisterGameObject(GameObject go)
        {
            if (_prefabDepth > 0) { go.isAsset = true; return; }
            go.sceneData = ActiveScene ?? EnsureDefaultScene();
            GameObjects.Add(go);
        }

        private static SceneData EnsureDefaultScene()
        {
            ActiveScene = new SceneData { name = "Untitled", buildIndex = -1, handle = ++_sceneHandles, isLoaded = true };
            LoadedScenes.Add(ActiveScene);
            return ActiveScene;
        }

        internal static void AttachComponent(GameObject go, Component c)
        {
            c.go = go;
            go.ComponentList.Add(c);
            if (c is MonoBehaviour mb && !go.isAsset) Behaviours.Add(mb);
            if (go.isAsset) return;
            if (_deferDepth > 0) { DeferredAwake.Add(c); return; }
            if (go.activeInHierarchy) Activate(c);
        }

        internal static void ReplaceTransform(GameObject go, Transform replacement)
        {
            var old = go.transform;
            replacement.go = go;
            replacement.CopyFrom(old);
            replacement.parentTransform = old.parentTransform;
            if (old.parentTransform != null)
            {
                var siblings = old.parentTransform.Children;
                siblings[siblings.IndexOf(old)] = replacement;
            }
            foreach (var child in old.Children) { child.parentTransform = replacement; replacement.Children.Add(child); }
            go.ComponentList[0] = replacement;
            old.destroyed = true;
        }

        internal static void AddRequired(GameObject go, Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (t != null && go.GetComponent(t) == null && !t.IsAbstract) go.AddComponent(t);
        }

        private static void EndDefer()
        {
            if (--_deferDepth > 0) return;
            var list = DeferredAwake.ToArray();
            DeferredAwake.Clear();
            foreach (var c in list)
                if (!c.destroyed && c.go.activeInHierarchy) Awake(c);
            foreach (var c in list)
                if (!c.destroyed && c.go.activeInHierarchy) Enable(c);
        }

        /// <summary>Awake then OnEnable for one component that has become live.</summary>
        private static void Activate(Component c)
        {
            Awake(c);
            Enable(c);
        }

        private static void Awake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            if (c is MonoBehaviour mb) Send(mb, "Awake");
            else Guard(c.OnEngineAwake);
        }

        private static void Enable(Component c)
        {
            if (c.destroyed || !c.awoken || c.enabledSent || !c.EngineEnabled || !c.go.activeInHierarchy) return;
            c.enabledSent = true;
            if (c is MonoBehaviour mb)
            {
                Send(mb, "OnEnable");
                if (!mb.started && !PendingStart.Contains(mb)) PendingStart.Add(mb);
            }
            else Guard(c.OnEngineEnable);
        }

        private static void Disable(Component c)
        {
            if (!c.enabledSent) return;
            c.enabledSent = false;
            if (c is MonoBehaviour mb) Send(mb, "OnDisable");
            else Guard(c.OnEngineDisable);
        }

        /// <summary>Called when a component's enabled flag changes.</summary>
        internal static void EnabledChanged(Component c)
        {
            if (c.go == null || c.go.isAsset || !c.go.activeInHierarchy || !c.awoken) return;
            if (c.EngineEnabled) Enable(c); else Disable(c);
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (go.isAsset) return;
            var tree = go.SelfAndDescendants(true).Where(g => g.activeSelf || g == go).ToList();
            if (nowActive)
            {
                foreach (var g in tree)
                    if (g.activeInHierarchy)
                        foreach (var c in g.ComponentList.ToArray())
                            if (!DeferredAwake.Contains(c)) { Awake(c); Enable(c); }
            }
            else
            {
                foreach (var g in tree)
                    foreach (var c in g.ComponentList.ToArray())
                    {
                        Disable(c);
                        if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    }
            }
        }

        internal static void ParentChanged(Transform t, bool wasActive)
        {
            var go = t.go;
            if (go.isAsset) return;
            if (t.parentTransform != null && t.parentTransform.go.isAsset) return;
            bool now = go.activeInHierarchy;
            if (t.parentTransform == null) go.sceneData ??= ActiveScene;
            else SetScene(go, t.parentTransform.go.sceneData);
            if (wasActive != now) ActiveChanged(go, now);
        }

        private static void SetScene(GameObject go, SceneData scene)
        {
            go.sceneData = scene;
            foreach (var c in go.transform.Children) SetScene(c.go, scene);
        }

        internal static void MoveToDontDestroy(GameObject root)
        {
            if (root.isAsset) return;
            DontDestroyScene ??= new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, handle = ++_sceneHandles, isLoaded = true };
            SetScene(root, DontDestroyScene);
        }

        internal static void AwakeScriptableObject(ScriptableObject so)
        {
            ScriptableObjects.Add(so);
            Send(so, "Awake");
            Send(so, "OnEnable");
        }

        // ── Destroy ──

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj.destroyQueued && delay <= 0f && DestroyQueue.Any(e => ReferenceEquals(e.obj, obj) && e.at <= Time.time)) return;
            obj.destroyQueued = true;
            DestroyQueue.Add((obj, Time.time + delay));
        }

        private static void RunDestroys()
        {
            var due = DestroyQueue.Where(e => e.at <= Time.time + 1e-6f).ToList();
            DestroyQueue.RemoveAll(e => e.at <= Time.time + 1e-6f);
            foreach (var (obj, _) in due)
                if (!obj.destroyed) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go: DestroyHierarchy(go, true); break;
                case Transform t: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); break;
                case Component c: DestroyComponent(c, true); break;
                case ScriptableObject so:
                    Send(so, "OnDisable"); Send(so, "OnDestroy");
                    so.OnEngineDestroy(); ScriptableObjects.Remove(so);
                    break;
                default: obj.OnEngineDestroy(); break;
            }
        }

        private static void DestroyHierarchy(GameObject go, bool callbacks)
        {
            if (go.destroyed) return;
            var all = go.SelfAndDescendants(true).ToList();
            if (callbacks && go.activeInHierarchy)
                foreach (var g in all)
                    foreach (var c in g.ComponentList.ToArray()) Disable(c);
            foreach (var g in all)
                foreach (var c in g.ComponentList.ToArray().Reverse()) DestroyComponent(c, callbacks, false);
            go.transform.parentTransform?.Children.Remove(go.transform);
            go.transform.parentTransform = null;
            foreach (var g in all)
            {
                g.OnEngineDestroy();
                GameObjects.Remove(g);
            }
        }

        private static void DestroyComponent(Component c, bool callbacks, bool disable = true)
        {
            if (c.destroyed) return;
            if (callbacks)
            {
                if (disable) Disable(c);
                if (c is MonoBehaviour mb && mb.awoken) Send(mb, "OnDestroy");
                else if (c.awoken) Guard(c.OnEngineDestroyed);
            }
            if (c is MonoBehaviour m)
            {
                StopAllCoroutines(m);
                CancelInvoke(m, null);
                Behaviours.Remove(m);
                PendingStart.Remove(m);
            }
            if (!(c is Transform)) c.go.ComponentList.Remove(c);
            c.OnEngineDestroy();
        }

        // ── Clone (Instantiate) ──

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
                return ScriptableObject.CreateLoaded(so.GetType(), n => { Serializer.CopyFields(so, n, o => o); n.name = so.name + "(Clone)"; });
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            // Unity's Instantiate returns a new copy of any other kind of Object, such as a
            // material or mesh, while this stub hands back the same instance.
            if (srcGo == null) return original;

            var map = new Dictionary<Object, Object>();
            GameObject clone;
            _deferDepth++;
            try
            {
                clone = CloneTree(srcGo, map);
                clone.name = srcGo.name + "(Clone)";
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component sc && !(sc is Transform))
                        Serializer.CopyFields(sc, pair.Value, o => o != null && map.TryGetValue(o, out var m) ? m : o);
                var t = clone.transform;
                if (parent != null) t.SetParent(parent, false);
                if (position.HasValue)
                {
                    t.position = position.Value;
                    t.rotation = rotation ?? Quaternion.identity;
                }
                else if (parent != null && worldStays)
                {
                    t.position = srcGo.transform.position;
                    t.rotation = srcGo.transform.rotation;
                }
            }
            finally { EndDefer(); }
            return original is Component oc ? map[oc] : clone;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer, tag = src.tag, isStatic = src.isStatic };
            map[src] = dst;
            if (src.transform is RectTransform) ReplaceTransform(dst, new RectTransform());
            dst.transform.CopyFrom(src.transform);
            map[src.transform] = dst.transform;
            if (!src.activeSelf) dst.SetActive(false);
            foreach (var c in src.ComponentList.Skip(1))
            {
                if (c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                AttachComponent(dst, n);
                map[c] = n;
            }
            foreach (var child in src.transform.Children.ToArray())
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.parentTransform = dst.transform;
                dst.transform.Children.Add(cc.transform);
            }
            return dst;
        }

        // ── Frame passes ──

        private static void RunStarts()
        {
            while (true)
            {
                var ready = PendingStart.Where(mb => mb.isActiveAndEnabled && !mb.started).ToList();
                if (ready.Count == 0) return;
                foreach (var mb in ready)
                {
                    PendingStart.Remove(mb);
                    if (mb.started || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    if (Call(mb, "Start", null, out _) is IEnumerator e) StartCoroutine(mb, e, null);
                }
            }
        }

        private static void ForEachBehaviour(string message)
        {
            foreach (var mb in Behaviours.ToArray())
                if (mb.started && !mb.destroyed && mb.enabledSent && mb.isActiveAndEnabled)
                    Send(mb, message);
        }

        // ── Messages ──

        private static readonly Dictionary<(Type, string), MethodInfo> MethodCache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (MethodCache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && !x.IsGenericMethodDefinition)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            MethodCache[(type, name)] = m;
            return m;
        }

        /// <summary>Sends a Unity message; returns true if the object has such a method.</summary>
        internal static bool Send(Object target, string message, params object[] args)
        {
            Call(target, message, args, out bool found);
            return found;
        }

        internal static bool Invoke(Object target, string message, object arg) => Send(target, message, arg);

        private static object Call(Object target, string message, object[] args, out bool found)
        {
            var m = FindMethod(target.GetType(), message);
            found = m != null;
            if (m == null) return null;
            var ps = m.GetParameters();
            object[] pass = ps.Length == 0 ? null : ps.Select((p, i) => args != null && i < args.Length ? args[i] : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
            try { return m.Invoke(target, pass); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        /// <summary>Runs <paramref name="a"/>, logging what it throws as Unity logs a script exception.</summary>
        internal static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ── Scenes ──

        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> PendingLoads = new List<(string, LoadSceneMode, AsyncOperation)>();

        internal static void QueueSceneLoad(string name, LoadSceneMode mode, AsyncOperation op) => PendingLoads.Add((name, mode, op));

        private static void RunPendingSceneLoads()
        {
            foreach (var p in PendingLoads.ToArray())
            {
                if (p.op != null)
                {
                    if (p.op.progress < 0.9f) { p.op.SetProgress(0.9f); continue; }
                    if (!p.op.allowSceneActivation) continue;
                }
                PendingLoads.Remove(p);
                SwitchScene(p.name, p.mode);
                p.op?.Complete();
            }
        }

        internal static void SwitchScene(string name, LoadSceneMode mode)
        {
            if (!SceneRegistry.TryGetValue(name, out var entry))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            var old = ActiveScene;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in LoadedScenes.ToArray())
                {
                    foreach (var go in GameObjects.Where(g => g.sceneData == s && g.transform.parent == null).ToArray())
                        DestroyHierarchy(go, true);
                    s.isLoaded = false;
                    LoadedScenes.Remove(s);
                    SceneManager.RaiseUnloaded(new Scene(s));
                }
            }
            var scene = new SceneData { name = name, buildIndex = entry.index, handle = ++_sceneHandles, isLoaded = true };
            LoadedScenes.Add(scene);
            var previousActive = ActiveScene;
            ActiveScene = scene;
            Build(entry.build);
            if (mode == LoadSceneMode.Additive && previousActive != null && previousActive.isLoaded) ActiveScene = previousActive;
            else SceneManager.RaiseActiveChanged(new Scene(old), new Scene(scene));
            SceneManager.RaiseLoaded(new Scene(scene), mode);
        }

        internal static void UnloadScene(SceneData s)
        {
            foreach (var go in GameObjects.Where(g => g.sceneData == s && g.transform.parent == null).ToArray())
                DestroyHierarchy(go, true);
            s.isLoaded = false;
            LoadedScenes.Remove(s);
            if (ActiveScene == s) ActiveScene = LoadedScenes.LastOrDefault();
            SceneManager.RaiseUnloaded(new Scene(s));
        }
    }
}
