/*
 * Settles the summit finish on the server. The first CmdReportGoal to arrive sets the synced
 * _decided flag, takes the winning team from the sender's ticket, tells every client through
 * RpcMatchWon and asks MatchLifecycle to end the match. Later reports return at once, because
 * nothing in this class ever clears _decided.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Decides, once per match, which team won by reaching the mountain's summit.
///
/// <para>A client reports reaching the goal; the server attributes the report to the team on
/// the sender's authenticated ticket, tells every client who won and ends the match. Only the
/// first report decides, so a late or duplicate report cannot flip an ended match.</para>
/// </summary>
[RequireComponent(typeof(NetworkIdentity))]
public class MatchGoalArbiter : NetworkBehaviour
{
    public static MatchGoalArbiter Instance { get; private set; }

    /// <summary>
    /// Written only on the server; Mirror syncs it so clients can read Decided too.
    /// </summary>
    [SyncVar] private bool _decided;

    /// <summary>True once the winning team has been reported for this match.</summary>
    public bool Decided => _decided;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// A client's vehicle has reached the summit. The sender's team is read from the ticket its
    /// connection authenticated with; a connection with no ticket is reported as team 0.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdReportGoal(NetworkConnectionToClient sender = null)
    {
        if (_decided || sender == null) return;

        int team = 0;
        if (MirrorTicketAuthenticator.Authed.TryGetValue(sender.connectionId, out MirrorTicketAuthenticator.AuthedPlayer authed))
        {
            team = authed.Team;
        }
        else
        {
            Debug.LogWarning($"MatchGoalArbiter: connection {sender.connectionId} reached the goal " +
                             "but has no authenticated ticket; reporting team 0.");
        }

        // Set before either announcement, so every later report stops at the first check.
        _decided = true;
        Debug.Log($"MatchGoalArbiter: team {team} reached the summit; ending match.");

        RpcMatchWon(team);
        // When there is no MatchLifecycle the clients are still told the winner, but no match end
        // is requested.
        if (MatchLifecycle.Instance != null)
            MatchLifecycle.Instance.EndMatch(team);
    }

    [ClientRpc]
    private void RpcMatchWon(int winningTeam)
    {
        GameManager.RaiseMatchWon(winningTeam);
    }
}
