// Stand-in for BepInEx 5's own plug-in surface (BepInEx, BepInEx.Bootstrap): the Unity
// plug-in base with its config file and log, and the loader's table of loaded plug-ins.
// Not BepInEx.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>A loaded plug-in as the loader lists it.</summary>
    public sealed class PluginInfo(BepInPlugin metadata)
    {
        public BepInPlugin Metadata { get; } = metadata;
    }

    /// <summary>The base of a BepInEx 5 plug-in, a Unity component named by its BepInPlugin.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            // As the loader does, the plug-in is listed before its Awake runs.
            Bootstrap.Chainloader.PluginInfos[info.GUID] = new PluginInfo(info);
            Logger = new ManualLogSource(info.Name);
            // The file is not written until the plug-in binds a setting.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = [];
    }
}
