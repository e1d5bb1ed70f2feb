/*
 * Defines navigation destinations plus the binary wire format and client acceptance rules for
 * replicating planner routes from a host. WireCodec turns an SLTPacket into a little-endian byte
 * buffer and back, and rejects malformed, oversized or out-of-range input instead of decoding it
 * partially. ReplicaGate then filters decoded packets on the client. A Session packet must first
 * set the active session, after which Invalidate packets and per-agent Route packets are accepted
 * only when their sequence numbers advance. NavigationTarget stands apart from the wire path and
 * supplies the final feet position, either fixed up front or computed when asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SLTCore.Core;

/// <summary>Where the agent should finally stand; resolved immediately before claiming the route.</summary>
public abstract class NavigationTarget
{
    /// <summary>
    /// Reports false rather than throwing when no usable position is available at the moment of the
    /// call.
    /// </summary>
    public abstract bool TryGetPosition(out V3 feetPosition);
    /// <summary>
    /// Validates eagerly: a non-finite point, or one 50000 or more from the origin, throws here, so
    /// a fixed target always yields true later.
    /// </summary>
    public static NavigationTarget At(V3 feetPosition) => Usable(feetPosition) ? new FixedTarget(feetPosition) : throw new ArgumentException("A finite destination within world limits is required", nameof(feetPosition));
    /// <summary>
    /// Defers the position to each TryGetPosition call, so the resolver may run many times and its
    /// result is re-checked every time.
    /// </summary>
    public static NavigationTarget Resolve(Func<V3?> resolver) => resolver is null ? throw new ArgumentNullException(nameof(resolver)) : new ResolvedTarget(resolver);
    /// <summary>
    /// Needs every component finite and the distance from the origin strictly below 50000; the
    /// codec rejects waypoints beyond the same radius.
    /// </summary>
    private static bool Usable(V3 p) => p.IsFinite && p.Length < 50000f;
    private sealed class FixedTarget : NavigationTarget { private readonly V3 _position; public FixedTarget(V3 position) => _position = position; public override bool TryGetPosition(out V3 feetPosition) { feetPosition = _position; return true; } }
    /// <summary>
    /// A null result, an out-of-bounds point or any exception from the resolver all become false
    /// with a default output.
    /// </summary>
    private sealed class ResolvedTarget : NavigationTarget { private readonly Func<V3?> _resolver; public ResolvedTarget(Func<V3?> resolver) => _resolver = resolver; public override bool TryGetPosition(out V3 feetPosition) { feetPosition = default; try { var p = _resolver(); if (p is null || !Usable(p.Value)) return false; feetPosition = p.Value; return true; } catch { return false; } } }
}

/// <summary>Host invalidation and deterministic route delivery for clients of the same scene.</summary>
public sealed class SLTPacket
{
    public PacketKind Kind { get; set; }
    public Guid Session { get; set; }
    public uint Sequence { get; set; }
    public string Scene { get; set; } = "";
    public long Revision { get; set; }
    /// <summary>
    /// Read and written only when Kind is Route; for other kinds Encode ignores it and TryDecode
    /// leaves it null.
    /// </summary>
    public PathResult? Route { get; set; }
}

public static class WireCodec
{
    /// <summary>
    /// Checked after the whole packet is written and before any decode, so Encode throws and
    /// TryDecode returns false above 16384 bytes.
    /// </summary>
    public const int MaxPacketBytes = 16 * 1024;
    public const int MaxWaypoints = 512;
    public const ushort Protocol = 1;
    private const uint Magic = 0x43544C53;
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting characters, and emits no byte-order
    /// mark; the decode failure is an ArgumentException, which TryDecode catches.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static byte[] Encode(SLTPacket p)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Utf8, leaveOpen: true);
        // Header order must match TryDecode exactly: magic, protocol, kind, 16 session bytes,
        // sequence, length-prefixed scene, revision.
        w.Write(Magic); w.Write(Protocol); w.Write((byte)p.Kind); w.Write(p.Session.ToByteArray()); w.Write(p.Sequence); Text(w, p.Scene, 128); w.Write(p.Revision);
        if (p.Kind == PacketKind.Route)
        {
            var r = p.Route ?? throw new ArgumentException("Missing route");
            if (r.Points.Count > MaxWaypoints) throw new ArgumentException("Route too long");
            w.Write(r.RequestId); Text(w, r.AgentId, 96); w.Write((byte)r.Status); w.Write(r.Revision); Text(w, r.Reason, 192); w.Write((ushort)r.Points.Count);
            foreach (var q in r.Points)
            {
                // Applies the same waypoint rules the decoder applies, so an encoded route is not
                // rejected on arrival for its points.
                if (!q.Feet.IsFinite || q.Feet.Length > 50000f || !Enum.IsDefined(typeof(MoveKind), q.Kind)) throw new ArgumentException("Invalid waypoint");
                w.Write(q.Feet.X); w.Write(q.Feet.Y); w.Write(q.Feet.Z); w.Write((byte)q.Kind); Text(w, q.ActionId, 96);
            }
        }
        if (ms.Length > MaxPacketBytes) throw new ArgumentException("Packet exceeds limit"); return ms.ToArray();
    }

    public static bool TryDecode(byte[] bytes, out SLTPacket packet)
    {
        packet = new();
        // A cheap pre-check only; truncation later in the buffer surfaces as EndOfStreamException,
        // which is an IOException and is caught below.
        if (bytes is null || bytes.Length < 35 || bytes.Length > MaxPacketBytes) return false;
        try
        {
            using var ms = new MemoryStream(bytes, false); using var r = new BinaryReader(ms, Utf8);
            if (r.ReadUInt32() != Magic || r.ReadUInt16() != Protocol) return false;
            var kind = (PacketKind)r.ReadByte(); if (!Enum.IsDefined(typeof(PacketKind), kind)) return false;
            var sessionBytes = r.ReadBytes(16); if (sessionBytes.Length != 16) return false;
            var p = new SLTPacket { Kind = kind, Session = new Guid(sessionBytes), Sequence = r.ReadUInt32(), Scene = Text(r, 128), Revision = r.ReadInt64() };
            if (kind == PacketKind.Route)
            {
                var id = r.ReadInt64(); var agent = Text(r, 96); var status = (PathStatus)r.ReadByte(); var revision = r.ReadInt64(); var reason = Text(r, 192); int n = r.ReadUInt16();
                // Each waypoint needs at least 15 bytes (three floats, a kind byte and a two-byte
                // text length), so n is checked against the remaining bytes before allocating; for
                // example, n = 100 with 1000 bytes left is rejected because 1500 > 1000.
                if (!Enum.IsDefined(typeof(PathStatus), status) || id < 1 || string.IsNullOrWhiteSpace(agent) || n > MaxWaypoints || n * 15 > ms.Length - ms.Position) return false;
                var points = new List<Waypoint>(n);
                for (int i = 0; i < n; i++) { var v = new V3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); var moveKind = (MoveKind)r.ReadByte(); var action = Text(r, 96); if (!v.IsFinite || v.Length > 50000f || !Enum.IsDefined(typeof(MoveKind), moveKind)) return false; points.Add(new(v, moveKind, action)); }
                // Executable statuses must carry at least one point, which matches
                // PathResult.CanExecute.
                if ((status is PathStatus.Success or PathStatus.Partial) && n == 0) return false;
                p.Route = new PathResult(id, agent, status, revision, points, reason);
            }
            // Leftover bytes after a well-formed packet make the whole packet invalid.
            if (ms.Position != ms.Length) return false; packet = p; return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or OverflowException) { return false; }
    }

    private static void Text(BinaryWriter writer, string text, int max)
    {
        // max counts characters, and the byte bound of four per character covers any UTF-8 text
        // within that many characters.
        var b = Utf8.GetBytes(text); if (text.Length > max || b.Length > max * 4) throw new ArgumentException("Text exceeds protocol limit"); writer.Write((ushort)b.Length); writer.Write(b);
    }

    private static string Text(BinaryReader reader, int max)
    {
        // Bounds the byte count before reading and the decoded character count afterwards,
        // mirroring the writer; for example, max 96 allows up to 384 bytes.
        var n = reader.ReadUInt16(); if (n > max * 4) throw new InvalidDataException("Text exceeds protocol limit"); var b = reader.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); var s = Utf8.GetString(b); if (s.Length > max) throw new InvalidDataException(); return s;
    }
}

/// <summary>Client-side gate tolerating lost invalidations with ordered route acceptance and bounded dedupe.</summary>
public sealed class ReplicaGate
{
    /// <summary>
    /// Holds the last accepted route sequence per agent id, capped at 64 agents per session.
    /// </summary>
    private readonly Dictionary<string, uint> _last = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until the first invalidation of the current session, so the first sequence seen is
    /// always accepted.
    /// </summary>
    private uint? _lastInvalidate;
    public string Scene { get; private set; } = "";
    public Guid Session { get; private set; }
    /// <summary>
    /// Clears the session too, so only a Session packet is accepted until the host announces one.
    /// </summary>
    public void Reset(string scene) { Scene = scene; Session = Guid.Empty; _last.Clear(); _lastInvalidate = null; }
    public bool Accept(SLTPacket packet, bool fromHost)
    {
        // Drops non-host, other-scene and session-less packets before any state changes.
        if (!fromHost || packet.Scene != Scene || packet.Session == Guid.Empty) return false;
        if (packet.Kind == PacketKind.Session)
        {
            // A different session discards ordering state, so its sequences are not compared with
            // the old session's; repeating the current session changes nothing.
            if (Session != packet.Session) { Session = packet.Session; _last.Clear(); _lastInvalidate = null; }
            return true;
        }
        if (packet.Session != Session || Session == Guid.Empty) return false;
        if (packet.Kind == PacketKind.Invalidate)
        {
            // Uses the signed 32-bit difference so that wraparound still counts as newer: last
            // 4294967295 and new 2 give 3, which is accepted, while an equal or older sequence
            // gives zero or less and is dropped.
            if (_lastInvalidate is not null && unchecked((int)(packet.Sequence - _lastInvalidate.Value)) <= 0) return false;
            _lastInvalidate = packet.Sequence;
            return true;
        }
        if (packet.Kind != PacketKind.Route || packet.Route is null) return false;
        var agent = packet.Route.AgentId;
        if (_last.TryGetValue(agent, out var old) && unchecked((int)(packet.Sequence - old)) <= 0) return false;
        // Once 64 agents are tracked, routes for unseen agents are refused while tracked agents
        // keep updating.
        if (_last.Count >= 64 && !_last.ContainsKey(agent)) return false;
        _last[agent] = packet.Sequence; return true;
    }
}
