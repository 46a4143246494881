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

    /// <summary>Receives the lines of every log source.</summary>
    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = [];
    }

    /// <summary>A named log; each line goes to the console, to LogEvent's listeners and to
    /// <see cref="Logger.Listeners"/>.</summary>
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
            var line = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, line);
            lock (Logger.Listeners) foreach (var listener in Logger.Listeners.ToArray()) listener.LogEvent(this, line);
        }
    }
}
