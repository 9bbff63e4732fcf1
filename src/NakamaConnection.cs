using System;
using System.Threading.Tasks;
using Nakama;
using UnityEngine;

/// <summary>
/// Owns the Nakama client, session and realtime socket.
///
/// Lifetime: a DontDestroyOnLoad singleton, created lazily on first use. ConnectAsync is
/// idempotent, so callers can all just await it.
/// </summary>
public class NakamaConnection : MonoBehaviour
{
    private const string SingletonName = "[NakamaConnection]";
    private const string AuthTokenPref = "nakama.authToken";
    private const string RefreshTokenPref = "nakama.refreshToken";
    private const string DeviceIdPref = "nakama.deviceId";

    private static NakamaConnection _instance;

    /// <summary>
    /// PlayerPrefs key for this client's identity: the key itself, or the key plus "." and
    /// the identity suffix when one is in use.
    /// </summary>
    public string Scoped(string key)
    {
        var suffix = ResolveIdentitySuffix();
        if (!string.IsNullOrEmpty(suffix))
            return key + "." + suffix;
        return key;
    }

    public static NakamaConnection Instance
    {
        get
        {
            // Created on first access if none exists; Awake on the new component then registers
            // it, and a scene-placed copy arriving later destroys itself.
            if (_instance != null)
                return _instance;

            var go = new GameObject(SingletonName);
            _instance = go.AddComponent<NakamaConnection>();
            DontDestroyOnLoad(go);
            return _instance;
        }
    }

    // -----------------------------------------------------------------------
    // State
    // -----------------------------------------------------------------------

    /// <summary>True once a session AND a realtime socket are both up.</summary>
    public bool IsOnline => Session != null && !Session.IsExpired && Socket != null && Socket.IsConnected;

    public IClient  Client  { get; private set; }
    public ISession Session { get; private set; }
    public ISocket  Socket  { get; private set; }

    public OnlineConfig Config { get; private set; }

    /// <summary>User ID from the live session, or null when offline.</summary>
    public string UserId   => Session?.UserId;
    public string Username => Session?.Username;

    /// <summary>Fired when the socket closes unexpectedly (server restarts, network drops).</summary>
    public static event Action<string> OnDisconnected;

    private bool _appearingOnline;

    // -----------------------------------------------------------------------
    // Lifecycle
    // -----------------------------------------------------------------------

    private void Awake()
    {
        // First instance wins. One can also arrive via scene-baked objects.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }
        _instance = this;
        GameSettings.Changed += HandleSettingsChanged;
    }

    // The Show Status toggle takes effect immediately rather than at the next login.
    private void HandleSettingsChanged()
    {
        // The this == null check covers a destroyed component still subscribed to the static
        // Changed event; with no live socket the new value is picked up at the next connect
        // instead.
        if (this == null || Socket == null || !Socket.IsConnected) return;

        bool showStatus = GameSettings.ShowStatus;
        // _appearingOnline tracks what the server was last told, so repeated Changed events with
        // the same value send nothing.
        if (showStatus == _appearingOnline) return;

        _appearingOnline = showStatus;
        // Not awaited; UpdateStatusAsync catches and logs its own failures, so the settings
        // handler never throws.
        UpdateStatusAsync(showStatus);
    }

    private async Task UpdateStatusAsync(bool show)
    {
        try
        {
            // A null status is sent when hidden, so the presence update carries no "online" status
            // text.
            await Socket.UpdateStatusAsync(show ? "online" : null);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Nakama: status update failed - {e.Message}");
        }
    }

    // -----------------------------------------------------------------------
    // Connect
    // -----------------------------------------------------------------------

    private Task<bool> _connectTask;   // shared by concurrent callers
    private string _socketUserId;      // the user the socket last connected as

    /// <summary>
    /// Establish (or restore) a session and the realtime socket. Idempotent and safe to call
    /// repeatedly - a second caller awaits the first's in-flight attempt instead of starting
    /// its own.
    /// </summary>
    public Task<bool> ConnectAsync(OnlineConfig config)
    {
        // Config is stored before the IsOnline shortcut so that ResolveIdentitySuffix can read it
        // even when no new connection is made.
        Config = config;

        if (IsOnline)
            return Task.FromResult(true);

        // Reusing the in-flight task stops concurrent callers from each authenticating
        // at once.
        if (_connectTask != null && !_connectTask.IsCompleted)
            return _connectTask;

        _connectTask = ConnectInternalAsync(config);
        return _connectTask;
    }

