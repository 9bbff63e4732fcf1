// Stand-in for Mirror's messages, attributes and enums: messages are structs handed over in this process; the attributes are plain (no weaver).
using System;
using UnityEngine;

namespace Mirror
{
    /// <summary>Marks a struct as a message that NetworkServer/NetworkClient can send and handle.</summary>
    public interface NetworkMessage { }

    public enum SceneOperation : byte { Normal, LoadAdditive, UnloadAdditive }
    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }
    public enum PlayerSpawnMethod { Random, RoundRobin }
    public enum HeadlessStartOptions { DoNothing, AutoStartServer, AutoStartClient }
    public enum TransportError : byte { DnsResolve, Refused, Timeout, Congestion, InvalidReceive, InvalidSend, ConnectionClosed, Unexpected }

    public static class Channels
    {
        public const int Reliable = 0;
    }

    // ── Mirror's own messages (the ones this process exchanges) ──

    public struct ReadyMessage : NetworkMessage { }
    public struct NotReadyMessage : NetworkMessage { }
    public struct AddPlayerMessage : NetworkMessage { }

    public struct SceneMessage : NetworkMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
        public bool customHandling;
    }

    /// <summary>Tells the client that an object the server spawned is now visible to it (the object itself is shared in this process).</summary>
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public bool isLocalPlayer;
        public bool isOwner;
    }

    // ── Attributes: without a weaver a [Command]/[ClientRpc]/[TargetRpc] runs where it is called and a [SyncVar] is a plain field ──

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : PropertyAttribute
    {
        /// <summary>Method called with (old, new) on clients when the value changes.</summary>
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
        public bool includeOwner = true;
    }

    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)] public class ServerAttribute : Attribute { }
}
