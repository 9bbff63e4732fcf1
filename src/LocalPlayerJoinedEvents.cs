using UnityEngine;
using UnityEngine.Events;
using Mirror;

/// <summary>
/// Invokes UnityEvents on the LOCAL client when this machine's player has spawned and is
/// controllable (has joined the match) — and again when the player is despawned or
/// disconnected. Drag this onto the NetworkManager (or any object that survives/needs to react)
/// and wire the events to e.g. NetworkDiscoveryUIHandler.HideMenu to hide the discovery UI.
///
/// Event-driven: subscribes to PlayerNetworkEvents on enable. OnEnable self-syncs in case the
/// local player already exists when this component is enabled.
/// </summary>
public class LocalPlayerJoinedEvents : MonoBehaviour
{
    [Tooltip("Invoked on the local client when the local player has spawned and is controllable (joined the match). Wire this to hide the Network Discovery UI.")]
    public UnityEvent OnLocalPlayerJoined;

    [Tooltip("Invoked when the local player is despawned or disconnected. Wire this to show the Network Discovery UI again.")]
    public UnityEvent OnLocalPlayerLeft;

    void OnEnable()
    {
        // Subscribing in OnEnable and unsubscribing in OnDisable prevents duplicate handlers after
        // a re-enable.
        PlayerNetworkEvents.LocalPlayerStarted += RaiseJoined;
        PlayerNetworkEvents.LocalPlayerStopped += RaiseLeft;

        // Self-sync: if the local player is ALREADY alive when we activate (scene/editor
        // ordering, late enable) we may have missed OnStartLocalPlayer. Safe on a server-only
        // instance — NetworkClient.localPlayer is null there unless the host is also a client.
        if (NetworkClient.localPlayer != null) OnLocalPlayerJoined?.Invoke();
    }

    void OnDisable()
    {
        PlayerNetworkEvents.LocalPlayerStarted -= RaiseJoined;
        PlayerNetworkEvents.LocalPlayerStopped -= RaiseLeft;
    }

    void RaiseJoined() => OnLocalPlayerJoined?.Invoke();
    void RaiseLeft() => OnLocalPlayerLeft?.Invoke();
}
