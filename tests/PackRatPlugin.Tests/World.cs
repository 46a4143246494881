using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PackRat;
using UnityEngine;

// The stand-in scene is shared by all tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PackRatPlugin.Tests;

/// <summary>A stand-in world for one test: the local player at the origin, chests placed
/// around it, a config file of its own and the log lines; Dispose clears the scene.</summary>
public sealed class World : IDisposable, ILogListener
{
    private readonly List<GameObject> _objects = [];
    private readonly string _dir = Directory.CreateTempSubdirectory("packrat5").FullName;

    public World()
    {
        var go = Add(new GameObject("Player"));
        Player = go.AddComponent<Player>();
        Player.m_localPlayer = Player;
        Log = new ManualLogSource("PackRat");
        Config = new ConfigFile(Path.Combine(_dir, "Packrat.cfg"), false);
        Cfg = new ModConfig(Config, Log);
        Logger.Listeners.Add(this);
    }

    public Player Player { get; }
    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }
    internal ModConfig Cfg { get; }
    /// <summary>The folder BepInEx gives the plug-in for its config file.</summary>
    public string ConfigDir => Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName;
    public List<string> Lines { get; } = [];

    internal Sorter Sorter() => new(Cfg, Log);

    /// <summary>Starts the plug-in as BepInEx does, with its config in <see cref="ConfigDir"/>;
    /// Dispose destroys it, which removes its patches.</summary>
    public PackRat.PackRatPlugin Plugin()
    {
        Paths.ConfigPath = ConfigDir;
        return Add(new GameObject("BepInEx")).AddComponent<PackRat.PackRatPlugin>();
    }

    /// <summary>The player presses <paramref name="keys"/> together in one frame, 1.5 s after the last.</summary>
    public static void Press(params KeyCode[] keys)
    {
        foreach (var key in keys) Input.Press(key);
        MonoBehaviour.RunFrame(1.5f);
        foreach (var key in keys) Input.Release(key);
    }

    /// <summary>A wooden chest <paramref name="distance"/> metres away, owned by
    /// <paramref name="owner"/> (this peer by default).</summary>
    public Container Chest(float distance, long owner = 1)
    {
        var go = Add(new GameObject("piece_chest_wood(Clone)"));
        go.transform.position = new Vector3(distance, 0, 0);
        go.AddComponent<ZNetView>().GetZDO().SetOwner(owner);
        return go.AddComponent<Container>();
    }

    /// <summary>A stack of a material that stacks to <paramref name="max"/>.</summary>
    public static ItemDrop.ItemData Item(string name, int stack, int max = 50) =>
        new() { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name, m_maxStackSize = max } };

    /// <summary>Counts of each stack in slot order, as "name:count".</summary>
    public static string Contents(Inventory inv) => string.Join(" ", inv.GetAllItems()
        .OrderBy(i => i.m_gridPos.y * inv.GetWidth() + i.m_gridPos.x).Select(i => i.m_shared.m_name[6..] + ":" + i.m_stack));

    public GameObject Add(GameObject go)
    {
        _objects.Add(go);
        return go;
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => Lines.Add(eventArgs.Data.ToString());

    public void Dispose()
    {
        Logger.Listeners.Remove(this);
        foreach (var go in _objects) UnityEngine.Object.Destroy(go);
        Player.m_localPlayer = null;
        InventoryGui.Hide();
        Directory.Delete(_dir, true);
    }
}
