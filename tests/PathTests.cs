/*
 * Tests for path planning, at two levels. Through the service they cover routes over mapped floor,
 * immediate refusals, tracked and resolved targets, partial and timed-out searches, traversal
 * links, and the per-segment move check. The last test runs `SearchJob` by hand on a small
 * `WorldMap` strip, with a world stub that defers every first traversal check. That isolates
 * retrying, partial results and the visit limit.
 */
using System.Collections.Generic;
using System.Linq;
using SLTCore.Core;
using UnityEngine;
using Xunit;

namespace SLTCore.Tests;

public class PathTests
{
    [Fact]
    public void A_registered_agent_gets_a_route_across_the_mapped_floor()
    {
        using var world = new World();
        var npc = world.Agent("npc", 0, -3);
        // `Route` returns the result; the agent must also have been handed the same instance.
        var result = world.Route(npc, new V3(1, 0, 3));
        Assert.True(result.CanExecute, result.Status + " " + result.Reason);
        Assert.Equal(PathStatus.Complete, result.Status);
        // The last waypoint is the exact goal, not the centre of its cell.
        Assert.Equal(new V3(1, 0, 3), result.Points[^1].Feet);
        Assert.Same(result, npc.Routes[0]);
    }

    [Fact]
    public void Targets_resolve_when_requested_and_refusals_say_why()
    {
        // A queue of one lets a single pending request fill it, so the next agent's request is
        // refused as `Busy`.
        using var world = new World(config: """{ "MaxQueuedPaths": 1 }""");
        var npc = world.Agent("npc", 0, 0);
        var other = world.Agent("other", 2, 0);
        var statuses = new List<PathStatus>();
        var target = world.Host.Box("Target", new Vector3(2, 0, 2), new Vector3(.1f, .1f, .1f)).transform;
        PathResult? tracked = null;
        world.Service.RequestPath(npc.Id, npc.Feet, NavigationTargets.TrackTransform(target), npc.Profile, r => tracked = r);
        world.Service.RequestPath(other.Id, other.Feet, new V3(3, 0, 3), other.Profile, r => statuses.Add(r.Status));
        // The busy, invalid and unknown-agent refusals all arrive synchronously, inside
        // `RequestPath`, before any frame runs.
        world.Service.RequestPath(npc.Id, npc.Feet, new V3(float.NaN, 0, 0), npc.Profile, r => statuses.Add(r.Status));
        world.Service.RequestPath("ghost", npc.Feet, new V3(1, 0, 1), npc.Profile, r => statuses.Add(r.Status));
        Assert.Equal(new[] { PathStatus.Busy, PathStatus.InvalidRequest, PathStatus.AuthorityUnavailable }, statuses);
        Assert.True(world.Host.RunUntil(() => tracked != null, 900));
        // A tracked transform is resolved when the search takes the request, giving the crate's
        // position (2, 0, 2).
        Assert.Equal(new V3(2, 0, 2), tracked!.Points[^1].Feet);

        Object.Destroy(target.gameObject);
        // A destroyed transform can't be tracked, so the request is refused as invalid.
        world.Service.RequestPath(npc.Id, npc.Feet, NavigationTargets.TrackTransform(target), npc.Profile, r => statuses.Add(r.Status));
        world.Service.RequestPath(npc.Id, npc.Feet, NavigationTarget.Resolve(() => new V3(1, 0, 1)), npc.Profile, r => statuses.Add(r.Status));
        world.Service.RequestPath(npc.Id, npc.Feet, new V3(1, 0, 2), npc.Profile, r => statuses.Add(r.Status));
        world.Service.CancelAgent(npc.Id);
        // Neither of the last two requests is refused as `Busy`; both end as `Cancelled` by the
        // time `CancelAgent` returns.
        Assert.Equal(new[] { PathStatus.InvalidRequest, PathStatus.Cancelled, PathStatus.Cancelled }, statuses.Skip(3));
    }

