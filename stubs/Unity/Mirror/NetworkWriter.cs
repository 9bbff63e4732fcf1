// Stand-in for Mirror's NetworkWriter, NetworkReader and message ids: the bytes of a message, a SyncVar value or a
// Command/Rpc argument. Only the kinds the game sends: primitives, string, enums, Unity's vector structs, arrays of these,
// structs of these (their fields in order), a NetworkIdentity or GameObject by its netId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Mirror
{
    internal sealed class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _w;

        public NetworkWriter() { _w = new BinaryWriter(_stream, Encoding.UTF8); }

        public byte[] ToArray() => _stream.ToArray();

        public void Write(object value, Type type)
        {
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: _w.Write((bool)value); return;
                case TypeCode.Byte: _w.Write((byte)value); return;
                case TypeCode.SByte: _w.Write((sbyte)value); return;
                case TypeCode.Int16: _w.Write(Convert.ToInt16(value)); return;
                case TypeCode.UInt16: _w.Write(Convert.ToUInt16(value)); return;
                case TypeCode.Int32: _w.Write(Convert.ToInt32(value)); return;
                case TypeCode.UInt32: _w.Write(Convert.ToUInt32(value)); return;
                case TypeCode.Int64: _w.Write(Convert.ToInt64(value)); return;
                case TypeCode.UInt64: _w.Write(Convert.ToUInt64(value)); return;
                case TypeCode.Single: _w.Write((float)value); return;
                case TypeCode.Double: _w.Write((double)value); return;
                case TypeCode.Char: _w.Write((char)value); return;
                case TypeCode.String:
                    _w.Write(value != null);
                    if (value != null) _w.Write((string)value);
                    return;
            }
            if (type.IsArray)
            {
                var array = (Array)value;
                _w.Write(array?.Length ?? -1);
                if (array != null) foreach (var item in array) Write(item, type.GetElementType());
                return;
            }
            if (typeof(NetworkIdentity).IsAssignableFrom(type) || type == typeof(GameObject))
            {
                var identity = value is GameObject go ? (go != null ? go.GetComponent<NetworkIdentity>() : null) : value as NetworkIdentity;
                _w.Write(identity != null ? identity.netId : 0u);
                return;
            }
            if (type.IsValueType)
            {
                // Every instance field of a struct is written, non-public ones included, and
                // [NonSerialized] is not checked. Mirror's Weaver builds struct writers from
                // public fields only.
                foreach (var f in Fields(type)) Write(f.GetValue(value), f.FieldType);
                return;
            }
            throw new NotSupportedException($"Mirror cannot send a {type.FullName}");
        }

        /// <summary>A struct's instance fields, in declaration order.</summary>
        internal static FieldInfo[] Fields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).ToArray();
    }

    internal sealed class NetworkReader
    {
        private readonly BinaryReader _r;

        public NetworkReader(byte[] bytes, int offset = 0) { _r = new BinaryReader(new MemoryStream(bytes, offset, bytes.Length - offset), Encoding.UTF8); }

        public bool HasMore => _r.BaseStream.Position < _r.BaseStream.Length;

        public object Read(Type type)
        {
            if (type.IsEnum) return Enum.ToObject(type, Read(Enum.GetUnderlyingType(type)));
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return _r.ReadBoolean();
                case TypeCode.Byte: return _r.ReadByte();
                case TypeCode.SByte: return _r.ReadSByte();
                case TypeCode.Int16: return _r.ReadInt16();
                case TypeCode.UInt16: return _r.ReadUInt16();
                case TypeCode.Int32: return _r.ReadInt32();
                case TypeCode.UInt32: return _r.ReadUInt32();
                case TypeCode.Int64: return _r.ReadInt64();
                case TypeCode.UInt64: return _r.ReadUInt64();
                case TypeCode.Single: return _r.ReadSingle();
                case TypeCode.Double: return _r.ReadDouble();
                case TypeCode.Char: return _r.ReadChar();
                case TypeCode.String: return _r.ReadBoolean() ? _r.ReadString() : null;
            }
            if (type.IsArray)
            {
                int length = _r.ReadInt32();
                if (length < 0) return null;
                var array = Array.CreateInstance(type.GetElementType(), length);
                for (int i = 0; i < length; i++) array.SetValue(Read(type.GetElementType()), i);
                return array;
            }
            if (typeof(NetworkIdentity).IsAssignableFrom(type) || type == typeof(GameObject))
            {
                uint netId = _r.ReadUInt32();
                var identity = NetworkClient.FindSpawned(netId);
                if (type == typeof(GameObject)) return identity != null ? identity.gameObject : null;
                return identity;
            }
            if (type.IsValueType)
            {
                object value = Activator.CreateInstance(type);
                foreach (var f in NetworkWriter.Fields(type)) f.SetValue(value, Read(f.FieldType));
                return value;
            }
            throw new NotSupportedException($"Mirror cannot read a {type.FullName}");
        }
    }

    /// <summary>A message on the wire: its id (a stable hash of the type's full name, as Mirror's) and its fields.</summary>
    internal static class MessagePacking
    {
        private static readonly Dictionary<ushort, Type> Types = new Dictionary<ushort, Type>();

        public static ushort Id(Type type)
        {
            uint hash = 2166136261;
            foreach (char c in type.FullName) hash = (hash ^ c) * 16777619;
            return (ushort)(hash ^ (hash >> 16));
        }

        /// <summary>A receiver knows a message type once a handler is registered for it.</summary>
        public static void Register(Type type) => Types[Id(type)] = type;

        public static byte[] Pack(object message)
        {
            var w = new NetworkWriter();
            w.Write(Id(message.GetType()), typeof(ushort));
            w.Write(message, message.GetType());
            return w.ToArray();
        }

        /// <summary>The message in <paramref name="bytes"/>, or null (with the id) when no handler knows its type.</summary>
        public static object Unpack(byte[] bytes, out ushort id)
        {
            id = BitConverter.ToUInt16(bytes, 0);
            return Types.TryGetValue(id, out var type) ? new NetworkReader(bytes, 2).Read(type) : null;
        }
    }
}
