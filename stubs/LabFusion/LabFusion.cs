// Stand-in for LabFusion, not the multiplayer mod itself: the session state a mod reads, and module
// messages carried in process. What a player relays is kept, serialized, with its route and sender;
// the host's part hands it to the player it was meant for with Deliver, which runs that player's
// registered handler as the network would.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
        public static bool IsHost { get; set; }
        public static bool IsClient { get; set; }
        /// <summary>This player's small ID; 0 is the server's.</summary>
        public static byte LocalSmallId { get; set; }
    }

    public enum NetworkChannel { Reliable }
    public enum RelayType { ToServer, ToClients, ToTarget }

    public readonly struct MessageRoute
    {
        public RelayType Type { get; }
        public byte Target { get; }
        public NetworkChannel Channel { get; }
        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Target = 0; Channel = channel; }
        public MessageRoute(byte target, NetworkChannel channel) { Type = RelayType.ToTarget; Target = target; Channel = channel; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToServer = new(RelayType.ToServer, NetworkChannel.Reliable);
        public static readonly MessageRoute ReliableToClients = new(RelayType.ToClients, NetworkChannel.Reliable);
    }

    public readonly record struct ReceivedMessage(MessageRoute Route, byte[] Bytes, byte? Sender, bool IsServerHandled);

    /// <summary>A module message as it went onto the network.</summary>
    public sealed record RelayedMessage(Type Handler, MessageRoute Route, byte Sender, byte[] Bytes);

    public static class MessageRelay
    {
        /// <summary>Everything this process relayed, oldest first; the host's part takes from it.</summary>
        public static List<RelayedMessage> Sent { get; } = new();

        public static void RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            var writer = new NetWriter(data.GetSize() ?? 0);
            data.Serialize(writer);
            Sent.Add(new RelayedMessage(typeof(THandler), route, NetworkInfo.IsHost ? (byte)0 : NetworkInfo.LocalSmallId, writer.ToArray()));
        }

        /// <summary>
        /// Receives a message on this player: the server first decides whether to let it through,
        /// then the handler takes it, told whether the server handles it and who sent it.
        /// </summary>
        public static void Deliver(RelayedMessage message)
        {
            if (ModuleMessageManager.Handler(message.Handler) is not { } handler) return;
            var received = new ReceivedMessage(message.Route, message.Bytes, message.Sender, NetworkInfo.IsHost);
            if (NetworkInfo.IsHost && !handler.PreRelay(received)) return;
            handler.Handle(received);
        }
    }
}

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref byte[] value);
    }

    /// <summary>Writes a byte array as a 4-byte big-endian length and the bytes.</summary>
    internal sealed class NetWriter(int capacity) : INetSerializer
    {
        readonly MemoryStream _stream = new(capacity);
        public void SerializeValue(ref byte[] value)
        {
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
            _stream.Write(length);
            _stream.Write(value);
        }
        public byte[] ToArray() => _stream.ToArray();
    }
}

namespace LabFusion.SDK.Modules
{
    using LabFusion.Network;

    public abstract class ModuleMessageHandler
    {
        protected virtual bool OnPreRelayMessage(ReceivedMessage received) => true;
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal bool PreRelay(ReceivedMessage received) => OnPreRelayMessage(received);
        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        static readonly Dictionary<Type, ModuleMessageHandler> s_handlers = new();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => s_handlers[typeof(T)] = new T();
        internal static ModuleMessageHandler? Handler(Type type) => s_handlers.TryGetValue(type, out var handler) ? handler : null;
    }
}

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        public ushort ID { get; set; }
        public bool IsRegistered { get; set; }
        public bool IsDestroyed { get; set; }
        public bool IsOwner { get; set; }
    }
}
