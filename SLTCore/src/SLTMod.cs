/*
 * MelonLoader entry point. On initialize, it loads the config from the user data folder, creates
 * the service and announces it through SLTAPI. Scene loads and frame updates are forwarded to the
 * service only while it exists.
 */
using System.IO;
using MelonLoader;

[assembly: MelonInfo(typeof(SLTCore.SLTMod), "SLTCore", SLTCore.SLTAPI.Version, "SLTCore")]

namespace SLTCore;

public sealed class SLTMod : MelonMod
{
    public override void OnInitializeMelon()
    {
        var dataDir = Path.Combine(MelonUtils.UserDataDirectory, "SLTCore");
        Directory.CreateDirectory(dataDir);
        var cfg = SLTConfig.Load(Path.Combine(dataDir, "config.json"), LoggerInstance);
        var service = new SLTService(cfg, LoggerInstance, dataDir);
        SLTAPI.Announce(service);
        LoggerInstance.Msg($"SLTCore {SLTAPI.Version} preview loaded. Navigation framework; NPC integration is required. BoneLib is optional.");
    }
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        => SLTAPI.Service?.SceneChanged(sceneName);
    public override void OnUpdate() => SLTAPI.Service?.Tick();
    public override void OnDeinitializeMelon()
    {
        SLTAPI.Service?.Shutdown();
        // Clearing the service makes later callbacks no-ops through the null-conditional calls.
        SLTAPI.Service = null;
    }
}
