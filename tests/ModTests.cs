/*
 * Tests for the mod's lifecycle, its settings and its authority handling. They cover the static
 * `SLTAPI` announcement, clearing on scene load, and shutdown. They also cover config clamping and
 * write-back, the disabled switch, agent registration and its handle, and periodic diagnostics.
 * Finally they check how the Fusion `NetworkInfo` flags, sampled by `AuthorityProbe`, decide
 * whether the service may plan. `NetworkInfo` flags and `SLTAPI.Available` are static, so each
 * test that changes them restores them in a `finally`.
 */
using System;
using System.IO;
using System.Text.Json;
using LabFusion.Network;
using SLTCore.Core;
using UnityEngine;
using Xunit;

namespace SLTCore.Tests;

public class ModTests
{
    [Fact]
    public void The_mod_announces_its_service_resets_on_scene_load_and_shuts_down()
    {
        SLTService? announced = null;
        Action<SLTService> seen = s => announced = s;
        // `Available` is a static event, so the handler is removed in the `finally` below to keep
        // it from outliving this test.
        SLTAPI.Available += seen;
        try
        {
            using var world = new World();
            Assert.True(SLTAPI.Ready);
            Assert.Same(SLTAPI.Service, announced);
            Assert.True(File.Exists(world.ConfigPath));
            var npc = world.Agent("npc", 0, 0);
            // The agent must have received at least one map revision. Its latest revision lies
            // between 1 and the service's current revision.
            world.Host.RunUntil(() => world.Service.MappedSurfaces > 0 && npc.MapRevisions.Count > 0, 60);
            Assert.True(world.Service.MappedSurfaces > 0);
            Assert.InRange(npc.MapRevisions[^1], 1, world.Service.Revision);

            PathResult? dropped = null;
            world.Service.RequestPath(npc.Id, npc.Feet, new V3(3, 0, 3), npc.Profile, r => dropped = r);
            // Loading a scene settles any pending request as `AuthorityUnavailable` and empties
            // the map.
            world.Host.LoadScene("next");
            Assert.Equal(PathStatus.AuthorityUnavailable, dropped!.Status);
            Assert.Equal(0, world.Service.MappedSurfaces);
            // Registering the same agent again succeeds after the scene load, which shows
            // registrations were cleared; the handle is disposed straight away.
            world.Service.RegisterAgent(npc).Dispose();

            // Disposing the host shuts the service down, and `SLTAPI.Ready` turns false.
            world.Host.Dispose();
            Assert.False(SLTAPI.Ready);
        }
        finally { SLTAPI.Available -= seen; }
    }

