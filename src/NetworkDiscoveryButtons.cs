using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Mirror.Discovery;


/// <summary>
/// Wires NetworkDiscovery + NetworkManager to UI buttons, replacing the legacy
/// OnGUI-drawn NetworkDiscoveryHUD. Attach to any GameObject in a scene that
/// contains a NetworkManager and a NetworkDiscovery. Hook a Button's onClick to
/// one of the public methods below (e.g. FindServers, StartHost, StartServer, Stop).
/// </summary>
[AddComponentMenu("Network/Network Discovery Buttons")]
public class NetworkDiscoveryButtons : MonoBehaviour
{
    [Tooltip("NetworkDiscovery to drive. If empty, it is resolved from this GameObject, the NetworkManager, or the scene at Awake.")]
    public NetworkDiscovery networkDiscovery;

    /// <summary>Servers found this session, keyed by serverId so a re-broadcast replaces the entry rather than duplicating it.</summary>
    private readonly Dictionary<long, ServerResponse> discoveredServers = new Dictionary<long, ServerResponse>();

    [Header("Server List UI (optional - auto-populates a scroll view)")]
    [Tooltip("Button prefab instantiated once per discovered server. Should contain a Button plus a Text or TMP_Text somewhere in its hierarchy.")]
    public GameObject serverButtonPrefab;

    [Tooltip("Parent transform the server buttons are instantiated under (e.g. your Scroll View's Content).")]
    public Transform serverListContent;

    // Live instances of serverButtonPrefab, tracked so the list can be rebuilt in place without leaking the previous render.
    private readonly List<GameObject> spawnedServerButtons = new List<GameObject>();

    [Header("Events")]
    [Tooltip("Raised whenever the discovered-server list changes. Hook additional UI refresh logic here if needed.")]
    public UnityEvent OnServersUpdated;

    /// <summary>Snapshot of the currently discovered servers, as a copy so callers can't mutate the internal table.</summary>
    public IReadOnlyList<ServerResponse> DiscoveredServers => new List<ServerResponse>(discoveredServers.Values);

    /// <summary>Convenience count of <see cref="DiscoveredServers"/>, for binding to a "found N servers" label.</summary>
    public int DiscoveredCount => discoveredServers.Count;

    void Awake()
    {
        ResolveDiscovery();
    }

    /// <summary>
    /// Looks for a NetworkDiscovery on this GameObject first, then on the NetworkManager, and
    /// finally anywhere in the scene. No-op when one is already assigned.
    /// </summary>
    void ResolveDiscovery()
    {
        // An Inspector assignment always wins over lookup.
        if (networkDiscovery != null) return;

        networkDiscovery = GetComponent<NetworkDiscovery>();

        if (networkDiscovery == null && NetworkManager.singleton != null)
            networkDiscovery = NetworkManager.singleton.GetComponent<NetworkDiscovery>();

        if (networkDiscovery == null)
            networkDiscovery = FindAnyObjectByType<NetworkDiscovery>();
    }

    void OnEnable()
    {
        // Servers arrive through NetworkDiscoveryHUD's static event; the handler is removed in
        // OnDisable so a disabled panel stops adding entries.
        NetworkDiscoveryHUD.OnDiscoverServerAction += OnDiscoveredServer;
    }

    void OnDisable()
    {
        NetworkDiscoveryHUD.OnDiscoverServerAction -= OnDiscoveredServer;
    }

    /// <summary>UI entry point: wipe the previous scan, then broadcast a discovery request to every reachable NetworkDiscovery.</summary>
    public void FindServers()
    {
        if (!Ready()) return;

        // Each scan starts from an empty list, so servers that stopped answering drop out.
        discoveredServers.Clear();
        NotifyServersChanged();
        networkDiscovery.StartDiscovery();
    }

