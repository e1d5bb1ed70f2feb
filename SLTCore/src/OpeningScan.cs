/*
 * Probes a grid of points on the plane perpendicular to the normal, each testing free space along
 * the normal. The probing is spread over several Step calls under both a time limit and the world
 * query budget. When all points are done, the grid and its center cell go to OpeningMath.Measure,
 * and the resulting rectangle becomes the OpeningResult. If Invalidate saw an overlapping change
 * at any time, no rectangle is measured.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using SLTCore.Core;

namespace SLTCore;

// Directional probe measuring face-aligned free space around a point. The grid is
// 3x3..21x21.
sealed class OpeningScan
{
    readonly V3 _center, _normal;
    readonly Vector3 _right, _up;
    readonly float _resolution, _depth;
    readonly bool[,] _free;
    int _index;
    readonly Bounds _bounds;
    bool _invalidated;
    public OpeningResult Result { get; private set; }
    public System.Action<OpeningResult> Callback { get; }

    public OpeningScan(V3 center, V3 normal, float width, float height, float depth, float resolution,
        System.Action<OpeningResult> callback)
    {
        if (!center.IsFinite || !normal.IsFinite || normal.Length < .9f
            || !float.IsFinite(width) || !float.IsFinite(height) || !float.IsFinite(depth) || !float.IsFinite(resolution)
            || width is < .2f or > 6f || height is < .2f or > 6f || depth is < .1f or > 3f || resolution is < .1f or > .5f)
            throw new ArgumentException("Invalid opening probe dimensions");
        _center = center; _normal = normal.Normalized; _depth = depth;
        // Coarsens the cell size so the larger side needs at most 20 cells; for example, width 6
        // at resolution .1 becomes .3.
        _resolution = MathF.Max(resolution, MathF.Max(width, height) / 20f);
        // The OR with 1 forces an odd count so that a center cell exists; width 2 at .25 gives 8,
        // which becomes 9.
        int w = Math.Clamp((int)MathF.Floor(width / _resolution) | 1, 3, 21);
        int h = Math.Clamp((int)MathF.Floor(height / _resolution) | 1, 3, 21);
        _free = new bool[w, h]; Callback = callback;
        var n = UnityConvert.Unity(_normal);
        // Picks a reference axis that is not nearly parallel to the normal, so the cross product
        // cannot degenerate.
        _right = Vector3.Cross(MathF.Abs(n.y) > .9f ? Vector3.forward : Vector3.up, n).normalized;
        _up = Vector3.Cross(n, _right).normalized;
        // The absolute axes project the rotated grid and depth onto a world-aligned box, padded by
        // one cell.
        var extents = Abs(_right) * (w * _resolution * .5f) + Abs(_up) * (h * _resolution * .5f)
            + Abs(n) * (depth * .5f) + Vector3.one * _resolution;
        _bounds = new Bounds(UnityConvert.Unity(center), extents * 2);
    }
    static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
    /// <summary>
    /// Only sets a flag; probing continues, but the result will report Invalidated with no
    /// rectangle.
    /// </summary>
    public void Invalidate(Bounds bounds) { if (_bounds.Intersects(bounds)) _invalidated = true; }
    public bool Step(UnityWorld world, double now, double milliseconds)
    {
        int w = _free.GetLength(0), h = _free.GetLength(1);
        var sw = Stopwatch.StartNew();
        while (_index < w * h && sw.Elapsed.TotalMilliseconds < milliseconds)
        {
            // Each point costs two queries. The index is not yet advanced, so a refused budget
            // resumes at the same point on the next call.
            if (!world.Budget.Take(2)) return false;
            int x = _index % w, y = _index / w; _index++;
            // Subtracting w/2 centers the grid: with w = 9, x runs from -4 to 4 cells.
            var point = UnityConvert.Unity(_center) + _right * ((x - w / 2) * _resolution) + _up * ((y - h / 2) * _resolution);
            _free[x, y] = world.OpeningPixelFree(point, UnityConvert.Unity(_normal), _resolution * .72f, _depth);
        }
        if (_index < w * h) return false;
        var rect = _invalidated ? null : OpeningMath.Measure(_free, w / 2, h / 2);
        // Moves the center to the middle of the measured rectangle, in grid cells, or keeps the
        // probe center when nothing was found.
        var p = rect == null ? UnityConvert.Unity(_center)
            : UnityConvert.Unity(_center) + _right * (((rect.Value.Left + rect.Value.Right) * .5f - w / 2) * _resolution)
            + _up * (((rect.Value.Bottom + rect.Value.Top) * .5f - h / 2) * _resolution);
        Result = new OpeningResult { Center = UnityConvert.SLT(p), Normal = _normal, Found = rect != null,
            Width = (rect?.Width ?? 0) * _resolution, Height = (rect?.Height ?? 0) * _resolution, Resolution = _resolution,
            Invalidated = _invalidated,
            Kind = _normal.Y > .7f ? OpeningKind.Floor : _normal.Y < -.7f ? OpeningKind.Ceiling : OpeningKind.Wall,
            Truncated = rect == null || rect.Value.Left == 0 || rect.Value.Bottom == 0 || rect.Value.Right == w - 1 || rect.Value.Top == h - 1,
            ObservedAt = now };
        return true;
    }
}