    private async Task<bool> ConnectInternalAsync(OnlineConfig config)
    {
        if (config == null)
        {
            Debug.LogError("NakamaConnection: no OnlineConfig assigned.");
            return false;
        }

        try
        {
            // Client and Socket are built once and reused by later connects; only session restore
            // and socket connect run again.
            if (Client == null)
            {
                Client = new Client(config.Scheme, config.host, config.port, config.serverKey, UnityWebRequestAdapter.Instance);
                // Quiet, the client keeps its own silent logger: a null one breaks SessionRefreshAsync, which logs.
                if (config.verboseLogging) Client.Logger = new UnityLogger();
                // Failed requests are retried up to 3 times, starting from a 500 ms base delay.
                Client.GlobalRetryConfiguration = new RetryConfiguration(baseDelayMs: 500, maxRetries: 3);
            }

            // Reuse a stored session if it is still valid.
            Session = await RestoreOrAuthenticateAsync();
            if (Session == null) return false;
            // Stored after every connect, because a refresh or a new authentication hands out new
            // tokens.
            PersistSession(Session);

            if (Socket == null)
            {
                // Handlers are attached only when the socket is created, so reconnecting the same
                // socket never adds duplicate handlers.
                Socket = Client.NewSocket(true);
                Socket.Closed        += HandleSocketClosed;
                Socket.ReceivedError += HandleSocketError;
            }

            // A socket still connected as another user (a sign-in after another account's) is
            // closed and reconnected with the new session.
            if (Socket.IsConnected && _socketUserId != Session.UserId)
                await Socket.CloseAsync();

            if (!Socket.IsConnected)
            {
                _appearingOnline = GameSettings.ShowStatus;

                // The presence flag goes up with the connection itself, not only through a
                // later status update.
                await Socket.ConnectAsync(Session, _appearingOnline);
                _socketUserId = Session.UserId;
            }

            Debug.Log($"Nakama: connected as {Session.Username} ({Session.UserId}) to {config.HttpBaseUrl}");
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Nakama: connect failed against {config.HttpBaseUrl} - {e.Message}");
            return false;
        }
    }

    // -----------------------------------------------------------------------
    // Session handling
    // -----------------------------------------------------------------------

    private async Task<ISession> RestoreOrAuthenticateAsync()
    {
        var authToken    = PlayerPrefs.GetString(Scoped(AuthTokenPref), string.Empty);
        var refreshToken = PlayerPrefs.GetString(Scoped(RefreshTokenPref), string.Empty);

        // With no stored auth token the stored refresh token is ignored and a full authentication
        // runs.
        if (!string.IsNullOrEmpty(authToken))
        {
            var restored = Nakama.Session.Restore(authToken, refreshToken);

            // A restored session within its lifetime is used as is, with no request to the server.
            if (restored != null && !restored.IsExpired)
                return restored;

            // Expired but refreshable - renew silently rather than re-authenticating.
            if (restored != null && !restored.IsRefreshExpired)
            {
                try
                {
                    return await Client.SessionRefreshAsync(restored);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"Nakama: session refresh failed ({e.Message}); re-authenticating.");
                }
            }
        }

