// Stand-in for UnityEngine.Physics, not Unity's engine: each query is computed against the live box
// colliders of the scene (destroyed, disabled and inactive ones left out, the layer mask and triggers
// honoured), one hit per collider, in no particular order. As in Unity, a ray ignores the colliders it
// starts inside, and a cast reports a collider it already overlaps at distance 0.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized; var n = 0;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
                if (n < results.Length && RayBox(origin, dir, c.bounds, maxDistance, out var t, out var normal))
                    results[n++] = new RaycastHit { collider = c, point = origin + dir * t, normal = normal, distance = t };
            return n;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Il2CppReferenceArray<Collider> results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(point0, point1, radius, results, layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(position, position, radius, results, layerMask, queryTriggerInteraction);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(point1, point2, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, origin, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction triggers)
        {
            Collider.All.RemoveAll(c => !c);
            // UseGlobal acts as Collide here; Unity makes it follow Physics.queriesHitTriggers,
            // true by default, which this stub lacks.
            return Collider.All.Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0 &&
                !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));
        }

        static int Overlap(Vector3 a, Vector3 b, float radius, Il2CppReferenceArray<Collider> results, int mask, QueryTriggerInteraction triggers)
        {
            var n = 0;
            foreach (var c in Live(mask, triggers))
                if (n < results.Length && SegmentDistance(a, b, c.bounds, out _, out _) < radius) results[n++] = c;
            return n;
        }

        static int Cast(Vector3 a, Vector3 b, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance,
            int mask, QueryTriggerInteraction triggers)
        {
            var dir = direction.normalized; var n = 0;
            // Colliders that the whole sweep, grown by the radius, cannot reach are skipped.
            var reach = new Bounds((a + b) * .5f, Abs(a - b)); reach.Encapsulate(new Bounds(reach.center + dir * maxDistance, reach.size)); reach.Expand(radius * 2);
            foreach (var c in Live(mask, triggers))
            {
                var box = c.bounds;
                if (n >= results.Length || !box.Intersects(reach)) continue;
                float Gap(float d) => SegmentDistance(a + dir * d, b + dir * d, box, out _, out _);
                // For a collider overlapped at the start, Unity returns the zero vector as the hit
                // point; this stub returns the sweep's start point a, with the same normal and
                // distance.
                if (Gap(0) <= radius) { results[n++] = new RaycastHit { collider = c, point = a, normal = -dir, distance = 0 }; continue; }
                // The gap is convex in the distance travelled: find its least value, then the first
                // distance at which it reaches the radius.
                var closest = Minimum(Gap, 0, maxDistance);
                if (Gap(closest) > radius) continue;
                float lo = 0, hi = closest;
                for (var i = 0; i < 32; i++) { var mid = (lo + hi) * .5f; if (Gap(mid) <= radius) hi = mid; else lo = mid; }
                SegmentDistance(a + dir * hi, b + dir * hi, box, out var onSegment, out var onBox);
                results[n++] = new RaycastHit { collider = c, point = onBox, normal = (onSegment - onBox).normalized, distance = hi };
            }
            return n;
        }

        /// <summary>Slab test; no hit when the ray starts inside the box.</summary>
        static bool RayBox(Vector3 origin, Vector3 dir, Bounds box, float maxDistance, out float distance, out Vector3 normal)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; normal = default; distance = 0;
            Vector3 lo = box.min, hi = box.max;
            for (var axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis), d = Axis(dir, axis), l = Axis(lo, axis), h = Axis(hi, axis);
                if (MathF.Abs(d) < 1e-9f) { if (o < l || o > h) return false; continue; }
                float t1 = (l - o) / d, t2 = (h - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; normal = Unit(axis, d > 0 ? -1 : 1); }
                exit = MathF.Min(exit, t2);
            }
            if (enter > exit || enter < 0 || enter > maxDistance) return false;
            distance = enter; return true;
        }

        /// <summary>Distance between the segment a-b and the box, with the closest points of each.</summary>
        static float SegmentDistance(Vector3 a, Vector3 b, Bounds box, out Vector3 onSegment, out Vector3 onBox)
        {
            float Gap(float t) => (Vector3.Lerp(a, b, t) - Clamp(Vector3.Lerp(a, b, t), box)).magnitude;
            var t = (a - b).sqrMagnitude < 1e-12f ? 0 : Minimum(Gap, 0, 1);
            onSegment = Vector3.Lerp(a, b, t); onBox = Clamp(onSegment, box);
            return (onSegment - onBox).magnitude;
        }

        /// <summary>Ternary search for the least value of a convex function on [lo, hi].</summary>
        static float Minimum(Func<float, float> f, float lo, float hi)
        {
            for (var i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (f(m1) <= f(m2)) hi = m2; else lo = m1;
            }
            return (lo + hi) * .5f;
        }

        static Vector3 Clamp(Vector3 p, Bounds box)
        {
            Vector3 lo = box.min, hi = box.max;
            return new(Math.Clamp(p.x, lo.x, hi.x), Math.Clamp(p.y, lo.y, hi.y), Math.Clamp(p.z, lo.z, hi.z));
        }
        static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        static Vector3 Unit(int axis, float sign) => axis == 0 ? new(sign, 0, 0) : axis == 1 ? new(0, sign, 0) : new(0, 0, sign);
    }
}