    /// <summary>
    /// UI entry point: start a host (server + local client) and advertise it.
    /// </summary>
    public void StartHost()
    {
        if (!Ready()) return;

        discoveredServers.Clear();
        NotifyServersChanged();
        // The host is started before advertising, so any client that answers the advert finds a
        // server listening.
        NetworkManager.singleton.StartHost();
        networkDiscovery.AdvertiseServer();
    }

    /// <summary>UI entry point: start a dedicated (headless) server. Use <see cref="StartHost"/> when a local player should play in the same build.</summary>
    public void StartServer()
    {
        if (!Ready()) return;

        discoveredServers.Clear();
        NotifyServersChanged();
        NetworkManager.singleton.StartServer();
        networkDiscovery.AdvertiseServer();
    }

    /// <summary>UI entry point: tear down a local host (server + client together) and stop advertising. Safe to call when not currently hosting.</summary>
    public void StopHost()
    {
        if (NetworkManager.singleton != null) NetworkManager.singleton.StopHost();
        if (networkDiscovery != null) networkDiscovery.StopDiscovery();
    }

    /// <summary>UI entry point: shut down a dedicated server started via <see cref="StartServer"/>.</summary>
    public void StopServer()
    {
        if (NetworkManager.singleton != null) NetworkManager.singleton.StopServer();
        if (networkDiscovery != null) networkDiscovery.StopDiscovery();
    }

    /// <summary>UI entry point: disconnect this client from a remote server.</summary>
    public void StopClient()
    {
        if (NetworkManager.singleton != null) NetworkManager.singleton.StopClient();
        if (networkDiscovery != null) networkDiscovery.StopDiscovery();
    }

    /// <summary>
    /// UI entry point: tears down whichever side of the connection is active, checking host, client and server in that order.
    /// Prefer the specific <see cref="StopHost"/>/<see cref="StopClient"/>/<see cref="StopServer"/> methods when the caller already knows which it started.
    /// </summary>
    public void Stop()
    {
        if (NetworkManager.singleton != null)
        {
            // Host is checked first because a host is both an active server and a connected
            // client.
            if (NetworkServer.active && NetworkClient.isConnected)
                NetworkManager.singleton.StopHost();
            else if (NetworkClient.isConnected)
                NetworkManager.singleton.StopClient();
            else if (NetworkServer.active)
                NetworkManager.singleton.StopServer();
        }

        if (networkDiscovery != null) networkDiscovery.StopDiscovery();
    }

    /// <summary>
    /// UI/script entry point: connect to a known <see cref="ServerResponse"/> (typically one of <see cref="DiscoveredServers"/>).
    /// Stops its own scan first so the UDP listener isn't left running in the background.
    /// </summary>
    public void Connect(ServerResponse info)
    {
        if (!Ready()) return;

        // Discovery is stopped before connecting so the scan does not keep running during the
        // game.
        networkDiscovery.StopDiscovery();
        NetworkManager.singleton.StartClient(info.uri);
    }

    /// <summary>
    /// UI entry point, typically called from a per-server button that was spawned with its serverId
    /// baked in via a lambda: <c>button.onClick.AddListener(() => panel.ConnectById(id));</c>
    /// </summary>
    public void ConnectById(long serverId)
    {
        if (discoveredServers.TryGetValue(serverId, out ServerResponse info))
        {
            Connect(info);
            return;
        }
        Debug.LogWarning($"[NetworkDiscoveryButtons] No discovered server with id {serverId}.");
    }

    /// <summary>UI entry point: connect by the address string shown in the server list instead of by the opaque serverId.</summary>
    public void ConnectByAddress(string address)
    {
        foreach (var kvp in discoveredServers)
        {
            // Only entries with an endpoint can match; the first match in dictionary order wins
            // when several share an address.
            if (kvp.Value.EndPoint != null && kvp.Value.EndPoint.Address.ToString() == address)
            {
                Connect(kvp.Value);
                return;
            }
        }
        Debug.LogWarning($"[NetworkDiscoveryButtons] No discovered server at address {address}.");
    }

