/*
 * Replicates which power-ups each player holds as one int bitmask SyncVar, with one bit per
 * PowerUp value. The owner reports each change through PushLocalState. The server sets or clears
 * the bit, and Mirror syncs the mask. Non-owning clients compare old and new masks and forward
 * only the flipped bits to PlayerController.ApplyReplicatedPowerUp. This happens in the hook for
 * live changes and from an empty mask in OnStartClient for late joiners.
 */
using System;
using Mirror;
using UnityEngine;

/// <summary>
/// Replicates each player's power-up grants to every other client.
///
/// This component holds the grants as a single bit-packed SyncVar: the owning
/// client forwards each change to the server, the server flips the bit, and
/// Mirror re-syncs it to everyone. (A plain [SyncVar] can't be set by its owner,
/// so we go through a Command.)
///
/// Must be added to the Player prefab.
/// </summary>
[RequireComponent(typeof(PlayerController))]
public class PlayerPowerUpSync : NetworkBehaviour
{
    [SyncVar(hook = nameof(OnMaskChanged))] private int _mask;

    private PlayerController _controller;

    private void Awake()
    {
        _controller = GetComponent<PlayerController>();
    }

    /// <summary>Forwards a local power-up change to the server.</summary>
    public void PushLocalState(PowerUp powerUp, bool enabled)
    {
        // Outside a session the local state already holds, so nothing is sent.
        if (!NetworkClient.active && !NetworkServer.active)
            return;               // single-player, no session
        if (!isOwned)
            return;               // server/spectators just mirror the SyncVar
        CmdSetPowerUp((int)powerUp, enabled);
    }

    [Command]
    private void CmdSetPowerUp(int powerUp, bool enabled)
    {
        // The enum value is the bit position, so values must stay below 31 to fit the int.
        // Example: value 3 gives bit 8; mask 1 with enabled becomes 9, and 9 with disabled goes
        // back to 1.
        int bit = 1 << powerUp;
        _mask = enabled ? _mask | bit : _mask & ~bit;   // the hook fires on every client
    }

    /// <summary>Fires on every client when the mask changes — including the
    /// owner, whose own state has already been applied locally, hence the skip.</summary>
    private void OnMaskChanged(int oldMask, int newMask)
    {
        // The owner already applied this change itself, so applying it again here would double it.
        if (isOwned)
            return;
        ApplyMaskDiff(oldMask, newMask);
    }

    /// <summary>Catch a late joiner up to grants that were made before this
    /// player's object spawned on their client.</summary>
    public override void OnStartClient()
    {
        if (isOwned)
            return;               // the owner's own flags are already live locally
        // Diffing against 0 treats every set bit as a fresh grant; a zero mask returns early in
        // ApplyMaskDiff.
        ApplyMaskDiff(0, _mask);
    }

    private void ApplyMaskDiff(int oldMask, int newMask)
    {
        // XOR keeps only flipped bits. Example: old 0b0101 and new 0b0110 give changed 0b0011, so
        // bit 0 is revoked and bit 1 is granted.
        int changed = oldMask ^ newMask;
        if (changed == 0)
            return;               // SyncVar re-send with no real change

        // Only bits belonging to a defined PowerUp are checked; other set bits are ignored.
        foreach (PowerUp powerUp in Enum.GetValues(typeof(PowerUp)))
        {
            int bit = 1 << (int)powerUp;
            if ((changed & bit) != 0)
                _controller.ApplyReplicatedPowerUp(powerUp, (newMask & bit) != 0);
        }
    }
}
