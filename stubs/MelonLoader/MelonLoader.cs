// Stand-in for MelonLoader, not the loader itself: the base class a mod derives from, the logger it
// writes to (the console), the UserData folder and the attribute by which the loader finds a mod's
// class. Loading and calling the mods is the host's part.
using System;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
    }

    public abstract class MelonMod
    {
        MelonLogger.Instance? _logger;
        /// <summary>Named after the mod's MelonInfo, as the loader names it.</summary>
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Warning(string text) => Write("MelonLoader", "Warning: ", text);
        static void Write(string source, string level, string text) => Console.WriteLine($"[{source}] {level}{text}");

        public sealed class Instance(string name)
        {
            public void Msg(string text) => Write(name, "", text);
            public void Warning(string text) => Write(name, "Warning: ", text);
            public void Error(string text) => Write(name, "Error: ", text);
        }
    }

    public static class MelonUtils
    {
        /// <summary>The game's UserData folder; the host points it where it keeps user data.</summary>
        public static string UserDataDirectory { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
