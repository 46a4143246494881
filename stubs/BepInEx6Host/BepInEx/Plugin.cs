// Stand-in for BepInEx 6's plug-in surface (BepInEx, BepInEx.Unity.IL2CPP, BepInEx.Logging):
// the attributes, the config folder, the IL2CPP plug-in base and a log source. Not BepInEx.
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string guid, string version) : Attribute
    {
        public string DependencyGUID { get; } = guid;
        public string VersionRange { get; } = version;
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder; the stand-in host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public sealed record LogEventArgs(object Data, LogLevel Level, ManualLogSource Source);

    /// <summary>A named log; each line goes to the console and to LogEvent's listeners.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public event EventHandler<LogEventArgs>? LogEvent;

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        private void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using System.Reflection;
    using BepInEx.Configuration;
    using BepInEx.Logging;

    /// <summary>The base of an IL2CPP plug-in: its config file and log, named by its BepInPlugin.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds a component that the engine's frame loop then updates.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour, new() =>
            UnityEngine.MonoBehaviour.Add(new T());
    }
}