    [Fact]
    public void An_unreachable_island_gives_a_partial_route_and_an_unmapped_goal_times_out()
    {
        // One concurrent search and a 3 ms frame budget keep a search that can't finish from
        // getting ahead of what follows it.
        using var world = new World(config: """{ "ScanRadius": 3, "MaxConcurrentPaths": 1, "FrameBudgetMilliseconds": 3 }""");
        // The island sits at z 8–10, beyond the floor mapped within radius 3 of the agent at z =
        // 3.
        world.Host.Box("Island", new(0, -.1f, 9), new(2, .2f, 2));
        var npc = world.Agent("npc", 0, 3);
        var partial = world.Route(npc, new V3(0, 0, 9), allowPartial: true);
        Assert.Equal(PathStatus.Partial, partial.Status);
        // A partial route stops at the mapped area's edge nearest the island, between z = 5 and z
        // = 6.
        Assert.InRange(partial.Points[^1].Feet.Z, 5, 6);
        // The search that can't finish takes turns with the one queued after it, whose agent let go.
        var other = world.Agent("other", 2, 3);
        PathResult? lost = null, dropped = null;
        world.Service.RequestPath(npc.Id, npc.Feet, new V3(0, 0, 20), npc.Profile, r => lost = r);
        world.Service.RequestPath(other.Id, other.Feet, new V3(2, 0, 5), other.Profile, r => dropped = r);
        other.HasMovementAuthority = false;
        // A collection now keeps one from stretching the next frames past the frame budget.
        System.GC.Collect();
        // Once its agent loses movement authority, the queued request ends as
        // `AuthorityUnavailable` within four frames, even while the search ahead of it is
        // unfinished.
        Assert.True(world.Host.RunUntil(() => dropped != null, 4));
        Assert.Equal(PathStatus.AuthorityUnavailable, dropped!.Status);
        // A goal at z = 20 is never mapped, so that search gives up as `TimedOut` within the limit
        // of 60 * 13.
        Assert.True(world.Host.RunUntil(() => lost != null, 60 * 13));
        Assert.Equal(PathStatus.TimedOut, lost!.Status);
    }

    [Fact]
    public void A_traversal_link_crosses_a_wall_for_a_profile_that_allows_its_kind()
    {
        using var world = new World(config: """{ "ScanRadius": 3 }""");
        // The wall spans x from -6 to 6 and stands 3 high across z = 0, so walking can't reach the
        // far side within the mapped radius.
        world.Host.Box("Wall", new(0, 1.5f, 0), new(12, 3, .2f));
        var npc = world.Agent("npc", 0, -2);
        npc.Profile.CanClimb = true;
        // The link's ends lie 0.75 either side of the wall, at x = 0.25.
        world.Service.RegisterTraversalLink(new TraversalLink("ladder", new V3(.25f, 0, -.75f), new V3(.25f, 0, .75f), MoveKind.Climb, 1, 2));
        var route = world.Route(npc, new V3(0, 0, 2));
        Assert.Equal(PathStatus.Complete, route.Status);
        Assert.Contains(route.Points, p => p.Kind == MoveKind.Climb && p.ActionId == "ladder");

        npc.Profile.CanClimb = false;
        // The same link is refused to a profile that can't climb. Once the link is removed, a
        // climbing profile can't finish the route either.
        Assert.NotEqual(PathStatus.Complete, world.Route(npc, new V3(0, 0, 2)).Status);
        npc.Profile.CanClimb = true;
        world.Service.RemoveTraversalLink("ladder");
        Assert.NotEqual(PathStatus.Complete, world.Route(npc, new V3(0, 0, 2)).Status);
    }

    [Fact]
    public void The_next_segment_check_names_the_move_or_blocks_it()
    {
        using var world = new World();
        // The step is 0.2 high and covers z 2–3. The low ceiling over x 2–4 has its underside at y
        // = 1.3. The wall stands at x = -3.
        world.Host.Box("Step", new(0, .1f, 2.5f), new(2, .2f, 1));
        world.Host.Box("Low ceiling", new(3, 1.5f, 0), new(2, .4f, 2));
        world.Host.Box("Wall", new(-3, 1.5f, 0), new(.2f, 3, 2));
        var profile = new AgentProfile();
        LinkCheck Check(V3 from, V3 to, MoveKind kind = MoveKind.Walk)
        {
            // A frame runs before each check, so every check starts with the frame's query budget.
            world.Host.Frame();
            return world.Service.ValidateNextSegment(from, new Waypoint(to, kind), profile);
        }
        Assert.Equal(new LinkCheck(LinkState.Clear, MoveKind.Walk), Check(new V3(0, 0, 0), new V3(0, 0, 1)));
        // Walking from flat floor onto the step's top at 0.2 is named a step. Leaving its far edge
        // down to the floor is named a drop.
        Assert.Equal(MoveKind.Step, Check(new V3(0, 0, 1.5f), new V3(0, .2f, 2.25f)).Kind);
        Assert.Equal(MoveKind.Drop, Check(new V3(0, .2f, 2.75f), new V3(0, 0, 3.5f)).Kind);
        Assert.Equal(MoveKind.Crouch, Check(new V3(3, 0, -.5f), new V3(3, 0, .5f)).Kind);
        Assert.Equal(LinkState.Blocked, Check(new V3(-3.5f, 0, 0), new V3(-2.5f, 0, 0)).State);
        // A waypoint marked as a jump on open floor is blocked for the default profile.
        Assert.Equal(LinkState.Blocked, Check(new V3(0, 0, 0), new V3(0, 0, 1), MoveKind.Jump).State);
        profile.CanCrouch = false;
        // The same crossing under the low ceiling that was a crouch becomes blocked once crouching
        // is turned off.
        Assert.Equal(LinkState.Blocked, Check(new V3(3, 0, -.5f), new V3(3, 0, .5f)).State);
    }

