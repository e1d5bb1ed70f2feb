/*
 * Runs a resumable best-first (A*-style) route search over the surfaces of a WorldMap, and
 * measures openings in observed geometry. The caller repeatedly calls Step with a query and time
 * budget, and the expansion state is kept between calls. The map is re-checked at every step, and
 * any change to the route's surfaces restarts the search, up to a cap. When the goal is popped, or
 * a limit is hit and partial routes are allowed, the parent chain becomes waypoints. OpeningMath
 * finds the largest all-free rectangle around a seed cell of a boolean grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace SLTCore.Core
{
/// <summary>A partial traversal validation with an optional extra cost.</summary>
public readonly record struct LinkCheck(LinkState State, MoveKind Kind = MoveKind.Walk, float ExtraCost = 0f);

/// <summary>A bounded local measurement of currently observed geometry.</summary>
public sealed class OpeningResult
{
    public V3 Center { get; init; }
    public V3 Normal { get; init; }
    public float Width { get; init; }
    public float Height { get; init; }
    public float Resolution { get; init; }
    public OpeningKind Kind { get; init; }
    public bool Found { get; init; }
    public bool Truncated { get; init; }
    public bool Invalidated { get; init; }
    public double ObservedAt { get; init; }
    /// <summary>
    /// Width must cover the agent's diameter. A Seal needs the crouch height (or the full height if
    /// the agent cannot crouch), while other kinds only need the diameter as height. For example,
    /// with radius 0.3, a non-crouching height of 1.8 and a Seal, the opening needs Width ≥ 0.6 and
    /// Height ≥ 1.8.
    /// </summary>
    public bool Fits(AgentProfile p) => Found && Width >= p.Radius * 2 && Height >= (Kind == OpeningKind.Seal ? (p.CanCrouch ? p.CrouchHeight : p.Height) : p.Radius * 2);
}

/// <summary>
/// Resumable deterministic search. The client drives bounded steps; completed node queries remain valid while the WorldMap revision is unchanged.
/// </summary>
public sealed class SearchJob
{
    /// <summary>
    /// Priority is g plus the heuristic. A key can be queued more than once, and stale copies are
    /// skipped at dequeue through _closed.
    /// </summary>
    private readonly PriorityQueue<NodeKey, float> _open = new();
    private readonly Dictionary<NodeKey, float> _g = new();
    /// <summary>
    /// Link is "" for native neighbours and a link id for connector moves. MakePath later uses it
    /// to check that the link still exists.
    /// </summary>
    private readonly Dictionary<NodeKey, (NodeKey Previous, MoveKind Kind, string Link)> _parents = new();
    private readonly HashSet<NodeKey> _closed = new();
    private readonly WorldMap _map;
    private readonly IWorldQuery _world;
    private readonly PathRequest _request;
    private Surface _start, _goal, _current, _closest;
    /// <summary>
    /// _neighbors, _neighborIndex and _current persist across Step calls, so expanding one surface
    /// can span several budgets.
    /// </summary>
    private List<(Surface Surface, MoveKind? TraversalKind, string LinkId, float Cost)> _neighbors;
    private int _neighborIndex;
    private long _revision;
    /// <summary>
    /// Counts restarts caused by map changes. It is never reset, and once it passes 128 the search
    /// ends with MapChanged.
    /// </summary>
    private int _restarts;
    private readonly int _maxVisits;
    private readonly double _created;
    /// <summary>
    /// Cached by Step so MakePath can test freshness with the same clock and age limit.
    /// </summary>
    private double _now, _maxAge;

    public PathResult Result { get; private set; }
    public bool Done => Result != null;
    public int Visited => _closed.Count;

    public SearchJob(WorldMap map, IWorldQuery world, PathRequest request, double now, int maxVisits = 4096)
    {
        _map = map; _world = world; _request = request.Copy(); _maxVisits = maxVisits; _created = now;
        // An invalid request gets its Result at once, so every later Step returns immediately.
        if (!_request.IsValid) Finish(PathStatus.InvalidRequest, "Invalid request or profile");
    }

    public void Cancel()
    {
        if (!Done) Finish(PathStatus.Cancelled, "Superseded or cancelled");
    }

    public void Step(double now, double maxAge, int maxQueries, double maxMilliseconds)
    {
        if (Done) return;
        _now = now;
        _maxAge = maxAge;
        // The 12-unit deadline is measured from construction, in the same units as now.
        if (now - _created > 12) { Finish(PathStatus.TimedOut, "Mapping or search deadline exceeded"); return; }
        if (_start == null)
        {
            _start = _map.Nearest(_request.Start, _request.Profile, now, maxAge, 0.9f, 0.8f);
            _goal = _map.Nearest(_request.Goal, _request.Profile, now, maxAge, 0.9f, 0.8f);
            // If either endpoint has no surface yet, _start is cleared so the next Step retries
            // snapping; no result is produced meanwhile.
            if (_start == null || _goal == null) { _start = null; return; }
            _revision = _map.Revision;
            _g[_start.Key] = 0;
            _open.Enqueue(_start.Key, Heuristic(_start));
            _closest = _start;
            // Connects the raw request points to the snapped surfaces. Start goes to its surface,
            // and the goal surface goes to the raw goal.
            var startConnector = _world.CheckTraversal(_request.Start, _start.Feet, _request.Profile);
            var goalConnector = _world.CheckTraversal(_goal.Feet, _request.Goal, _request.Profile);
            if (startConnector.State == LinkState.Deferred || goalConnector.State == LinkState.Deferred)
            {
                // A deferred check wipes the state, so the next Step redoes snapping and both
                // connector checks. This path does not count as a restart.
                Restart();
                return;
            }
            if (startConnector.State != LinkState.Clear || goalConnector.State != LinkState.Clear) { Finish(PathStatus.NoPath, "Endpoint connector blocked"); return; }
        }
        // Each step re-validates the start, the goal and the surface being expanded, because the
        // map may have changed since the last call.
        if (!_map.TryGet(_start.Key, out var freshStart) || !_map.TryGet(_goal.Key, out var freshGoal) ||
            !freshStart.Fits(_request.Profile) || !freshGoal.Fits(_request.Profile) ||
            (_current != null && !_map.TryGet(_current.Key, out _)))
        {
            if (++_restarts > 128) { Finish(PathStatus.MapChanged, "Geometry changed throughout search"); return; }
            Restart();
            return;
        }
        var stopwatch = Stopwatch.StartNew();
        var queries = 0;
        // Only CheckTraversal calls count as queries. Link neighbours cost no query and are
        // limited only by time.
        while (queries < maxQueries && stopwatch.Elapsed.TotalMilliseconds < maxMilliseconds)
        {
            if (_current == null)
            {
                NodeKey next;
                var found = false;
                while (_open.TryDequeue(out next, out _)) if (!_closed.Contains(next)) { found = true; break; }
                if (!found)
                {
                    // An exhausted queue after a revision change may be due to new geometry, so
                    // the search restarts instead of reporting NoPath.
                    if (_revision != _map.Revision && ++_restarts <= 128) { Restart(); return; }
                    CompleteOrPartial(PathStatus.NoPath, "No connected route in the observed area");
                    return;
                }
                if (!_map.TryGet(next, out _current)) { Restart(); return; }
                if (!_map.IsFresh(_current, now, maxAge)) { Finish(PathStatus.MapChanged, "Surface observations expired"); return; }
                // The goal is tested when popped, not when discovered, so it is reached with its
                // lowest queued cost.
                if (_current.Key == _goal.Key) { MakePath(_current, PathStatus.Complete); return; }
                _closed.Add(next);
                if (_closed.Count >= _maxVisits) { CompleteOrPartial(PathStatus.TooComplex, "Search visit limit reached"); return; }
                // The surface nearest the goal by straight-line distance becomes the end of a
                // partial route.
                if (Heuristic(_current) < Heuristic(_closest)) _closest = _current;
                _neighbors = new();
                _neighborIndex = 0;
                // Native neighbours have a null kind, so they still need a world traversal query.
                foreach (var native in _map.Neighbors(_current, _request.Profile, now, maxAge)) _neighbors.Add((native, null, "", 0));
                foreach (var link in _map.Links.Values)
                {
                    if (!_request.Profile.Allows(link.Kind)) continue;
                    // Applies the same size rule as Fits to links: the diameter for width and the
                    // crouch height or full height for height.
                    if (link.Width < _request.Profile.Radius * 2 || link.Height < (_request.Profile.CanCrouch ? _request.Profile.CrouchHeight : _request.Profile.Height)) continue;
                    // Only a connector whose evidence endpoint is on the popped surface contributes.
                    var fromOnCurrent = V3.Distance(_current.Feet, link.From) <= _map.CellSize * 0.8f;
                    // A link is entered from its To end only if it is bidirectional. The tolerance
                    // is 0.8 cells, so a CellSize of 0.5 gives 0.4.
                    var toOnCurrent = link.Bidirectional && V3.Distance(_current.Feet, link.To) <= _map.CellSize * 0.8f;
                    if (!(fromOnCurrent || toOnCurrent)) continue;
                    // The arrival surface is snapped from the link end opposite the one on the
                    // current surface.
                    var arrival = _map.Nearest(fromOnCurrent ? link.To : link.From, _request.Profile, now, maxAge, _map.CellSize * 0.8f, 0.25f);
                    if (arrival != null) _neighbors.Add((arrival, link.Kind, link.Id, link.Cost));
                }
            }
            if (_neighborIndex >= _neighbors.Count) { _current = null; continue; }
            var candidate = _neighbors[_neighborIndex];
            // Swaps in the map's current copy of the surface. Candidates that have vanished or no
            // longer fit are dropped.
            if (!_map.TryGet(candidate.Surface.Key, out var fresh) || !fresh.Fits(_request.Profile)) { _neighborIndex++; continue; }
            candidate = (fresh, candidate.TraversalKind, candidate.LinkId, candidate.Cost);
            if (_closed.Contains(candidate.Surface.Key)) { _neighborIndex++; continue; }
            LinkCheck connector;
            if (candidate.TraversalKind.HasValue) connector = new LinkCheck(LinkState.Clear, candidate.TraversalKind.Value);
            else
            {
                connector = _world.CheckTraversal(_current.Feet, candidate.Surface.Feet, _request.Profile);
                queries++;
            }
            // The index is left unchanged, so the same candidate is queried again on the next
            // Step.
            if (connector.State == LinkState.Deferred) return; // resume with no index consumed
            _neighborIndex++;
            if (connector.State != LinkState.Clear) continue;
            // For example, a distance of 1.2, link cost 3, connector extra 0.5 and profile extra
            // 0.1 give max(1.2, 3) + 0.5 + 0.1 = 3.6. A negative connector extra is treated as 0.
            var edge = MathF.Max(V3.Distance(_current.Feet, candidate.Surface.Feet), candidate.Cost) + MathF.Max(0, connector.ExtraCost) + _request.Profile.ExtraCost;
            var tentative = _g[_current.Key] + edge;
            // Only a strictly cheaper cost updates the node; equal costs keep the earlier parent.
            if (_g.TryGetValue(candidate.Surface.Key, out var existing) && tentative >= existing) continue;
            _g[candidate.Surface.Key] = tentative;
            _parents[candidate.Surface.Key] = (_current.Key, connector.Kind, candidate.LinkId);
            _open.Enqueue(candidate.Surface.Key, tentative + Heuristic(candidate.Surface));
        }
    }

    private float Heuristic(Surface node) => V3.Distance(node.Feet, _goal.Feet);

    /// <summary>
    /// Clearing _start makes the next Step re-snap both endpoints and capture the revision again.
    /// _restarts is kept.
    /// </summary>
    private void Restart(){_start=_goal=_current=_closest=null;_neighbors=null;_open.Clear();_g.Clear();_parents.Clear();_closed.Clear();}

    private void CompleteOrPartial(PathStatus failure, string reason)
    {
        // A partial route needs at least one step away from the start, so a closest node equal to
        // the start fails instead.
        if (_request.AllowPartial && _closest != null && _start != null && _closest.Key != _start.Key) MakePath(_closest, PathStatus.Partial);
        else Finish(failure, reason);
    }

    /// <summary>
    /// Walks parents back from end. The start has no parent entry, which ends the loop. Every
    /// surface and link on the chain is re-checked, and any stale or missing one restarts the
    /// search.
    /// </summary>
    private void MakePath(Surface end, PathStatus status)
    {
        var reversed = new List<Waypoint>();
        var key = end.Key;
        var guard = 0;
        while (_parents.TryGetValue(key, out var parent))
        {
            if (++guard > WireCodec.MaxWaypoints) { Finish(PathStatus.TooLong, "Route exceeds 512 waypoints; request a nearer goal"); return; }
            if (!_map.TryGet(key, out var surface) || !surface.Fits(_request.Profile) || !_map.IsFresh(surface, _now, _maxAge) || (parent.Link.Length > 0 && !_map.Links.ContainsKey(parent.Link)))
            {
                if (++_restarts <= 128) { Restart(); return; }
                Finish(PathStatus.MapChanged, "Route repeatedly changed"); return;
            }
            reversed.Add(new Waypoint(surface.Feet, parent.Kind, parent.Link));
            key = parent.Previous;
        }
        reversed.Add(new Waypoint(_start.Feet, MoveKind.Walk, ""));
        reversed.Reverse();
        // The raw start is prepended only if it lies more than 0.03 from the first waypoint. The
        // raw goal is appended the same way, but only for complete routes.
        if (V3.Distance(_request.Start, reversed[0].Feet) > 0.03f) reversed.Insert(0, new Waypoint(_request.Start, MoveKind.Walk, ""));
        if (status == PathStatus.Complete && V3.Distance(reversed[^1].Feet, _request.Goal) > 0.03f) reversed.Add(new Waypoint(_request.Goal, MoveKind.Walk, ""));
        // This is checked again because the added endpoint waypoints can push the count over the
        // limit.
        if (reversed.Count > WireCodec.MaxWaypoints) { Finish(PathStatus.TooLong, "Route exceeds wire waypoint limit"); return; }
        Result = new PathResult(_request.RequestId, _request.AgentId, status, _map.Revision, reversed, "");
    }

    /// <summary>
    /// Failures carry no waypoints, only the reason text.
    /// </summary>
    private void Finish(PathStatus status, string reason) => Result = new PathResult(_request.RequestId, _request.AgentId, status, _map.Revision, null, reason);
}

/// <summary>
/// Bounds are inclusive on both sides, so Left 2 and Right 4 give a Width of 3.
/// </summary>
public readonly record struct GridRectangle(int Left, int Bottom, int Right, int Top)
{
    public int Width => Right - Left + 1;
    public int Height => Top - Bottom + 1;
}

/// <summary>Pure largest rectangle containing the seed cell in a boolean grid.</summary>
public static class OpeningMath
{
    /// <summary>
    /// Each bottom row is tried from the seed downward, and top is grown upward while the seed
    /// column stays free. Each row's free run through seedX narrows the shared left and right
    /// bounds. Returns null when the seed is out of range or blocked.
    /// </summary>
    public static GridRectangle? Measure(bool[,] free, int seedX, int seedY)
    {
        var width = free.GetLength(0);
        var height = free.GetLength(1);
        if (seedX < 0 || seedY < 0 || seedX >= width || seedY >= height || !free[seedX, seedY]) return null;
        var best = new GridRectangle(seedX, seedY, seedX, seedY);
        for (var bottom = seedY; bottom >= 0; bottom--)
        {
            var left = 0;
            var right = width - 1;
            for (var top = bottom; top < height; top++)
            {
                // A blocked seed-column cell ends this bottom, so every candidate keeps the seed
                // column free from bottom to top.
                if (!free[seedX, top]) break;
                var horizontalLeft = seedX;
                var horizontalRight = seedX;
                while (horizontalLeft > 0 && free[horizontalLeft - 1, top]) horizontalLeft--;
                while (horizontalRight + 1 < width && free[horizontalRight + 1, top]) horizontalRight++;
                // Intersecting the runs of all rows keeps the whole rectangle free. For example,
                // in a fully free 3×1 grid seeded at (1,0), the runs give 0..2 and the result is
                // (0,0,2,0).
                left = Math.Max(left, horizontalLeft);
                right = Math.Min(right, horizontalRight);
                // top ≥ seedY keeps the seed row inside the rectangle. Because the comparison is
                // strict, the first rectangle found wins a tie in area.
                if (top >= seedY && (right - left + 1) * (top - bottom + 1) > best.Width * best.Height)
                    best = new GridRectangle(left, bottom, right, top);
            }
        }
        return best;
    }
}
}
