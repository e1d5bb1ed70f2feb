/*
 * Plans an NPC route in one process, once or as a LabFusion host and then its client. Plan starts
 * a Host with the SLTCore and bridge mods, builds the scene, registers an Npc and runs frames
 * until its path callback fires. In the fusion run the host pass's relayed messages are copied out
 * of MessageRelay.Sent, and a second Host with client flags replays them until the client's agent
 * records a replicated route. The static NetworkInfo flags and the Sent list are shared by both
 * passes, so the order of these steps matters.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using MelonLoader;
using SLTCore;
using SLTCore.Core;
using SLTCore.Fusion;
using UnityEngine;

namespace Example;

/// <summary>
/// The start: plays the host for both mods over a small scene, then an NPC mod that asks SLTCore for
/// a route. Arguments: a goal "x y z", or "fusion" to play a LabFusion host and then its client.
/// </summary>
public static class Program
{
    const string Scene = "example";
    /// <summary>
    /// 1200 frames at 1/60 s each is 20 seconds of host time.
    /// </summary>
    const int MaxFrames = 60 * 20;
    static readonly Vector3 Start = new(0, 0, -4);

    public static int Main(string[] args)
    {
        // "fusion" counts only as the sole argument; any other arguments must be exactly three
        // numbers.
        var fusion = args.Length == 1 && args[0] == "fusion";
        var goal = new V3(0, 0, 4);
        if (!fusion && args.Length > 0)
        {
            // Parsed with the invariant culture, so "1.5" works in any locale; an unparsable value
            // becomes NaN and a wrong count gives null, and both are caught by the next check.
            var v = args.Length == 3 ? args.Select(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray() : null;
            // Exit codes: 2 for bad arguments, 1 when no route is found, 0 on success.
            if (v == null || v.Any(float.IsNaN)) { Console.WriteLine("usage: example [x y z | fusion]"); return 2; }
            goal = new V3(v[0], v[1], v[2]);
        }
        var userData = Path.Combine(Environment.CurrentDirectory, "UserData");
        if (!fusion) return Plan(userData, goal) != null ? 0 : 1;

        NetworkInfo.HasServer = true; NetworkInfo.IsHost = true; NetworkInfo.IsClient = false; NetworkInfo.LocalSmallId = 0;
        Console.WriteLine("== LabFusion host ==");
        if (Plan(userData, goal) == null) return 1;
        // The host pass's messages are copied before clearing, so the client pass replays only
        // these and its own relays start from an empty list.
        var relayed = MessageRelay.Sent.ToList(); MessageRelay.Sent.Clear();

        NetworkInfo.IsHost = false; NetworkInfo.IsClient = true; NetworkInfo.LocalSmallId = 1;
        Console.WriteLine("== LabFusion client ==");
        // Plan disposed its Host on return, so the client pass builds a new Host and scene.
        using var host = StartHost(userData);
        var npc = new Npc(host, "npc-1", Start, movementAuthority: false);
        using var registration = SLTAPI.Service!.RegisterAgent(npc);
        // The host's messages arrive one a frame.
        var next = 0;
        host.RunUntil(() =>
        {
            // RunUntil calls this condition before every frame and once more at the end, so each
            // call may deliver one more message.
            if (next < relayed.Count) MessageRelay.Deliver(relayed[next++]);
            return npc.ReplicatedRoutes.Count > 0;
        }, MaxFrames);
        if (npc.ReplicatedRoutes.Count == 0) { Console.WriteLine("The client received no route."); return 1; }
        Print("Route received by the client's agent", npc.ReplicatedRoutes[0]);
        return 0;
    }

    static Host StartHost(string userData)
    {
        // Mods are initialized, told of the scene and updated in this assembly order.
        var host = new Host(userData, typeof(SLTMod).Assembly, typeof(FusionBridgeMod).Assembly);
        BuildScene(host);
        host.LoadScene(Scene);
        return host;
    }

    /// <summary>A floor, a wall across it with a doorway, a low step, a loose crate and the player's rig.</summary>
    static void BuildScene(Host host)
    {
        host.Box("Floor", new(0, -.1f, 0), new(12, .2f, 12));
        // The two walls run from x -6 to -0.6 and from 0.6 to 6 at z 0, leaving a doorway 1.2 wide
        // whose lintel starts at y 2.2; Start and the default goal lie on opposite sides of the
        // wall.
        host.Box("Wall left", new(-3.3f, 1.25f, 0), new(5.4f, 2.5f, .2f));
        host.Box("Wall right", new(3.3f, 1.25f, 0), new(5.4f, 2.5f, .2f));
        host.Box("Lintel", new(0, 2.35f, 0), new(1.2f, .3f, .2f));
        host.Box("Step", new(0, .1f, 2.5f), new(3, .2f, 1));
        host.Box("Crate", new(2, .3f, -2), new(.6f, .6f, .6f)).AddComponent<Rigidbody>();
        var rig = host.Box("Rig", new(-3, .9f, -3), new(.5f, 1.8f, .5f));
        rig.AddComponent<RigManager>();
        var head = new GameObject("Head") { tag = "MainCamera" };
        head.transform.position = new(-3, 1.6f, -3);
        head.transform.SetParent(rig.transform);
        head.AddComponent<Camera>();
    }

    /// <summary>The NPC mod: registers its agent and asks once for a route to the goal.</summary>
    static PathResult? Plan(string userData, V3 goal)
    {
        using var host = StartHost(userData);
        var service = SLTAPI.Service ?? throw new InvalidOperationException("SLTCore did not announce its service");
        var npc = new Npc(host, "npc-1", Start);
        using var registration = service.RegisterAgent(npc);
        host.Frame();
        PathResult? result = null;
        // The callback only stores the result; an ArgumentException thrown by the request makes
        // Plan return null, so Main exits with 1.
        try { service.RequestPath(npc.Id, npc.Feet, NavigationTarget.At(goal), npc.Profile, r => result = r); }
        catch (ArgumentException e) { Console.WriteLine("Goal refused: " + e.Message); return null; }
        if (!host.RunUntil(() => result != null, MaxFrames)) { Console.WriteLine("No result within " + MaxFrames + " frames."); return null; }
        Print($"Route from {npc.Feet} to {goal}", result!);
        // MelonUtils.UserDataDirectory was set by the Host to userData; these paths are only
        // printed.
        var dir = Path.Combine(MelonUtils.UserDataDirectory, "SLTCore");
        Console.WriteLine("Settings: " + Path.Combine(dir, "config.json"));
        Console.WriteLine("Diagnostics: " + Path.Combine(dir, "diagnostics.json"));
        return result;
    }

    static void Print(string title, PathResult result)
    {
        Console.WriteLine($"{title}: {result.Status}" + (result.Reason.Length > 0 ? " (" + result.Reason + ")" : ""));
        foreach (var point in result.Points) Console.WriteLine($"  {point.Kind,-6} {point.Feet}" + (point.ActionId.Length > 0 ? " " + point.ActionId : ""));
    }
}