    /// <summary>A strip of mapped cells along x, z = 0, standing free to any height.</summary>
    static WorldMap Strip(params int[] cells)
    {
        var map = new WorldMap();
        foreach (var x in cells)
        {
            // Cell x's centre is (x + 0.5) × cell size. With the default size of 0.5, cell 5 lies
            // at 2.75 and cell 3 at 1.75.
            var feet = new V3((x + .5f) * map.CellSize, 0, .25f);
            map.Replace(map.ColumnAt(feet), new List<Surface> { new(map.KeyAt(feet), feet, 1, 4) }, 0);
        }
        return map;
    }

    /// <summary>Open everywhere, but defers the first check of every segment, as a spent budget does.</summary>
    sealed class DeferringWorld : IWorldQuery
    {
        readonly HashSet<(V3, V3)> _asked = new();
        /// <summary>
        /// `HashSet.Add` returns true only the first time a pair is seen, so each segment is
        /// deferred once and clear after that.
        /// </summary>
        public LinkCheck CheckTraversal(V3 from, V3 to, AgentProfile profile) => new(_asked.Add((from, to)) ? LinkState.Deferred : LinkState.Clear);
    }

    static PathResult Search(WorldMap map, float goalX, bool allowPartial = false, int maxVisits = 4096)
    {
        var request = new PathRequest { RequestId = 1, AgentId = "npc", Start = new V3(.25f, 0, .25f), Goal = new V3(goalX, 0, .25f), AllowPartial = allowPartial };
        var job = new SearchJob(map, new DeferringWorld(), request, 0, maxVisits);
        // The loop stops at 1000 steps, so a search that never ends fails its test instead of
        // hanging.
        for (var i = 0; i < 1000 && !job.Done; i++) job.Step(1, 30, 8, 100);
        return job.Result;
    }

    [Fact]
    public void The_search_retries_deferred_checks_and_ends_partial_or_at_its_visit_limit()
    {
        // Cells 0–5 join without gaps, so the route to cell 5 passes through all six cells, even
        // though each step is deferred once.
        var complete = Search(Strip(0, 1, 2, 3, 4, 5), 2.75f);
        Assert.Equal(PathStatus.Complete, complete.Status);
        Assert.Equal(6, complete.Points.Count);

        var islands = Strip(0, 1, 2, 3, 7, 8);
        // Cells 4–6 are missing, so cell 8 at 4.25 can't be reached. The partial result stops at
        // cell 3 (1.75), the reached cell nearest the goal.
        Assert.Equal(PathStatus.NoPath, Search(islands, 4.25f).Status);
        var partial = Search(islands, 4.25f, allowPartial: true);
        Assert.Equal(PathStatus.Partial, partial.Status);
        Assert.Equal(1.75f, partial.Points[^1].Feet.X);

        // Allowing only three visits on the six-cell strip ends the search as `TooComplex`, or as
        // `Partial` when partial results are allowed.
        Assert.Equal(PathStatus.TooComplex, Search(Strip(0, 1, 2, 3, 4, 5), 2.75f, maxVisits: 3).Status);
        Assert.Equal(PathStatus.Partial, Search(Strip(0, 1, 2, 3, 4, 5), 2.75f, allowPartial: true, maxVisits: 3).Status);
    }
}
