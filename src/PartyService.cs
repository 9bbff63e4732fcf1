using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Nakama;
using UnityEngine;

/// <summary>
/// The friend group: a Nakama party layered on top of the connection NakamaConnection already holds open.
///
/// The party LEADER queues the whole group for matchmaking. Members follow the leader's queue start and cancel,
/// which the leader sends to them as party data.
/// </summary>
public class PartyService : MonoBehaviour
{
    /// <summary>
    /// Party data op codes, shared by leader and members: a member runs HandleData against these
    /// same values, so changing one breaks queue following.
    /// </summary>
    const long OpQueueStarted  = 1;
    const long OpQueueCancelled = 2;

    /// <summary>
    /// Assigned in Awake; a second instance destroys itself there, so there is at most one.
    /// </summary>
    public static PartyService Instance { get; private set; }
    public static event Action Changed;
    /// <summary>A player asked to join. Only the leader is ever shown this (closed parties route requests to the
    /// leader, and we create closed ones exclusively).</summary>
    public static event Action<IUserPresence> JoinRequested;
    public static event Action<string> Error;

    /// <summary>null when not in a party.</summary>
    public IParty Current { get; private set; }
    public IReadOnlyList<IUserPresence> Members { get; private set; } = new List<IUserPresence>();
    public bool  InParty  => Current != null;
    public bool  IsLeader => Leader != null && Current.Self != null
                             && Leader.SessionId == Current.Self.SessionId;
    /// <summary>The leader Nakama last named for this party (after the leader left), else the one it came with.</summary>
    IUserPresence Leader => _promoted != null && _promoted.PartyId == Current?.Id ? _promoted.Presence : Current?.Leader;
    public string PartyId => Current?.Id;

    static ISocket Socket => NakamaConnection.Instance?.Socket;

    /// <summary>
    /// Only the leader sets this. A member never holds a ticket and follows the queue through party
    /// data instead.
    /// </summary>
    string        _partyTicket;   // the leader's matchmaker ticket for the party; null when the group is not queueing
    /// <summary>
    /// Guards Bind so the six socket handlers are subscribed once; a second subscription would fire
    /// every event twice.
    /// </summary>
    bool          _bound;
    IPartyLeader  _promoted;

    /// <summary>Create the singleton up front so the main menu can show party state without any UI of its own.</summary>
    public static void EnsureExists()
    {
        if (Instance != null) return;
        var host = new GameObject(nameof(PartyService));
        DontDestroyOnLoad(host);
        host.AddComponent<PartyService>();
    }

    void Awake()
    {
        // A duplicate created by another scene load removes itself and keeps the first instance's
        // party state.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        Unbind();
        if (Instance == this) Instance = null;
    }

    // -------- party lifecycle --------

    public async System.Threading.Tasks.Task<bool> CreateAsync(GameMode mode)
    {
        if (Socket == null) { Raise("Not connected."); return false; }
        // Already in a party counts as success; no second party is created.
        if (InParty) return true;
        try
        {
            // Handlers are bound before the create call, so party events that arrive during the
            // await are not missed.
            Bind();
            // Closed, hidden = false, sized to the mode's team and labelled with the mode key.
            Current = await Socket.CreatePartyAsync(false, false,
                Mathf.Max(1, mode.TeamSize()), mode.ToModeKey() ?? string.Empty);
            // Members comes from the returned party's presences; after this, later changes arrive
            // through HandlePresence.
            RefreshMembers();
            Changed?.Invoke();
            return true;
        }
        catch (Exception e) { Raise("Could not create the party: " + e.Message); return false; }
    }

    public async System.Threading.Tasks.Task<bool> JoinAsync(string partyId)
    {
        if (Socket == null) { Raise("Not connected."); return false; }
        if (string.IsNullOrWhiteSpace(partyId)) { Raise("No party id."); return false; }
        try
        {
            Bind();
            // Current is not set here. It arrives through HandleParty once the join is accepted,
            // so true means only that the request went out.
            await Socket.JoinPartyAsync(partyId.Trim());
            return true;
        }
        catch (Exception e) { Raise("Could not join that party: " + e.Message); return false; }
    }

    public async System.Threading.Tasks.Task LeaveAsync()
    {
        // The party is copied to a local before the fields are cleared, so the leave call can
        // still use its id.
        var party = Current;
        Current = null;
        Members = new List<IUserPresence>();
        _partyTicket = null;
        // Cleared BEFORE awaiting, so a second leave during teardown finds no party to leave again.
        if (party != null && Socket != null)
        try { await Socket.LeavePartyAsync(party.Id); }
        catch (Exception e) { Debug.LogWarning($"Party: leave failed ({e.Message})."); }
        Changed?.Invoke();
    }

    public async System.Threading.Tasks.Task AcceptAsync(IUserPresence presence)
    {
        // Members never accept. The request is dropped silently, not raised as an error.
        if (!IsLeader || Socket == null) return;
        try { await Socket.AcceptPartyMemberAsync(Current.Id, presence); }
        catch (Exception e) { Raise("Could not accept that player: " + e.Message); }
    }

    // -------- matchmaking for the group --------

