using Mirror;
using UnityEngine;

/// <summary>
/// Turns a MatchAssignment into a Mirror client connection aimed at the assigned
/// dedicated game server.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
public class GameServerLauncher : MonoBehaviour
{
    private NetworkManager _manager;

    private void Awake()
    {
        _manager = GetComponent<NetworkManager>();
    }

    /// <summary>
    /// Starts the client and connects to the node named by the assignment.
    /// Returns false (and logs why) rather than throwing, so the caller can keep
    /// a fallback path if connection fails.
    /// </summary>
    public bool Connect(MatchAssignment assignment)
    {
        // A null assignment and an invalid one are rejected the same way.
        if (assignment == null || !assignment.IsValid)
        {
            Debug.LogError("GameServerLauncher: invalid assignment.");
            return false;
        }

        // Already active? Tear the old session down first rather than
        // silently ignoring the new assignment.
        if (NetworkClient.active || NetworkServer.active)
        {
            Debug.LogWarning("GameServerLauncher: Mirror is already active; stopping first.");
            // Host is tested first because a host has both sides running and StopHost stops both;
            // each later branch stops only one side.
            if (NetworkServer.active && NetworkClient.isConnected)
                _manager.StopHost();
            else if (NetworkClient.active)
                _manager.StopClient();
            else if (NetworkServer.active)
                _manager.StopServer();
        }

        // The teardown above has already run, so any false return from here on leaves Mirror
        // stopped.
        var authenticator = _manager.authenticator as MirrorTicketAuthenticator;
        if (authenticator == null)
        {
            // Assigned on the network rig, not created here.
            Debug.LogError("GameServerLauncher: NetworkManager.authenticator is not a MirrorTicketAuthenticator. " +
                           "Assign it on the network rig.");
            return false;
        }

        // Set before StartClient so the authenticator has the ticket when the handshake starts.
        authenticator.SetClientCredentials(assignment.ticket, NakamaConnection.Instance.UserId);

        // The assigned port is used as issued.
        if (!ApplyTransportPort(assignment.port))
            return false;

        // StartClient connects to networkAddress, so it must be set first.
        _manager.networkAddress = assignment.host;
        Debug.Log($"GameServerLauncher: connecting to {assignment.host}:{assignment.port}");
        _manager.StartClient();
        return true;
    }

    private bool ApplyTransportPort(int port)
    {
        switch (Transport.active)
        {
            case kcp2k.KcpTransport kcp:
                kcp.port = (ushort)port;
                return true;
            case PortTransport pt:
                pt.Port = (ushort)port;
                return true;
            // Unlike the server bootstrap, which falls back to the configured port, here an
            // unknown transport fails the connect, because the assigned port could not be applied.
            default:
                Debug.LogError(
                    $"GameServerLauncher: transport {Transport.active?.GetType().Name ?? "none"} does not expose a port; " +
                    "cannot apply the server assignment.");
                return false;
        }
    }
}
