/*
 * Answers the core's world queries with Unity physics. UnityWorld runs raycasts, overlaps and
 * sweeps into shared 48-slot buffers and skips disabled, trigger and ignored colliders. It passes
 * each remaining hit to the obstacle tracker and marks the query budget saturated whenever a
 * buffer fills. CheckTraversal reserves its whole budget up front and then decides whether a walk,
 * step, drop or crouch link is possible. ColumnScan drives one map column across calls: a single
 * downward ray collects floor hits, each hit is turned into a surface, and the column is written
 * to the map only when the scan finishes.
 */
using System; using UnityEngine; using Il2CppInterop.Runtime.InteropTypes.Arrays; using SLTCore.Core;
namespace SLTCore;
/// <summary>Bounded native-query shim. All collider filtering and hit coordinate conversion resides here; the core remains Unity-free.</summary>
internal sealed class UnityWorld : IWorldQuery
{
    internal readonly SLTConfig Config; internal readonly QueryBudget Budget; internal readonly ObstacleTracker Obstacles;
    // Constant contact allowance that lifts the capsule's base above the feet.
    internal const float Skin = .045f;
    /// <summary>
    /// These buffers are shared by every query on this instance, so results must be read before the
    /// next query overwrites them.
    /// </summary>
    private readonly Il2CppStructArray<RaycastHit> _hits = new(48); private readonly Il2CppReferenceArray<Collider> _overlaps = new(48);
    public UnityWorld(SLTConfig config, QueryBudget budget, ObstacleTracker obstacles) { Config = config; Budget = budget; Obstacles = obstacles; }
    internal bool Ignored(Collider? c) => !c || !c.enabled || c.isTrigger || Obstacles.IsIgnored(c);
    internal bool Ray(Vector3 from, Vector3 direction, float distance, out RaycastHit nearest, int? mask = null)
    {
        nearest = new(); var n = Physics.RaycastNonAlloc(from, direction, _hits, distance, mask ?? Config.CollisionMask, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so the method marks saturation and returns true
        // with a default hit that has no collider. Support then rejects it.
        if (n == _hits.Length) { Budget.Saturated = true; return true; }
        var min = float.MaxValue; var seen = false;
        for (var i = 0; i < n; i++)
        {
            var h = _hits[i]; if (Ignored(h.collider)) continue;
            // Every non-ignored hit is reported to the tracker, including hits farther than the
            // nearest one.
            Obstacles.Observe(h.collider); if (h.distance >= min) continue;
            nearest = h; min = h.distance; seen = true;
        }
        return seen;
    }
    /// <summary>The finite capsule is the actual traversal body. Base/top spheres avoid a box false-positive.</summary>
    internal bool BodyClear(Vector3 feet, float radius, float height, float lift = 0)
    {
        // footBottom is the height of the lower sphere's center above the feet, so the sphere's
        // bottom sits Skin plus lift above the ground.
        var footBottom = radius + Skin + lift;
        // Keep the capsule valid when the height is lower than its radius allows.
        var footTop = MathF.Max(footBottom, height - radius + lift);
        var n = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * footBottom, feet + Vector3.up * footTop, radius, _overlaps, Config.CollisionMask, QueryTriggerInteraction.Ignore);
        // On a full buffer the space counts as blocked, because unseen overlaps may exist.
        if (n == _overlaps.Length) { Budget.Saturated = true; return false; }
        var clear = true;
        // The loop does not stop at the first overlap, so every overlapping collider still gets
        // reported to the tracker.
        for (var i = 0; i < n; i++) { var c = _overlaps[i]; if (Ignored(c)) continue; Obstacles.Observe(c); clear = false; }
        return clear;
    }
    private bool Sweep(Vector3 feet, Vector3 destination, float radius, float height, float lift)
    {
        var distance = (destination - feet).magnitude;
        if (distance < .001f) return true;
        var footBottom = radius + Skin + lift;
        var footTop = MathF.Max(footBottom, height - radius + lift);
        var n = Physics.CapsuleCastNonAlloc(feet + Vector3.up * footBottom, feet + Vector3.up * footTop, radius, (destination - feet) / distance, _hits, distance, Config.CollisionMask, QueryTriggerInteraction.Ignore);
        if (n == _hits.Length) { Budget.Saturated = true; return false; }
        // The first hit that is not ignored blocks the sweep; on an empty cast the path is clear.
        for (var i = 0; i < n; i++) { var h = _hits[i]; if (Ignored(h.collider)) continue; Obstacles.Observe(h.collider); return false; }
        return true;
    }
    /// <summary>
    /// The ray starts above the point and reaches below it. The slope limit compares normal.y with
    /// the cosine, so 45 degrees requires normal.y of at least about .707. Dynamic floors pass only
    /// if they are allowed or their rigidbody is kinematic.
    /// </summary>
    internal bool Support(Vector3 p, float above, float below, float slope, out RaycastHit hit) =>
        Ray(p + Vector3.up * above, Vector3.down, above + below, out hit, Config.FloorMask) && hit.collider &&
        hit.normal.y >= MathF.Cos(slope * MathF.PI / 180) && (Config.AllowDynamicFloors || !hit.collider.attachedRigidbody || hit.collider.attachedRigidbody.isKinematic);
    public LinkCheck CheckTraversal(V3 from, V3 to, AgentProfile p)
    {
        // Invalid profiles or non-finite endpoints are rejected before any budget is spent.
        if (!p.IsValid || !from.IsFinite || !to.IsFinite) return new(LinkState.Blocked, MoveKind.Walk, 0);
        var d = to - from; var horizontal = d.HorizontalLength;
        // Links longer than 2.5 horizontally, or with a height change beyond the larger of MaxDrop
        // and 2, are never tested.
        if (horizontal > 2.5f || MathF.Abs(d.Y) > MathF.Max(p.MaxDrop, 2)) return new(LinkState.Blocked, MoveKind.Walk, 0);
        // The sample spacing is the smaller of .18 and the radius. For a 1.0 horizontal run with
        // radius .3, that gives ceil(1 / .18) = 6 steps and 7 samples.
        var steps = Math.Max(1, (int)MathF.Ceiling(horizontal / MathF.Min(.18f, p.Radius)));
        // Exact budget: three support rays per sample plus up to five body tests and two sweeps.
        var needed = (steps + 1) * 3 + 7;
        // Running out of budget gives Unknown rather than Blocked, so the link can be tested again
        // later.
        if (!Budget.Take(needed)) return new(LinkState.Unknown, MoveKind.Walk, 0);
        // Lifting the capsule by 35% of the radius keeps it off small bumps and the floor itself.
        var start = from.Unity(); var end = to.Unity(); var lift = p.Radius * .35f;
        // When the standing body does not fit at either end, try the crouched body instead.
        var standingClear = BodyClear(start, p.Radius, p.Height, lift) &&
            BodyClear(end, p.Radius, p.Height, lift);
        var crouched = !standingClear;
        var height = standingClear ? p.Height : p.CrouchHeight;
        if (crouched &&
            (!p.CanCrouch || !BodyClear(start, p.Radius, height, lift) ||
             !BodyClear(end, p.Radius, height, lift)))
            return new(LinkState.Blocked, MoveKind.Walk, 0);
        var rise = d.Y; var kind = crouched ? MoveKind.Crouch : MoveKind.Walk;
        // A rise within 6 cm either way counts as level ground. The extra .01 allows for floating
        // error at the step height.
        var step = rise > .06f && rise <= p.StepHeight + .01f;
        var drop = rise < -.06f && -rise <= p.MaxDrop + .01f;
        var sweepStart = start;
        var sweepEnd = end;
        if (step)
        {
            // Raising the start by the rise makes it level with the end. The vertical sweep checks
            // the climb, and the later sweep runs horizontally.
            sweepStart += Vector3.up * rise;
            if (!Sweep(start, sweepStart, p.Radius, height, lift) ||
                !BodyClear(sweepStart, p.Radius, height, lift)) return new(LinkState.Blocked, MoveKind.Walk, 0);
            if (!crouched) kind = MoveKind.Step;
        }
        else if (drop)
        {
            // For a drop, the end is raised to the start's height. The body sweeps down from there
            // to the real end, after the horizontal sweep to that raised point.
            sweepEnd += Vector3.up * -rise;
            if (!Sweep(sweepEnd, end, p.Radius, height, lift) ||
                !BodyClear(sweepEnd, p.Radius, height, lift)) return new(LinkState.Blocked, MoveKind.Walk, 0);
            if (!crouched) kind = MoveKind.Drop;
        }
        if (!Sweep(sweepStart, sweepEnd, p.Radius, height, lift))
            return new(LinkState.Blocked, MoveKind.Walk, 0);
        // Support under the center and both lateral offsets at every sample.
        var lateral = horizontal > .001f
            ? new Vector3(-d.Z / horizontal, 0, d.X / horizontal) * p.Radius * .75f
            : new Vector3(p.Radius * .75f, 0, 0);
        float? previousY = null;
        for (var i = 0; i <= steps; i++)
        {
            var center = Vector3.Lerp(start, end, i / (float)steps);
            var above = p.StepHeight + .12f;
            // A drop extends the downward reach past the drop height; a .5 drop reaches .55 below
            // each sample.
            var below = Math.Max(.18f, drop ? -rise + .05f : .18f);
            if (!Support(center, above, below, p.MaxSlopeDegrees, out var a) ||
                !Support(center + lateral, above, below, p.MaxSlopeDegrees, out _) ||
                !Support(center - lateral, above, below, p.MaxSlopeDegrees, out _))
                return new(LinkState.Blocked, MoveKind.Walk, 0);
            if (previousY is { } y)
            {
                var delta = a.point.y - y;
                // Floor height may change between neighbouring samples by at most a step or a
                // drop, each with 2.5 cm slack.
                if (delta > p.StepHeight + .025f || -delta > p.MaxDrop + .025f)
                    return new(LinkState.Blocked, MoveKind.Walk, 0);
            }
            previousY = a.point.y;
        }
        // A crouched drop link costs .18 + .35 = .53 on top of the base cost; a plain walk adds
        // nothing.
        return new(LinkState.Connected, kind, (crouched ? .18f : 0) + (drop ? .35f : 0));
    }
    // Column helpers used by ColumnScan.
    internal RaycastHit[] ColumnHits(ColumnKey key, WorldMap map, out bool overflow)
    {
        // The ray starts .02 above the band's top and runs band height plus .04, so it covers the
        // whole band with a small margin at each end.
        var center = map.ColumnCenter(key).Unity(); center.y = (key.Band + 1) * map.BandHeight + .02f;
        var n = Physics.RaycastNonAlloc(center, Vector3.down, _hits, map.BandHeight + .04f, Config.FloorMask, QueryTriggerInteraction.Ignore);
        overflow = n == _hits.Length;
        // An overflowing column returns no hits, so the caller leaves that column untouched.
        if (overflow) { Budget.Saturated = true; return Array.Empty<RaycastHit>(); }
        // Hits are copied out because the later queries in SurfaceAt overwrite the shared buffer.
        var list = new System.Collections.Generic.List<RaycastHit>(n);
        for (var i = 0; i < n; i++)
        { var h = _hits[i]; if (Ignored(h.collider) || h.normal.y < .42f || map.ColumnAt(h.point.SLT()) != key) continue; Obstacles.Observe(h.collider); list.Add(h); }
        // The surfaces come back ordered from lowest to highest.
        list.Sort((a, b) => a.point.y.CompareTo(b.point.y)); return list.ToArray();
    }
    internal Surface? SurfaceAt(RaycastHit hit, WorldMap map)
    {
        if (!hit.collider) return null;
        var p = hit.point; var body = hit.collider.attachedRigidbody;
        var dynamic = body && !body.isKinematic;
        if (dynamic && !Config.AllowDynamicFloors) return null;
        var radius = Config.MinimumMappedRadius;
        // The smallest body the map may hold must fit standing on the hit point.
        if (!BodyClear(p, radius, Config.MinimumMappedHeight, radius * .35f)) return null;
        var samples = new[] { Vector3.right * radius, Vector3.left * radius, Vector3.forward * radius, Vector3.back * radius };
        // Floor must exist a radius away in each of the four horizontal directions, within .25
        // above and .2 below, on slopes up to 65 degrees.
        foreach (var s in samples) if (!Support(p + s, .25f, .2f, 65, out _)) return null;
        var max = Config.MaxMeasuredHeadroom; var overhead = max;
        // A saturated upward ray returns a hit without a collider, so the surface is rejected
        // rather than given unmeasured headroom. Without any ceiling hit, the headroom is the
        // configured maximum.
        if (Ray(p + Vector3.up * .025f, Vector3.up, max, out var ceiling)) { if (!ceiling.collider) return null; overhead = ceiling.distance + .025f; }
        return new(map.KeyAt(p.SLT()), p.SLT(), hit.normal.y, overhead, dynamic);
    }
    internal bool OpeningPixelFree(Vector3 point, Vector3 normal, float radius, float depth)
    {
        // The test volume starts half the depth behind the point, against the normal, and sweeps
        // forward along the normal for the full depth.
        var center = point - normal * depth * .5f;
        var n = Physics.OverlapSphereNonAlloc(center, radius, _overlaps, Config.CollisionMask, QueryTriggerInteraction.Ignore);
        if (n == _overlaps.Length) { Budget.Saturated = true; return false; }
        // Overlaps at the start position block the opening but are not reported to the tracker;
        // only hits from the sweep are.
        for (var i = 0; i < n; i++) if (!Ignored(_overlaps[i])) return false;
        n = Physics.SphereCastNonAlloc(center, radius, normal, _hits, depth, Config.CollisionMask, QueryTriggerInteraction.Ignore);
        if (n == _hits.Length) { Budget.Saturated = true; return false; }
        for (var i = 0; i < n; i++) if (!Ignored(_hits[i].collider)) { Obstacles.Observe(_hits[i].collider); return false; }
        return true;
    }
}

