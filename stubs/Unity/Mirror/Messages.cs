// Stand-in for Mirror's messages, attributes and enums: messages are structs sent as bytes (NetworkWriter); the weaver stand-in
// (stubs/MirrorWeaver) turns the [Command]/[ClientRpc]/[TargetRpc] methods into sends.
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

    // ── Mirror's own messages (the ones the game's connections exchange) ──

    public struct ReadyMessage : NetworkMessage { }
    public struct NotReadyMessage : NetworkMessage { }
    public struct AddPlayerMessage : NetworkMessage { }

    public struct SceneMessage : NetworkMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
        public bool customHandling;
    }

    /// <summary>
    /// Tells the client that an object the server spawned is now visible to it: a scene object by its place in the scene
    /// (sceneId), else a new copy of the prefab registered under assetId; with its place and its SyncVar values (payload).
    /// </summary>
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public bool isLocalPlayer;
        public bool isOwner;
        public ulong sceneId;
        public string assetId;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public byte[] payload;
    }

    public struct ObjectDestroyMessage : NetworkMessage { public uint netId; }

    public struct ChangeOwnerMessage : NetworkMessage
    {
        public uint netId;
        public bool isOwner;
        public bool isLocalPlayer;
    }

    /// <summary>The SyncVars that changed on an object: (component, field, value) entries.</summary>
    public struct EntityStateMessage : NetworkMessage
    {
        public uint netId;
        public byte[] payload;
    }

    /// <summary>A [Command] call, client to server (Mirror names the method by a hash; here by its name).</summary>
    public struct CommandMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public string functionName;
        public byte[] payload;
    }

    /// <summary>A [ClientRpc] or [TargetRpc] call, server to client.</summary>
    public struct RpcMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public string functionName;
        public byte[] payload;
    }

    // ── Attributes: read by the weaver stand-in (remote calls) and by NetworkBehaviour (SyncVars and their hooks) ──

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