    /// <summary>Leader only: queue the whole party. Signals every member first (party op 1) so they follow the
    /// queue, then queues the party as one matchmaking entry.</summary>
    public async System.Threading.Tasks.Task<bool> QueueAsync(GameMode mode)
    {
        if (!InParty) { Raise("You are not in a party."); return false; }
        if (!IsLeader) { Raise("Only the party leader can start matchmaking."); return false; }
        // A party no larger than one team fits; for example, with a team size of 2 a party of 3 is
        // refused.
        var cap = mode.TeamSize();
        if (Members.Count > cap)
        {
            Raise($"{mode.DisplayName()} has {cap} per team - your party of {Members.Count} is too big.");
            return false;
        }
        var matchmaker = Matchmaker;
        if (matchmaker == null) { Raise("Matchmaking is unavailable."); return false; }

        try
        {
            // Members are signalled before the party is queued, so they enter their own queue
            // state before a match can be found.
            await Socket.SendPartyDataAsync(Current.Id, OpQueueStarted, mode.ToModeKey());
            _partyTicket = await matchmaker.QueueAsPartyLeaderAsync(mode, Current.Id);
            return true;
        }
        catch (Exception e) { Raise("Could not start matchmaking: " + e.Message); return false; }
    }

    public async System.Threading.Tasks.Task CancelQueueAsync()
    {
        if (!InParty || !IsLeader || Socket == null) return;
        try
        {
            // The cancel reaches members even when there is no ticket to remove, for example when
            // the queue call failed.
            await Socket.SendPartyDataAsync(Current.Id, OpQueueCancelled, string.Empty);
            if (_partyTicket != null)
            {
                await Socket.RemoveMatchmakerPartyAsync(Current.Id, _partyTicket);
                // Cleared only after removal succeeds; a failure keeps the ticket, so a later
                // cancel can try again.
                _partyTicket = null;
            }
        }
        catch (Exception e) { Debug.LogWarning($"Party: could not cancel the queue ({e.Message})."); }
        // The leader leaves its own search too, as each member does on the cancel it was sent.
        var matchmaker = Matchmaker;
        if (matchmaker != null) matchmaker.Cancel();
    }

    // -------- socket wiring --------

    void Bind()
    {
        if (_bound || Socket == null) return;
        Socket.ReceivedParty            += HandleParty;
        Socket.ReceivedPartyPresence    += HandlePresence;
        Socket.ReceivedPartyLeader      += HandleLeader;
        Socket.ReceivedPartyClose       += HandleClose;
        Socket.ReceivedPartyJoinRequest += HandleJoinRequest;
        Socket.ReceivedPartyData        += HandleData;
        _bound = true;
    }

    void Unbind()
    {
        // With no socket the handlers cannot be removed, and the flag is still reset so the next
        // Bind subscribes again.
        if (!_bound || Socket == null) { _bound = false; return; }
        Socket.ReceivedParty            -= HandleParty;
        Socket.ReceivedPartyPresence    -= HandlePresence;
        Socket.ReceivedPartyLeader      -= HandleLeader;
        Socket.ReceivedPartyClose       -= HandleClose;
        Socket.ReceivedPartyJoinRequest -= HandleJoinRequest;
        Socket.ReceivedPartyData        -= HandleData;
        _bound = false;
    }

    void HandleParty(IParty party)
    {
        Current = party;
        _promoted = null;
        RefreshMembers();
        Changed?.Invoke();
    }

    void HandlePresence(IPartyPresenceEvent evt)
    {
        // Works on a copy and swaps the list in whole, so readers of Members never see it
        // half-updated.
        var members = Members.ToList();
        foreach (var left in evt.Leaves ?? Enumerable.Empty<IUserPresence>())
            members.RemoveAll(m => m.SessionId == left.SessionId);
        foreach (var joined in evt.Joins ?? Enumerable.Empty<IUserPresence>())
            if (members.All(m => m.SessionId != joined.SessionId)) members.Add(joined);
        Members = members;
        Changed?.Invoke();
    }

    void HandleLeader(IPartyLeader leader)
    {
        // Kept, so IsLeader follows the promotion; the UI re-reads IsLeader.
        _promoted = leader;
        Changed?.Invoke();
    }

    void HandleClose(IPartyClose close)
    {
        // The party is gone: forget it and any queue it had.
        Current = null;
        Members = new List<IUserPresence>();
        // Any ticket is forgotten without removal, because the party it belonged to no longer
        // exists.
        _partyTicket = null;
        Changed?.Invoke();
    }

    void HandleJoinRequest(IPartyJoinRequest request)
    {
        // Closed parties route requests to the leader only, so everyone who receives this is the leader.
        foreach (var p in request.Presences ?? Enumerable.Empty<IUserPresence>()) JoinRequested?.Invoke(p);
    }

    /// <summary>Member side: data sent by the leader - the queue started (with the mode key) or was cancelled.</summary>
    void HandleData(IPartyData data)
    {
        // The leader also receives its own broadcast and must ignore it, or it would enter the
        // queue a second time.
        if (IsLeader) return;                       // the leader drives their own queue
        var matchmaker = Matchmaker;
        if (matchmaker == null) return;

        switch (data.OpCode)
        {
            case OpQueueStarted:
            {
                var mode = GameModeExtensions.FromModeKey(
                    data.Data == null ? null : System.Text.Encoding.UTF8.GetString(data.Data));
                if (mode.IsOnline()) matchmaker.EnterPartyQueue(mode);
                break;
            }
            case OpQueueCancelled:
                matchmaker.Cancel();
                break;
        }
    }

    void RefreshMembers()
    {
        Members = Current?.Presences?.ToList() ?? new List<IUserPresence>();
    }

    static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null ? NetworkManager.singleton.GetComponent<MatchmakingService>() : null;

    void Raise(string message)
    {
        Debug.LogWarning($"Party: {message}");
        Error?.Invoke(message);
    }
}
