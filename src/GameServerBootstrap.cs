using System;
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Boots a headless dedicated game server. Exists only in the server player build.
///
/// Configuration is read from the command line or the environment, command line
/// winning:
///   * ENV   : GS_PUBLIC_HOST, GS_PORT, GS_NAKAMA_URL, GS_SERVER_ID, GS_REGION,
///             NAKAMA_HTTP_KEY, GS_SHARED_SECRET.
///   * CLI   : -public-host -port -nakama-url -server-id -region -http-key -gs-secret
///
/// Lifecycle:
///   1. Load the "Home" scene, which holds the NetworkManager.
///   2. StartServer.
///   3. Register with Nakama via RPC, retrying until it works.
///   4. Heartbeat forever, with the live connection count as occupancy.
///
/// One process = one server = at most one match.
/// </summary>
public class GameServerBootstrap : MonoBehaviour
{
    private const string HomeScene = "Home";

    private string _publicHost;
    private int    _port;
    private string _nakamaUrl;
    private string _httpKey;
    private string _sharedSecret;
    // Overwritten from the registration response, which is the source of truth.
    private int    _heartbeatSeconds = 15;
    private Coroutine _heartbeatRoutine;

    public static bool IsGameServer { get; private set; }

    public static string ServerId { get; private set; } = string.Empty;

