using System;
using System.IO;
using Example;
using SLTCore;
using SLTCore.Fusion;
using UnityEngine;
using Xunit;

// The mods, the service and the stand-ins keep static state, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SLTCore.Tests;

/// <summary>A host with the mods loaded over a 12 m floor, in a user data folder of its own.</summary>
sealed class World : IDisposable
{
    public readonly string UserData = Path.Combine(Path.GetTempPath(), "sltcore-tests", Guid.NewGuid().ToString("N"));
    public readonly Host Host;
    public SLTService Service => SLTAPI.Service!;

    public World(bool fusion = false, string? config = null)
    {
        if (config != null) { Directory.CreateDirectory(Path.Combine(UserData, "SLTCore")); File.WriteAllText(ConfigPath, config); }
        Host = fusion ? new Host(UserData, typeof(SLTMod).Assembly, typeof(FusionBridgeMod).Assembly) : new Host(UserData, typeof(SLTMod).Assembly);
        Host.Box("Floor", new(0, -.1f, 0), new(12, .2f, 12));
        Host.LoadScene("test");
        Host.Frame();
    }

    public string ConfigPath => Path.Combine(UserData, "SLTCore", "config.json");

    public Npc Agent(string id, float x, float z, bool register = true)
    {
        var npc = new Npc(Host, id, new Vector3(x, 0, z));
        if (register) Service.RegisterAgent(npc);
        return npc;
    }

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(UserData, true);
    }
}
