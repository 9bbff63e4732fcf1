/*
 * Mirrors the owning player's animator triggers and layer-0 crossfades onto every other client.
 * Callers use the public methods, which apply the change locally at once and, when in a networked
 * session and owned, send a Command to the server. The server relays it through a ClientRpc that
 * skips the owner, so the owner's animator never receives its own change twice. Without a session,
 * the public methods only touch the local Animator.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Replicates the local player's animator triggers and state transitions to
/// other clients.
///
/// This wrapper captures every trigger/state change on the owning client and
/// forwards it to the server, which rebroadcasts it to all other clients (the
/// owner is excluded, since it already applied the change locally).
///
/// Must be added to the Player prefab.
/// </summary>
[RequireComponent(typeof(PlayerController))]
public class PlayerAnimationSync : NetworkBehaviour
{
    /// <summary>
    /// Taken from the same GameObject in Awake, so an Animator must sit on that object or every
    /// public call and RPC throws.
    /// </summary>
    private Animator _animator;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
    }

    /// <summary>True only when the local process is part of a live Mirror
    /// session (server, host, or client) and owns this player. Single-player
    /// (no Mirror) leaves this false so triggers fire normally without any
    /// broadcast overhead.</summary>
    private bool ShouldReplicate =>
        (NetworkClient.active || NetworkServer.active) && isOwned;

    // -------------------------------------------------------------------
    // Public API — call these instead of animator.SetTrigger/CrossFadeInFixedTime
    // -------------------------------------------------------------------

    public void SetTrigger(int hash)
    {
        _animator.SetTrigger(hash);
        // Local application comes first so the owner sees no network delay. The Command is guarded
        // because only an owning client in an active session may send one.
        if (ShouldReplicate) CmdSetTrigger(hash);
    }

    /// <summary>
    /// Lets a trigger queued by SetTrigger be cancelled on remote clients in the same
    /// owner-to-server-to-others order.
    /// </summary>
    public void ResetTrigger(int hash)
    {
        _animator.ResetTrigger(hash);
        if (ShouldReplicate) CmdResetTrigger(hash);
    }

    /// <summary>Crossfade on layer 0 from the start of the target state.</summary>
    public void CrossFadeState(int stateHash, float blend)
    {
        // Layer 0 and a normalized start time of 0 are fixed here and in the RPC, so remote
        // clients replay exactly the same crossfade.
        _animator.CrossFadeInFixedTime(stateHash, blend, 0, 0f);
        if (ShouldReplicate) CmdCrossFadeState(stateHash, blend);
    }

    // -------------------------------------------------------------------
    // Network — owner → server → all
    // -------------------------------------------------------------------

    [Command]
    private void CmdSetTrigger(int hash)
    {
        // RpcSetTrigger has includeOwner = false, so the owner is excluded.
        RpcSetTrigger(hash);
    }

    /// <summary>
    /// Pure relay: the server adds no checks and forwards the hash to the excluding RPC.
    /// </summary>
    [Command]
    private void CmdResetTrigger(int hash)
    {
        RpcResetTrigger(hash);
    }

    [Command]
    private void CmdCrossFadeState(int stateHash, float blend)
    {
        RpcCrossFadeState(stateHash, blend);
    }

    // -------------------------------------------------------------------
    // Replication — server → all clients except owner
    // -------------------------------------------------------------------

    [ClientRpc(includeOwner = false)]
    private void RpcSetTrigger(int hash)
    {
        // Runs on non-owning clients only, so the trigger fires exactly once per machine.
        _animator.SetTrigger(hash);
    }

    [ClientRpc(includeOwner = false)]
    private void RpcResetTrigger(int hash)
    {
        _animator.ResetTrigger(hash);
    }

    [ClientRpc(includeOwner = false)]
    private void RpcCrossFadeState(int stateHash, float blend)
    {
        // Uses the same layer and start time as CrossFadeState so every client lands in the same
        // state.
        _animator.CrossFadeInFixedTime(stateHash, blend, 0, 0f);
    }
}
