/*
 * Keeps every player's avatar loadout and team-colour header in step across clients using three
 * SyncVars. The owning client reads its saved loadout from PlayerPrefs and sends it through a
 * Command. The server fills in the team and header visibility from the authenticator's stored data
 * when the object starts. Hooks apply later changes on each client, and OnStartClient applies the
 * values present at spawn. Both paths end in ApplyLoadout or ApplyTeam, which skip quietly on
 * missing references or sentinel values.
 */
using VelvoDor.Customization;
using Mirror;
using UnityEngine;

/// <summary>
/// Replicates each player's wardrobe loadout and team-colour header across the
/// network. Mirror syncs on spawn (a late join sees everyone's look/team) and on
/// change (restyles propagate live).
///
/// Avatar: pushed from the owning client's PlayerPrefs to the server, then to
/// all clients via Apply.
/// Team / header: set SERVER-side from the authenticator ticket (OnStartServer),
/// so a client can't spoof its team — then synced down to every client.
///
/// Add to the Player prefab alongside AvatarApplier.
/// </summary>
[RequireComponent(typeof(AvatarApplier))]
public class PlayerAvatarSync : NetworkBehaviour
{
    /// <summary>
    /// May be left unassigned; ApplyTeam then does nothing.
    /// </summary>
    [Tooltip("Renderer that shows the team colour (the 'Header' plate above the character).")]
    [SerializeField] private Renderer teamHeader;

    /// <summary>
    /// A team index past the end falls back to the last material through the clamp in ApplyTeam.
    /// </summary>
    [Tooltip("Index 0 = Team A, 1 = Team B.")]
    [SerializeField] private Material[] teamMaterials;

    private AvatarApplier _applier;

    /// <summary>
    /// Hooks run on later changes. Values already set at spawn are applied by OnStartClient, so
    /// both paths are needed.
    /// </summary>
    [SyncVar(hook = nameof(OnLoadoutChanged))] private int _packedLoadout = -1;     // -1 = none
    [SyncVar(hook = nameof(OnTeamChanged))] private int _team = -1;                 // -1 = no team / header
    [SyncVar(hook = nameof(OnShowHeaderChanged))] private bool _showTeamHeader = true;

    /// <summary>Server-assigned team (0/1) or -1.</summary>
    public int Team => _team;

    /// <summary>Bit-packed avatar loadout or -1 (none).</summary>
    public int PackedLoadout => _packedLoadout;

    private void Awake()
    {
        _applier = GetComponent<AvatarApplier>();
    }

    /// <summary>
    /// If the connection is missing or has no authenticator entry, _team stays -1 and the header
    /// stays visible but uncoloured.
    /// </summary>
    public override void OnStartServer()
    {
        // Team and game mode arrive through the authenticator ticket. Read
        // them back server-side and derive both SyncVars from it.
        if (connectionToClient != null && MirrorTicketAuthenticator.Authed.TryGetValue(connectionToClient.connectionId, out var authed))
        {
            // Example: an entry with Team 1 sets _team to 1, and each client then shows
            // teamMaterials[1] on the header.
            _team = authed.Team;
            // Header on whenever the mode has real teammates.
            _showTeamHeader = GameModeExtensions.HasTeammates(GameModeExtensions.FromModeKey(authed.Mode));
        }
    }

    /// <summary>
    /// Runs only on the client that owns this player, the one side that can send CmdSetLoadout. It
    /// uses the same prefs prefix as PushCurrentPrefs.
    /// </summary>
    public override void OnStartAuthority()
    {
        // Owning client pushes its currently-saved loadout to the server. After
        // that the server holds truth and rebroadcasts via the SyncVar hook.
        CmdSetLoadout(AvatarLoadout.FromPrefs(_applier.Catalog, "VelvoDor.Avatar.").Pack());
    }

    /// <summary>
    /// The loadout is applied only when one was set. The team is always applied so the header's
    /// on/off state matches _showTeamHeader even with no team.
    /// </summary>
    public override void OnStartClient()
    {
        // Late joiners (and everyone, on first spawn) catch up to current state.
        if (_packedLoadout >= 0) ApplyLoadout(_packedLoadout);
        ApplyTeam(_team);
    }

    // -------------------------------------------------------------------
    // Network — owner pushes, server stores, all clients apply via hook
    // -------------------------------------------------------------------

    [Command]
    private void CmdSetLoadout(int packed) => _packedLoadout = packed;

    // -------------------------------------------------------------------
    // SyncVar hooks — fire on every client whenever the SyncVar lands
    // -------------------------------------------------------------------

    private void OnLoadoutChanged(int _, int packed) => ApplyLoadout(packed);
    /// <summary>
    /// The first argument is the previous value, which is not needed because ApplyTeam repaints
    /// from the new one.
    /// </summary>
    private void OnTeamChanged(int _, int team) => ApplyTeam(team);
    /// <summary>
    /// Visibility and colour are handled together in ApplyTeam, so a visibility change repaints
    /// using the current _team.
    /// </summary>
    private void OnShowHeaderChanged(bool _, bool __) => ApplyTeam(_team);

    /// <summary>
    /// Shared by the hook and the spawn catch-up; -1 means no loadout, so nothing is applied.
    /// </summary>
    private void ApplyLoadout(int packed)
    {
        if (_applier == null || packed < 0)
            return;
        _applier.Apply(packed);
    }

    /// <summary>
    /// Rules are applied in order: no renderer means no-op, a hidden header means disabled, and no
    /// materials or team -1 leaves the header enabled with its current material.
    /// </summary>
    private void ApplyTeam(int team)
    {
        if (teamHeader == null)
            return;

        if (!_showTeamHeader)
        {
            teamHeader.enabled = false;
            return;
        }
        teamHeader.enabled = true;

        if (teamMaterials == null || teamMaterials.Length == 0)
            return;
        if (team < 0)
            return;
        // sharedMaterial swaps the material without creating a per-renderer copy. Example: team 5
        // with two materials clamps to index 1.
        teamHeader.sharedMaterial = teamMaterials[Mathf.Clamp(team, 0, teamMaterials.Length - 1)];
    }

    /// <summary>
    /// Re-pushes the local player's PlayerPrefs to the server, so a saved
    /// change is instantly visible to other players without waiting for the
    /// next spawn.
    /// </summary>
    public void PushCurrentPrefs()
    {
        // Non-owners return early because only the owner may send the Command.
        if (!isOwned || _applier == null)
            return;
        CmdSetLoadout(AvatarLoadout.FromPrefs(_applier.Catalog, "VelvoDor.Avatar.").Pack());
    }
}