    public static GameServerBootstrap Instance { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void AutoBoot()
    {
        // Only a player started as a server (Unity's -batchmode) boots one.
        if (!HasFlag("-batchmode")) return;
        var go = new GameObject("[GameServerBootstrap]");
        DontDestroyOnLoad(go);
        go.AddComponent<GameServerBootstrap>();
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance        = this;
        IsGameServer    = true;
        Application.targetFrameRate = 60;
        Application.runInBackground = true;

        ReadConfiguration();
    }

    private void Start()
    {
        StartCoroutine(BootSequence());
    }

    // ------------------------------------------------------------------
    // Configuration
    // ------------------------------------------------------------------

    private void ReadConfiguration()
    {
        _publicHost   = Arg("-public-host")  ?? Env("GS_PUBLIC_HOST");
        _nakamaUrl    = Arg("-nakama-url")   ?? Env("GS_NAKAMA_URL");
        _httpKey      = Arg("-http-key")     ?? Env("NAKAMA_HTTP_KEY");
        _sharedSecret = Arg("-gs-secret")    ?? Env("GS_SHARED_SECRET");

        // The port falls back to a default when none is configured.
        string portText = Arg("-port") ?? Env("GS_PORT");
        _port = int.TryParse(portText, out int parsedPort) ? parsedPort : 25565;

        ServerId = Arg("-server-id") ?? Env("GS_SERVER_ID") ?? $"{_publicHost}:{_port}";
    }

    private bool ValidateConfiguration()
    {
        string missing = string.Empty;
        if (string.IsNullOrEmpty(_publicHost))   missing += " GS_PUBLIC_HOST/-public-host";
        if (string.IsNullOrEmpty(_nakamaUrl))    missing += " GS_NAKAMA_URL/-nakama-url";
        if (string.IsNullOrEmpty(_httpKey))      missing += " NAKAMA_HTTP_KEY/-http-key";
        if (string.IsNullOrEmpty(_sharedSecret)) missing += " GS_SHARED_SECRET/-gs-secret";

        if (missing.Length == 0) return true;

        // Loud and fatal rather than running on half-configured.
        Debug.LogError($"GameServer: missing required configuration:{missing}. Shutting down.");
        return false;
    }

    // ------------------------------------------------------------------
    // Boot
    // ------------------------------------------------------------------

    private IEnumerator BootSequence()
    {
        if (!ValidateConfiguration())
        {
            Quit(1);
            yield break;
        }

        NakamaServerApi.Instance.Configure(_nakamaUrl, _httpKey, _sharedSecret);

        // Load the scene this process hosts before listening, so the NetworkManager
        // on it is what gets used.
        if (SceneManager.GetActiveScene().name != HomeScene)
        {
            var load = SceneManager.LoadSceneAsync(HomeScene);
            while (load != null && !load.isDone) yield return null;
        }

        // Give the freshly loaded scene a frame before touching the singleton.
        yield return null;

        var nm = NetworkManager.singleton;
        if (nm == null)
        {
            Debug.LogError("GameServer: no NetworkManager in scene 'Home'. Shutting down.");
            Quit(1);
            yield break;
        }

        ApplyTransportPort(_port);

        nm.maxConnections = 10;
        nm.StartServer();
        Debug.Log($"GameServer: listening on {_publicHost}:{_port} as '{ServerId}'");

        yield return Register();
    }

    /// <summary>
    /// Binds the advertised port on the active transport.
    /// </summary>
    private void ApplyTransportPort(int port)
    {
        switch (Transport.active)
        {
            case kcp2k.KcpTransport kcp:
                kcp.port = (ushort)port;
                break;
            case PortTransport pt:
                pt.Port = (ushort)port;
                break;
            default:
                Debug.LogWarning($"GameServer: transport {Transport.active?.GetType().Name ?? "none"} " +
                                 "has no port to set; using its configured value.");
                break;
        }
    }

    // ------------------------------------------------------------------
    // Nakama registration + heartbeat
    // ------------------------------------------------------------------

    private IEnumerator Register()
    {
        string body = "{" +
            $"\"server_id\":\"{ServerId}\"," +
            $"\"public_host\":\"{_publicHost}\"," +
            $"\"port\":{_port}," +
            $"\"region\":\"{Arg("-region") ?? Env("GS_REGION") ?? "lan"}\"," +
            $"\"build_version\":\"{Application.version}\"," +
            "\"capacity\":10" +
        "}";

        // Retry forever. A server that boots before its registry is reachable must not
        // silently exist without one, because then Nakama can never route anyone to it.
        bool registered = false;
        int attempt = 0;
        while (!registered)
        {
            attempt++;
            yield return NakamaServerApi.Instance.Rpc("rpc_gs_register", body,
                (success, response) =>
                {
                    if (success)
                    {
                        var result = JsonUtility.FromJson<RegisterResult>(response);
                        if (result != null && result.heartbeat_sec > 0)
                            _heartbeatSeconds = result.heartbeat_sec;
                        registered = true;
                    }
                    else
                    {
                        Debug.LogWarning($"GameServer: registration attempt {attempt} failed - {response}");
                    }
                });

            if (registered) break;

            // Back off linearly: 2s, 4s, 6s ... capped at 30s.
            float delay = Mathf.Min(30f, 2f * attempt);
            yield return new WaitForSeconds(delay);
        }

        Debug.Log($"GameServer: registered with Nakama (heartbeat every {_heartbeatSeconds}s)");
        if (_heartbeatRoutine != null) StopCoroutine(_heartbeatRoutine);
        _heartbeatRoutine = StartCoroutine(HeartbeatLoop());
    }

    private IEnumerator HeartbeatLoop()
    {
        var wait = new WaitForSeconds(_heartbeatSeconds);

        while (true)
        {
            yield return wait;

            // No lifecycle, or an idle one, is reported as not in use.
            var lifecycle = MatchLifecycle.Instance;
            bool inUse = lifecycle == null || lifecycle.IsIdle;

            int players = NetworkServer.connections?.Count ?? 0;
            string body = "{" +
                $"\"server_id\":\"{ServerId}\"," +
                $"\"player_count\":{players}," +
                $"\"in_use\":{(inUse ? "false" : "true")}" +
            "}";

            yield return NakamaServerApi.Instance.Rpc("rpc_gs_heartbeat", body,
                (success, response) =>
                {
                    if (!success)
                    {
                        // Not fatal; logged so a server going dark does not go unnoticed.
                        Debug.LogWarning("GameServer: heartbeat failed - " + response);
                        return;
                    }

                    var result = JsonUtility.FromJson<HeartbeatResult>(response);
                    if (result != null && result.reregister)
                    {
                        // Nakama has no record of us. Re-announce rather than
                        // drifting along as a dead node.
                        Debug.LogWarning("GameServer: Nakama asked us to re-register.");
                        StartCoroutine(Register());
                    }
                });
        }
    }

    // ------------------------------------------------------------------
    // Arg / env / shutdown
    // ------------------------------------------------------------------

    static bool HasFlag(string flag)
    {
        foreach (string a in Environment.GetCommandLineArgs())
            if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    static string Arg(string name)
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }

    static string Env(string name)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    static void Quit(int code)
    {
#if UNITY_EDITOR
        UnityEditor.EditorApplication.isPlaying = false;
#else
        Application.Quit(code);
#endif
    }
}
