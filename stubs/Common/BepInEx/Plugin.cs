// Stand-in for the parts of BepInEx that BepInEx 5 and 6 share (BepInEx, BepInEx.Logging):
// the plug-in attribute, the config folder and a log source. Compiled into both stand-in
// hosts. Not BepInEx.
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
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
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        private void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
    }
}
