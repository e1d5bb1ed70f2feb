/*
 * Keeps a bounded set of colliders that physics queries hit, keyed by Unity instance id, and
 * reports when they move, rotate, appear or vanish. Observe adds dynamic or destructible colliders
 * on its own, with a five-second recheck cooldown. Register adds persistent entries under an id
 * the caller chooses. Tick polls a rotating slice of entries, raising Dirty with a padded region
 * and Changed with the updated info. An entry is dropped when its collider is gone or, for
 * non-persistent entries, when it has gone unseen for 45 seconds.
 */
using System; using System.Linq; using UnityEngine; using SLTCore.Core;
using Il2CppSLZ.Marrow;
namespace SLTCore;
/// <summary>Discovers gameplay colliders as a matching ray passes. Detection is not permanent confirmation.</summary>
public sealed class ObstacleInfo
{
    public string Id { get; internal set; } = ""; public V3 Center { get; internal set; }
    public V3 Size { get; internal set; } public ObstacleKind Kind { get; internal set; }
    public bool ConfirmedBreakable { get; internal set; } public bool IsActive { get; internal set; }
    public double ObservedAt { get; internal set; }
}
internal sealed class ObstacleTracker
{
    /// <summary>
    /// Last and Rotation hold the bounds and rotation from the last reported change; Tick compares
    /// the current state against them.
    /// </summary>
    private sealed class Entry { public Collider Collider = null!; public Bounds Last; public Quaternion Rotation; public ObstacleInfo Info = new(); public double LastSeen; public bool Persistent; }
    private readonly System.Collections.Generic.Dictionary<int, Entry> _tracked = new();
    /// <summary>
    /// Holds the time each collider was last examined by Observe, tracked or not, so a rejected
    /// collider is looked at again only after five seconds.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, double> _checked = new();
    // Reference-counted because marker reset and destructible suppression may overlap.
    private readonly System.Collections.Generic.Dictionary<int, int> _ignored = new();
    private readonly int _limit; private int _cursor;
    public event Action<Bounds>? Dirty; public event Action<ObstacleInfo>? Changed;
    public double Now { get; set; } public int Count => _tracked.Count;
    public ObstacleTracker(int limit) { _limit = limit; }
    public bool IsIgnored(Collider? c) => c && _ignored.ContainsKey(c.GetInstanceID());
    public void Ignore(Collider? c, bool ignored) { if (!c) return; IgnoreId(c.GetInstanceID(), ignored); }
    public void IgnoreId(int id, bool ignored)
    {
        _ignored.TryGetValue(id, out var count);
        // Ignoring removes any tracked entry at once. Observe accepts the collider again only
        // after every Ignore(true) has been matched by an Ignore(false).
        if (ignored) { _ignored[id] = count + 1; _tracked.Remove(id); }
        else if (count <= 1) _ignored.Remove(id);
        else _ignored[id] = count - 1;
    }
    public void Observe(Collider? c)
    {
        if (!c || IsIgnored(c)) return; var id = c.GetInstanceID();
        if (_tracked.TryGetValue(id, out var e)) { e.LastSeen = Now; return; }
        if (_tracked.Count >= _limit || (_checked.TryGetValue(id, out var last) && Now - last < 5)) return;
        // Clearing the whole cooldown table once it reaches four times the limit keeps its size
        // bounded; ids cleared this way may be rechecked straight away.
        if (_checked.Count >= _limit * 4) _checked.Clear();
        _checked[id] = Now; var body = c.attachedRigidbody; var d = c.GetComponentInParent<ObjectDestructible>();
        // Only colliders with a rigidbody or a destructible parent get tracked. Static geometry is
        // recorded in the cooldown table only.
        if (!body && !d) return; Track(c, "local:" + id, d ? ObstacleKind.Destructible : ObstacleKind.Dynamic, d);
    }
    public void Register(Collider collider, string stableId, ObstacleKind kind, bool confirmedBreakable)
    {
        if (!collider || string.IsNullOrWhiteSpace(stableId) || stableId.Length > 96)
            throw new ArgumentException("Invalid obstacle registration");
        if (_tracked.Count >= _limit && !_tracked.ContainsKey(collider.GetInstanceID()))
            throw new InvalidOperationException("Obstacle registration limit reached");
        Track(collider, stableId, kind, confirmedBreakable);
        // Persistent exempts the entry from idle expiry in Tick, but the entry is still removed
        // once its collider is destroyed.
        _tracked[collider.GetInstanceID()].Persistent = true;
    }
    private void Track(Collider c, string id, ObstacleKind kind, bool confirmed)
    {
        // At the limit, ids already tracked can still be refreshed, but new ones are dropped
        // without notice.
        if (_tracked.Count >= _limit && !_tracked.ContainsKey(c.GetInstanceID())) return;
        var b = c.bounds; _tracked[c.GetInstanceID()] = new Entry { Collider = c, Last = b, Rotation = c.transform.rotation, LastSeen = Now,
            Info = new ObstacleInfo { Id = id, Center = b.center.SLT(), Size = b.size.SLT(), Kind = kind,
                ConfirmedBreakable = confirmed, IsActive = c.enabled && c.gameObject.activeInHierarchy, ObservedAt = Now } };
    }
    /// <summary>Polled rather than relying on Il2Cpp component destructors. Budget is fixed per call.</summary>
    public void Tick(int max = 32)
    {
        // The keys are copied so entries can be removed from the dictionary inside the loop.
        var done = 0; var keys = _tracked.Keys.ToArray(); if (keys.Length == 0) return;
        // Resuming at the cursor spreads polling across calls: with 80 entries and max 32,
        // successive calls start at 0, 32 and 64, then at 96 % 80 = 16.
        var start = _cursor % keys.Length;
        for (var step = 0; step < keys.Length && done < max; step++, done++)
        {
            var k = keys[(start + step) % keys.Length]; var e = _tracked[k];
            var c = e.Collider;
            var active = c && c.enabled && c.gameObject.activeInHierarchy;
            var b = active ? c.bounds : e.Last;
            // A squared distance of .0009 equals 3 cm of movement or size change; rotation counts
            // only past 2 degrees and only while the collider is active.
            var moved = (b.center - e.Last.center).sqrMagnitude > .0009f || (b.size - e.Last.size).sqrMagnitude > .0009f ||
                (active && Quaternion.Angle(c.transform.rotation, e.Rotation) > 2);
            if (moved || active != e.Info.IsActive)
            { var u = e.Last; u.Encapsulate(b); u.Expand(.75f); Dirty?.Invoke(u); e.Last = b; e.Info.Center = b.center.SLT();
                e.Info.Size = b.size.SLT(); e.Info.IsActive = active; e.Info.ObservedAt = Now;
                if (active) e.Rotation = c.transform.rotation;
                Changed?.Invoke(e.Info); }
            // Because && binds tighter than ||, a destroyed collider is removed even when
            // persistent, while idle expiry applies only to non-persistent entries.
            if (!c || Now - e.LastSeen > 45 && !e.Persistent) _tracked.Remove(k);
        }
        // Entries removed during this call can make the cursor run ahead, which only shifts where
        // the next slice starts.
        _cursor = start + done;
    }
    /// <summary>Remove persisted colliders during a rebake or ownership/context reset.</summary>
    public void Unregister(string stableId)
    {
        foreach (var pair in _tracked.Where(p => p.Value.Info.Id == stableId).ToArray())
        {
            Dirty?.Invoke(pair.Value.Last); _tracked.Remove(pair.Key);
        }
    }
    /// <summary>
    /// Returns copies, so later Tick updates to tracked info do not show through in the list a
    /// caller already holds.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ObstacleInfo> Nearby(V3 center, float radius) =>
        _tracked.Values.Where(e => V3.Distance(e.Info.Center, center) <= radius).Select(e => new ObstacleInfo
        { Id = e.Info.Id, Center = e.Info.Center, Size = e.Info.Size, Kind = e.Info.Kind,
            ConfirmedBreakable = e.Info.ConfirmedBreakable, IsActive = e.Info.IsActive, ObservedAt = e.Info.ObservedAt }).ToArray();
    public void Clear() { _tracked.Clear(); _checked.Clear(); _ignored.Clear(); _cursor = 0; }
}