    [Fact]
    public void Settings_are_clamped_and_written_back_and_a_malformed_file_gives_defaults()
    {
        using (var world = new World(config: """{ "CellSize": 5, "MaxRegisteredAgents": 1 }"""))
        {
            // The config file is rewritten with clamped values: a cell size of 5 comes back as
            // 1.2.
            Assert.Equal(1.2f, JsonSerializer.Deserialize<SLTConfig>(File.ReadAllText(world.ConfigPath))!.CellSize);
            world.Agent("one", 0, 0);
            // `MaxRegisteredAgents` of 1 makes a second registration throw.
            Assert.Throws<InvalidOperationException>(() => world.Agent("two", 1, 1));
        }
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured to check the message for an unreadable config. It is restored
        // in the `finally` below.
        Console.SetOut(output);
        try
        {
            using var world = new World(config: "{ not json");
            Assert.Contains("Config could not be read; using defaults", output.ToString());
            // Malformed JSON falls back to the defaults, and the defaults are written back, so the
            // file now holds the default cell size of 0.5.
            Assert.Equal(.5f, JsonSerializer.Deserialize<SLTConfig>(File.ReadAllText(world.ConfigPath))!.CellSize);
        }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void A_disabled_service_maps_and_plans_nothing()
    {
        using var world = new World(config: """{ "Enabled": false }""");
        var npc = world.Agent("npc", 0, 0);
        PathResult? result = null;
        world.Service.RequestPath(npc.Id, npc.Feet, new V3(1, 0, 1), npc.Profile, r => result = r);
        // Running 120 frames with a condition that never holds gives a disabled service time to
        // answer if it would. It never calls back and maps nothing.
        world.Host.RunUntil(() => false, 120);
        Assert.Null(result);
        Assert.Equal(0, world.Service.MappedSurfaces);
    }

    [Fact]
    public void Settings_clamp_keeps_dependent_bounds_and_replaces_non_finite_values()
    {
        var config = new SLTConfig
        {
            CellSize = float.NaN, ScanRadius = float.PositiveInfinity, FrameBudgetMilliseconds = double.NaN,
            PhysicsQueriesPerFrame = 10, MovementQueryReserve = 100, ScanQueriesPerFrame = 100,
            MinimumMappedRadius = .3f, MinimumMappedHeight = .2f, RescanSeconds = 100, MaxMapAgeSeconds = 0
        };
        // Non-finite values become 0.5, 8 and 1.2. The query counts become 32, 16 and 8. A minimum
        // mapped height of 0.2 with radius 0.3 becomes 0.6. Rescan time 100 becomes 60, and map
        // age 0 becomes 65.
        config.Clamp();
        Assert.Equal((.5f, 8f, 1.2), (config.CellSize, config.ScanRadius, config.FrameBudgetMilliseconds));
        Assert.Equal((32, 16, 8), (config.PhysicsQueriesPerFrame, config.MovementQueryReserve, config.ScanQueriesPerFrame));
        Assert.Equal(.6f, config.MinimumMappedHeight);
        Assert.Equal((60f, 65f), (config.RescanSeconds, config.MaxMapAgeSeconds));
    }

    [Fact]
    public void Agents_are_validated_their_bodies_ignored_and_the_handle_unregisters()
    {
        using var world = new World();
        var npc = new Example.Npc(world.Host, "npc", new Vector3(0, 0, 0));
        // The agent is built directly rather than through `world.Agent`, so this test controls
        // registration itself. Registering notifies the agent once that it has authority.
        var registration = world.Service.RegisterAgent(npc);
        Assert.Equal(new[] { true }, npc.AuthorityNotices);
        Assert.Throws<InvalidOperationException>(() => world.Service.RegisterAgent(npc));
        var invalid = new Example.Npc(world.Host, "invalid", new Vector3(2, 0, 2));
        invalid.Profile.Radius = 3;
        // A radius of 3 is rejected as an invalid profile.
        Assert.Throws<ArgumentException>(() => world.Service.RegisterAgent(invalid));
        // The ray crosses the agent's own body, which the service ignores.
        Assert.True(world.Service.HasLineOfSight(new V3(-1, 1, 0), new V3(1, 1, 0)));

        PathResult? result = null;
        world.Service.RequestPath(npc.Id, npc.Feet, new V3(2, 0, 2), npc.Profile, r => result = r);
        // Disposing the registration cancels the agent's pending request before `Dispose` returns.
        // It also stops the service ignoring the agent's body, so the same ray is now blocked.
        registration.Dispose();
        Assert.Equal(PathStatus.Cancelled, result!.Status);
        Assert.False(world.Service.HasLineOfSight(new V3(-1, 1, 0), new V3(1, 1, 0)));
        world.Service.RegisterAgent(npc);
    }

    [Fact]
    public void Diagnostics_are_written_every_15_seconds_and_on_demand()
    {
        using var world = new World();
        // Diagnostics go to UserData/SLTCore/diagnostics.json and already exist once the world
        // starts.
        var path = Path.Combine(world.UserData, "SLTCore", "diagnostics.json");
        Assert.True(File.Exists(path));
        File.Delete(path);
        world.Service.WriteDiagnostics();
        Assert.Equal(World.Scene, JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("Scene").GetString());
        File.Delete(path);
        // 15 * 60 + 5 allows fifteen seconds at sixty frames a second, plus five frames of margin.
        world.Host.RunUntil(() => File.Exists(path), 15 * 60 + 5);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void Without_a_transport_a_networked_session_is_not_authoritative_and_agents_are_told()
    {
        using var world = new World();
        var npc = world.Agent("npc", 0, 0);
        Assert.Equal(AuthorityMode.SinglePlayer, world.Service.Authority);
        // Setting both flags without a Fusion transport makes authority `Unknown` rather than
        // `Host`. The agent is told it lost authority, and new requests are refused at once.
        NetworkInfo.HasServer = NetworkInfo.IsHost = true;
        world.Host.RunUntil(() => world.Service.Authority != AuthorityMode.SinglePlayer, 60);
        Assert.Equal(AuthorityMode.Unknown, world.Service.Authority);
        Assert.Equal(new[] { true, false }, npc.AuthorityNotices);
        PathResult? result = null;
        world.Service.RequestPath(npc.Id, npc.Feet, new V3(1, 0, 1), npc.Profile, r => result = r);
        Assert.Equal(PathStatus.AuthorityUnavailable, result!.Status);
        NetworkInfo.HasServer = NetworkInfo.IsHost = false;
        // Clearing the flags returns the service to single player. The agent gets a third notice
        // restoring authority.
        world.Host.RunUntil(() => world.Service.IsAuthoritative, 60);
        Assert.Equal(new[] { true, false, true }, npc.AuthorityNotices);
    }

    [Fact]
    public void The_authority_probe_reads_fusion_network_info_every_half_second()
    {
        var probe = new AuthorityProbe();
        // The first read at time 0 samples the flags.
        Assert.Equal(AuthorityMode.SinglePlayer, probe.Read(0));
        try
        {
            NetworkInfo.HasServer = NetworkInfo.IsHost = true;
            // At 0.4 the earlier sample is still used, even though the flags now say host. At 0.5
            // they are read again, and at 1 the cleared host flag gives `Client`.
            Assert.Equal(AuthorityMode.SinglePlayer, probe.Read(.4));
            Assert.Equal(AuthorityMode.Host, probe.Read(.5));
            NetworkInfo.IsHost = false;
            Assert.Equal(AuthorityMode.Client, probe.Read(1));
        }
        finally { NetworkInfo.HasServer = NetworkInfo.IsHost = false; }
    }
}
