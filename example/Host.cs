using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace Example;

/// <summary>
/// The host's part, which MelonLoader and the game play for the mods: loads each mod from its
/// assembly's MelonInfo, places the scene's boxes, loads the scene and runs the frames.
/// </summary>
public sealed class Host : IDisposable
{
    public const float FrameSeconds = 1 / 60f;
    readonly List<MelonMod> _mods = new();
    readonly List<GameObject> _objects = new();

    public Host(string userDataDirectory, params Assembly[] modAssemblies)
    {
        MelonUtils.UserDataDirectory = userDataDirectory;
        foreach (var assembly in modAssemblies)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " carries no MelonInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            _mods.Add(mod);
            mod.OnInitializeMelon();
        }
    }

    /// <summary>A box collider of the given world center and size.</summary>
    public GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name);
        box.transform.position = center;
        box.AddComponent<Collider>().size = size;
        _objects.Add(box);
        return box;
    }

    public void LoadScene(string sceneName)
    {
        foreach (var mod in _mods) mod.OnSceneWasLoaded(0, sceneName);
    }

    public void Frame()
    {
        Time.Advance(FrameSeconds);
        foreach (var mod in _mods) mod.OnUpdate();
    }

    /// <summary>Runs frames until done holds or maxFrames have passed; tells whether it held.</summary>
    public bool RunUntil(Func<bool> done, int maxFrames)
    {
        for (var i = 0; i < maxFrames && !done(); i++) Frame();
        return done();
    }

    public void Dispose()
    {
        foreach (var mod in _mods) mod.OnDeinitializeMelon();
        foreach (var box in _objects) UnityEngine.Object.Destroy(box);
    }
}