    /// <summary>Quick-join: connect to the first server found by the last <see cref="FindServers"/> scan, in no particular order (whatever the backing dictionary yields).</summary>
    public void ConnectToFirstDiscovered()
    {
        foreach (var kvp in discoveredServers)
        {
            Connect(kvp.Value);
            return;
        }
        Debug.LogWarning("[NetworkDiscoveryButtons] No discovered servers to connect to.");
    }

    /// <summary>
    /// Callback registered on <c>NetworkDiscoveryHUD.OnDiscoverServerAction</c>. A server that
    /// answers again replaces its own entry, since the table is keyed by serverId.
    /// </summary>
    public void OnDiscoveredServer(ServerResponse info)
    {
        // Keying by serverId makes a repeat answer replace the old entry instead of adding a
        // duplicate.
        discoveredServers[info.serverId] = info;
        NotifyServersChanged();
    }

    /// <summary>UI entry point: empty the discovered-server table (e.g. a manual "Clear" button) without starting a new scan.</summary>
    public void ClearDiscoveredServers()
    {
        discoveredServers.Clear();
        NotifyServersChanged();
    }

    private void NotifyServersChanged()
    {
        RefreshServerList();
        OnServersUpdated?.Invoke();
    }

    /// <summary>
    /// Rebuilds the server-list UI from <see cref="discoveredServers"/>. Called automatically whenever the list changes.
    /// Requires <c>serverButtonPrefab</c> (a button + text/TMP_Text somewhere in its hierarchy) and
    /// <c>serverListContent</c> (usually a Scroll View's Content) to be assigned in the Inspector;
    /// does nothing otherwise, so it's safe to leave unwired for a HUD that doesn't use this list.
    /// </summary>
    public void RefreshServerList()
    {
        if (serverListContent == null || serverButtonPrefab == null) return;

        for (int i = 0; i < spawnedServerButtons.Count; i++)
        {
            if (spawnedServerButtons[i] != null)
                Destroy(spawnedServerButtons[i]);
        }
        spawnedServerButtons.Clear();

        foreach (var kvp in discoveredServers)
        {
            // Copied into a local so each button's lambda connects to its own server.
            var captured = kvp.Value;
            var btn = Instantiate(serverButtonPrefab, serverListContent);
            btn.SetActive(true);
            spawnedServerButtons.Add(btn);

            string label = captured.EndPoint != null ? captured.EndPoint.Address.ToString() : captured.uri.ToString();

            // TMP_Text first, falling back to a legacy Text.
            var tmp = btn.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null) tmp.text = label;
            else
            {
                var txt = btn.GetComponentInChildren<Text>(true);
                if (txt != null) txt.text = label;
            }

            // The root object may itself be the Button, or the Button may live on a child; check the root first.
            var callerButton = btn.GetComponent<Button>();
            if (callerButton == null)
                callerButton = btn.GetComponentInChildren<Button>(true);

            if (callerButton != null)
            {
                // Listeners baked into the prefab are removed so a click only connects.
                callerButton.onClick.RemoveAllListeners();
                callerButton.onClick.AddListener(() => Connect(captured));
            }
            else
            {
                Debug.LogWarning("[NetworkDiscoveryButtons] serverButtonPrefab has no Button component.");
            }
        }
    }

    /// <summary>Guard for every public entry point: bails with a warning rather than throwing when the component hasn't been wired up yet (e.g. a scene without a NetworkManager).</summary>
    bool Ready()
    {
        if (NetworkManager.singleton == null)
        {
            Debug.LogWarning("[NetworkDiscoveryButtons] NetworkManager.singleton is null. Is a NetworkManager in the scene?");
            return false;
        }
        // A late lookup covers a NetworkDiscovery that did not exist yet at Awake.
        if (networkDiscovery == null) ResolveDiscovery();
        if (networkDiscovery == null)
        {
            Debug.LogWarning("[NetworkDiscoveryButtons] No NetworkDiscovery assigned or found in the scene.");
            return false;
        }
        return true;
    }
}
