/*
 * Connects the SLT core to Fusion module messaging by registering the handler, creating one
 * transport and attaching it to the SLT service, either immediately or once the service becomes
 * available. Incoming packets are queued by the handler and handed to subscribers from OnUpdate.
 * Outgoing packets are relayed reliably according to role, and oversized ones are silently
 * dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using MelonLoader;
using SLTCore.Core;

[assembly: MelonInfo(typeof(SLTCore.Fusion.FusionBridgeMod), "SLTCore Fusion", SLTCore.SLTAPI.Version, "SLTCore")]

namespace SLTCore.Fusion;

public sealed class FusionBridgeMod : MelonMod
{
    SLTFusionTransport? _transport;

    public override void OnInitializeMelon()
    {
        // If anything here throws, the error is only logged; if that happens before the transport
        // exists, OnUpdate does nothing.
        try
        {
            ModuleMessageManager.RegisterHandler<SLTFusionMessage>();
            _transport = new SLTFusionTransport();
            // The handler reaches the transport through this static field, and clearing it at
            // shutdown makes the handler drop further messages.
            SLTFusionMessage.Transport = _transport;
            if (SLTAPI.Service is not null) SLTAPI.Service.AttachTransport(_transport);
            else SLTAPI.Available += Attach;
            LoggerInstance.Msg("SLTCore Fusion transport registered. Built against Fusion 1.14.3; multiplayer headset tests are still required.");
        }
        catch (Exception ex) { LoggerInstance.Error("Fusion API mismatch; navigation will remain disabled in multiplayer: " + ex.Message); }
    }

    void Attach(SLTService service)
    {
        if (_transport is not null) service.AttachTransport(_transport);
    }

    public override void OnUpdate()
    {
        _transport?.Drain();
    }

    public override void OnDeinitializeMelon()
    {
        SLTAPI.Available -= Attach;
        SLTFusionMessage.Transport = null;
    }
}

internal sealed class SLTFusionTransport : ISLTTransport
{
    readonly ConcurrentQueue<(byte[] Bytes, bool Host, byte? Sender)> _incoming = new();

    public AuthorityMode Mode
    {
        get
        {
            try
            {
                // Any exception while reading network state is reported as MalformedState instead
                // of escaping the getter.
                return !NetworkInfo.HasServer ? AuthorityMode.Unavailable :
                    NetworkInfo.IsHost ? AuthorityMode.Host : AuthorityMode.NetworkClient;
            }
            catch { return AuthorityMode.MalformedState; }
        }
    }
    public string Description => "Fusion ModuleMessage API; LabFusion " + typeof(NetworkInfo).Assembly.GetName().Version;

    public event Action<byte[], bool, byte?>? Received;

    // Delivery from the network thread preserves arrival order without touching Unity from another thread.
    internal void Queue(byte[] bytes, bool host, byte? sender)
    {
        // Pending items are capped at 64: the counter is raised first and rolled back when over,
        // so concurrent callers never push past the cap, and the extra packet is discarded.
        if (Interlocked.Increment(ref _queued) > 64) { Interlocked.Decrement(ref _queued); return; }
        _incoming.Enqueue((bytes, host, sender));
    }
    int _queued;
    internal void Drain()
    {
        // At most 16 items are delivered per call; since Drain runs once per update, a full queue
        // of 64 empties over four frames.
        for (int i = 0; i < 16 && _incoming.TryDequeue(out var item); i++)
        {
            Interlocked.Decrement(ref _queued);
            Received?.Invoke(item.Bytes, item.Host, item.Sender);
        }
    }

    public void Broadcast(byte[] bytes) { if (NetworkInfo.IsHost && bytes.Length <= WireCodec.MaxPacketBytes) MessageRelay.RelayModule<SLTFusionMessage, SLTBlob>(new SLTBlob { Bytes = bytes }, CommonMessageRoutes.ReliableToClients); }
    public void SendToHost(byte[] bytes) { if (NetworkInfo.IsClient && bytes.Length <= WireCodec.MaxPacketBytes) MessageRelay.RelayModule<SLTFusionMessage, SLTBlob>(new SLTBlob { Bytes = bytes }, CommonMessageRoutes.ReliableToServer); }

    // Sender 0 is Fusion's server player ID; peer 1+ is a Fusion smallID.
    public void SendToPeer(byte peer, byte[] bytes)
    {
        if (NetworkInfo.IsHost && peer != 0 && bytes.Length <= WireCodec.MaxPacketBytes)
            MessageRelay.RelayModule<SLTFusionMessage, SLTBlob>(new SLTBlob { Bytes = bytes }, new MessageRoute(peer, NetworkChannel.Reliable));
    }
}
