using System;
using System.Collections;
using Mirror;
using Mirror.Discovery;
using UnityEngine;
using UnityEngine.SceneManagement;

/// Demo stand-in for a real matchmaking service.
///
/// Launch 2 copies. The first to start becomes the host; the second sees the
/// host advertisement over UDP broadcast and joins it. Then everyone switches
/// to the game scene. Swap this class for a real backend later - nothing else
/// in the project depends on HOW the connection was made.
[RequireComponent(typeof(NetworkManager))]
public class FakeMatchmaker : MonoBehaviour
{
    public enum State { Idle, Searching, Joining, Hosting, Starting, InGame }

    [Header("Scenes")]
    public string homeSceneName = "Home";
    public string gameSceneName = "Map_2";

    [Header("Search window (seconds)")]
    [Tooltip("Random wait before deciding to host when no server is found. Jittered so two simultaneous launches don't both host at the same instant.")]
    public float minSearchTime = 4f;
    public float maxSearchTime = 6f;

    [Header("Refs")]
    public NetworkDiscovery discovery;

    public State Current { get; private set; } = State.Idle;

    NetworkManager _manager;
    Coroutine _searchRoutine;
    bool _sceneChangeQueued;

    // UI subscribes to these. Static so Home can find it without a reference.
    public static event Action<string> OnStatus;
    public static event Action<int> OnPlayerCount;
    public static event Action OnLobbyClosed;

    void Awake()
    {
        _manager = GetComponent<NetworkManager>();
        if (discovery == null) discovery = GetComponent<NetworkDiscovery>();
    }

    void OnEnable()
    {
        // Keeps the state in step with switches to the game and home scenes.
        SceneManager.activeSceneChanged += HandleActiveSceneChanged;
    }

    void OnDisable()
    {
        SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
    }

    // -- Public entry points (wired from Home UI) ---------------------------------

    public void BeginSearch()
    {
        if (Current != State.Idle) return;

        // A previous match may have left this flag set.
        _sceneChangeQueued = false;

        Current = State.Searching;
        OnPlayerCount?.Invoke(1);
        OnStatus?.Invoke("Searching for an opponent...");

        // Listen BEFORE we start either way, so an offer that arrives a frame later is not dropped.
        discovery.OnServerFound.RemoveListener(HandleServerFound);
        discovery.OnServerFound.AddListener(HandleServerFound);
        discovery.StartDiscovery();

        _searchRoutine = StartCoroutine(SearchThenHost());
    }

    IEnumerator SearchThenHost()
    {
        // Random wait before deciding to host, so two simultaneous launches don't both host.
        float wait = UnityEngine.Random.Range(minSearchTime, maxSearchTime);
        yield return new WaitForSeconds(wait);

        // A beacon found in the meantime already flipped us to Joining.
        if (Current == State.Searching) BecomeHost();
    }

    void HandleServerFound(ServerResponse info)
    {
        // This ignores beacons that arrive after hosting or joining has already begun, including
        // repeat broadcasts from the same host.
        if (Current != State.Searching) return;
        Current = State.Joining;
        // Stop the search wait BEFORE connecting.
        if (_searchRoutine != null) { StopCoroutine(_searchRoutine); _searchRoutine = null; }
        discovery.StopDiscovery();
        OnStatus?.Invoke("Opponent found - connecting...");
        _manager.StartClient(info.uri);
    }

    void BecomeHost()
    {
        Current = State.Hosting;
        discovery.StopDiscovery();
        _manager.StartHost();
        // Advertising starts only after StartHost, so a joiner is never pointed at a server that
        // is not yet listening.
        discovery.AdvertiseServer();
        OnStatus?.Invoke("Hosting - waiting for an opponent...");
    }

    void Update()
    {
        // Host switches scene once the second player is in.
        if (Current == State.Hosting && !_sceneChangeQueued
            && NetworkServer.active && NetworkServer.connections.Count >= 2)
        {
            // This guards against calling ServerChangeScene every frame until the scene actually
            // changes.
            _sceneChangeQueued = true;
            Current = State.Starting;
            OnPlayerCount?.Invoke(2);
            OnStatus?.Invoke("Opponent joined - starting match...");
            discovery.StopDiscovery();
            _manager.ServerChangeScene(gameSceneName);
        }

        // If the net layer is gone while we still think we're in a match, the game scene is a
        // dead end - send everyone back to Home instead of leaving it frozen for good.
        if (Current == State.InGame && !NetworkServer.active && !NetworkClient.active)
        {
            // (Host's server bit counts as alive even if the client side dropped first.)
            if (SceneManager.GetActiveScene().name == gameSceneName)
                QuitToHome();
        }
    }

    void HandleActiveSceneChanged(Scene from, Scene to)
    {
        // On a client the local player is usually created while Home is still the active scene,
        // so the avatar exists before the game scene. If we're connected and missing it, request
        // one once the game scene is up (Ready() is harmless when it was already sent).
        if (to.name == gameSceneName)
        {
            if (NetworkClient.isConnected && NetworkClient.localPlayer == null)
            {
                if (!NetworkClient.ready) NetworkClient.Ready();
                NetworkClient.AddPlayer();
            }
            // A scene change that happens while Idle is not treated as a match.
            if (Current != State.Idle) Current = State.InGame;
            return;
        }

        // Client ending a match (or disconnecting).
        if (to.name == homeSceneName)
            Current = State.Idle;
    }

    /// <summary>
    /// Back to the Home scene from anywhere in the lobby, game scene included.
    /// Stops hosting or the client so Mirror actually disconnects the other player too.
    /// </summary>
    public void QuitToHome()
    {
        // Kill the search wait first, so it cannot start a host after we stop.
        StopAllCoroutines();
        _searchRoutine = null;
        if (discovery != null) discovery.StopDiscovery();

        // True when we were waiting for a match - then we are still sitting on the
        // Home scene and there is nothing to unload.
        bool alreadyHome = Current == State.Searching
                           && SceneManager.GetActiveScene().name == homeSceneName
                           && !NetworkServer.active && !NetworkClient.active;

        // Host is checked first; a host that only runs a server with no connected client falls
        // through to StopServer.
        if (NetworkServer.active && NetworkClient.isConnected)
            _manager.StopHost();
        else if (NetworkClient.isConnected || NetworkClient.active)
            _manager.StopClient();
        else if (NetworkServer.active)
            _manager.StopServer();

        Current = State.Idle;
        OnStatus?.Invoke("Cancelled.");
        OnLobbyClosed?.Invoke();

        // Skipped when already on Home, so cancelling a search does not reload the scene.
        if (!alreadyHome && SceneManager.GetActiveScene().name != homeSceneName)
            SceneManager.LoadScene(homeSceneName);
    }
}
