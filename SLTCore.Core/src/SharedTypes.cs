/*
 * Defines the value types shared by the planner and the wire codec: a float vector, integer grid
 * keys, an agent's size and movement abilities, candidate support surfaces, waypoints, route
 * results, planning requests and traversal links. Most of these types carry their own validity
 * checks. Several limits line up with WireCodec, such as the 96-character agent id and the 50000
 * radius. AgentProfile feeds both Surface.Fits and PathRequest.IsValid.
 */
using System;
using System.Collections.Generic;

namespace SLTCore.Core;

/// <summary>Immutable three-dimensional point/vector with intentionally small operator set.</summary>
public readonly struct V3 : IEquatable<V3>
{
    public readonly float X, Y, Z;
    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
    /// <summary>
    /// Checked before bounds tests because a NaN component makes Length comparisons false both
    /// ways.
    /// </summary>
    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
    public float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);
    /// <summary>
    /// Ignores Y, treating it as the vertical axis.
    /// </summary>
    public float HorizontalLength => MathF.Sqrt(X * X + Z * Z);
    /// <summary>
    /// Returns the zero vector when the length is at or below 1e-5, instead of dividing by a
    /// near-zero length.
    /// </summary>
    public V3 Normalized => Length is > 1e-5f ? this / Length : default;
    public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator *(V3 a, float b) => new(a.X * b, a.Y * b, a.Z * b);
    public static V3 operator /(V3 a, float b) => new(a.X / b, a.Y / b, a.Z / b);
    public static float Distance(V3 a, V3 b) => (a - b).Length;
    /// <summary>
    /// Uses exact float comparison, so points that differ only by rounding are unequal;
    /// Surface.Equivalent uses tolerances for approximate matches instead.
    /// </summary>
    public bool Equals(V3 b) => X.Equals(b.X) && Y.Equals(b.Y) && Z.Equals(b.Z);
    public override bool Equals(object? o) => o is V3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X:0.00}, {Y:0.00}, {Z:0.00})";
}

/// <summary>Horizontal map cell plus integer Y band; no session-local handle is part of the algorithmic identity.</summary>
public readonly record struct ColumnKey(int X, int Z, int Band);
/// <summary>Traversable feet node key in the same deterministic coordinate space as <see cref="ColumnKey"/>.</summary>
public readonly record struct NodeKey(int X, int Y, int Z);

/// <summary>Geometric envelope used by the planner.</summary>
public sealed class AgentProfile
{
    public float Radius { get; set; } = .28f;
    public float Height { get; set; } = 1.75f;
    public float CrouchHeight { get; set; } = 1.05f;
    public float StepHeight { get; set; } = .3f;
    public float MaxSlopeDegrees { get; set; } = 42f;
    public float MaxDrop { get; set; } = .4f;
    public bool CanCrouch { get; set; } = true;
    public bool CanBreak { get; set; }
    public bool CanJump { get; set; }
    public bool CanClimb { get; set; }
    public float ExtraCost { get; set; }
    /// <summary>
    /// Allowed ranges are radius 0.1 to 2, height from twice the radius up to 5, crouch height
    /// between twice the radius and the height, step 0 to 1, slope 0 to 65 degrees, drop 0 to 4 and
    /// extra cost 0 to 100. The defaults pass: for example, radius 0.28 needs a height of at least
    /// 0.56.
    /// </summary>
    public bool IsValid => float.IsFinite(Radius) && Radius is >= .1f and <= 2 && float.IsFinite(Height) && Height >= Radius * 2 && Height <= 5 && float.IsFinite(CrouchHeight) && CrouchHeight >= Radius * 2 && CrouchHeight <= Height && float.IsFinite(StepHeight) && StepHeight is >= 0 and <= 1f && float.IsFinite(MaxSlopeDegrees) && MaxSlopeDegrees is >= 0 and <= 65 && float.IsFinite(MaxDrop) && MaxDrop is >= 0 and <= 4 && float.IsFinite(ExtraCost) && ExtraCost is >= 0 and <= 100;
    /// <summary>
    /// Every member is a value type, so the shallow clone is fully independent.
    /// </summary>
    public AgentProfile Copy() => (AgentProfile)MemberwiseClone();
    /// <summary>
    /// Custom moves are never allowed by the profile, and any kind without its own flag, such as
    /// Walk, is always allowed.
    /// </summary>
    public bool Allows(MoveKind kind) => kind switch { MoveKind.Crouch => CanCrouch, MoveKind.Break => CanBreak, MoveKind.Jump => CanJump, MoveKind.Climb => CanClimb, MoveKind.Custom => false, _ => true };
}

