// Stand-in for Mirror's NetworkManager: starts and stops the server, client or host of this process, runs the authenticator
// handshake, Ready/AddPlayer, ServerChangeScene and the scene hooks in Mirror's order. A client loads the scene the server
// names; one whose server runs in this same process shares the server's scene, as Mirror's host client does: a scene the
// server loads is the client's too, and a scene the client is told about while the server already has it loads nothing
// (the scene hooks still run).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    [DisallowMultipleComponent]
    public class NetworkManager : MonoBehaviour
    {
        [Tooltip("Should the Network Manager object be persisted through scene changes?")]
        public bool dontDestroyOnLoad = true;

        [Tooltip("Multiplayer games should always run in the background so the network doesn't time out.")]
        public bool runInBackground = true;

        [Tooltip("What a headless (-batchmode) player starts by itself.")]
        public HeadlessStartOptions headlessStartMode = HeadlessStartOptions.DoNothing;

        [Tooltip("Scene that Mirror will switch to when the client or server is stopped")]
        public string offlineScene = "";

        [Tooltip("Scene that Mirror will switch to when the server is started. Clients will recieve a Scene Message to load the server's current scene when they connect.")]
        public string onlineScene = "";

        [Tooltip("Transport component attached to this object that server and client will use to connect")]
        public Transport transport;

        [Tooltip("Network Address where the client should connect to the server. Server does not use this for anything.")]
        public string networkAddress = "localhost";

        [Tooltip("Maximum number of concurrent connections.")]
        public int maxConnections = 100;

        [Tooltip("Authentication component attached to this object")]
        public NetworkAuthenticator authenticator;

        [Tooltip("Prefab of the player object. Prefab must have a Network Identity component.")]
        public GameObject playerPrefab;

        [Tooltip("Should Mirror automatically spawn the player after scene change?")]
        public bool autoCreatePlayer = true;

        [Tooltip("Round Robin or Random order of Start Position selection")]
        public PlayerSpawnMethod playerSpawnMethod;

        /// <summary>Where players may spawn.</summary>
        public static List<Transform> startPositions = new List<Transform>();
        public static int startPositionIndex;

        /// <summary>The one and only NetworkManager.</summary>
        public static NetworkManager singleton { get; internal set; }

        /// <summary>The name of the current network scene: new clients are sent to it.</summary>
        public static string networkSceneName { get; protected set; } = "";

        /// <summary>The scene load Mirror started (ServerChangeScene or a client's scene change), until it is finished.</summary>
        public static AsyncOperation loadingSceneAsync;

        /// <summary>The manager whose server, and whose client, runs in this process (one manager for a host).</summary>
        private static NetworkManager _serverManager, _clientManager;

        /// <summary>The pending load is the client's own (its scene was already there), not the server's.</summary>
        private static bool _clientOnlyLoad;

        internal static NetworkConnection clientReadyConnection;

        [field: NonSerialized] public NetworkManagerMode mode { get; private set; }

        /// <summary>True if the client loaded a new scene when connecting to the server.</summary>
        [NonSerialized] protected bool clientLoadedScene;

        [NonSerialized] private bool _finishStartHostPending;
        [NonSerialized] private SceneOperation _clientSceneOperation = SceneOperation.Normal;

        internal static void ResetState()
        {
            singleton = null; _serverManager = null; _clientManager = null; _clientOnlyLoad = false;
            startPositions.Clear(); startPositionIndex = 0;
            networkSceneName = ""; loadingSceneAsync = null; clientReadyConnection = null;
        }

        // ── Unity messages ──

        public virtual void Awake()
        {
            if (!InitializeSingleton()) return;
            // a client's scene name until it is told the server's (a server of this process keeps its own)
            if (!NetworkServer.active) networkSceneName = offlineScene;
        }

        public virtual void Start()
        {
            if (!Application.isBatchMode) return;
            if (headlessStartMode == HeadlessStartOptions.AutoStartServer) StartServer();
            else if (headlessStartMode == HeadlessStartOptions.AutoStartClient) StartClient();
        }

        public virtual void LateUpdate() => UpdateScene();

        public virtual void OnDestroy() { }

        /// <summary>Stops the client first (so the server hears of it), then the server.</summary>
        public virtual void OnApplicationQuit()
        {
            if (NetworkClient.isConnected) StopClient();
            if (NetworkServer.active) StopServer();
            ResetStatics();
        }

        private bool InitializeSingleton()
        {
            if (singleton != null && singleton == this) return true;
            if (dontDestroyOnLoad)
            {
                if (singleton != null)
                {
                    Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                    Destroy(gameObject);
                    return false;
                }
                singleton = this;
                transform.SetParent(null);
                DontDestroyOnLoad(gameObject);
            }
            else singleton = this;

            if (transport == null)
            {
                if (TryGetComponent(out Transport found))
                {
                    Debug.LogWarning($"No Transport assigned to Network Manager - Using {found} found on same object.");
                    transport = found;
                }
                else
                {
                    Debug.LogError("No Transport on Network Manager...add a transport and assign it.");
                    return false;
                }
            }
            Transport.active = transport;
            return true;
        }

        /// <summary>Stops the host and forgets the singleton, the start positions and the scene state.</summary>
        public static void ResetStatics()
        {
            if (singleton) singleton.StopHost();
            startPositions.Clear();
            startPositionIndex = 0;
            clientReadyConnection = null;
            loadingSceneAsync = null;
            networkSceneName = string.Empty;
            singleton = null;
        }

        // ── Start / stop ──

        private void SetupServer()
        {
            InitializeSingleton();
            if (runInBackground) Application.runInBackground = true;
            _serverManager = this;
            if (authenticator != null)
            {
                authenticator.OnStartServer();
                authenticator.OnServerAuthenticated.AddListener(OnServerAuthenticated);
            }
            NetworkServer.Listen(maxConnections);
            RegisterServerMessages();
        }

        private bool IsServerOnlineSceneChangeNeeded() =>
            !string.IsNullOrWhiteSpace(onlineScene) && !IsSceneActive(onlineScene) && onlineScene != offlineScene;

        /// <summary>Starts the server: it listens on the transport's port in this process.</summary>
        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            mode = NetworkManagerMode.ServerOnly;
            SetupServer();
            if (!NetworkServer.active) return;
            OnStartServer();
            if (IsServerOnlineSceneChangeNeeded()) ServerChangeScene(onlineScene);
            else NetworkServer.SpawnObjects();
        }

        private void SetupClient()
        {
            InitializeSingleton();
            if (runInBackground) Application.runInBackground = true;
            _clientManager = this;
            if (authenticator != null)
            {
                authenticator.OnStartClient();
                authenticator.OnClientAuthenticated.AddListener(OnClientAuthenticated);
            }
        }

        /// <summary>Starts the client and connects it to networkAddress on the transport's port.</summary>
        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            mode = NetworkManagerMode.ClientOnly;
            SetupClient();
            RegisterClientMessages();
            if (string.IsNullOrWhiteSpace(networkAddress))
            {
                Debug.LogError("Must set the Network Address field in the manager");
                return;
            }
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        /// <summary>Starts the client and connects it to the Uri's host and port.</summary>
        public void StartClient(Uri uri)
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            mode = NetworkManagerMode.ClientOnly;
            SetupClient();
            RegisterClientMessages();
            networkAddress = uri.Host;
            NetworkClient.Connect(uri);
            OnStartClient();
        }

        /// <summary>Starts a server and its own client.</summary>
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }
            mode = NetworkManagerMode.Host;
            SetupServer();
            if (!NetworkServer.active) return;
            if (IsServerOnlineSceneChangeNeeded())
            {
                _finishStartHostPending = true;
                ServerChangeScene(onlineScene);
            }
            else FinishStartHost();
        }

        private void FinishStartHost()
        {
            NetworkClient.ConnectHost();
            OnStartServer();
            OnStartHost();
            NetworkServer.SpawnObjects();
            SetupClient();
            networkAddress = "localhost";
            RegisterClientMessages();
            NetworkClient.InvokeHostConnected();
            OnStartClient();
        }

        /// <summary>Stops the host's client and its server.</summary>
        public void StopHost()
        {
            OnStopHost();
            NetworkServer.OnTransportDisconnected(NetworkConnection.LocalConnectionId);
            StopClient();
            StopServer();
        }

        /// <summary>Stops the server (every connection is dropped) and goes to the offline scene if one is set.</summary>
        public void StopServer()
        {
            if (!NetworkServer.active) return;
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated.RemoveListener(OnServerAuthenticated);
                authenticator.OnStopServer();
            }
            if (gameObject != null && gameObject.scene.name == "DontDestroyOnLoad"
                && !string.IsNullOrWhiteSpace(offlineScene) && !IsSceneActive(offlineScene))
                SceneManager.MoveGameObjectToScene(gameObject, SceneManager.GetActiveScene());

            OnStopServer();
            NetworkServer.Shutdown();
            mode = NetworkManagerMode.Offline;
            if (_serverManager == this) _serverManager = null;
            if (!string.IsNullOrWhiteSpace(offlineScene)) ServerChangeScene(offlineScene);
            startPositionIndex = 0;
            networkSceneName = "";
        }

        /// <summary>Disconnects the client (OnClientDisconnect at once).</summary>
        public void StopClient()
        {
            if (mode == NetworkManagerMode.Offline) return;
            NetworkClient.Disconnect();
            OnClientDisconnectInternal();
        }

        private void RegisterServerMessages()
        {
            NetworkServer.OnConnectedEvent = OnServerConnectInternal;
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.OnErrorEvent = OnServerError;
            NetworkServer.RegisterHandler<AddPlayerMessage>(OnServerAddPlayerInternal);
            NetworkServer.ReplaceHandler<ReadyMessage>(OnServerReadyMessageInternal);
        }

        private void RegisterClientMessages()
        {
            NetworkClient.OnConnectedEvent = OnClientConnectInternal;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnectInternal;
            NetworkClient.OnErrorEvent = OnClientError;
            NetworkClient.ReplaceHandler<NotReadyMessage>(OnClientNotReadyMessageInternal);
            NetworkClient.ReplaceHandler<SceneMessage>(OnClientSceneInternal, false);
        }

        // ── Scenes ──

        private static bool IsSceneActive(string scene)
        {
            var active = SceneManager.GetActiveScene();
            return active.path == scene || active.name == scene;
        }

        /// <summary>Unity loads a scene by name or by path; the engine knows the names.</summary>
        private static string SceneNameOf(string scene) =>
            scene.Contains('/') || scene.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(scene) : scene;

        /// <summary>Changes the server's scene and tells every client to change too (they are not ready until they have).</summary>
        public virtual void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrWhiteSpace(newSceneName))
            {
                Debug.LogError("ServerChangeScene empty scene name");
                return;
            }
            if (NetworkServer.isLoadingScene && newSceneName == networkSceneName)
            {
                Debug.LogError($"Scene change is already in progress for {newSceneName}");
                return;
            }
            NetworkServer.SetAllClientsNotReady();
            networkSceneName = newSceneName;
            OnServerChangeScene(newSceneName);
            NetworkServer.isLoadingScene = true;
            _clientOnlyLoad = false;
            loadingSceneAsync = SceneManager.LoadSceneAsync(SceneNameOf(newSceneName));
            if (loadingSceneAsync == null) NetworkServer.isLoadingScene = false;
            if (NetworkServer.active) NetworkServer.SendToAll(new SceneMessage { sceneName = newSceneName });
            startPositionIndex = 0;
            startPositions.Clear();
        }

        internal void ClientChangeScene(string newSceneName, SceneOperation sceneOperation = SceneOperation.Normal, bool customHandling = false)
        {
            if (string.IsNullOrWhiteSpace(newSceneName))
            {
                Debug.LogError("ClientChangeScene empty scene name");
                return;
            }
            OnClientChangeScene(newSceneName, sceneOperation, customHandling);

            // The server of this process holds the scene this client shares: the server's own load (if it is loading)
            // finishes the change for both; otherwise the scene is already here and the client's load is done at once
            // (in the time a load takes), as a client that had it loaded would be.
            if (NetworkServer.active)
            {
                if (mode != NetworkManagerMode.Host && !NetworkServer.isLoadingScene && loadingSceneAsync == null)
                {
                    _clientSceneOperation = sceneOperation;
                    _clientOnlyLoad = true;
                    loadingSceneAsync = new AsyncOperation();
                }
                return;
            }

            NetworkClient.isLoadingScene = true;
            _clientSceneOperation = sceneOperation;
            if (customHandling) return;
            switch (sceneOperation)
            {
                case SceneOperation.Normal:
                    loadingSceneAsync = SceneManager.LoadSceneAsync(SceneNameOf(newSceneName));
                    break;
                case SceneOperation.LoadAdditive:
                    if (!SceneManager.GetSceneByName(SceneNameOf(newSceneName)).IsValid())
                        loadingSceneAsync = SceneManager.LoadSceneAsync(SceneNameOf(newSceneName), LoadSceneMode.Additive);
                    else
                    {
                        Debug.LogWarning($"Scene {newSceneName} is already loaded");
                        NetworkClient.isLoadingScene = false;
                    }
                    break;
                case SceneOperation.UnloadAdditive:
                    if (SceneManager.GetSceneByName(SceneNameOf(newSceneName)).IsValid())
                        loadingSceneAsync = SceneManager.UnloadSceneAsync(SceneNameOf(newSceneName));
                    else
                    {
                        Debug.LogWarning($"Cannot unload {newSceneName} with UnloadAdditive operation");
                        NetworkClient.isLoadingScene = false;
                    }
                    break;
            }
            if (loadingSceneAsync == null) NetworkClient.isLoadingScene = false;
            if (sceneOperation == SceneOperation.Normal) networkSceneName = newSceneName;
        }

        /// <summary>The client's load of a scene it already shares takes the frames a load takes.</summary>
        internal static void ProgressClientOnlyLoad()
        {
            if (!_clientOnlyLoad || loadingSceneAsync == null || loadingSceneAsync.isDone) return;
            if (loadingSceneAsync.progress < 0.9f) loadingSceneAsync.SetProgress(0.9f);
            else loadingSceneAsync.Complete();
        }

        /// <summary>
        /// Finishes a done scene load: from the manager's LateUpdate as in Mirror, and after every LateUpdate from the loop,
        /// so a load still finishes when the manager that started it went with the old scene.
        /// </summary>
        internal static void UpdateScene()
        {
            if (loadingSceneAsync == null || !loadingSceneAsync.isDone) return;
            try { FinishLoadSceneAll(); }
            finally
            {
                if (loadingSceneAsync != null) loadingSceneAsync.allowSceneActivation = true;
                loadingSceneAsync = null;
            }
        }

        /// <summary>After a load: the server spawns the scene's objects (OnServerSceneChanged), then its client's OnClientSceneChanged.</summary>
        private static void FinishLoadSceneAll()
        {
            NetworkServer.isLoadingScene = false;
            NetworkClient.isLoadingScene = false;
            bool clientOnly = _clientOnlyLoad;
            _clientOnlyLoad = false;

            var server = !clientOnly && NetworkServer.active && _serverManager != null ? _serverManager : null;
            var client = NetworkClient.active && _clientManager != null ? _clientManager : null;

            if (server != null)
            {
                if (server._finishStartHostPending)
                {
                    // StartHost loaded the online scene: now the host starts; this was no client scene change
                    server._finishStartHostPending = false;
                    server.FinishStartHost();
                    server.OnServerSceneChanged(networkSceneName);
                    return;
                }
                NetworkServer.SpawnObjects();
                server.OnServerSceneChanged(networkSceneName);
            }

            if (client != null)
            {
                if (clientReadyConnection != null)
                {
                    client.clientLoadedScene = true;
                    clientReadyConnection = null;
                }
                if (NetworkClient.isConnected) client.OnClientSceneChanged();
            }
        }

        // ── Start positions ──

        /// <summary>The next start position, by playerSpawnMethod (null when there is none).</summary>
        public virtual Transform GetStartPosition()
        {
            startPositions.RemoveAll(t => t == null);
            if (startPositions.Count == 0) return null;
            if (playerSpawnMethod == PlayerSpawnMethod.Random)
                return startPositions[UnityEngine.Random.Range(0, startPositions.Count)];
            startPositionIndex %= startPositions.Count;
            var start = startPositions[startPositionIndex];
            startPositionIndex = (startPositionIndex + 1) % startPositions.Count;
            return start;
        }

        // ── Handshake (server) ──

        private void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            if (authenticator != null) authenticator.OnServerAuthenticate(conn);
            else OnServerAuthenticated(conn);
        }

        private void OnServerAuthenticated(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            if (networkSceneName != "" && networkSceneName != offlineScene)
                conn.Send(new SceneMessage { sceneName = networkSceneName });
            OnServerConnect(conn);
        }

        private void OnServerReadyMessageInternal(NetworkConnectionToClient conn, ReadyMessage msg) => OnServerReady(conn);

        private void OnServerAddPlayerInternal(NetworkConnectionToClient conn, AddPlayerMessage msg)
        {
            if (autoCreatePlayer && playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            if (autoCreatePlayer && !playerPrefab.TryGetComponent(out NetworkIdentity _))
            {
                Debug.LogError("The PlayerPrefab does not have a NetworkIdentity. Please add a NetworkIdentity to the player prefab.");
                return;
            }
            if (conn.identity != null)
            {
                Debug.LogError("There is already a player for this connection.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        // ── Handshake (client) ──

        private void OnClientConnectInternal()
        {
            if (authenticator != null) authenticator.OnClientAuthenticate();
            else OnClientAuthenticated();
        }

        private void OnClientAuthenticated()
        {
            NetworkClient.connection.isAuthenticated = true;
            if (string.IsNullOrWhiteSpace(onlineScene) || onlineScene == offlineScene || IsSceneActive(onlineScene))
                clientLoadedScene = false;
            else
            {
                clientLoadedScene = true;
                clientReadyConnection = NetworkClient.connection;
            }
            OnClientConnect();
        }

        private void OnClientDisconnectInternal()
        {
            if (mode == NetworkManagerMode.ServerOnly || mode == NetworkManagerMode.Offline) return;

            OnClientDisconnect();

            if (authenticator != null)
            {
                authenticator.OnClientAuthenticated.RemoveListener(OnClientAuthenticated);
                authenticator.OnStopClient();
            }

            mode = mode == NetworkManagerMode.Host ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
            OnStopClient();
            NetworkClient.Shutdown();
            if (_clientManager == this) _clientManager = null;
            if (mode == NetworkManagerMode.ServerOnly) return;

            if (gameObject != null && gameObject.scene.name == "DontDestroyOnLoad"
                && !string.IsNullOrWhiteSpace(offlineScene) && !IsSceneActive(offlineScene))
                SceneManager.MoveGameObjectToScene(gameObject, SceneManager.GetActiveScene());

            if (!string.IsNullOrWhiteSpace(offlineScene) && !IsSceneActive(offlineScene) && loadingSceneAsync == null && !NetworkServer.active)
                ClientChangeScene(offlineScene, SceneOperation.Normal);

            networkSceneName = "";
        }

        private void OnClientNotReadyMessageInternal(NotReadyMessage msg)
        {
            NetworkClient.ready = false;
            OnClientNotReady();
        }

        private void OnClientSceneInternal(SceneMessage msg)
        {
            if (NetworkClient.isConnected) ClientChangeScene(msg.sceneName, msg.sceneOperation, msg.customHandling);
        }

        // ── Virtual hooks (Mirror's defaults) ──

        /// <summary>Called on the server when a client connects (after authentication).</summary>
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }

        /// <summary>Called on the server when a client disconnects: destroys its player.</summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);

        /// <summary>Called on the server when a client is ready (has loaded the scene).</summary>
        public virtual void OnServerReady(NetworkConnectionToClient conn) => NetworkServer.SetClientReady(conn);

        /// <summary>Called on the server when a client asks for its player: instantiates playerPrefab at a start position.</summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            Transform startPos = GetStartPosition();
            GameObject player = startPos != null
                ? Instantiate(playerPrefab, startPos.position, startPos.rotation)
                : Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason) { }

        /// <summary>Called from ServerChangeScene just before the scene is loaded.</summary>
        public virtual void OnServerChangeScene(string newSceneName) { }

        /// <summary>Called on the server when a ServerChangeScene load is finished.</summary>
        public virtual void OnServerSceneChanged(string sceneName) { }

        /// <summary>Called on the client when connected (and authenticated): Ready and AddPlayer unless a scene load comes first.</summary>
        public virtual void OnClientConnect()
        {
            if (!clientLoadedScene)
            {
                if (!NetworkClient.ready) NetworkClient.Ready();
                if (autoCreatePlayer) NetworkClient.AddPlayer();
            }
        }

        public virtual void OnClientDisconnect() { }

        public virtual void OnClientError(TransportError error, string reason) { }

        public virtual void OnClientNotReady() { }

        /// <summary>Called on the client before it changes to the scene the server named.</summary>
        public virtual void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling) { }

        /// <summary>Called on the client when the scene the server named is loaded: Ready, and AddPlayer if it has none.</summary>
        public virtual void OnClientSceneChanged()
        {
            if (NetworkClient.connection.isAuthenticated && !NetworkClient.ready) NetworkClient.Ready();
            if (NetworkClient.connection.isAuthenticated && _clientSceneOperation == SceneOperation.Normal && autoCreatePlayer && NetworkClient.localPlayer == null)
                NetworkClient.AddPlayer();
        }

        public virtual void OnStartHost() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
        public virtual void OnStopHost() { }
    }
}