        // Reached when nothing is stored, both tokens are expired, or the refresh failed.
        return await AuthenticateAsync();
    }

    /// <summary>
    /// Which account this client logs in as, in priority order:
    ///   1. a Laravel session, if one exists - custom auth against the same Laravel user.
    ///   2. device auth - the fallback when there is no Laravel session.
    /// </summary>
    private async Task<ISession> AuthenticateAsync()
    {
        // A Laravel login takes priority, so the same website user maps to the same Nakama account
        // on any device.
        var customId = LaravelSession.NakamaCustomId;
        if (!string.IsNullOrEmpty(customId))
        {
            // create: true makes the first login for a custom id create the account instead of
            // failing.
            return await Client.AuthenticateCustomAsync(customId, LaravelSession.Username, create: true);
        }

        return await AuthenticateDeviceAsync();
    }

    private async Task<ISession> AuthenticateDeviceAsync()
    {
        var suffix = ResolveIdentitySuffix();
        if (!string.IsNullOrEmpty(suffix))
            Debug.Log($"Nakama: using dev identity '{suffix}' (separate account for this client)");

        return await Client.AuthenticateDeviceAsync(GetOrCreateDeviceId());
    }

    /// <summary>
    /// Device ID used by auth. Prefers the real hardware ID; where deviceUniqueIdentifier is
    /// unsupported, falls back to a random UUID. The result is stored in PlayerPrefs so the
    /// identity is stable between runs. When an identity suffix is in use it is appended to
    /// the id, giving each client on the same machine its own account.
    /// </summary>
    public string GetOrCreateDeviceId()
    {
        // The suffix is read once here and reused for both the storage key and the id, so the two
        // cannot differ.
        var suffix = ResolveIdentitySuffix();

        var storageKey = Scoped(DeviceIdPref);
        var deviceId   = PlayerPrefs.GetString(storageKey, string.Empty);

        // An id already stored is returned unchanged, even if the hardware id or suffix would now
        // give a different value.
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = SystemInfo.deviceUniqueIdentifier;
            if (string.IsNullOrEmpty(deviceId) || deviceId == SystemInfo.unsupportedIdentifier)
                deviceId = Guid.NewGuid().ToString();

            if (!string.IsNullOrEmpty(suffix))
                deviceId += "#" + suffix;

            PlayerPrefs.SetString(storageKey, deviceId);
            PlayerPrefs.Save();
        }

        return deviceId;
    }

    /// <summary>Read-only, for diagnostics - the value actually in use this session.</summary>
    public string IdentitySuffix => ResolveIdentitySuffix();

    /// <summary>
    /// Priority: command line, then environment variable, then OnlineConfig; the first source that
    /// gives a value is cached for the rest of the run.
    /// </summary>
    private string ResolveIdentitySuffix()
    {
        if (_suffixResolved)
            return _cachedSuffix;

        // 1. Command line.
        var args = System.Environment.GetCommandLineArgs();
        // Stops one before the end because the value is the argument after the flag; a flag given
        // as the last argument is ignored.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "-device-suffix", StringComparison.OrdinalIgnoreCase))
            {
                return Freeze(args[i + 1]);
            }
        }

        // 2. Environment variable - a rebuild is not needed to isolate a device.
        var fromEnv = System.Environment.GetEnvironmentVariable("JD_DEVICE_SUFFIX");
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return Freeze(fromEnv);
        }

        // 3. OnlineConfig - when per-instance ids are on, the Virtual Player folder name.
        var config = Config;
        // Before ConnectAsync has set Config, the config is taken from the MatchmakingService on
        // the Mirror NetworkManager.
        if (config == null && Mirror.NetworkManager.singleton != null)
            config = Mirror.NetworkManager.singleton.GetComponent<MatchmakingService>()?.Config;

        // Returns without Freeze, so a later call made once a config exists still resolves the
        // suffix.
        if (config == null)
            return null;

        if (config.uniqueDeviceIdPerInstance)
        {
            var vpId = VirtualPlayerId();
            if (vpId != null)
            {
                return Freeze(vpId);
            }
        }

        // 4. Nothing above fired: no suffix.
        return Freeze(null);
    }

    /// <summary>
    /// Returns the path segment after the first "/VP/" in the data path; e.g. ".../VP/3/Game_Data"
    /// gives "3". Backslashes are turned into slashes first so Windows paths match.
    /// </summary>
    private static string VirtualPlayerId()
    {
        var path = Application.dataPath.Replace('\\', '/');
        var marker = path.IndexOf("/VP/", StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
            return null;

        var after = path.Substring(marker + "/VP/".Length);
        var slash = after.IndexOf('/');
        // With no later slash, the rest of the path is the segment.
        var number = slash > 0 ? after.Substring(0, slash) : after;

        return string.IsNullOrWhiteSpace(number) ? null : number;
    }

    // Cached once a suffix is known: it is baked into the device id, and the device id
    // is what the account was keyed on, so the two must never diverge mid-session.
    private string _cachedSuffix;
    private bool _suffixResolved;

    private string Freeze(string suffix)
    {
        _cachedSuffix = suffix;
        _suffixResolved = true;
        return suffix;
    }

    private void PersistSession(ISession session)
    {
        PlayerPrefs.SetString(Scoped(AuthTokenPref),    session.AuthToken);
        PlayerPrefs.SetString(Scoped(RefreshTokenPref), session.RefreshToken);
        PlayerPrefs.Save();
    }

    /// <summary>Refresh the current session if it is close to expiring. Cheap to call before any RPC.</summary>
    public async Task<bool> EnsureFreshSessionAsync()
    {
        if (Session == null) return false;
        // Treated as due for refresh when it expires within the next 5 minutes, so a request that
        // starts now does not run out mid-call.
        if (!Session.HasExpired(DateTime.UtcNow.AddMinutes(5))) return true;

        try
        {
            Session = await Client.SessionRefreshAsync(Session);
            PersistSession(Session);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"Nakama: could not refresh session ({e.Message}); re-authenticating.");
            // Re-authenticating covers a refresh token that has itself expired; an exception from
            // this call is not caught here and reaches the caller.
            Session = await AuthenticateAsync();
            if (Session == null) return false;
            PersistSession(Session);
            return true;
        }
    }

    // -----------------------------------------------------------------------
    // Socket events
    // -----------------------------------------------------------------------

    private void HandleSocketClosed(string reason)
    {
        Debug.LogWarning($"Nakama: socket closed ({reason}).");
        // Subscribers get a fixed user-facing message; the raw close reason only goes to the log.
        OnDisconnected?.Invoke("Connection lost.");
    }

    private void HandleSocketError(Exception e)
    {
        Debug.LogError($"Nakama: socket error - {e.Message}");
        OnDisconnected?.Invoke(e.Message);
    }

    // -----------------------------------------------------------------------
    // Teardown
    // -----------------------------------------------------------------------

    /// <summary>Forget the stored session tokens and the in-memory session.</summary>
    public void ClearSession()
    {
        PlayerPrefs.DeleteKey(Scoped(AuthTokenPref));
        PlayerPrefs.DeleteKey(Scoped(RefreshTokenPref));
        PlayerPrefs.Save();

        // Client and Socket are kept; the socket remains connected until it is closed separately.
        Session = null;
    }

    private async void OnApplicationQuit()
    {
        // The socket is copied first because the await lets a quit continue while the close is
        // still under way.
        var socket = Socket;
        if (socket != null && socket.IsConnected)
        {
            try { await Socket.CloseAsync(); }
            catch { /* ignore */ }
        }
    }
}
