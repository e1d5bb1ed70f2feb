/*
 * Tests for Fusion replication of planned routes. A host sends session hellos, routes and
 * invalidations with consecutive sequence numbers and answers client hellos. The message handler
 * passes on only packets meant for its own side. A client takes routes only after adopting the
 * host's session. Inbound messages are handed on at a bounded rate. `FusionAgentAuthority`,
 * `WireCodec`, `ReplicaGate` and `SLTFusionMessage.Unwrap` are checked directly. Each scenario
 * sets the static `NetworkInfo` flags before building its `World` with `fusion: true` and feeds
 * packets in through `MessageRelay`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LabFusion.Entities;
using LabFusion.Network;
using SLTCore.Core;
using SLTCore.Fusion;
using Xunit;

namespace SLTCore.Tests;

public class ReplicationTests
{
    static readonly Guid HostSession = Guid.NewGuid();
    /// <summary>
    /// A fixed route of two waypoints, the second a step, reused as the payload in several packets.
    /// </summary>
    static readonly PathResult Planned = new(7, "npc", PathStatus.Complete, 3, new[] { new Waypoint(new V3(1, 0, 1)), new Waypoint(new V3(2, .2f, 1), MoveKind.Step) });

    static readonly SLTPacket Hello = new() { Kind = PacketKind.SessionRequest, Scene = World.Scene };

    static SLTPacket Packet(PacketKind kind, uint sequence, PathResult? route = null, Guid? session = null) =>
        new() { Kind = kind, Session = session ?? HostSession, Sequence = sequence, Scene = World.Scene, Route = route, Revision = 42 };

    /// <summary>
    /// Host packets arrive on the to-clients route from sender 0. Client packets arrive on the
    /// to-server route, from sender 3 by default.
    /// </summary>
    static void FromHost(SLTPacket packet) => MessageRelay.Deliver(World.Relay(packet, CommonMessageRoutes.ReliableToClients, 0));

    static void FromClient(SLTPacket packet, byte sender = 3) => MessageRelay.Deliver(World.Relay(packet, CommonMessageRoutes.ReliableToServer, sender));

    [Fact]
    public void A_host_broadcasts_hellos_routes_and_invalidations_and_answers_a_client_hello()
    {
        NetworkInfo.HasServer = NetworkInfo.IsHost = true;
        using var world = new World(fusion: true);
        Assert.Equal(AuthorityMode.Host, world.Service.Authority);
        var npc = world.Agent("npc", 0, 0);
        var route = world.Route(npc, new V3(2, 0, 2));
        // Four seconds at sixty frames a second is long enough for at least two session
        // broadcasts.
        world.Host.RunUntil(() => false, 4 * 60);
        var sent = World.Sent();
        Assert.All(sent, s => Assert.Equal(RelayType.ToClients, s.Message.Route.Type));
        Assert.True(sent.Count(s => s.Packet.Kind == PacketKind.Session) >= 2);
        Assert.Contains(sent, s => s.Packet.Kind == PacketKind.Invalidate);
        Assert.Equal(route.Points, sent.Single(s => s.Packet.Kind == PacketKind.Route).Packet.Route!.Points);
        // Every packet sent, of any kind, carries the next sequence number, starting at 1.
        Assert.Equal(Enumerable.Range(1, sent.Count).Select(i => (uint)i), sent.Select(s => s.Packet.Sequence));

        MessageRelay.Sent.Clear();
        FromClient(Hello);
        // Two hellos from sender 3 get one reply, a session followed by the current route. Both
        // are addressed to sender 3 alone.
        FromClient(Hello);
        world.Host.RunUntil(() => false, 2);
        var answer = World.Sent();
        Assert.Equal(new[] { PacketKind.Session, PacketKind.Route }, answer.Select(a => a.Packet.Kind));
        Assert.All(answer, a => Assert.Equal((RelayType.ToTarget, (byte)3), (a.Message.Route.Type, a.Message.Route.Target)));
    }

    [Fact]
    public void The_fusion_handler_passes_on_only_what_its_side_should_take()
    {
        NetworkInfo.HasServer = NetworkInfo.IsHost = true;
        using var world = new World(fusion: true);
        var taken = new List<(bool FromHost, byte? Sender)>();
        SLTFusionMessage.Transport!.Received += (_, fromHost, sender) => taken.Add((fromHost, sender));
        FromClient(Hello);
        FromClient(Packet(PacketKind.Route, 1, Planned));
        FromClient(Hello, sender: 0);
        MessageRelay.Deliver(World.Relay(Hello, CommonMessageRoutes.ReliableToClients, 3));
        world.Host.Frame();
        // Acting as host, the handler passes on only the first hello from client 3. It drops a
        // route from a client, a hello from sender 0, and a packet on the to-clients route.
        Assert.Equal(new (bool, byte?)[] { (false, 3) }, taken);

        taken.Clear();
        NetworkInfo.IsHost = false;
        NetworkInfo.IsClient = true;
        NetworkInfo.LocalSmallId = 3;
        FromHost(Packet(PacketKind.Session, 1));
        MessageRelay.Deliver(World.Relay(Packet(PacketKind.Session, 1), CommonMessageRoutes.ReliableToClients, 4));
        world.Host.Frame();
        // Acting as client 3, the handler passes on the host's packet with sender 0. It drops the
        // same packet relayed with sender 4.
        Assert.Equal(new (bool, byte?)[] { (true, 0) }, taken);
    }

    [Fact]
    public void A_client_says_hello_and_takes_routes_and_invalidations_once_it_has_the_host_session()
    {
        NetworkInfo.HasServer = NetworkInfo.IsClient = true;
        NetworkInfo.LocalSmallId = 3;
        using var world = new World(fusion: true);
        Assert.Equal(AuthorityMode.Client, world.Service.Authority);
        Assert.Contains(World.Sent(), s => s.Packet.Kind == PacketKind.SessionRequest && s.Message.Route.Type == RelayType.ToServer);
        var npc = world.Agent("npc", 0, 0);
        // A client doesn't drive agents, so its agent is told only that it lacks authority.
        Assert.Equal(new[] { false }, npc.AuthorityNotices);
        var replicated = new List<PathResult>();
        var revisions = new List<long>();
        world.Service.ReplicatedRoute += replicated.Add;
        world.Service.MapChanged += revisions.Add;

        // The route at sequence 1 arrives before any session and is dropped. Session 2 is adopted,
        // route 3 is replicated and invalidation 4 reports revision 42.
        FromHost(Packet(PacketKind.Route, 1, Planned));
        FromHost(Packet(PacketKind.Session, 2));
        FromHost(Packet(PacketKind.Route, 3, Planned));
        FromHost(Packet(PacketKind.Invalidate, 4));
        world.Host.Frame();
        Assert.Equal(Planned.Points, npc.ReplicatedRoutes.Single().Points);
        Assert.Single(replicated);
        Assert.Equal(new long[] { 42 }, revisions);
    }

    [Fact]
    public void The_bridge_attaches_when_the_service_comes_later_and_hands_on_16_messages_a_frame_of_at_most_64()
    {
        NetworkInfo.HasServer = NetworkInfo.IsClient = true;
        NetworkInfo.LocalSmallId = 3;
        // `bridgeFirst` builds the Fusion side before the service, so the bridge must attach to a
        // service that appears later.
        using var world = new World(fusion: true, bridgeFirst: true);
        Assert.Equal(AuthorityMode.Client, world.Service.Authority);
        var replicated = new List<PathResult>();
        world.Service.ReplicatedRoute += replicated.Add;
        FromHost(Packet(PacketKind.Session, 1));
        world.Host.Frame();
        for (var i = 0; i < 70; i++)
            FromHost(Packet(PacketKind.Route, (uint)(i + 2), new PathResult(i + 1, "npc-" + i, PathStatus.NoPath, 3)));
        world.Host.Frame();
        Assert.Equal(16, replicated.Count);
        world.Host.RunUntil(() => false, 10);
        // Only 16 routes are handed on in the first frame, and after ten more frames 64 of the 70
        // have reached the event.
        Assert.Equal(64, replicated.Count);

        // Clearing the flags switches the service back to single player on the next frame.
        NetworkInfo.HasServer = NetworkInfo.IsClient = false;
        world.Host.Frame();
        Assert.Equal(AuthorityMode.SinglePlayer, world.Service.Authority);
    }

    [Fact]
    public void Only_the_host_drives_its_own_live_entities_under_a_stable_agent_id()
    {
        var entity = new NetworkEntity { ID = 5, IsRegistered = true, IsOwner = true };
        // With no session running, any entity, even null, may be driven locally.
        Assert.True(FusionAgentAuthority.CanDrive(null!));
        Assert.Equal("fusion:5:spawn", FusionAgentAuthority.AgentId(entity, "spawn"));
        // A 49-character suffix is refused, and so is an entity still at its default state.
        Assert.Throws<ArgumentException>(() => FusionAgentAuthority.AgentId(entity, new string('x', 49)));
        Assert.Throws<ArgumentException>(() => FusionAgentAuthority.AgentId(new NetworkEntity(), "spawn"));
        try
        {
            NetworkInfo.HasServer = NetworkInfo.IsHost = true;
            Assert.True(FusionAgentAuthority.CanDrive(entity));
            entity.IsOwner = false;
            Assert.False(FusionAgentAuthority.CanDrive(entity));
            entity.IsOwner = true;
            NetworkInfo.IsHost = false;
            // In a session, only a host that owns the entity drives it.
            Assert.False(FusionAgentAuthority.CanDrive(entity));
        }
        finally { NetworkInfo.HasServer = NetworkInfo.IsHost = false; }
    }

    [Fact]
    public void The_wire_codec_round_trips_a_route_and_refuses_malformed_packets()
    {
        var bytes = WireCodec.Encode(Packet(PacketKind.Route, 9, Planned));
        Assert.True(WireCodec.TryDecode(bytes, out var decoded));
        Assert.Equal((PacketKind.Route, HostSession, 9u, World.Scene), (decoded.Kind, decoded.Session, decoded.Sequence, decoded.Scene));
        Assert.Equal((Planned.RequestId, Planned.AgentId, Planned.Status), (decoded.Route!.RequestId, decoded.Route.AgentId, decoded.Route.Status));
        Assert.Equal(Planned.Points, decoded.Route.Points);

        byte[] Changed(int index, byte value) { var copy = (byte[])bytes.Clone(); copy[index] = value; return copy; }
        Assert.False(WireCodec.TryDecode(Changed(0, 0), out _));
        // Changing byte 0 or byte 4, adding a trailing byte, or removing the last byte each makes
        // decoding fail.
        Assert.False(WireCodec.TryDecode(Changed(4, 2), out _));
        Assert.False(WireCodec.TryDecode(bytes.Append((byte)0).ToArray(), out _));
        Assert.False(WireCodec.TryDecode(bytes[..^1], out _));
        // A `Complete` route with no waypoints is refused, while a `NoPath` route with none
        // decodes.
        Assert.False(WireCodec.TryDecode(WireCodec.Encode(Packet(PacketKind.Route, 9, new PathResult(1, "npc", PathStatus.Complete, 3))), out _));
        Assert.True(WireCodec.TryDecode(WireCodec.Encode(Packet(PacketKind.Route, 9, new PathResult(1, "npc", PathStatus.NoPath, 3))), out _));
        // A 129-character scene name is refused at encode time.
        Assert.Throws<ArgumentException>(() => WireCodec.Encode(new SLTPacket { Kind = PacketKind.Session, Scene = new string('s', 129) }));
    }

    [Fact]
    public void The_replica_gate_adopts_sessions_and_orders_routes_per_agent_across_wraparound()
    {
        var gate = new ReplicaGate();
        gate.Reset(World.Scene);
        SLTPacket Route(string agent, uint sequence) => Packet(PacketKind.Route, sequence, new PathResult(1, agent, PathStatus.NoPath, 0));
        // Nothing is accepted before a session is adopted. A session packet is adopted only when
        // the second argument is true.
        Assert.False(gate.Accept(Route("a", 1), true));
        Assert.False(gate.Accept(Packet(PacketKind.Session, 1), false));
        Assert.True(gate.Accept(Packet(PacketKind.Session, 1), true));
        Assert.True(gate.Accept(Route("a", uint.MaxValue), true));
        // Sequence 2 counts as newer than `uint.MaxValue` once the counter wraps. After it, 1 is
        // older and a second 2 is a duplicate, so both are refused.
        Assert.True(gate.Accept(Route("a", 2), true));
        Assert.False(gate.Accept(Route("a", 1), true));
        Assert.False(gate.Accept(Route("a", 2), true));
        Assert.True(gate.Accept(Packet(PacketKind.Invalidate, 5), true));
        // Invalidations are accepted once per sequence number.
        Assert.False(gate.Accept(Packet(PacketKind.Invalidate, 5), true));
        // A packet from a session that wasn't adopted is refused.
        Assert.False(gate.Accept(Packet(PacketKind.Route, 9, new PathResult(1, "a", PathStatus.NoPath, 0), Guid.NewGuid()), true));

        // Together with "a" this tracks 64 agents. A 65th new agent is refused, while "a" is still
        // accepted.
        for (var i = 1; i < 64; i++) Assert.True(gate.Accept(Route("agent" + i, 1), true));
        Assert.False(gate.Accept(Route("one too many", 1), true));
        Assert.True(gate.Accept(Route("a", 3), true));

        var next = Guid.NewGuid();
        Assert.True(gate.Accept(Packet(PacketKind.Session, 1, session: next), true));
        // Adopting a new session starts over, so the agent refused before is accepted at sequence
        // 1.
        Assert.True(gate.Accept(Packet(PacketKind.Route, 1, new PathResult(1, "one too many", PathStatus.NoPath, 0), next), true));
    }

    [Fact]
    public void Unwrap_takes_only_a_payload_whose_prefix_is_its_length()
    {
        Assert.True(SLTFusionMessage.Unwrap(World.Wrap(new byte[] { 1, 2, 3 }), out var payload));
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
        // The prefix doesn't match the three bytes that follow.
        Assert.False(SLTFusionMessage.Unwrap(new byte[] { 0, 0, 0, 4, 1, 2, 3 }, out _));
        // Four prefix bytes with no payload after them are refused.
        Assert.False(SLTFusionMessage.Unwrap(new byte[] { 255, 255, 255, 255 }, out _));
        // Three bytes are too few to be taken.
        Assert.False(SLTFusionMessage.Unwrap(new byte[] { 0, 0, 0 }, out _));
    }
}