/// <summary>One continuation of a bounded column scan. Budgeting is exact: missing capacity suspends before a query.</summary>
internal sealed class ColumnScan
{
    /// <summary>
    /// _hits stays null until the column ray has run; _index marks the next hit to turn into a
    /// surface, so a suspended scan resumes where it stopped.
    /// </summary>
    private readonly ColumnKey _key; private RaycastHit[]? _hits; private int _index;
    private readonly System.Collections.Generic.List<Surface> _surfaces = new();
    public ColumnScan(ColumnKey key) { _key = key; }
    public bool Step(UnityWorld world, WorldMap map, double now)
    {
        // One unit pays for the column ray. A false return means the scan is suspended and Step
        // must be called again.
        if (_hits == null && !world.Budget.Take(1)) return false;
        // A truncated column keeps what the map already holds for it.
        if (_hits == null) { _hits = world.ColumnHits(_key, map, out var overflow); if (overflow) return true; }
        // A column holds at most 24 surfaces; any hits beyond that are not examined.
        while (_index < _hits!.Length && _surfaces.Count < 24)
        {
            // Six units match SurfaceAt's queries: one body overlap, four support rays and one
            // ceiling ray.
            if (!world.Budget.Take(6)) return false;
            if (world.SurfaceAt(_hits[_index++], map) is { } s) _surfaces.Add(s);
        }
        // The map is replaced only once the column is fully processed or capped, never with
        // partial or truncated results.
        map.Replace(_key, _surfaces, now); return true;
    }
}
