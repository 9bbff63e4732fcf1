/*
 * Republishes the local player's network start and stop callbacks as static events, so scripts can
 * react without holding a player reference.
 */
using System;
using Mirror;

public class PlayerNetworkEvents : NetworkBehaviour
{
    public static event Action LocalPlayerStarted;
    public static event Action LocalPlayerStopped;

    public override void OnStartLocalPlayer()
    {
        LocalPlayerStarted?.Invoke();
    }

    public override void OnStopLocalPlayer()
    {
        LocalPlayerStopped?.Invoke();
    }
}
