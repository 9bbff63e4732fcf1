// Stand-in for nakama-unity's ClientExtensions.NewSocket: NakamaClient's own Socket (over its WebSocket adapter); with
// useMainThread its events are raised on the engine loop (Engine.Post), as nakama-unity raises them on Unity's main thread.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Nakama
{
    public static class ClientExtensions
    {
        /// <summary>A realtime socket for the client's server; with <paramref name="useMainThread"/> its events come on the loop.</summary>
        public static ISocket NewSocket(this IClient client, bool useMainThread = false)
        {
            var socket = Socket.From(client);
            return useMainThread ? new MainThreadSocket(socket) : socket;
        }
    }

    /// <summary>Forwards every call to NakamaClient's socket and raises its events again on the engine loop.</summary>
    internal sealed class MainThreadSocket : ISocket
    {
        private readonly ISocket _inner;

        public event Action<string> Closed;
        public event Action Connected;
        public event Action<IApiChannelMessage> ReceivedChannelMessage;
        public event Action<IChannelPresenceEvent> ReceivedChannelPresence;
        public event Action<Exception> ReceivedError;
        public event Action<IMatchmakerMatched> ReceivedMatchmakerMatched;
        public event Action<IMatchState> ReceivedMatchState;
        public event Action<IMatchPresenceEvent> ReceivedMatchPresence;
        public event Action<IApiNotification> ReceivedNotification;
        public event Action<IParty> ReceivedParty;
        public event Action<IPartyClose> ReceivedPartyClose;
        public event Action<IPartyData> ReceivedPartyData;
        public event Action<IPartyJoinRequest> ReceivedPartyJoinRequest;
        public event Action<IPartyLeader> ReceivedPartyLeader;
        public event Action<IPartyMatchmakerTicket> ReceivedPartyMatchmakerTicket;
        public event Action<IPartyPresenceEvent> ReceivedPartyPresence;
        public event Action<IPartyUpdate> ReceivedPartyUpdate;
        public event Action<IStatusPresenceEvent> ReceivedStatusPresence;
        public event Action<IStreamPresenceEvent> ReceivedStreamPresence;
        public event Action<IStreamState> ReceivedStreamState;

        internal MainThreadSocket(ISocket inner)
        {
            _inner = inner;
            // The socket's events belong to the play session that opened it.
            int session = Engine.Session;
            void Post(Action a) => Engine.Post(session, a);
            inner.Closed += e => Post(() => Closed?.Invoke(e));
            inner.Connected += () => Post(() => Connected?.Invoke());
            inner.ReceivedChannelMessage += e => Post(() => ReceivedChannelMessage?.Invoke(e));
            inner.ReceivedChannelPresence += e => Post(() => ReceivedChannelPresence?.Invoke(e));
            inner.ReceivedError += e => Post(() => ReceivedError?.Invoke(e));
            inner.ReceivedMatchmakerMatched += e => Post(() => ReceivedMatchmakerMatched?.Invoke(e));
            inner.ReceivedMatchState += e => Post(() => ReceivedMatchState?.Invoke(e));
            inner.ReceivedMatchPresence += e => Post(() => ReceivedMatchPresence?.Invoke(e));
            inner.ReceivedNotification += e => Post(() => ReceivedNotification?.Invoke(e));
            inner.ReceivedParty += e => Post(() => ReceivedParty?.Invoke(e));
            inner.ReceivedPartyClose += e => Post(() => ReceivedPartyClose?.Invoke(e));
            inner.ReceivedPartyData += e => Post(() => ReceivedPartyData?.Invoke(e));
            inner.ReceivedPartyJoinRequest += e => Post(() => ReceivedPartyJoinRequest?.Invoke(e));
            inner.ReceivedPartyLeader += e => Post(() => ReceivedPartyLeader?.Invoke(e));
            inner.ReceivedPartyMatchmakerTicket += e => Post(() => ReceivedPartyMatchmakerTicket?.Invoke(e));
            inner.ReceivedPartyPresence += e => Post(() => ReceivedPartyPresence?.Invoke(e));
            inner.ReceivedPartyUpdate += e => Post(() => ReceivedPartyUpdate?.Invoke(e));
            inner.ReceivedStatusPresence += e => Post(() => ReceivedStatusPresence?.Invoke(e));
            inner.ReceivedStreamPresence += e => Post(() => ReceivedStreamPresence?.Invoke(e));
            inner.ReceivedStreamState += e => Post(() => ReceivedStreamState?.Invoke(e));
        }

        public bool IsConnected => _inner.IsConnected;
        public bool IsConnecting => _inner.IsConnecting;

        public Task AcceptPartyMemberAsync(string partyId, IUserPresence presence) => _inner.AcceptPartyMemberAsync(partyId, presence);
        public Task<IMatchmakerTicket> AddMatchmakerAsync(string query, int minCount, int maxCount, Dictionary<string, string> stringProperties, Dictionary<string, double> numericProperties, int? countMultiple) => _inner.AddMatchmakerAsync(query, minCount, maxCount, stringProperties, numericProperties, countMultiple);
        public Task<IPartyMatchmakerTicket> AddMatchmakerPartyAsync(string partyId, string query, int minCount, int maxCount, Dictionary<string, string> stringProperties, Dictionary<string, double> numericProperties, int? countMultiple) => _inner.AddMatchmakerPartyAsync(partyId, query, minCount, maxCount, stringProperties, numericProperties, countMultiple);
        public Task ClosePartyAsync(string partyId) => _inner.ClosePartyAsync(partyId);
        public Task CloseAsync() => _inner.CloseAsync();
        public Task ConnectAsync(ISession session, bool appearOnline, int connectTimeout, string langTag) => _inner.ConnectAsync(session, appearOnline, connectTimeout, langTag);
        public Task<IMatch> CreateMatchAsync(string matchName) => _inner.CreateMatchAsync(matchName);
        public Task<IParty> CreatePartyAsync(bool open, bool hidden, int maxSize, string label) => _inner.CreatePartyAsync(open, hidden, maxSize, label);
        public Task<IStatus> FollowUsersAsync(IEnumerable<IApiUser> users) => _inner.FollowUsersAsync(users);
        public Task<IStatus> FollowUsersAsync(IEnumerable<string> userIDs, IEnumerable<string> usernames) => _inner.FollowUsersAsync(userIDs, usernames);
        public Task<IChannel> JoinChatAsync(string target, ChannelType type, bool persistence, bool hidden) => _inner.JoinChatAsync(target, type, persistence, hidden);
        public Task JoinPartyAsync(string partyId) => _inner.JoinPartyAsync(partyId);
        public Task<IMatch> JoinMatchAsync(IMatchmakerMatched matched) => _inner.JoinMatchAsync(matched);
        public Task<IMatch> JoinMatchAsync(string matchId, IDictionary<string, string> metadata) => _inner.JoinMatchAsync(matchId, metadata);
        public Task LeaveChatAsync(IChannel channel) => _inner.LeaveChatAsync(channel);
        public Task LeaveChatAsync(string channelId) => _inner.LeaveChatAsync(channelId);
        public Task LeaveMatchAsync(IMatch match) => _inner.LeaveMatchAsync(match);
        public Task LeaveMatchAsync(string matchId) => _inner.LeaveMatchAsync(matchId);
        public Task LeavePartyAsync(string partyId) => _inner.LeavePartyAsync(partyId);
        public Task<IPartyJoinRequest> ListPartyJoinRequestsAsync(string partyId) => _inner.ListPartyJoinRequestsAsync(partyId);
        public Task PromotePartyMemberAsync(string partyId, IUserPresence partyMember) => _inner.PromotePartyMemberAsync(partyId, partyMember);
        public Task<IChannelMessageAck> RemoveChatMessageAsync(IChannel channel, string messageId) => _inner.RemoveChatMessageAsync(channel, messageId);
        public Task<IChannelMessageAck> RemoveChatMessageAsync(string channelId, string messageId) => _inner.RemoveChatMessageAsync(channelId, messageId);
        public Task RemoveMatchmakerAsync(IMatchmakerTicket ticket) => _inner.RemoveMatchmakerAsync(ticket);
        public Task RemoveMatchmakerAsync(string ticket) => _inner.RemoveMatchmakerAsync(ticket);
        public Task RemoveMatchmakerPartyAsync(string partyId, string ticket) => _inner.RemoveMatchmakerPartyAsync(partyId, ticket);
        public Task RemovePartyMemberAsync(string partyId, IUserPresence presence) => _inner.RemovePartyMemberAsync(partyId, presence);
        public Task<IApiRpc> RpcAsync(string funcId, string payload) => _inner.RpcAsync(funcId, payload);
        public Task<IApiRpc> RpcAsync(string funcId, ArraySegment<byte> payload) => _inner.RpcAsync(funcId, payload);
        public Task SendMatchStateAsync(string matchId, long opCode, string state, IEnumerable<IUserPresence> presences) => _inner.SendMatchStateAsync(matchId, opCode, state, presences);
        public Task SendMatchStateAsync(string matchId, long opCode, ArraySegment<byte> state, IEnumerable<IUserPresence> presences) => _inner.SendMatchStateAsync(matchId, opCode, state, presences);
        public Task SendMatchStateAsync(string matchId, long opCode, byte[] state, IEnumerable<IUserPresence> presences) => _inner.SendMatchStateAsync(matchId, opCode, state, presences);
        public Task SendPartyDataAsync(string partyId, long opCode, ArraySegment<byte> data) => _inner.SendPartyDataAsync(partyId, opCode, data);
        public Task SendPartyDataAsync(string partyId, long opCode, string data) => _inner.SendPartyDataAsync(partyId, opCode, data);
        public Task SendPartyDataAsync(string partyId, long opCode, byte[] data) => _inner.SendPartyDataAsync(partyId, opCode, data);
        public Task UnfollowUsersAsync(IEnumerable<IApiUser> users) => _inner.UnfollowUsersAsync(users);
        public Task UnfollowUsersAsync(IEnumerable<string> userIDs) => _inner.UnfollowUsersAsync(userIDs);
        public Task<IChannelMessageAck> UpdateChatMessageAsync(IChannel channel, string messageId, string content) => _inner.UpdateChatMessageAsync(channel, messageId, content);
        public Task<IChannelMessageAck> UpdateChatMessageAsync(string channelId, string messageId, string content) => _inner.UpdateChatMessageAsync(channelId, messageId, content);
        public Task<IPartyUpdate> UpdatePartyAsync(string partyId, bool open, bool hidden, string label) => _inner.UpdatePartyAsync(partyId, open, hidden, label);
        public Task UpdateStatusAsync(string status) => _inner.UpdateStatusAsync(status);
        public Task<IChannelMessageAck> WriteChatMessageAsync(IChannel channel, string content) => _inner.WriteChatMessageAsync(channel, content);
        public Task<IChannelMessageAck> WriteChatMessageAsync(string channelId, string content) => _inner.WriteChatMessageAsync(channelId, content);

        public override string ToString() => _inner.ToString();
    }
}
