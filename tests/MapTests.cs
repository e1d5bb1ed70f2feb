/*
 * Tests for the world map and what feeds it: interest points and world-change notices that queue
 * column rescans, obstacle discovery and tracking, doorway and window probes, crowd separation,
 * and line-of-sight queries under a per-frame budget. The scenario tests drive a `World` fixture
 * frame by frame through `Host.RunUntil` and read results back from `world.Service`. The remaining
 * tests build `ObstacleTracker`, `QueryBudget`, `WorldMap` and `OpeningMath` directly and check
 * their arithmetic with small hand-traced inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using SLTCore.Core;
using UnityEngine;
using Xunit;

namespace SLTCore.Tests;

public class MapTests
{
    [Fact]
    public void Interest_points_and_world_changes_map_the_area_announce_it_and_eviction_forgets_it()
    {
        // A scan radius of 3 keeps the mapped area around the interest point small, so the first
        // full scan finishes inside the 600 limit.
        using var world = new World(config: """{ "ScanRadius": 3 }""");
        var revisions = new List<long>();
        world.Service.MapChanged += revisions.Add;
        world.Service.SetInterestPoint("spot", new V3(3, 0, 3));
        // Mapping is done only when no columns are queued and at least one surface exists.
        // Checking the queue alone could pass before the first scan had started.
        world.Host.RunUntil(() => world.Service.PendingColumns == 0 && world.Service.MappedSurfaces > 0, 600);
        var mapped = world.Service.MappedSurfaces;
        Assert.True(mapped > 50);
        // The extra 30 runs with a condition that never holds let any queued `MapChanged` notices
        // arrive, so the last announced revision can be compared with the current one.
        world.Host.RunUntil(() => false, 30);
        Assert.Equal(world.Service.Revision, revisions[^1]);

        world.Host.Box("Crate", new(3, .25f, 3), new(.5f, .5f, .5f));
        // The notice queues rescans at once, before any frame runs, as the next assertion shows.
        // Rescanning the crate's columns leaves fewer standable surfaces than before.
        world.Service.NotifyWorldChanged(new Bounds(new Vector3(3, .25f, 3), new Vector3(.5f, .5f, .5f)));
        Assert.True(world.Service.PendingColumns > 0);
        world.Host.RunUntil(() => world.Service.PendingColumns == 0, 600);
        Assert.True(world.Service.MappedSurfaces < mapped);
        // A stack that fills a column ray's hit buffer leaves that column as it was mapped.
        mapped = world.Service.MappedSurfaces;
        // Forty-eight thin planks with gaps between them, rising from 0.1 to 4.8 in the same
        // column, make more hits than one column ray keeps.
        for (var i = 0; i < 48; i++) world.Host.Box("Plank", new(1.75f, .1f + i * .1f, 1.75f), new(.05f, .05f, .05f));
        world.Service.NotifyWorldChanged(new Bounds(new Vector3(1.75f, 2.5f, 1.75f), new Vector3(.05f, 5, .05f)));
        world.Host.RunUntil(() => world.Service.PendingColumns == 0, 600);
        Assert.Equal(mapped, world.Service.MappedSurfaces);

        world.Service.RemoveInterestPoint("spot");
        // With the interest point gone, the mapped columns are evicted over time. The 40 * 60
        // limit gives eviction room to empty the whole map.
        world.Host.RunUntil(() => world.Service.MappedSurfaces == 0, 40 * 60);
        Assert.Equal(0, world.Service.MappedSurfaces);
    }

    [Fact]
    public void Obstacles_are_registered_discovered_and_followed_when_they_move()
    {
        using var world = new World();
        world.Agent("npc", 0, 0);
        // The crate gets a `Rigidbody` and the vase an `ObjectDestructible`. Together with the
        // registered door this gives one obstacle of each of the three kinds checked below.
        var crate = world.Host.Box("Crate", new(1.5f, .3f, 0), new(.6f, .6f, .6f));
        crate.AddComponent<Rigidbody>();
        var vase = world.Host.Box("Vase", new(-1.5f, .3f, 0), new(.4f, .6f, .4f));
        vase.AddComponent<ObjectDestructible>();
        var door = world.Host.Box("Door", new(0, 1, 3), new(1, 2, .1f));
        world.Service.RegisterObstacle(door.transform.GetComponentsInChildren<Collider>()[0], "door-1", ObstacleKind.Door);
        world.Host.RunUntil(() => world.Service.GetObstacles(new V3(0, 0, 0), 5).Count == 3, 300);
        // `ToDictionary` on `Kind` would throw on two obstacles of one kind, so this line also
        // checks that the kinds are distinct.
        var found = world.Service.GetObstacles(new V3(0, 0, 0), 5).ToDictionary(o => o.Kind);
        Assert.Equal("door-1", found[ObstacleKind.Door].Id);
        Assert.True(found[ObstacleKind.ConfirmedBreakable].ConfirmedBreakable);
        // Discovered obstacles get an id beginning with "local:". The door keeps the id it was
        // registered under.
        Assert.StartsWith("local:", found[ObstacleKind.Movable].Id);

        var changed = new List<ObstacleInfo>();
        world.Service.ObstacleChanged += changed.Add;
        // Moving the crate one unit along x must raise exactly one change carrying the new centre,
        // and it must queue map columns for rescanning.
        crate.transform.position = new Vector3(2.5f, .3f, 0);
        world.Host.RunUntil(() => changed.Count > 0, 30);
        Assert.Equal(new V3(2.5f, .3f, 0), changed.Single().Center);
        Assert.True(world.Service.PendingColumns > 0);
        // Unregistering takes effect at once; no frame runs before the next query.
        world.Service.UnregisterObstacle("door-1");
        Assert.DoesNotContain(world.Service.GetObstacles(new V3(0, 0, 0), 5), o => o.Id == "door-1");
    }

    [Fact]
    public void Ignoring_a_collider_is_counted_and_drops_it_from_tracking()
    {
        var box = new GameObject("Crate");
        var collider = box.AddComponent<Collider>();
        box.AddComponent<Rigidbody>();
        var tracker = new ObstacleTracker(8);
        tracker.Observe(collider);
        Assert.Equal(1, tracker.Count);
        // Ignoring is counted. Two `true` calls drop the collider from tracking and need two
        // `false` calls to undo, so after one `false` the collider is still ignored.
        tracker.Ignore(collider, true);
        tracker.Ignore(collider, true);
        Assert.Equal(0, tracker.Count);
        tracker.Ignore(collider, false);
        Assert.True(tracker.IsIgnored(collider));
        tracker.Ignore(collider, false);
        Assert.False(tracker.IsIgnored(collider));
        UnityEngine.Object.Destroy(box);
    }

    /// <summary>
    /// Two 5-wide walls centred at x = ±3.5 leave a gap from x = -1 to 1. The lintel closes it
    /// above y = 2.2, leaving a doorway 2 wide and 2.2 high in the plane z = 2.
    /// </summary>
    static void Doorway(World world)
    {
        world.Host.Box("Wall left", new(-3.5f, 1.25f, 2), new(5, 2.5f, .2f));
        world.Host.Box("Wall right", new(3.5f, 1.25f, 2), new(5, 2.5f, .2f));
        world.Host.Box("Lintel", new(0, 2.35f, 2), new(2, .3f, .2f));
    }

    [Fact]
    public void A_probe_measures_a_doorway_and_keeps_it()
    {
        using var world = new World();
        Doorway(world);
        var observed = new List<OpeningResult>();
        world.Service.OpeningObserved += observed.Add;
        OpeningResult? result = null;
        // The probe is aimed into the doorway at a resolution of 0.1, so the measured width may
        // fall short of the full 2 by up to a few cells; the range check allows down to 1.6.
        world.Service.ProbeOpening(new V3(0, 1.2f, 2), new V3(0, 0, -1), r => result = r, width: 3, height: 3, depth: .2f, resolution: .1f);
        Assert.True(world.Host.RunUntil(() => result != null, 300));
        Assert.True(result!.Found);
        Assert.Equal(OpeningKind.Wall, result.Kind);
        Assert.InRange(result.Width, 1.6f, 2f);
        Assert.True(result.Fits(new AgentProfile()));
        // A 2.5-tall profile that can't crouch doesn't fit under the 2.2 lintel, while the default
        // profile does.
        Assert.False(result.Fits(new AgentProfile { Height = 2.5f, CanCrouch = false }));
        Assert.Same(result, observed.Single());
        // The same instance is announced through `OpeningObserved`, handed to the callback and
        // kept for later `GetOpenings` queries near the doorway.
        Assert.Same(result, world.Service.GetOpenings(new V3(0, 1, 2), 1).Single());
    }

    [Fact]
    public void An_agent_facing_a_window_gets_it_surveyed()
    {
        using var world = new World();
        // The wall below reaches y = 1 and the wall above starts at y = 1.5, leaving a window 0.5
        // high. Only the agent's presence triggers the survey; no probe is requested.
        world.Host.Box("Wall below", new(0, .5f, 2), new(6, 1, .2f));
        world.Host.Box("Wall above", new(0, 2.25f, 2), new(6, 1.5f, .2f));
        var observed = new List<OpeningResult>();
        world.Service.OpeningObserved += observed.Add;
        world.Agent("npc", 0, 0);
        world.Host.RunUntil(() => observed.Count > 0, 600);
        Assert.Contains(observed, o => o.Found && o.Kind == OpeningKind.Wall && MathF.Abs(o.Height - 0.5f) < .2f);
    }

    [Fact]
    public void Crowd_separation_pushes_away_from_close_agents_on_the_same_level()
    {
        using var world = new World();
        world.Agent("a", 0, 0);
        world.Agent("b", .6f, 0);
        // Agent c stands 1 unit above a, so it counts as another level and adds no push. Only b,
        // 0.6 away along +x, pushes a, giving (-0.5, 0, 0).
        world.Agent("c", 0, .2f).Root.position = new Vector3(0, 1, .2f);
        Assert.Equal(new V3(-.5f, 0, 0), world.Service.GetCrowdSeparation("a"));
        // An unknown agent id gets a zero vector rather than an exception.
        Assert.Equal(default, world.Service.GetCrowdSeparation("nobody"));
    }

    [Fact]
    public void Line_of_sight_is_blocked_by_walls_and_unknown_once_the_frame_budget_is_spent()
    {
        using var world = new World();
        world.Host.Box("Wall", new(0, 1, 0), new(4, 2, .2f));
        Assert.False(world.Service.HasLineOfSight(new V3(0, 1, -1), new V3(0, 1, 1)));
        Assert.True(world.Service.HasLineOfSight(new V3(0, 1, -1), new V3(3, 1, -1)));
        // Repeating one query 200 times within a single frame spends the frame's query budget.
        // Once it is spent the answer is null, meaning unknown, rather than a guess.
        var answers = Enumerable.Range(0, 200).Select(_ => world.Service.HasLineOfSight(new V3(0, 1, -1), new V3(3, 1, -1))).ToList();
        Assert.Null(answers[^1]);
        // A new frame restores the budget, so the same query is answered again.
        world.Host.Frame();
        Assert.True(world.Service.HasLineOfSight(new V3(0, 1, -1), new V3(3, 1, -1)));
    }

    [Fact]
    public void The_query_budget_reserves_all_of_a_count_or_none()
    {
        var budget = new QueryBudget();
        // A worked trace of 10: taking 8 leaves 2; asking for 3 fails and takes nothing; asking
        // for 2 succeeds; after that even 1 fails.
        budget.Reset(10);
        Assert.True(budget.Take(8));
        Assert.False(budget.Take(3));
        Assert.True(budget.Take(2));
        Assert.False(budget.Take(1));
    }

    /// <summary>
    /// Builds a surface at ground level in the column under (x, z), with headroom defaulting to 4.
    /// </summary>
    static Surface At(WorldMap map, float x, float z, float headroom = 4)
    {
        var feet = new V3(x, 0, z);
        return new Surface(map.KeyAt(feet), feet, 1, headroom);
    }

    [Fact]
    public void The_map_counts_revisions_for_real_changes_only_and_evicts_far_or_old_columns()
    {
        var map = new WorldMap();
        var column = map.ColumnAt(new V3(.25f, 0, .25f));
        map.Replace(column, new List<Surface> { At(map, .25f, .25f) }, 0);
        var revision = map.Revision;
        // Headroom 4.01 against 4 is not counted as a real change, so the revision stays put, but
        // the column's scan time still moves to 1.
        map.Replace(column, new List<Surface> { At(map, .25f, .25f, 4.01f) }, 1);
        Assert.Equal(revision, map.Revision);
        Assert.Equal(1, map.LastScanned(column));
        map.Replace(column, new List<Surface> { At(map, .25f, .25f, 2) }, 2);
        Assert.Equal(revision + 1, map.Revision);
        // A surface whose key lies in another column can't be stored under this column.
        Assert.Throws<ArgumentException>(() => map.Replace(column, new List<Surface> { At(map, 5, 5) }, 3));

        map.Replace(map.ColumnAt(new V3(20.25f, 0, .25f)), new List<Surface> { At(map, 20.25f, .25f) }, 2);
        map.Replace(map.ColumnAt(new V3(1.25f, 0, .25f)), new List<Surface> { At(map, 1.25f, .25f) }, -40);
        // Of the three columns, the one 20 units from the origin and the one last scanned at -40
        // are the far and old cases; two columns are evicted and one node remains.
        Assert.Equal(2, map.Evict(5, 30, new[] { new V3(0, 0, 0) }, 10, 100));
        Assert.Equal(revision + 4, map.Revision);
        Assert.Equal(1, map.NodeCount);
    }

    [Fact]
    public void An_opening_is_the_largest_free_rectangle_around_its_seed()
    {
        // Grid indices are [x, y]. Row 0 is free at x 1–4, row 1 at x 2–5, and row 2 only at x 3.
        var free = new bool[6, 3];
        for (var x = 1; x <= 4; x++) free[x, 0] = true;
        for (var x = 2; x <= 5; x++) free[x, 1] = true;
        free[3, 2] = true;
        // From seed (3, 1) the candidates are x 2–4 over rows 0–1 (area 6), row 1 alone (area 4)
        // and column 3 over all rows (area 3). The largest wins, given as inclusive corners (2,
        // 0)–(4, 1).
        Assert.Equal(new GridRectangle(2, 0, 4, 1), OpeningMath.Measure(free, 3, 1));
        Assert.Equal(new GridRectangle(1, 0, 4, 0), OpeningMath.Measure(free, 1, 0));
        // A seed on a blocked cell, or outside the grid, gives null.
        Assert.Null(OpeningMath.Measure(free, 0, 1));
        Assert.Null(OpeningMath.Measure(free, 6, 0));
    }
}
