// Stand-in for Unity's runtime services: Time, Debug, Application, SystemInfo, Screen and PlayerPrefs (a JSON file under persistentDataPath).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Time
    {
        private static float _time, _deltaTime, _unscaledTime, _unscaledDeltaTime, _fixedTime, _fixedUnscaledTime, _levelLoadTime;
        private static bool _inFixed;
        internal static float fixedAccumulator;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float time => _inFixed ? _fixedTime : _time;
        public static double timeAsDouble => time;
        public static float deltaTime => _inFixed ? fixedDeltaTime : _deltaTime;
        public static float unscaledTime => _unscaledTime;
        public static float unscaledDeltaTime => _unscaledDeltaTime;
        public static float fixedTime => _fixedTime;
        /// <summary>Advances with the loop's frames, so runs and tests see the same clock.</summary>
        public static float realtimeSinceStartup => _unscaledTime;
        public static double realtimeSinceStartupAsDouble => _unscaledTime;
        public static float timeSinceLevelLoad => _time - _levelLoadTime;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            _unscaledDeltaTime = dt;
            _unscaledTime += dt;
            _deltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            _time += _deltaTime;
        }

        internal static void BeginFixed()
        {
            _fixedTime += fixedDeltaTime;
            _fixedUnscaledTime += fixedDeltaTime / Mathf.Max(timeScale, 1e-6f);
            _inFixed = true;
        }

        internal static void EndFixed() => _inFixed = false;
        internal static void MarkLevelLoad() => _levelLoadTime = _time;

        internal static void ResetClock()
        {
            _time = _deltaTime = _unscaledTime = _unscaledDeltaTime = _fixedTime = _fixedUnscaledTime = _levelLoadTime = 0f;
            fixedAccumulator = 0f; frameCount = 0; _inFixed = false;
            timeScale = 1f; fixedDeltaTime = 0.02f; maximumDeltaTime = 0.3333333f;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where log lines go (stderr by default); the host or a test may redirect it.</summary>
        public static TextWriter Output { get; set; } = Console.Error;

        private static void Write(LogType type, string message, string stack = "")
        {
            string prefix = type switch { LogType.Warning => "[warn] ", LogType.Error => "[error] ", LogType.Exception => "[exception] ", LogType.Assert => "[assert] ", _ => "" };
            try { Output?.WriteLine(prefix + message); } catch (ObjectDisposedException) { }
            Application.RaiseLog(message, stack, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        /// <summary>
        /// The context object is ignored here, while Unity uses it only to link the message to that
        /// object in the Editor, so the written line is the same.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Write(LogType.Exception, $"{e.GetType().Name}: {e.Message}", e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }

    public enum RuntimePlatform { LinuxPlayer = 13, Android = 11, IPhonePlayer = 8 }

    public static class Application
    {
        private static string _dataPath = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        private static string _persistentDataPath;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        /// <summary>The project's Assets folder (set by the host).</summary>
        public static string dataPath { get => _dataPath; set { _dataPath = value; } }
        public static string streamingAssetsPath => Path.Combine(_dataPath, "StreamingAssets");

        public static string persistentDataPath
        {
            get => _persistentDataPath ??= Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "game-player")).FullName;
            // Unity's persistentDataPath is read-only, but here it can be set. Setting it drops
            // the loaded prefs, so the next read loads PlayerPrefs.json from the new folder.
            set { _persistentDataPath = value; PlayerPrefs.Reload(); }
        }

        public static bool isPlaying => true;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        /// <summary>True when the player was started with -batchmode (set by the host).</summary>
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// This is a settable value that defaults to LinuxPlayer, whereas Unity reports the
        /// platform that is actually running. isMobilePlatform follows whatever is set here.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.IsSceneRegistered(levelName);

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (Engine.QuitRequested) return;
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            // The process is not ended here. Only QuitRequested and ExitCode record the request,
            // whereas Unity's player shuts down. A second Quit returns at the first check without
            // asking wantsToQuit again.
            Engine.QuitRequested = true;
            Engine.ExitCode = exitCode;
            foreach (var mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Engine.Send(mb, "OnApplicationQuit");
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            PlayerPrefs.Save();
        }

        internal static void RaiseLog(string message, string stack, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(message, stack, type);
                logMessageReceivedThreaded?.Invoke(message, stack, type);
            }
            catch (Exception) { /* a listener's fault must not recurse into the log */ }
        }

        internal static void ResetState()
        {
            logMessageReceived = null; logMessageReceivedThreaded = null; quitting = null; wantsToQuit = null; focusChanged = null;
            targetFrameRate = -1; runInBackground = false;
        }
    }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        /// <summary>Stable for this machine and user, as Unity's is for a device.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                var seed = Environment.MachineName + "/" + Environment.UserName;
                using var sha = System.Security.Cryptography.SHA1.Create();
                return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
            }
        }

        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// This is always 4096, whereas Unity reports the graphics device's memory in megabytes.
        /// </summary>
        public static int graphicsMemorySize => 4096;
    }

    public enum ScreenOrientation { LandscapeLeft = 3, Unknown = 0 }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, settable sizes that nothing updates, whereas Unity reports the current
        /// window or display size. safeArea therefore always covers the whole width by height.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, JToken> _values;
        private static string _loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, JToken> Values
        {
            get
            {
                if (_values != null && _loadedFrom == FilePath) return _values;
                _loadedFrom = FilePath;
                _values = new Dictionary<string, JToken>();
                try
                {
                    if (File.Exists(_loadedFrom))
                        _values = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(_loadedFrom)) ?? _values;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + _loadedFrom + ": " + e.Message); }
                return _values;
            }
        }

        /// <summary>Forgets what is in memory; the next read loads the file again.</summary>
        internal static void Reload() { _values = null; }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v.Type == JTokenType.Integer ? v.Value<int>() : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? v.Value<float>() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v.Type == JTokenType.String ? v.Value<string>() : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not save: " + e.Message); }
        }
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for the handheld device: there is no vibration motor here, so a pulse does nothing.</summary>
    public static class Handheld
    {
        public static void Vibrate() { }
    }
}

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked }

    /// <summary>Stand-in for the OS cursor: its lock state is kept.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>Stand-in for the system clipboard, kept in memory.</summary>
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
