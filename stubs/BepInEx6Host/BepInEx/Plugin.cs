// Stand-in for BepInEx 6's own plug-in surface (BepInEx, BepInEx.Unity.IL2CPP): the
// dependency attribute and the IL2CPP plug-in base; the parts BepInEx 5 shares are in
// stubs/Common/BepInEx. Not BepInEx.
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string guid, string version) : Attribute
    {
        public string DependencyGUID { get; } = guid;
        public string VersionRange { get; } = version;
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
