/*
 * Decides which map columns get scanned, and in what order, under a per-call time limit. Focus and
 * Endpoint register lazy area enumerators. Each Tick first advances these enumerators round-robin,
 * for at most 80 steps, and queues only columns whose last scan is at least RescanSeconds old as
 * normal work. Endpoint and Dirty push urgent columns. Tick then drains urgent work before normal
 * work into one active ColumnScan and keeps stepping it while time remains. The hash sets define
 * what is pending; the queues can hold stale entries, which are skipped when dequeued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SLTCore.Core;

namespace SLTCore;
using Col = SLTCore.Core.ColumnKey;

sealed class MapScheduler
{
    readonly WorldMap _map; readonly SLTConfig _config;
    readonly Queue<Col> _urgent = new(); readonly HashSet<Col> _urgentSet = new();
    readonly Queue<Col> _normal = new(); readonly HashSet<Col> _normalSet = new();
    ColumnScan _active; Col _activeKey;
    readonly List<IEnumerator<Col>> _areas = new();
    int _areaCursor;
    public int Pending => _urgentSet.Count + _normalSet.Count;
    public MapScheduler(WorldMap map, SLTConfig config) { _map = map; _config = config; }

    /// <summary>
    /// Caps concurrent area walks at 16 and ignores non-finite points.
    /// </summary>
    public void Focus(V3 p)
    {
        if (_areas.Count >= 16 || !p.IsFinite) return;
        _areas.Add(Area(p).GetEnumerator());
    }
    IEnumerable<Col> Area(V3 p)
    {
        Col center = _map.ColumnAt(p);
        // Radius in columns: with ScanRadius 8 and CellSize .5, r is 16.
        int r = (int)MathF.Ceiling(_config.ScanRadius / _map.CellSize);
        for (int ring = 0; ring <= r; ring++)
        for (int dx = -ring; dx <= ring; dx++) for (int dz = -ring; dz <= ring; dz++)
        {
            // Keeps only cells on the current square ring that also fall inside the radius-r disc,
            // so the walk spreads outward from the center. At ring 16, the cell (16,16) is skipped
            // because 512 > 256. Each kept cell yields three bands: the center band, the one above
            // and the one below.
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring || dx * dx + dz * dz > r * r) continue;
            yield return new Col(center.X + dx, center.Z + dz, center.Band);
            yield return new Col(center.X + dx, center.Z + dz, center.Band + 1);
            yield return new Col(center.X + dx, center.Z + dz, center.Band - 1);
        }
    }
    /// <summary>
    /// Marks a 5x5 block around a path endpoint, on its band and the one below, as urgent, then
    /// adds a wider area walk.
    /// </summary>
    public void Endpoint(V3 p)
    {
        Col c = _map.ColumnAt(p);
        for (int dx = -2; dx <= 2; dx++) for (int dz = -2; dz <= 2; dz++)
        { Enqueue(new Col(c.X + dx, c.Z + dz, c.Band), true); Enqueue(new Col(c.X + dx, c.Z + dz, c.Band - 1), true); }
        Focus(p);
    }
    void Enqueue(Col c, bool urgent)
    {
        // Once the cap is reached, nothing is added or promoted, not even urgent columns.
        if (Pending >= _config.MaxColumns) return;
        if (urgent)
        {
            // Removing the column from the normal set leaves its queue entry stale; Tick skips it
            // because the set removal fails.
            _normalSet.Remove(c);
            if (_urgentSet.Add(c)) _urgent.Enqueue(c);
            // If this column is being scanned now, that scan is discarded, so the column is
            // scanned again from scratch as urgent work.
            if (_active != null && _activeKey == c) { _active = null; }
        }
        else if (!_urgentSet.Contains(c) && _normalSet.Add(c)) _normal.Enqueue(c);
    }

    public void Dirty(UnityEngine.Bounds bounds)
    {
        // Expands the bounds by one column on X and Z, and stops after 512 columns.
        Col a = _map.ColumnAt(UnityConvert.SLT(bounds.min)), b = _map.ColumnAt(UnityConvert.SLT(bounds.max));
        int n = 0;
        for (int x = a.X - 1; x <= b.X + 1; x++) for (int z = a.Z - 1; z <= b.Z + 1; z++)
        for (int k = a.Band; k <= b.Band; k++)
        {
            if (n++ >= 512) return;
            Enqueue(new Col(x, z, k), true);
        }
    }

    public void Tick(UnityWorld world, double now, double milliseconds)
    {
        for (int k = 0; k < 80 && _areas.Count > 0; k++)
        {
            // The modulo keeps the cursor valid after an enumerator is removed. The cursor is not
            // advanced on removal, so the next enumerator slides into that slot.
            _areaCursor %= _areas.Count;
            var area = _areas[_areaCursor];
            if (!area.MoveNext()) { area.Dispose(); _areas.RemoveAt(_areaCursor); continue; }
            if (now - _map.LastScanned(area.Current) >= _config.RescanSeconds) Enqueue(area.Current, false);
            _areaCursor++;
        }
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalMilliseconds < milliseconds)
        {
            if (_active == null)
            {
                bool got = false;
                // Queue entries no longer in their set were promoted or cleared, so they are
                // dropped here.
                while (_urgent.TryDequeue(out var k)) { if (!_urgentSet.Remove(k)) continue; _activeKey = k; got = true; break; }
                if (!got) while (_normal.TryDequeue(out var k)) { if (!_normalSet.Remove(k)) continue; _activeKey = k; got = true; break; }
                if (!got) return;
                _active = new ColumnScan(_activeKey);
            }
            bool done = _active.Step(world, _map, now);
            // An unfinished scan stays in _active and resumes on the next Tick.
            if (!done) return;
            _active = null;
        }
    }
    public void Clear()
    {
        // Drops all pending work and disposes the area enumerators.
        _active = null; _urgent.Clear(); _normal.Clear(); _urgentSet.Clear(); _normalSet.Clear();
        foreach (var a in _areas) a.Dispose(); _areas.Clear(); _areaCursor = 0;
    }
}
