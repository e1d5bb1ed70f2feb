/*
 * Works out whether the game is single-player, hosting or a client by reading LabFusion's network
 * flags through reflection, without changing anything in it. Each read is cached for half a second
 * of the caller's clock.
 */
using System; using System.Linq; using System.Reflection; using SLTCore.Core;
namespace SLTCore;
/// <summary>Read-only LabFusion identity probe. This never patches Fusion, transfers ownership, or sends packets.</summary>
internal sealed class AuthorityProbe
{
    private double _next; private AuthorityMode _cached;
    public AuthorityMode Read(double now)
    {
        // Until half a second has passed since the last real check, the cached mode is returned
        // without any reflection.
        if (now < _next) return _cached; _next = now + .5;
        try
        {
            var a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LabFusion");
            if (a == null) return _cached = AuthorityMode.SinglePlayer;
            var t = a.GetType("LabFusion.Network.NetworkInfo");
            if (t == null) return _cached = AuthorityMode.Unknown;
            if (Get(t, "HasServer") is not bool server) return _cached = AuthorityMode.Unknown;
            if (!server) return _cached = AuthorityMode.SinglePlayer;
            // When IsHost is absent or null, IsServer is used in its place; a value that is not a
            // bool gives Unknown.
            if ((Get(t, "IsHost") ?? Get(t, "IsServer")) is not bool host) return _cached = AuthorityMode.Unknown;
            return _cached = host ? AuthorityMode.Host : AuthorityMode.Client;
        }
        catch { return _cached = AuthorityMode.Unknown; }
    }
    /// <summary>
    /// A public static property takes precedence over a public static field of the same name, and a
    /// null property value also falls through to the field.
    /// </summary>
    private static object? Get(Type t, string n) { var p = t.GetProperty(n, BindingFlags.Public | BindingFlags.Static)?.GetValue(null); if (p != null) return p; var f = t.GetField(n, BindingFlags.Public | BindingFlags.Static); return f?.GetValue(null); }
}