/// <summary>A stable support proposed by a classifier; it deliberately carries no engine object.</summary>
public sealed class Surface
{
    public NodeKey Key { get; }
    public V3 Feet { get; }
    public float NormalY { get; }
    public float Headroom { get; }
    public bool Dynamic { get; }
    public Surface(NodeKey key, V3 feet, float normalY, float headroom, bool dynamic = false) { Key = key; Feet = feet; NormalY = normalY; Headroom = headroom; Dynamic = dynamic; }
    /// <summary>
    /// The slope test compares the normal's Y with the cosine of the limit; for example, 42 degrees
    /// gives about 0.743. Headroom must reach the crouch height when crouching is possible, or the
    /// full height otherwise, with a 0.01 tolerance.
    /// </summary>
    public bool Fits(AgentProfile p) => NormalY >= MathF.Cos(p.MaxSlopeDegrees * MathF.PI / 180f) && Headroom + .01f >= (p.CanCrouch ? p.CrouchHeight : p.Height);
    /// <summary>
    /// Counts two surfaces as the same when they share the key and dynamic flag, their feet are
    /// within 0.01, headroom is within 0.03 and normal Y is within 0.02.
    /// </summary>
    internal bool Equivalent(Surface other) => Key == other.Key && V3.Distance(Feet, other.Feet) < .01f && MathF.Abs(Headroom - other.Headroom) < .03f && MathF.Abs(NormalY - other.NormalY) < .02f && Dynamic == other.Dynamic;
}

/// <summary>Immutable vector-space feet position emitted by Core or by a host adapter action.</summary>
public readonly record struct Waypoint(V3 Feet, MoveKind Kind = MoveKind.Walk, string ActionId = "");

/// <summary>Resolved or queued query; credentials, names and script-specific commands are deliberately absent.</summary>
public sealed class PathResult
{
    public long RequestId { get; }
    public string AgentId { get; }
    public PathStatus Status { get; }
    public long Revision { get; }
    public IReadOnlyList<Waypoint> Points { get; }
    public string Reason { get; }
    public bool CanExecute => Status is PathStatus.Success or PathStatus.Partial;
    /// <summary>
    /// Points are copied into a read-only list, so later changes to the caller's list do not alter
    /// the result; null becomes an empty array.
    /// </summary>
    public PathResult(long requestId, string agentId, PathStatus status, long revision, IReadOnlyList<Waypoint>? points = null, string reason = "") { RequestId = requestId; AgentId = agentId; Status = status; Revision = revision; Points = points is null ? Array.Empty<Waypoint>() : new List<Waypoint>(points).AsReadOnly(); Reason = reason; }
}

/// <summary>Bounded planning question; datasets and screen/world adaptation are supplied separately.</summary>
public sealed class PathRequest
{
    public long RequestId { get; set; }
    public string AgentId { get; set; } = "";
    public V3 Start { get; set; }
    public V3 Goal { get; set; }
    public AgentProfile Profile { get; set; } = new();
    public bool AllowPartial { get; set; }
    /// <summary>
    /// The 96-character id limit matches the codec's agent text limit, and the start and goal must
    /// be at most 150 apart.
    /// </summary>
    public bool IsValid => RequestId > 0 && !string.IsNullOrWhiteSpace(AgentId) && AgentId.Length <= 96 && Start.IsFinite && Goal.IsFinite && Start.Length < 50000f && Goal.Length < 50000f && V3.Distance(Start, Goal) <= 150f && Profile is not null && Profile.IsValid;
    /// <summary>
    /// A missing profile is replaced by one with a NaN radius, so the copy fails IsValid instead of
    /// throwing on null.
    /// </summary>
    public PathRequest Copy() => new() { RequestId = RequestId, AgentId = AgentId, Start = Start, Goal = Goal, Profile = Profile?.Copy() ?? new AgentProfile { Radius = float.NaN }, AllowPartial = AllowPartial };
}

/// <summary>Integrator-owned non-walk traversal. Link dimensions target the feet at both ends of the transition.</summary>
public sealed class TraversalLink
{
    public string Id { get; }
    public V3 From { get; }
    public V3 To { get; }
    public MoveKind Kind { get; }
    public float Width { get; }
    public float Height { get; }
    public float Cost { get; }
    public bool Bidirectional { get; }
    /// <summary>
    /// Rejects blank or over-96-character ids, non-finite ends, non-positive sizes and negative
    /// extra cost. Cost is the straight-line length plus the extra; for example, (0,0,0) to (3,4,0)
    /// with the default 3 gives 5 + 3 = 8.
    /// </summary>
    public TraversalLink(string id, V3 from, V3 to, MoveKind kind, float width, float height, float extraCost = 3f, bool bidirectional = false) { if (string.IsNullOrWhiteSpace(id) || id.Length > 96 || !from.IsFinite || !to.IsFinite || !float.IsFinite(width) || !float.IsFinite(height) || width <= 0 || height <= 0 || !float.IsFinite(extraCost) || extraCost < 0) throw new ArgumentException("Invalid traversal link"); Id = id; From = from; To = to; Kind = kind; Width = width; Height = height; Cost = V3.Distance(from, to) + extraCost; Bidirectional = bidirectional; }
}
