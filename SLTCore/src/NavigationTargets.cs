using System;
using UnityEngine;

namespace SLTCore;
using SLTCore.Core;

public static class NavigationTargets
{
    /// <summary>
    /// Builds a target that follows a transform's position plus a fixed offset, and resolves to
    /// null once the Unity object is destroyed.
    /// </summary>
    public static NavigationTarget TrackTransform(Transform target, V3 worldOffset = default)
    {
        if (!worldOffset.IsFinite) throw new ArgumentException("Offset must be finite", nameof(worldOffset));
        return NavigationTarget.Resolve(() => target
            ? UnityConvert.SLT(target.position) + worldOffset : null);
    }
}
