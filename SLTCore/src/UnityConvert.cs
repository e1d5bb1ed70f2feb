/*
 * Converts between Unity's Vector3 and the core V3, one component at a time.
 */
using UnityEngine; using SLTCore.Core;
namespace SLTCore;
internal static class UnityConvert
{
    public static Vector3 Unity(this V3 v) => new(v.X, v.Y, v.Z);
    public static V3 SLT(this Vector3 v) => new(v.x, v.y, v.z);
}
