/*
 * Carries SLT packets over Fusion module messaging: a blob holds the framed bytes, and the handler
 * checks route and sender before passing the unframed packet to the transport queue.
 */
using System;
using System.Buffers.Binary;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using SLTCore.Core;

namespace SLTCore.Fusion;

public sealed class SLTBlob : INetSerializable
{
    public byte[] Bytes = [];
    public int? GetSize() => 4 + Bytes.Length;
    public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Bytes);
}

public sealed class SLTFusionMessage : ModuleMessageHandler
{
    internal static SLTFusionTransport? Transport;

    protected override bool OnPreRelayMessage(ReceivedMessage received)
    {
        // Returns true only for client-to-server messages whose payload unwraps and decodes as a
        // Request packet.
        if (received.Route.Type != RelayType.ToServer || !Unwrap(received.Bytes, out var raw)) return false;
        return WireCodec.TryDecode(raw, out var p) && p.Kind == PacketKind.Request;
    }

    protected override void OnHandleMessage(ReceivedMessage received)
    {
        var transport = Transport; if (transport is null || !Unwrap(received.Bytes, out var raw)) return;
        bool host = received.Sender is 0;
        if (NetworkInfo.IsHost)
        {
            // The host accepts only server-handled, server-routed messages from a known non-zero
            // sender; a client accepts only non-server-handled messages from sender 0.
            if (!received.IsServerHandled || received.Route.Type != RelayType.ToServer || host || received.Sender is null) return;
        }
        else if (!host || received.IsServerHandled) return;
        transport.Queue(raw, host, received.Sender);
    }

    internal static bool Unwrap(byte[] source, out byte[] bytes)
    {
        bytes = [];
        if (source is null || source.Length < 4 || source.Length > WireCodec.MaxPacketBytes + 4) return false;
        // The first four bytes are a big-endian length that must equal the remaining byte count;
        // for example, a 10-byte source must carry 6.
        int n = BinaryPrimitives.ReadInt32BigEndian(source.AsSpan(0, 4));
        if (n < 0 || n != source.Length - 4 || n > WireCodec.MaxPacketBytes) return false;
        bytes = source.AsSpan(4, n).ToArray();
        return true;
    }
}
