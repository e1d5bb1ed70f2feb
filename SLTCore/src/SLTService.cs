/*
 * Coordinates NPC navigation on the Unity main thread: callers register agents, request paths,
 * place interest points and probe openings, and Tick does the incremental work each frame within a
 * millisecond limit and a physics-query budget. Path requests queue as SearchJob instances that
 * TickPaths steps in rotation. Map scanning goes to MapScheduler, which is fed focus points from
 * agents, interest points and the main camera. The authority mode decides what runs: only
 * Authority and Local plan and map, Authority also queues encoded results for a rate-limited
 * transport, and Client applies what Receive accepts. A mode or scene change calls
 * ResetNavigation, which fails every pending request and starts a new session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using SLTCore.Core;

namespace SLTCore;

public sealed class SLTService
{
    private readonly SLTConfig _config;
    private readonly MelonLogger.Instance _log;
    private readonly string _directory;
    /// <summary>
    /// Captured when the service is constructed, so the constructing thread is the only thread
    /// CheckThread accepts afterwards.
    /// </summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly WorldMap _map;
    private readonly ObstacleTracker _obstacles;
    private readonly UnityWorld _world;
    private readonly MapScheduler _mapping;
    /// <summary>
    /// Shared with UnityWorld. Tick resets it and changes its limit for each phase of the frame.
    /// </summary>
    private readonly QueryBudget _budget = new();
    /// <summary>
    /// Keyed by agent id with ordinal comparison, so ids that differ only in case are separate
    /// agents.
    /// </summary>
    private readonly Dictionary<string, Registration> _agents = new(StringComparer.Ordinal);
    private readonly List<Pending> _requests = [];
    private readonly Queue<OpeningScan> _openingJobs = [];
    private readonly List<OpeningResult> _openings = [];
    private readonly List<V3> _foci = [];
    /// <summary>
    /// Expires uses the same clock as _now, seconds of real time since startup.
    /// </summary>
    private readonly Dictionary<string, (V3 Center, double Expires)> _interests = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest finished route for each agent, sent again to a client when its hello arrives.
    /// </summary>
    private readonly Dictionary<string, PathResult> _published = new(StringComparer.Ordinal);
    /// <summary>
    /// A null Target means the datagram is broadcast; otherwise it goes to that peer.
    /// </summary>
    private readonly Queue<(byte[] Bytes, byte? Target)> _outgoing = [];
    /// <summary>
    /// Time of the last ClientHello answered for each sender, used to answer at most one every 2
    /// seconds.
    /// </summary>
    private readonly Dictionary<byte, double> _helloRates = [];
    private readonly ReplicaGate _replica = new();
    private readonly AuthorityProbe _authority = new();
    private ISLTTransport? _transport;
    /// <summary>
    /// Stays DegradedLocal, which is not authoritative, until Tick reads the desired mode.
    /// </summary>
    private AuthorityMode _mode = AuthorityMode.DegradedLocal;
    /// <summary>
    /// Stamped on every outgoing packet and replaced on each reset, along with _sequence.
    /// </summary>
    private Guid _session = Guid.NewGuid();
    private string _scene = "startup";
    private uint _sequence;
    private long _requestId;
    private int _jobCursor, _focusCursor;
    /// <summary>
    /// Times in _now seconds at which periodic work next runs; setting one to 0 makes it run on the
    /// next Tick.
    /// </summary>
    private double _now, _nextFocus, _nextObstacle, _nextDiagnostic, _nextHello, _nextSurvey, _nextEvict, _nextNetworkWindow;
    /// <summary>
    /// Starting at -1 makes the first authoritative Tick announce the current revision unless that
    /// revision is itself -1.
    /// </summary>
    private long _lastAnnouncedRevision = -1;
    private int _networkBytes;
    private int _slowFrames;
    private int _saturations;
    /// <summary>
    /// Moving average of Tick time in milliseconds, reported only in diagnostics.
    /// </summary>
    private double _frameAverage;
    private double _nextInvalidate;
    private Transform? _lastLocalRig;
    /// <summary>
    /// Instance ids of the local rig's colliders that are currently ignored, so they can be
    /// released when the rig changes.
    /// </summary>
    private readonly List<int> _localRigIgnored = [];

    public event Action<long>? MapChanged;
    public event Action<ObstacleInfo>? ObstacleChanged;
    public event Action<OpeningResult>? OpeningObserved;
    public event Action<PathResult>? ReplicatedRoute;

    public AuthorityMode Authority => _mode;
    /// <summary>
    /// DegradedLocal and Client are both non-authoritative, so in those modes requests are answered
    /// NotAuthoritative and no mapping runs.
    /// </summary>
    public bool IsAuthoritative => _mode is AuthorityMode.Authority or AuthorityMode.Local;
    public long Revision => _map.Revision;
    public int MappedSurfaces => _map.NodeCount;
    public int PendingColumns => _mapping.Pending;

    public SLTService(SLTConfig config, MelonLogger.Instance log, string directory)
    {
        _config = config;
        _log = log;
        _directory = directory;
        _map = new WorldMap(config.CellSize, config.BandHeight);
        _obstacles = new ObstacleTracker(config.MaxTrackedObstacles);
        _world = new UnityWorld(config, _budget, _obstacles);
        _mapping = new MapScheduler(_map, config);
        // Obstacle changes go through the same invalidation as NotifyWorldChanged, which skips
        // that method's size check.
        _obstacles.Dirty += InvalidateRegion;
        _obstacles.Changed += info => Safely(() => ObstacleChanged?.Invoke(info));
        _budget.Reset(config.PhysicsQueriesPerFrame);
    }

    private void CheckThread()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("SLTCore APIs must be called on the Unity main thread");
    }

    public IDisposable RegisterAgent(ISLTAgent agent)
    {
        CheckThread();
        // Ids are limited to 96 characters. An invalid profile or non-finite feet position is
        // rejected before anything is stored.
        if (agent == null || string.IsNullOrWhiteSpace(agent.Id) || agent.Id.Length > 96 ||
            !agent.Profile.IsValid || !agent.Feet.IsFinite)
            throw new ArgumentException("Agent requires a stable ID, valid profile, and feet position");
        if (_agents.ContainsKey(agent.Id)) throw new InvalidOperationException("Agent ID is already registered: " + agent.Id);
        if (_agents.Count >= _config.MaxRegisteredAgents) throw new InvalidOperationException("Agent registration limit reached");
        var registration = new Registration(this, agent);
        // Unity object truthiness, so a destroyed root is skipped just like a null one.
        if (agent.Root)
            foreach (var c in agent.Root.GetComponentsInChildren<Collider>(true))
                if (c)
                {
                    // The ids are kept so that Unregister releases exactly the colliders this
                    // registration ignored.
                    registration.Ignored.Add(c.GetInstanceID());
                    _obstacles.Ignore(c, true);
                }
        _agents.Add(agent.Id, registration);
        _mapping.Endpoint(agent.Feet);
        // The agent learns its initial state immediately. It counts as authoritative only if the
        // service is authoritative and the agent reports movement authority.
        Safely(() => agent.OnAuthorityChanged(IsAuthoritative && agent.HasMovementAuthority));
        return registration;
    }

    private void Unregister(Registration registration)
    {
        CheckThread();
        // A registration that is disposed twice, or after its id was registered again, finds a
        // different entry or none and does nothing.
        if (!_agents.TryGetValue(registration.Agent.Id, out var current) || !ReferenceEquals(current, registration)) return;
        CancelAgent(registration.Agent.Id);
        foreach (var id in registration.Ignored) _obstacles.IgnoreId(id, false);
        _agents.Remove(registration.Agent.Id);
        _published.Remove(registration.Agent.Id);
    }

    public long RequestPath(string agentId, V3 start, NavigationTarget target,
        AgentProfile profile, Action<PathResult> callback, bool allowPartial = false)
    {
        CheckThread();
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        // An unresolved target still uses up a request id, cancels the agent's queued search and
        // reports InvalidInput through the callback before returning.
        if (target == null || !target.TryGetPosition(out var goal))
        {
            var missing = ++_requestId;
            if (!string.IsNullOrWhiteSpace(agentId)) CancelAgent(agentId);
            Safely(() => callback(new PathResult(missing, agentId ?? "", PathStatus.InvalidInput,
                Revision, null, "The AI mod's chosen destination is unavailable")));
            return missing;
        }
        return RequestPath(agentId, start, goal, profile, callback, allowPartial);
    }

    public long RequestPath(string agentId, V3 start, V3 goal, AgentProfile profile,
        Action<PathResult> callback, bool allowPartial = false)
    {
        CheckThread();
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        // The id is allocated before validation, so each call returns a new, strictly increasing
        // id, even when it is rejected.
        long id = ++_requestId;
        var request = new PathRequest { RequestId = id, AgentId = agentId, Start = start, Goal = goal, Profile = profile, AllowPartial = allowPartial };
        if (!request.IsValid)
        {
            Safely(() => callback(new PathResult(id, agentId ?? "", PathStatus.InvalidInput, Revision, null, "")));
            return id;
        }
        if (!IsAuthoritative)
        {
            Safely(() => callback(new PathResult(id, agentId, PathStatus.NotAuthoritative, Revision, null, "Only the authority plans executable routes")));
            return id;
        }
        // An unregistered agent, or one without movement authority, gets NotAuthoritative here
        // instead of being queued.
        if (!_agents.TryGetValue(agentId, out var agent) || !agent.Agent.HasMovementAuthority)
        {
            Safely(() => callback(new PathResult(id, agentId, PathStatus.NotAuthoritative, Revision, null,
                "Register the NPC and verify its ownership first")));
            return id;
        }
        // An agent has at most one queued search. A new request cancels the older one and fires
        // its callback before the queue limit is checked; a search that callback queued for the
        // same agent keeps the agent's place.
        CancelAgent(agentId);
        if (_requests.Count >= _config.MaxQueuedPaths || _requests.Any(r => r.Request.AgentId == agentId))
        {
            Safely(() => callback(new PathResult(id, agentId, PathStatus.AgentLimit, Revision, null, "")));
            return id;
        }
        // The queued Pending and its SearchJob both use the copy, not the request object built
        // above.
        var accepted = request.Copy();
        _requests.Add(new Pending { Request = accepted,
            Job = new SearchJob(_map, _world, accepted, _now, _config.MaxSearchVisits),
            Callback = callback });
        // Both endpoints are handed to the map scheduler so that their surroundings are scanned.
        _mapping.Endpoint(start);
        _mapping.Endpoint(goal);
        return id;
    }

    public void CancelAgent(string agentId)
    {
        CheckThread();
        // Works on a snapshot because each callback may queue or cancel requests again. Every
        // removed search is cancelled, and its callback receives whatever result the job holds
        // after Cancel.
        foreach (var pending in _requests.Where(r => r.Request.AgentId == agentId).ToArray())
        {
            _requests.Remove(pending);
            pending.Job.Cancel();
            Safely(() => pending.Callback(pending.Job.Result));
        }
    }

    public LinkCheck ValidateNextSegment(V3 feet, Waypoint next, AgentProfile profile)
    {
        CheckThread();
        // Without authority every segment is Blocked. Jump, drop, vault and traverse links are
        // reported Blocked with their own kind instead of being checked against the world.
        if (!IsAuthoritative) return new LinkCheck(LinkState.Blocked, MoveKind.Walk, 0);
        if (next.Kind is MoveKind.Jump or MoveKind.Drop or MoveKind.Vault or MoveKind.Traverse)
            return new LinkCheck(LinkState.Blocked, next.Kind, 0);
        return _world.CheckTraversal(feet, next.Feet, profile);
    }

    public void RegisterTraversalLink(TraversalLink link)
    {
        CheckThread();
        _map.AddLink(link);
    }

    public void SetInterestPoint(string id, V3 center, float lifetimeSeconds = 15f)
    {
        CheckThread();
        // Accepts coordinates within 50,000 of the origin and lifetimes from 1 to 60 seconds.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || !center.IsFinite || center.Length > 50000f ||
            !float.IsFinite(lifetimeSeconds) || lifetimeSeconds < 1f || lifetimeSeconds > 60f)
            throw new ArgumentException("Invalid interest point");
        // At most 8 ids. Refreshing an id that already exists is still allowed at the limit.
        if (_interests.Count >= 8 && !_interests.ContainsKey(id)) throw new InvalidOperationException("Interest point limit reached");
        _interests[id] = (center, _now + lifetimeSeconds);
        _mapping.Focus(center);
        // Forces the next authoritative Tick to rebuild the focus list with this point included.
        _nextFocus = 0;
    }

    public void RemoveInterestPoint(string id)
    {
        CheckThread();
        _interests.Remove(id);
        _nextFocus = 0;
    }

    public void RemoveTraversalLink(string id)
    {
        CheckThread();
        _map.RemoveLink(id);
    }

    public void RegisterObstacle(Collider collider, string stableId, ObstacleKind kind, bool confirmedBreakable = false)
    {
        CheckThread();
        _obstacles.Register(collider, stableId, kind, confirmedBreakable);
    }

    public void UnregisterObstacle(string stableId)
    {
        CheckThread();
        _obstacles.Unregister(stableId);
    }

    public IReadOnlyList<ObstacleInfo> GetObstacles(V3 center, float radius = 12f)
    {
        CheckThread();
        // The radius must be between 0 and 50.
        if (!center.IsFinite || !float.IsFinite(radius) || radius is < 0 or > 50)
            throw new ArgumentException("Invalid query");
        return _obstacles.Nearby(center, radius);
    }

    public IReadOnlyList<OpeningResult> GetOpenings(V3 center, float radius = 12f)
    {
        CheckThread();
        // Returns a new array holding only openings younger than MaxMapAgeSeconds whose centre
        // lies within the radius.
        return _openings.Where(o => _now - o.ObservedAt < _config.MaxMapAgeSeconds &&
            V3.Distance(o.Center, center) <= radius).ToArray();
    }

    public void ProbeOpening(V3 center, V3 normal, Action<OpeningResult> callback,
        float width = 3f, float height = 3f, float depth = 1f, float resolution = 0.15f)
    {
        CheckThread();
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        if (!IsAuthoritative) throw new InvalidOperationException("Opening measurements run on the authority");
        // The queue holds at most 8 scans. Survey also adds to this queue, but only while fewer
        // than 2 scans are queued.
        if (_openingJobs.Count >= 8) throw new InvalidOperationException("Opening probe queue is full");
        _openingJobs.Enqueue(new OpeningScan(center, normal, width, height, depth, resolution, callback));
    }

    public void NotifyWorldChanged(Bounds bounds)
    {
        CheckThread();
        // The limit is on the squared length of the size vector. For example, a 60 × 80 × 0 box
        // has 3600 + 6400 = 10,000 and is still accepted.
        if (!UnityConvert.SLT(bounds.center).IsFinite || !UnityConvert.SLT(bounds.size).IsFinite || bounds.size.sqrMagnitude > 10000f)
            throw new ArgumentException("Dirty bounds must be finite and local (size length <= 100 m)");
        InvalidateRegion(bounds);
    }

    /// <summary>
    /// Marks the region dirty for mapping, invalidates queued opening scans and removes stored
    /// openings near the region.
    /// </summary>
    private void InvalidateRegion(Bounds bounds)
    {
        _mapping.Dirty(bounds);
        foreach (var job in _openingJobs) job.Invalidate(bounds);
        _openings.RemoveAll(opening => {
            // Bounds is a struct, so this grows a copy. Expand adds the amount to the size, so a 2
            // m cube tested against a 3 × 2 opening becomes a 5 m cube, reaching 2.5 m from its
            // centre.
            var expanded = bounds; expanded.Expand(MathF.Max(opening.Width, opening.Height));
            return expanded.Contains(UnityConvert.Unity(opening.Center));
        });
    }

    /// <summary>
    /// Each other agent closer than range horizontally and within 0.7 m vertically pushes this
    /// agent away, with a weight of 1 − h/range. For example, with range 1.2, an agent 0.3 m to the
    /// east adds 0.75 toward the west.
    /// </summary>
    public V3 GetCrowdSeparation(string agentId, float range = 1.2f)
    {
        CheckThread();
        if (!_agents.TryGetValue(agentId, out var self) || !float.IsFinite(range) || range <= 0 || range > 5)
            return default;
        var push = default(V3);
        foreach (var other in _agents.Values)
        {
            if (ReferenceEquals(other, self)) continue;
            var delta = self.Agent.Feet - other.Agent.Feet;
            float h = delta.HorizontalLength;
            // Agents less than 1 mm apart have no horizontal direction, so they are skipped.
            if (h > 0.001f && h < range && MathF.Abs(delta.Y) < 0.7f)
                push += new V3(delta.X, 0, delta.Z) / h * (1 - h / range);
        }
        // The sum is capped at length 1, so two strong pushes in the same direction still give a
        // unit vector.
        return push.Length > 1 ? push.Normalized : push;
    }

    public bool? HasLineOfSight(V3 from, V3 to)
    {
        CheckThread();
        // Invalid points and distances over 100 m give false. A null result means the budget had
        // no query left this frame.
        if (!from.IsFinite || !to.IsFinite || V3.Distance(from, to) > 100) return false;
        if (!_budget.Take(1)) return null;
        var delta = to - from;
        // Points closer than 1 mm count as visible. Otherwise a single ray is cast along the
        // segment, and the result is true only when the ray reports no hit.
        return delta.Length < 0.001f || !_world.Ray(UnityConvert.Unity(from), UnityConvert.Unity(delta) / delta.Length,
            delta.Length, out _);
    }

    public void AttachTransport(ISLTTransport transport)
    {
        CheckThread();
        // Unsubscribes from the previous transport so that packets are not received twice.
        if (_transport != null) _transport.Received -= Receive;
        _transport = transport;
        _transport.Received += Receive;
        // Makes the next network tick send a hello over the new transport.
        _nextHello = 0;
        _log.Msg("Replication transport attached: " + transport.Description);
    }

    public void SceneChanged(string scene)
    {
        CheckThread();
        // Names are cut to 128 characters. Receive drops any packet whose scene differs from this
        // value.
        _scene = scene.Length <= 128 ? scene : scene[..128];
        ResetNavigation(true);
        _nextFocus = 0;
        _nextHello = 0;
    }

    private void ResetNavigation(bool clearAgents)
    {
        // Pending callbacks are snapshotted and then invoked after all state is cleared, so a
        // callback that queues a new request sees an empty queue.
        var pending = _requests.ToArray();
        _requests.Clear(); _map.Clear(); _mapping.Clear(); _openingJobs.Clear(); _openings.Clear(); _foci.Clear();
        _interests.Clear();
        _published.Clear();
        _outgoing.Clear();
        _helloRates.Clear();
        _session = Guid.NewGuid();
        _sequence = 0;
        _replica.Reset(_scene);
        // Matching the cleared map's revision keeps Tick from announcing the reset as a map
        // change.
        _lastAnnouncedRevision = Revision;
        foreach (var p in pending)
            Safely(() => p.Callback(new PathResult(p.Request.RequestId, p.Request.AgentId, PathStatus.NotAuthoritative, Revision, null, "Scene or authority changed")));
        // Agents are removed without Unregister, so disposing their registrations later finds no
        // entry and does nothing.
        if (clearAgents) { _agents.Clear(); _obstacles.Clear(); _localRigIgnored.Clear(); _lastLocalRig = null; }
    }

    public void Tick()
    {
        CheckThread();
        _now = Time.realtimeSinceStartupAsDouble;
        _obstacles.Now = _now;
        // The transport's mode takes precedence; the AuthorityProbe is read only when no transport
        // is attached.
        var desired = _transport?.Mode ?? _authority.Read(_now);
        // Without a transport there is no one to replicate to, so Authority and Client both fall
        // back to DegradedLocal.
        if (_transport == null && desired is AuthorityMode.Authority or AuthorityMode.Client)
            desired = AuthorityMode.DegradedLocal;
        if (_mode != desired)
        {
            _mode = desired;
            // Agents survive a mode change, but queued work, map data and the session are reset.
            // Each agent is then told its new authority state.
            ResetNavigation(false);
            _log.Msg("Navigation authority: " + desired);
            foreach (var reg in _agents.Values.ToArray())
                Safely(() => reg.Agent.OnAuthorityChanged(IsAuthoritative && reg.Agent.HasMovementAuthority));
        }
        // When disabled, authority changes are still tracked, but no mapping, path or network work
        // runs.
        if (!_config.Enabled) return;
        // A previous frame longer than 22 ms cuts the time limit to 55%; for example, a 2 ms
        // budget becomes 1.1 ms.
        double limit = _config.FrameBudgetMilliseconds * (Time.unscaledDeltaTime > 0.022f ? 0.55 : 1);
        var clock = Stopwatch.StartNew();
        _budget.Reset(_config.PhysicsQueriesPerFrame);
        RefreshLocalRigIgnore();

        if (IsAuthoritative)
        {
            // Every 2 seconds the foci are rebuilt: up to 7 agents' feet, each at least 2 m from
            // an earlier focus, then live interest points, then a point 1.5 m below the main
            // camera.
            if (_now >= _nextFocus)
            {
                _nextFocus = _now + 2;
                _foci.Clear();
                var regs = _agents.Values.ToArray();
                int visited = 0;
                for (; visited < regs.Length && _foci.Count < 7; visited++)
                {
                    var reg = regs[(_focusCursor + visited) % regs.Length];
                    if (reg.Agent.Root && reg.Agent.Feet.IsFinite && !_foci.Any(f => V3.Distance(f, reg.Agent.Feet) < 2))
                        _foci.Add(reg.Agent.Feet);
                }
                // The start index moves on by the number of agents examined. With 10 agents and a
                // cursor of 0, examining 7 makes the next rebuild start at agent 7.
                if (regs.Length > 0) _focusCursor = (_focusCursor + Math.Max(1, visited)) % regs.Length;
                foreach (var key in _interests.Where(p => p.Value.Expires <= _now).Select(p => p.Key).ToArray())
                    _interests.Remove(key);
                foreach (var (center, _) in _interests.Values) _foci.Add(center);
                if (Camera.main) _foci.Add(UnityConvert.SLT(Camera.main.transform.position - Vector3.up * 1.5f));
                foreach (var focus in _foci) _mapping.Focus(focus);
            }
            // Obstacles are updated every 0.25 seconds, with 32 passed as the argument.
            if (_now >= _nextObstacle) { _nextObstacle = _now + 0.25; _obstacles.Tick(32); }
            _budget.SetLimit(_config.ScanQueriesPerFrame);
            // Mapping gets its own query limit and up to 45% of the frame limit. Path searches
            // then share the same stopwatch until 85% of the limit has passed.
            _mapping.Tick(_world, _now, limit * 0.45);
            _budget.SetLimit(_config.PhysicsQueriesPerFrame - _config.MovementQueryReserve);
            TickPaths(clock, limit * 0.85);
            // At most one opening scan is stepped per frame, and only while time remains; it
            // always gets at least 0.02 ms.
            if (_openingJobs.TryPeek(out var opening) && clock.Elapsed.TotalMilliseconds < limit &&
                opening.Step(_world, _now, Math.Max(0.02, limit - clock.Elapsed.TotalMilliseconds)))
            {
                _openingJobs.Dequeue();
                var result = opening.Result;
                if (result.Found)
                {
                    // Only found openings are kept, up to 128, with the oldest dropped first.
                    // Every finished scan still reaches its callback and OpeningObserved.
                    if (_openings.Count >= 128) _openings.RemoveAt(0);
                    _openings.Add(result);
                }
                Safely(() => opening.Callback(result));
                Safely(() => OpeningObserved?.Invoke(result));
            }
            // The surveyed focus depends on whole seconds. For example, at _now 37.4 with 3 foci
            // the index is 37 % 3 = 1.
            if (_now >= _nextSurvey && _openingJobs.Count < 2 && _foci.Count > 0 && clock.Elapsed.TotalMilliseconds < limit)
            {
                _nextSurvey = _now + 2;
                Survey(_foci[(int)_now % _foci.Count]);
            }
            if (_now >= _nextEvict)
            {
                _nextEvict = _now + 5;
                var anchors = new List<V3>(_foci);
                foreach (var r in _agents.Values) if (r.Agent.Root && r.Agent.Feet.IsFinite) anchors.Add(r.Agent.Feet);
                // Every 5 seconds eviction runs with the foci and live agents' feet as anchors and
                // a radius 8 beyond ScanRadius.
                _map.Evict(_now, _config.MaxMapAgeSeconds, anchors, _config.ScanRadius + 8, _config.MaxColumns);
            }
            // Announcements happen at most every 0.5 seconds, so several revision changes in that
            // window produce one event carrying the latest revision.
            if (Revision != _lastAnnouncedRevision && _now >= _nextInvalidate)
            {
                _nextInvalidate = _now + 0.5; _lastAnnouncedRevision = Revision;
                Safely(() => MapChanged?.Invoke(Revision));
                foreach (var reg in _agents.Values.ToArray())
                    Safely(() => reg.Agent.OnMapChanged(Revision));
                if (_mode == AuthorityMode.Authority)
                    EnqueuePacket(new SLTPacket { Kind = PacketKind.MapInvalidate, Revision = Revision });
            }
        }

        // Restores the full query limit for the network step and for calls made between frames,
        // such as HasLineOfSight.
        _budget.SetLimit(_config.PhysicsQueriesPerFrame);
        TickNetwork();
        double elapsed = clock.Elapsed.TotalMilliseconds;
        // Each frame contributes 3% to the average; the first measured frame seeds it.
        _frameAverage = _frameAverage == 0 ? elapsed : _frameAverage * .97 + elapsed * .03;
        // A frame counts as slow when it took more than twice the limit in effect.
        if (elapsed > limit * 2) _slowFrames++;
        if (_budget.Saturated) _saturations++;
        if (_config.WriteDiagnostics && _now >= _nextDiagnostic)
        {
            _nextDiagnostic = _now + 15;
            WriteDiagnostics();
        }
    }

    private void TickPaths(Stopwatch clock, double limit)
    {
        // Counts every request examined, including those removed, so at most MaxConcurrentPaths
        // requests are handled per frame.
        int started = 0;
        while (_requests.Count > 0 && started < _config.MaxConcurrentPaths &&
               clock.Elapsed.TotalMilliseconds < limit)
        {
            // Removals shrink the list, so the cursor is wrapped before each use.
            _jobCursor %= _requests.Count;
            var pending = _requests[_jobCursor];
            started++;
            if (!_agents.TryGetValue(pending.Request.AgentId, out var agent) || !agent.Agent.HasMovementAuthority)
            {
                // The removed entry's successor shifts into the cursor slot and is examined next
                // without moving the cursor.
                _requests.RemoveAt(_jobCursor);
                Safely(() => pending.Callback(new PathResult(pending.Request.RequestId, pending.Request.AgentId,
                    PathStatus.NotAuthoritative, Revision, null, "")));
                continue;
            }
            // Each step gets the remaining time, clamped between 0.02 and 0.25 ms.
            pending.Job.Step(_now, _config.MaxMapAgeSeconds, 8,
                Math.Min(0.25, Math.Max(0.02, limit - clock.Elapsed.TotalMilliseconds)));
            if (!pending.Job.Done) { _jobCursor++; continue; }
            _requests.RemoveAt(_jobCursor);
            var result = pending.Job.Result;
            // Kept so a client that says hello later can receive this route.
            _published[result.AgentId] = result;
            Safely(() => pending.Callback(result));
            Safely(() => agent.Agent.OnNavigation(result));
            // Only the Authority mode replicates routes; Local keeps them to itself.
            if (_mode == AuthorityMode.Authority)
                EnqueuePacket(new SLTPacket { Kind = PacketKind.PathResult, Route = result, Revision = Revision });
        }
        // The next frame starts where this one stopped, so the starting point rotates between
        // frames and the first request doesn't always get stepped first.
        if (_requests.Count > 0) _jobCursor %= _requests.Count;
    }

    private void RefreshLocalRigIgnore()
    {
        // Does work only when the camera's RigManager differs from the last one seen. It then
        // releases the old rig's colliders and ignores all of the new rig's colliders.
        var cam = Camera.main;
        if (!cam) return;
        var rig = cam.GetComponentInParent<RigManager>();
        if (!rig || _lastLocalRig == rig.transform) return;
        foreach (var id in _localRigIgnored) _obstacles.IgnoreId(id, false);
        _localRigIgnored.Clear(); _lastLocalRig = rig.transform;
        foreach (var c in rig.GetComponentsInChildren<Collider>(true))
            if (c)
            {
                _localRigIgnored.Add(c.GetInstanceID());
                _obstacles.Ignore(c, true);
            }
    }

    private void Survey(V3 feet)
    {
        // Takes 16 queries from the budget up front; if they are not available, the survey is
        // skipped.
        if (!_budget.Take(16)) return;
        var origin = UnityConvert.Unity(feet);
        var directions = new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left };
        foreach (var direction in directions)
        {
            bool low = _world.Ray(origin + Vector3.up * 0.35f, direction, 3, out var lowHit);
            bool middle = _world.Ray(origin + Vector3.up * 1.35f, direction, 3, out _);
            bool top = _world.Ray(origin + Vector3.up * 2.5f, direction, 3, out var topHit);
            // A blocked low or high ray with a clear chest-height ray suggests a gap. The scan is
            // centred 1.35 m up at the hit distance and faces along the hit normal.
            if (!middle && (low && lowHit.collider || top && topHit.collider))
            {
                var hit = low && lowHit.collider ? lowHit : topHit;
                var entryPoint = origin + direction * hit.distance + Vector3.up * 1.35f;
                var entryNormal = UnityConvert.SLT(hit.normal);
                // The callbacks are empty because Tick stores found openings and raises
                // OpeningObserved. With fewer than 2 scans queued, ProbeOpening's limit of 8
                // cannot be reached here.
                ProbeOpening(UnityConvert.SLT(entryPoint), entryNormal, _ => { },
                    width: 3, height: 3, depth: 0.6f, resolution: 0.15f);
                // Only the first finding is probed, so at most one scan is queued per survey.
                return;
            }
            var ahead = origin + direction * 1.1f;
            // Missing support 1.1 m ahead in this direction queues a floor scan there with an
            // upward normal.
            if (!_world.Support(ahead, 0.3f, 2, 65, out _))
            {
                ProbeOpening(UnityConvert.SLT(ahead), UnityConvert.SLT(Vector3.up), _ => { }, width: 3, height: 3,
                    depth: 0.4f, resolution: 0.15f);
                return;
            }
        }
        // When there is a ceiling within 5 m but none 1 m along +x, the scan is placed at that
        // point at the ceiling's height, facing down.
        if (_world.Ray(origin + Vector3.up * 0.4f, Vector3.up, 5, out var skyHit) && skyHit.collider)
        {
            var ahead = origin + Vector3.right;
            if (!_world.Ray(ahead + Vector3.up * 0.4f, Vector3.up, 5, out _))
                ProbeOpening(new V3(ahead.x, skyHit.point.y, ahead.z), UnityConvert.SLT(Vector3.down), _ => { },
                    width: 3, height: 3, depth: 0.6f, resolution: 0.15f);
        }
    }

    private void TickNetwork()
    {
        // Networking runs only in the Authority and Client modes, and only with a transport
        // attached.
        if (_transport == null || _mode is AuthorityMode.Local or AuthorityMode.DegradedLocal) return;
        if (_now >= _nextHello)
        {
            _nextHello = _now + 3;
            if (_mode == AuthorityMode.Authority)
                EnqueuePacket(new SLTPacket { Kind = PacketKind.AuthorityHello, Revision = Revision });
            else
                _transport.SendToHost(WireCodec.Encode(new SLTPacket { Kind = PacketKind.ClientHello, Scene = _scene }));
        }
        // Bytes are counted in one-second windows. The queue drains in order until the next
        // datagram would exceed the cap; for example, with a cap of 4000, 3500 used and a 600-byte
        // datagram, sending waits for the next window.
        if (_now >= _nextNetworkWindow) { _nextNetworkWindow = _now + 1; _networkBytes = 0; }
        while (_outgoing.TryPeek(out var datagram) && _networkBytes + datagram.Bytes.Length <= _config.MaxNetworkBytesPerSecond)
        {
            _outgoing.Dequeue();
            _networkBytes += datagram.Bytes.Length;
            if (datagram.Target.HasValue) _transport.SendToPeer(datagram.Target.Value, datagram.Bytes);
            else _transport.Broadcast(datagram.Bytes);
        }
    }

    private void EnqueuePacket(SLTPacket packet, byte? target = null)
    {
        // Every packet carries the current scene, session and a sequence number; the first packet
        // after a reset gets 1.
        packet.Scene = _scene;
        packet.Session = _session;
        packet.Sequence = ++_sequence;
        // The queue holds at most 64 datagrams, and a full queue drops the oldest unsent one.
        if (_outgoing.Count >= 64) _outgoing.Dequeue();
        try { _outgoing.Enqueue((WireCodec.Encode(packet), target)); }
        catch (ArgumentException exception) { _log.Warning("Replication payload rejected: " + exception.Message); }
    }

    private void Receive(byte[] bytes, bool fromHost, byte? sender)
    {
        CheckThread();
        // Packets that fail to decode, or that come from a different scene, are dropped before
        // anything else.
        if (!WireCodec.TryDecode(bytes, out var packet) || packet.Scene != _scene) return;
        if (_mode == AuthorityMode.Authority && packet.Kind == PacketKind.ClientHello && sender.HasValue)
        {
            // A sender gets at most one answer per 2 seconds. The reply goes only to that sender:
            // a hello followed by every published route.
            if (_helloRates.TryGetValue(sender.Value, out var previous) && _now - previous < 2) return;
            _helloRates[sender.Value] = _now;
            EnqueuePacket(new SLTPacket { Kind = PacketKind.AuthorityHello, Revision = Revision }, sender);
            foreach (var route in _published.Values)
                EnqueuePacket(new SLTPacket { Kind = PacketKind.PathResult, Route = route, Revision = Revision }, sender);
            return;
        }
        // Everything other than an answered ClientHello is applied only in Client mode and only if
        // the replica gate accepts it.
        if (_mode != AuthorityMode.Client || !_replica.Accept(packet, fromHost)) return;
        if (packet.Kind == PacketKind.PathResult && packet.Route != null)
        {
            var route = packet.Route;
            if (_agents.TryGetValue(route.AgentId, out var reg))
                Safely(() => reg.Agent.OnReplicatedNavigation(route));
            Safely(() => ReplicatedRoute?.Invoke(route));
        }
        else if (packet.Kind == PacketKind.MapInvalidate)
            Safely(() => MapChanged?.Invoke(packet.Revision));
    }

    private void Safely(Action callback)
    {
        // Exceptions are logged by type and message and then swallowed, so one failing consumer
        // does not stop the others or the Tick.
        try { callback(); }
        catch (Exception exception) { _log.Warning("Consumer callback failed: " + exception.GetType().Name + ": " + exception.Message); }
    }

    public void WriteDiagnostics()
    {
        CheckThread();
        try
        {
            // Each write replaces diagnostics.json in the service directory. Any failure,
            // including in gathering the snapshot, is only logged.
            var snapshot = new
            {
                Version = SLTAPI.Version,
                Status = "Compiled preview; headset verification required",
                GameVersion = UnityEngine.Application.version,
                UnityVersion = UnityEngine.Application.unityVersion,
                Platform = UnityEngine.Application.platform.ToString(),
                Scene = _scene,
                Authority = _mode.ToString(),
                Transport = _transport?.Description ?? "None",
                Runtime = RuntimeInformation.FrameworkDescription,
                Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                HeadsetVerified = false,
                Assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName())
                    .Where(a => a.Name is "MelonLoader" or "LabFusion" or "BoneLib" or "SLTCore" or "SLTCore.Fusion")
                    .GroupBy(a => a.Name!).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(a => a.Version?.ToString()).Distinct())),
                MappedSurfaces = _map.NodeCount,
                Columns = _map.ColumnCount,
                PendingColumns = _mapping.Pending,
                QueuedPaths = _requests.Count,
                Agents = _agents.Count,
                Obstacles = _obstacles.Count,
                OpeningJobs = _openingJobs.Count,
                Openings = _openings.Count,
                Revision,
                AverageFrameMilliseconds = _frameAverage,
                SlowFrames = _slowFrames,
                BudgetSaturations = _saturations,
                QueriesUsed = _budget.Used
            };
            File.WriteAllText(Path.Combine(_directory, "diagnostics.json"), System.Text.Json.JsonSerializer.Serialize(snapshot, SLTConfig.Json));
        }
        catch (Exception exception) { _log.Warning("Could not write diagnostics: " + exception.Message); }
    }

    internal void Shutdown()
    {
        // Clears agents, obstacles and all queued work, and stops receiving packets. The transport
        // reference itself is kept.
        ResetNavigation(true);
        if (_transport != null) _transport.Received -= Receive;
    }

    /// <summary>
    /// Returned by RegisterAgent; disposing it unregisters the agent. Ignored holds the instance
    /// ids of the agent's colliders.
    /// </summary>
    private sealed class Registration(SLTService service, ISLTAgent agent) : IDisposable
    {
        public ISLTAgent Agent { get; } = agent;
        public readonly List<int> Ignored = [];
        public void Dispose() => service.Unregister(this);
    }

    /// <summary>
    /// Created only in RequestPath, which sets all three fields.
    /// </summary>
    private sealed class Pending
    {
        public PathRequest Request = null!;
        public SearchJob Job = null!;
        public Action<PathResult> Callback = null!;
    }
}
