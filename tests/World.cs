using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using LabFusion.Network;
using SLTCore.Core;
using SLTCore.Fusion;
using UnityEngine;
using Xunit;

// The mods, the service and the stand-ins keep static state, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SLTCore.Tests;

/// <summary>A host with the mods loaded over a 12 m floor, in a user data folder of its own.</summary>
sealed class World : IDisposable
{
    public const string Scene = "test";
    public readonly string UserData = Path.Combine(Path.GetTempPath(), "sltcore-tests", Guid.NewGuid().ToString("N"));
    public readonly Host Host;
    public SLTService Service => SLTAPI.Service!;
    public string ConfigPath => Path.Combine(UserData, "SLTCore", "config.json");

    /// <summary>Fusion loads the bridge too, after SLTCore unless bridgeFirst; a config, when given, is written before the mods load.</summary>
    public World(bool fusion = false, string? config = null, bool bridgeFirst = false)
    {
        if (config != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!); File.WriteAllText(ConfigPath, config); }
        Host = !fusion ? new Host(UserData, typeof(SLTMod).Assembly)
            : bridgeFirst ? new Host(UserData, typeof(FusionBridgeMod).Assembly, typeof(SLTMod).Assembly)
            : new Host(UserData, typeof(SLTMod).Assembly, typeof(FusionBridgeMod).Assembly);
        Host.Box("Floor", new(0, -.1f, 0), new(12, .2f, 12));
        Host.LoadScene(Scene);
        Host.Frame();
    }

    public Npc Agent(string id, float x, float z)
    {
        var npc = new Npc(Host, id, new Vector3(x, 0, z));
        Service.RegisterAgent(npc);
        return npc;
    }

    /// <summary>Asks for a route and runs frames until it comes.</summary>
    public PathResult Route(Npc npc, V3 goal, bool allowPartial = false, int maxFrames = 900)
    {
        PathResult? result = null;
        Service.RequestPath(npc.Id, npc.Feet, goal, npc.Profile, r => result = r, allowPartial);
        Assert.True(Host.RunUntil(() => result != null, maxFrames), "no result");
        return result!;
    }

    public void Dispose()
    {
        Host.Dispose();
        NetworkInfo.HasServer = NetworkInfo.IsHost = NetworkInfo.IsClient = false;
        NetworkInfo.LocalSmallId = 0;
        MessageRelay.Sent.Clear();
        Directory.Delete(UserData, true);
    }

    /// <summary>A packet as a player's SLTFusionMessage would relay it.</summary>
    public static RelayedMessage Relay(SLTPacket packet, MessageRoute route, byte sender) => new(typeof(SLTFusionMessage), route, sender, Wrap(WireCodec.Encode(packet)));

    public static byte[] Wrap(byte[] payload)
    {
        var bytes = new byte[payload.Length + 4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, payload.Length);
        payload.CopyTo(bytes, 4);
        return bytes;
    }

    /// <summary>What this player relayed, decoded.</summary>
    public static List<(RelayedMessage Message, SLTPacket Packet)> Sent() => MessageRelay.Sent.Select(m =>
    {
        Assert.True(SLTFusionMessage.Unwrap(m.Bytes, out var raw));
        Assert.True(WireCodec.TryDecode(raw, out var packet));
        return (m, packet);
    }).ToList();
}
